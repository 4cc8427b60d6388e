using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Owner;

/// <summary>Patron panolarının dayandığı hesap kuralları: çek/senet sepeti, kredi taksit tablosu, kart ödeme günü, masraf sınıfı.</summary>
public class PatronHesapKuralTests
{
    private static readonly DateTime Bugun = new(2026, 3, 15);

    [Fact]
    public void Cek_senet_sepeti_konuma_gore_tahsil_sorunlu_ciro_ve_odemeye_ayrilir_grup_ici_guid_elenir()
    {
        // Positional order is tip, konum, tutar, odenen, vade, then cari and bank fields, with
        // guid last.
        PatronCekSenetHam Evrak(int tip, int konum, decimal tutar, DateTime vade, decimal odenen = 0m, string? guid = null) =>
            new(tip, konum, tutar, odenen, vade, "B1", "Borçlu", 0, "120.1", "Cari", 4, "102.1", "Banka", guid);
        var satirlar = new[]
        {
            Evrak(0, 0, 1000m, new(2026, 4, 10)),
            Evrak(1, 2, 1000m, new(2026, 3, 1), odenen: 400m),   // gecikmiş, kalan 600
            Evrak(0, 9, 500m, new(2025, 10, 1)),                 // pencereden eski
            Evrak(0, 3, 250m, new(2026, 3, 20), guid: " G1 "),   // grup içi
            Evrak(0, 7, 300m, new(2026, 1, 1)),                  // karşılıksız
            Evrak(0, 1, 700m, new(2026, 5, 1)),                  // ciro riski
            Evrak(0, 1, 900m, new(2026, 3, 1)),                  // vadesi geçmiş ciro: risk değil
            Evrak(2, 4, 400m, new(2026, 4, 1)),                  // ödemede kapalı konum
            Evrak(3, 6, 800m, new(2026, 8, 1)),                  // firma senedi, takvim ufkundan sonra
        };

        // Window of 90 days back, a calendar of 3 months ahead, and G1 as the only group guid.
        var d = PatronCekSenetHesabi.Kur("F1", satirlar, Bugun, pencereGun: 90, takvimAySayisi: 3, new HashSet<string> { "G1" });

        // 1600 is the April 1000 plus the 600 still owed on the overdue item. The 500 from before
        // the window counts separately, not in Toplam.
        Assert.Equal((1600m, 2), (d.Tahsil.Toplam, d.Tahsil.Adet));
        Assert.Equal(600m, d.Tahsil.Gecikmis.Tutar);
        Assert.Equal(500m, d.Tahsil.EskiKapatilmamis.Tutar);
        Assert.Equal(1000m, d.Tahsil.Kovalar.Single(k => k.Ay == "2026-04").CekTutar);
        Assert.Equal((300m, 1), (d.Sorunlu.Tutar, d.Sorunlu.Adet));
        // Only endorsed items not yet due are a risk. The 900 due on 1 March is left out.
        Assert.Equal((700m, 1), (d.CiroRiski.Tutar, d.CiroRiski.Adet));
        // The type 2 item in position 4 is closed and left out. The 800 due in August is beyond
        // the 3-month horizon, so it lands in the trailing "sonra" bucket.
        Assert.Equal((800m, 1), (d.Odeme.Toplam, d.Odeme.Adet));
        Assert.Equal(800m, d.Odeme.Kovalar[^1].SenetTutar);
        Assert.Equal("sonra", d.Odeme.Kovalar[^1].Ay);
        // " G1 " matches the set entry "G1" after trimming, so its 250 moves out of tahsil into
        // the eliminated list.
        var elenen = d.GrupIciElenen!.Kalemler.Single(k => k.Anahtar == "tahsil");
        Assert.Equal((250m, 1), (elenen.Tutar, elenen.Adet));
    }

    [Fact]
    public void Cari_grup_ici_elemede_sifir_bakiyeli_grup_carileri_yalniz_not_olur()
    {
        // Only a zero-balance group account yields a note. With only non-zero balances, the list
        // is empty.
        IReadOnlyList<string> Notlar(params decimal[] bakiyeler) => PatronCariHesabi.Kur("F1", new(0m, 0, 0m, 0, 0m, 0, 0m, 0, [], [],
            [.. bakiyeler.Select((b, i) => new PatronCariGrupSatiri($"120.GR.0{i}", "Grup", b))]), 5, grupIciEle: true).GrupIciElenen!.Notlar;
        Assert.Equal("Şirketler arası sayılan 1 carinin bakiyesi sıfır (listede yok).", Assert.Single(Notlar(50m, 0m)));
        Assert.Empty(Notlar(50m));
    }

    /// <summary>
    /// The contract promises 5 installments, while the plan below has only 4 rows, which is what
    /// sets PlanEksik.
    /// </summary>
    private static PatronKrediSozlesmesiHam Sozlesme(decimal kalanAnapara) =>
        new("K1", "İşletme kredisi", "B01", "Banka", Tipi: 1, TaksitTipi: 0, TaksitAraligi: 1, TaksitSayisi: 5,
            KullanimTarihi: new DateTime(2025, 10, 15), KrediTutari: 5000m, KalanAnapara: kalanAnapara);

    /// <summary>
    /// The last column is the paid amount: 1000 full, 0 in December, 200 partial, and 0 for the row
    /// due today.
    /// </summary>
    private static readonly PatronKrediTaksitiHam[] Plan =
    [
        new("K1", 1, new(2025, 11, 15), 1000m, 900m, 1000m),
        new("K1", 2, new(2025, 12, 15), 1000m, 900m, 0m),
        new("K1", 3, new(2026, 2, 15), 1000m, 900m, 200m),
        new("K1", 4, new(2026, 3, 15), 1000m, 900m, 0m),
    ];

    [Fact]
    public void Kredi_taksit_tablosu_durumlari_eksik_plani_ve_pencere_disi_gecikmeyi_anlatir()
    {
        // " k1 " still finds "K1", so the key is trimmed and matched regardless of case. December
        // is more than 60 days old with no payment, which produces the window note.
        var t = PatronKrediHesabi.TaksitTablosu("F1", [Sozlesme(3000m)], Plan, " k1 ", Bugun, gecikmisPencereGun: 60)!;

        Assert.Equal(["odendi", "gecikmis", "kismi", "bekliyor"], t.Taksitler.Select(x => x.Durum));
        Assert.Equal((1, 1), (t.OdenenTaksit, t.GecikmisTaksit));
        Assert.True(t.PlanEksik);
        // Vadesi bugün olan plan satırı, tahmini 5. taksitten önce gelir.
        Assert.Equal(Bugun, t.SonrakiVade);
        Assert.Equal(3000m, t.Kalan.Taksit);
        Assert.Contains("Sözleşmede 5 taksit var, Mikro'daki planda 4 satır; eksik taksitler listede yok.", t.Notlar);
        Assert.Contains(t.Notlar, n => n.StartsWith("Vadesi 60 günden eski 1 taksitin ödeme kaydı yok"));
        Assert.Contains(t.Notlar, n => n.StartsWith("Panodaki kayıtsız geçmiş taksit sayısı bu sözleşmeden 1 taksit sayıyor; 1 tanesi kısmen ödenmiş"));
        // A blank key gives null instead of a table.
        Assert.Null(PatronKrediHesabi.TaksitTablosu("F1", [Sozlesme(3000m)], Plan, " ", Bugun));
    }

    [Fact]
    public void Kredi_hesabi_kapanmissa_odenmemis_satirlar_gecikme_kalan_ve_sonraki_sayilmaz()
    {
        // A remaining principal of 0.004 counts as a closed account.
        var t = PatronKrediHesabi.TaksitTablosu("F1", [Sozlesme(0.004m)], Plan, "K1", Bugun)!;

        Assert.Equal(0, t.GecikmisTaksit);
        Assert.Null(t.SonrakiVade);
        Assert.Equal(0m, t.Kalan.Taksit);
        Assert.Contains(t.Notlar, n => n.StartsWith("Sözleşme hesabı kapanmış (bakiye yok); plandaki 3 taksitin"));
    }

    /// <summary>
    /// The payment day is cutoff plus gap, taken in the first month where it is not before today.
    /// On 28 March, 25 March has passed, so it becomes 25 April.
    /// </summary>
    [Theory]
    [InlineData("2026-03-20", 15, 10, "2026-03-25")]
    [InlineData("2026-03-28", 15, 10, "2026-04-25")]
    [InlineData("2026-02-10", 31, 0, "2026-02-28")]   // kısa ayda kesim ayın son günü
    [InlineData("2026-03-05", 20, -5, "2026-03-20")]  // eksi aralık sıfır sayılır
    [InlineData("2026-03-05", 0, 10, "2026-03-05")]   // kesim günü yoksa bugün
    public void Kart_borcu_kesimi_izleyen_ilk_odeme_gununde_odenir(string bugun, int kesim, int fark, string beklenen)
        => Assert.Equal(DateTime.Parse(beklenen), PatronNakitAkisHesabi.KartOdemeTarihi(DateTime.Parse(bugun), kesim, fark));

    /// <summary>
    /// Values above 45 clamp to 45 and a negative falls back to 10, while 0 is kept.
    /// </summary>
    [Theory]
    [InlineData(60, 45)]
    [InlineData(0, 0)]
    [InlineData(-1, 10)]
    public void Kart_odeme_farki_ayari_kirk_besle_sinirli_eksisi_varsayilan(int ayar, int beklenen)
        => Assert.Equal(beklenen, new PatronNakitAkisOptions { KartOdemeGunuFarki = ayar }.KartOdemeFarki());

    [Theory]
    [InlineData(0, false, 1, PatronMasrafHesabi.MasrafSinifi.Gider)]
    [InlineData(63, true, 0, PatronMasrafHesabi.MasrafSinifi.Iade)]
    [InlineData(0, true, 1, PatronMasrafHesabi.MasrafSinifi.Haric)]   // iade faturasında gider tipi
    [InlineData(0, false, 0, PatronMasrafHesabi.MasrafSinifi.Haric)]
    [InlineData(5, false, 7, PatronMasrafHesabi.MasrafSinifi.Iade)]   // fatura dışı, gider tipi değil
    public void Masraf_satiri_evrak_turu_ve_iade_bayragiyla_siniflanir(int evrakTip, bool iade, int tip, PatronMasrafHesabi.MasrafSinifi sinif)
        => Assert.Equal(sinif, PatronMasrafHesabi.Sinifla(evrakTip, iade, tip));
}
