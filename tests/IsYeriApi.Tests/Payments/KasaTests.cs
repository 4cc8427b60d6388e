using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Payments;

public sealed class KasaKurallariTests
{
    [Fact]
    public void Sayfa_atlamasi_ve_toplam_sayfa()
    {
        // Pages are 1-based. Page 0 behaves like page 1, and page 3 of 20 skips (3 - 1) * 20 = 40.
        Assert.Equal(0, KasaKurallari.Atla(0, 50));
        Assert.Equal(40, KasaKurallari.Atla(3, 20));
        // A page this far out of range throws instead of producing a huge skip.
        Assert.Throws<ArgumentException>(() => KasaKurallari.Atla(1_000_000, 50));
        // An empty result still reports one page. 101 rows at 50 per page round up to 3.
        Assert.Equal(1, KasaKurallari.ToplamSayfa(0, 50));
        Assert.Equal(3, KasaKurallari.ToplamSayfa(101, 50));
    }

    [Fact]
    public void Defter_sirasi_araya_ya_da_sona()
    {
        // Appending after the last row adds 1000. Inserting between two rows takes the midpoint.
        Assert.Equal(6000, KasaKurallari.SonrakiDefterSira(5000, null));
        Assert.Equal(1500, KasaKurallari.SonrakiDefterSira(1000, 2000));
        // Adjacent values leave no integer in between, so there is no position to return.
        Assert.Null(KasaKurallari.SonrakiDefterSira(1000, 1001));
    }

    [Fact]
    public void Arama_kalibi_ve_kanonik_deger()
    {
        // The input is trimmed, and %, _ and [ are bracketed so LIKE treats them literally. The
        // whole pattern is wrapped in % for a contains match.
        Assert.Equal("%a[%]b[_][[]c%", KasaKurallari.LikeKalibi(" a%b_[c "));
        Assert.Null(KasaKurallari.LikeKalibi("  "));
        // The input is trimmed and uppercased, and only values in the given list are returned.
        Assert.Equal("ORTAK", KasaKurallari.Kanonik(KasaKurallari.PersonelTipleri, " ortak "));
        Assert.Null(KasaKurallari.Kanonik(KasaKurallari.PersonelTipleri, "MUDUR"));
        Assert.True(KasaKurallari.TutarsizOlayMi(" DEVIR "));
        Assert.False(KasaKurallari.TutarsizOlayMi("MAAS"));
    }
}

public sealed class KasaServiceTests
{
    private static readonly KasaKullanici Kullanici = new(7, "Test");
    /// <summary>
    /// Computed once in UTC. Yesterday always passes the "not in the future" check.
    /// </summary>
    private static readonly string Dun = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");

    private static (KasaService Servis, Sahte<IKasaRepository> Repo) Kur(Func<string, object?[], object?>? cevap = null)
    {
        var (repo, kontrol) = Sahte<IKasaRepository>.Kur(cevap ?? ((_, _) => null));
        return (new KasaService(repo, NullLogger<KasaService>.Instance), kontrol);
    }

    [Fact]
    public async Task Hareket_tutarsiz_gelecek_tarihli_ya_da_pasif_kategoriyle_eklenmez()
    {
        // Category 3 exists but is inactive, so a movement that uses it must be refused.
        var (servis, repo) = Kur((ad, _) => ad == nameof(IKasaRepository.GetKategoriAsync)
            ? new KasaKategoriDto { Id = 3, Aktif = false } : null);

        var tutarsiz = await Assert.ThrowsAsync<ArgumentException>(() =>
            servis.HareketEkleAsync(new KasaHareketIstekDto { Tarih = Dun }, Kullanici));
        Assert.Contains("Giren veya çıkan", tutarsiz.Message);

        var gelecek = await Assert.ThrowsAsync<ArgumentException>(() =>
            servis.HareketEkleAsync(new KasaHareketIstekDto { Tarih = "2999-01-01", Giren = 5 }, Kullanici));
        Assert.Contains("gelecekte", gelecek.Message);

        await Assert.ThrowsAsync<ArgumentException>(() =>
            servis.HareketEkleAsync(new KasaHareketIstekDto { Tarih = Dun, Cikan = 5, KategoriId = 3 }, Kullanici));
        // None of the three failures may reach the insert.
        Assert.DoesNotContain(nameof(IKasaRepository.HareketEkleAsync), repo.Cagrilar);
    }

    [Fact]
    public async Task Nakit_disi_hareket_sifir_tutarla_yazilir()
    {
        KasaHareketYazim? yazim = null;
        var (servis, _) = Kur((ad, a) => ad == nameof(IKasaRepository.HareketEkleAsync)
            ? (yazim = (KasaHareketYazim)a[0]!) is null ? null : new KasaHareketDto() : null);
        // A non-cash movement with no amount is accepted and written with zero Giren.
        await servis.HareketEkleAsync(new KasaHareketIstekDto { Tarih = Dun, NakitDisi = true, OncekiHareketId = 9 }, Kullanici);
        Assert.NotNull(yazim);
        Assert.Equal(0m, yazim!.Giren);
        Assert.Equal(9, yazim.OncekiHareketId);
    }

    [Fact]
    public async Task Liste_suzgeci_belirsizde_kategoriyi_birakir_limiti_kirpar()
    {
        KasaHareketFiltre? filtre = null;
        var (servis, _) = Kur((ad, a) =>
        {
            if (ad == nameof(IKasaRepository.GetHareketlerAsync)) filtre = (KasaHareketFiltre)a[0]!;
            return new KasaHareketSayfaDto();
        });
        // Category 4 is dropped because belirsiz is set. A limit of 500 is clamped to 200, and a
        // missing page becomes 1.
        await servis.GetHareketlerAsync("2024-01-01", "2024-01-31", 4, true, null, null, null, null, 500);
        Assert.NotNull(filtre);
        Assert.Null(filtre!.KategoriId);
        Assert.True(filtre.Belirsiz);
        Assert.Equal(200, filtre.Limit);
        Assert.Equal(1, filtre.Sayfa);

        // A reversed date range is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            servis.GetHareketlerAsync("2024-02-01", "2024-01-01", null, null, null, null, null, null, null));
        // Dates must be in yyyy-MM-dd form. A dotted day-first date is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            servis.GetHareketlerAsync("01.02.2024", null, null, null, null, null, null, null, null));
    }

    [Fact]
    public async Task Personel_hareketi_gecerli_tur_ister_tutarsiz_olay_sifirla_gecer()
    {
        KasaPersonelHareketYazim? yazim = null;
        var (servis, _) = Kur((ad, a) => ad switch
        {
            nameof(IKasaRepository.GetPersonelKisaAsync) => new KasaPersonelKisaDto { Id = 2 },
            nameof(IKasaRepository.PersonelHareketEkleAsync) => (yazim = (KasaPersonelHareketYazim)a[0]!) is null ? null : new KasaPersonelHareketDto(),
            _ => null,
        });
        // IKRAMIYE is not a valid type. MAAS with no amount is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.PersonelHareketEkleAsync(
            new KasaPersonelHareketIstekDto { PersonelId = 2, Tur = "IKRAMIYE", Tarih = Dun, Borc = 5 }, Kullanici));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.PersonelHareketEkleAsync(
            new KasaPersonelHareketIstekDto { PersonelId = 2, Tur = "MAAS", Tarih = Dun }, Kullanici));

        // "Devır" is written with a dotless ı and still maps to DEVIR. As an event that needs no
        // amount, it passes with none.
        await servis.PersonelHareketEkleAsync(
            new KasaPersonelHareketIstekDto { PersonelId = 2, Tur = "Devır", Tarih = Dun }, Kullanici);
        Assert.Equal("DEVIR", yazim!.Tur);
    }

    [Fact]
    public async Task Personel_duzeltmesi_ad_durumunu_mevcut_kayittan_korur()
    {
        KasaPersonelYazim? yazim = null;
        var (servis, _) = Kur((ad, a) => ad switch
        {
            nameof(IKasaRepository.GetPersonelAsync) => new KasaPersonelDto { Id = 4, AdDurumu = "CELISKILI" },
            nameof(IKasaRepository.PersonelDuzeltAsync) => (yazim = (KasaPersonelYazim)a[1]!) is null ? null : new KasaPersonelDto(),
            _ => null,
        });
        // The request has no AdDurumu, so the value must come from the stored record.
        await servis.PersonelDuzeltAsync(4, new KasaPersonelIstekDto { Ad = " Ali ", Tip = "ortak" }, Kullanici);
        Assert.Equal("CELISKILI", yazim!.AdDurumu);
        Assert.Equal("Ali", yazim.Ad);
        Assert.Equal("ORTAK", yazim.Tip);
    }
}
