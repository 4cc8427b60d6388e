/*
 * Exercises pricing rules through four test classes: tiered discount arithmetic, delivery-note
 * settings read from in-memory configuration, the daily price-change PDF, and how incoming drafts
 * remove or reduce return papers in the daily and approval lists. Each class builds its inputs
 * directly or through fakes and checks only outputs, so no database or host is involved.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Tests.Pdf;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace IsYeriApi.Tests.Deliveries;

public class IskontoKademeTests
{
    [Fact]
    public void Kademe_yuzdeleri_kalan_tabana_gore_ve_bazlar_geri_doner()
    {
        // Base 1000 with stage amounts 100 and 90: 100/1000 is 10%, then 90 of the remaining 900
        // is 10%, and the unused third slot is padded with 0.
        Assert.Equal([10m, 10m, 0m], IskontoKademe.Yuzdeler(1000m, [100m, 90m], 3));
        // The reverse direction: percentages 10 and 10 on 1000 give the base each stage starts
        // from, 1000, 900 and 810, with one entry per slot.
        Assert.Equal([1000m, 900m, 810m], IskontoKademe.KademeBazlari(1000m, [10m, 10m], 3));
        // A zero base yields zero percentages for every slot instead of failing on the division.
        Assert.Equal([0m, 0m], IskontoKademe.Yuzdeler(0m, [5m, 5m], 2));
    }

    [Fact]
    public void Tutar_cozunurlugunun_altindaki_oran_farki_degisim_sayilmaz()
    {
        // İki 50 TL tabanda yarım kuruşlar toplam %0,02 eder.
        Assert.False(IskontoKademe.OranGercektenFarkli(10m, 10.005m, 50m, 50m));
        // A 0.05-point gap on two 50 TL bases moves the amount by more than the resolution, so it
        // counts as a real change.
        Assert.True(IskontoKademe.OranGercektenFarkli(10m, 10.05m, 50m, 50m));
    }
}

public class IrsaliyeAyariTests
{
    /// <summary>
    /// Builds an IConfiguration from the given key/value pairs and reads the options for year 2026,
    /// which is what the year-based series below resolve against.
    /// </summary>
    private static IrsaliyeOptions Oku(params (string, string)[] ayarlar) => IrsaliyeOptions.Oku(
        new ConfigurationBuilder().AddInMemoryCollection(ayarlar.Select(a => new KeyValuePair<string, string?>(a.Item1, a.Item2))).Build(), 2026);

    [Fact]
    public void Yilli_seri_cozulur_onceki_yil_serisi_verilir()
    {
        var ayar = Oku();
        // With no keys the series resolves for 2026 and the previous-year series for 2025.
        Assert.Equal("TIR26", ayar.Seri);
        Assert.Equal("TIR25", ayar.OncekiYilSerisi);
        // YazmaEksigi returns null when nothing blocks writing, otherwise a pair whose first item
        // is the configuration key and whose second is the message.
        Assert.Null(ayar.YazmaEksigi(true));
    }

    [Fact]
    public void Gecersiz_seri_ve_depo_yazmayi_nedeniyle_durdurur()
    {
        // A series template like "ABC{YIL}" is rejected, and the message names the key it came
        // from.
        Assert.StartsWith("İrsaliye serisi geçersiz (Irsaliye:Seri)", Oku(("Irsaliye:Seri", "ABC{YIL}")).YazmaEksigi(false)?.Item2);
        // Depot entries "2" and "0" both fail to survive reading, leaving the list empty.
        var depo = Oku(("Irsaliye:Depolar:0", "2"), ("Irsaliye:Depolar:1", "0"));
        Assert.Empty(depo.Depolar);
        Assert.Equal("Irsaliye:Depolar", depo.YazmaEksigi(true)?.Item1);
        // An empty depot list blocks writing only when the argument is true.
        Assert.Null(depo.YazmaEksigi(false));
    }
}

public class GunlukFiyatlamaPdfTests
{
    [Fact]
    public void Gunun_kagitlari_plasiyer_suzgecini_ve_duzeltilmeyenleri_basar()
    {
        // A single sent but not yet priced document for salesperson P1 with one changed line, so
        // both the summary count and the per-document mark should appear.
        var belge = new GunlukFiyatDegisimBelgeDto
        {
            Seri = "TEK26", Sira = 41, Tarih = new DateTime(2026, 3, 10), CariKod = "120.01", CariUnvan = "Çamlıca Market",
            Plasiyer = "P1", Durum = "GONDERILDI", ToplamTutar = 240m, Fiyatlanmadi = true,
            Kagit = new FiyatlamaKagitDto { Vade = "30 GÜN VADE" },
            Satirlar =
            [
                new GunlukFiyatDegisimSatirDto
                {
                    StokKod = "ST-1", StokIsim = "Kahve 250 g", Miktar = 2, BirimAdi = "Adet",
                    YeniBirimFiyat = 100m, OrijBirimFiyat = 90m, NetTutar = 200m, KdvTutar = 40m, KdvOrani = 20m, Degisti = true,
                },
            ],
        };

        // Generate receives the day, the documents and a salesperson filter of ["P1"]; the output
        // must be exactly one page of extracted text.
        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new GunlukFiyatlamaPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam())
            .Generate(new DateTime(2026, 3, 10), [belge], ["P1"])));

        Assert.Contains("GÜNLÜK BEYAZ KAĞITLAR", sayfa);
        Assert.Contains("Plasiyer: P1", sayfa);
        Assert.Contains("1 tanesi henüz düzeltilmedi", sayfa);
        Assert.Contains("HENÜZ DÜZELTİLMEDİ", sayfa);
    }
}

public class GunlukFiyatDegisimTaslakTests
{
    [Fact]
    public async Task Taslaklarin_tam_karsiladigi_iade_kagidi_gunluk_listeden_ve_onaylarimdan_duser()
    {
        // Two return papers of 500 for different accounts and a normal delivery for 120.01, all
        // with a previous balance of 900.
        IReadOnlyList<GunlukFiyatDegisimBelgeDto> belgeler =
        [
            new() { Seri = "IAD", Sira = 1, CariKod = "120.01", ToplamTutar = 500m, Kagit = new() { Iade = true, OncekiBakiye = 900m } },
            new() { Seri = "IAD", Sira = 2, CariKod = "120.02", ToplamTutar = 500m, Kagit = new() { Iade = true, OncekiBakiye = 900m } },
            new() { Seri = "IRS", Sira = 3, CariKod = "120.01", ToplamTutar = 300m, Kagit = new() { OncekiBakiye = 900m } },
        ];
        var (repo, _) = Payments.Sahte<IsYeriApi.Application.Interfaces.IIrsaliyeFiyatlamaRepository>.Kur((_, _) => belgeler);
        // Draft totals: 500 for 120.01, matching its return exactly, and 200 for 120.02, short of
        // its 500.
        var (gelen, _) = Payments.Sahte<IsYeriApi.Application.Interfaces.IGelenBelgeService>.Kur((_, _) => new IsYeriApi.Contracts.GelenBelge.CariTaslakToplamlariYaniti
        {
            Toplamlar = [new() { CariKod = "120.01", Tutar = 500m, Adet = 1 }, new() { CariKod = "120.02", Tutar = 200m, Adet = 1 }],
            AtlananSayisi = 0,
        });
        // Only the repository and the incoming-document service are real fakes; the other
        // dependencies are null, so both list paths must run without touching them.
        var servis = new IrsaliyeFiyatlamaService(repo, null!, null!, null!, gelen, Microsoft.Extensions.Logging.Abstractions.NullLogger<IrsaliyeFiyatlamaService>.Instance);

        foreach (var liste in new[] { await servis.GetGunlukFiyatDegisimAsync(DateTime.Today, true, null), await servis.GetOnaylarimAsync(DateTime.Today, 7) })
        {
            // Return 1 is fully covered by drafts and drops out; return 2 is only partly covered
            // and stays, as does delivery 3.
            Assert.Equal([2, 3], liste.Select(b => b.Sira));
            // Delivery 3 for 120.01 has its previous balance reduced by the covered 500: 900 − 500
            // = 400.
            Assert.Equal(400m, liste[1].Kagit!.OncekiBakiye);
        }
    }
}
