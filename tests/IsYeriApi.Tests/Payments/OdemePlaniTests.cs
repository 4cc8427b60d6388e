using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Payments;

public sealed class OdemePlaniTests
{
    /// <summary>
    /// The defaults carry padding in the creditor name and leading zeros in the document number, so
    /// trimming and normalising are exercised.
    /// </summary>
    private static OdemePlaniSatiri Satir(int id, string durum, string kaynak = "elle", string? mikroAnahtar = null,
        string evrak = "cek", string belgeNo = "000123", DateTime? vade = null) =>
        new(id, vade ?? new DateTime(2025, 7, 10), " Tedarikçi ", evrak, 1000m, "TL", "Ziraat", belgeNo, "Firma A",
            null, durum, kaynak, mikroAnahtar);

    [Fact]
    public void Anahtarlar_cozulur()
    {
        // Only the "t:" prefix with a positive id resolves. Zero and negative ids give null.
        Assert.Equal(12, OdemePlaniBirlestirme.TabloIdCoz("t:12"));
        Assert.Null(OdemePlaniBirlestirme.TabloIdCoz("t:0"));
        Assert.Null(OdemePlaniBirlestirme.TabloIdCoz("t:-5"));
        Assert.True(OdemePlaniBirlestirme.MikroAnahtariMi("kredi:K1:3"));
        Assert.False(OdemePlaniBirlestirme.MikroAnahtariMi("cek:"));
        // The letter prefix, the dash and leading zeros are removed. An all-zero number yields
        // null.
        Assert.Equal("123", OdemePlaniBirlestirme.Normalize("Ç-000123"));
        Assert.Null(OdemePlaniBirlestirme.Normalize("000"));
        // TRY resolves to null. Other codes are trimmed and uppercased.
        Assert.Null(OdemePlaniBirlestirme.DovizKoduCoz(" try "));
        Assert.Equal("USD", OdemePlaniBirlestirme.DovizKoduCoz("usd"));
    }

    [Fact]
    public void Plan_tablonun_acik_satirlarini_tarihe_gore_dizer_ve_geciktirir()
    {
        var bugun = new DateTime(2025, 7, 15);
        // Rows 2 and 4 are paid and dropped. Row 3 matches "ACIK" regardless of case, and its
        // earlier due date puts it first and makes it overdue.
        var plan = OdemePlaniBirlestirme.Kur(new[]
        {
            Satir(1, "acik", vade: new DateTime(2025, 7, 20)),
            Satir(2, "odendi"),
            Satir(3, "ACIK", evrak: "nakit", vade: new DateTime(2025, 7, 10)),
            Satir(4, "odendi", kaynak: "mikro", mikroAnahtar: "cek:x"),
        }, null, null, bugun);
        Assert.True(plan.TabloKurulu);
        Assert.Equal(new[] { "t:3", "t:1" }, plan.Kalemler.Select(k => k.Anahtar));
        Assert.True(plan.Kalemler[0].Gecikmis);
        Assert.Equal("Tedarikçi", plan.Kalemler[0].Alacakli);
        // All rows share the same firm, so the suggestion list holds it only once.
        Assert.Equal(new[] { "Firma A" }, plan.Oneriler.BorcluFirmalar);

        // With no table rows, TabloKurulu is false and the Mikro error text is passed through.
        var tablosuz = OdemePlaniBirlestirme.Kur(null, null, null, bugun, "hata");
        Assert.False(tablosuz.TabloKurulu);
        Assert.Equal("hata", tablosuz.MikroHatasi);
    }

    [Fact]
    public void Erisim_gelistiriciye_ve_listedeki_personele()
    {
        TokenValidationResult Kimlik(string scope, string? ad) => new(1, "app", scope, DateTime.UtcNow, ad);
        // The developer scope grants access without any name list.
        Assert.True(OdemePlaniErisimi.Var(Kimlik("sales:gelistirici", null), null));
        // The name is trimmed and matched case-insensitively, including the dotted İ. The empty
        // list entry matches nothing.
        Assert.True(OdemePlaniErisimi.Var(Kimlik("sales:yonetici", " ALİ "), new[] { "", "ali" }));
        Assert.False(OdemePlaniErisimi.Var(Kimlik("sales:yonetici", "veli"), new[] { "ali" }));
        // A customer scope is refused even when the name is on the list.
        Assert.False(OdemePlaniErisimi.Var(Kimlik("customer:self", "ali"), new[] { "ali" }));
        Assert.False(OdemePlaniErisimi.Var(null, new[] { "ali" }));
    }
}

public sealed class OdemePlaniServiceTests
{
    private static (OdemePlaniService Servis, Sahte<IOdemePlaniRepository> Repo) Kur(bool satirVar = true)
    {
        var (repo, kontrol) = Sahte<IOdemePlaniRepository>.Kur((ad, a) => ad switch
        {
            nameof(IOdemePlaniRepository.TabloSatiriCikarAsync) => satirVar,
            nameof(IOdemePlaniRepository.EkleAsync) => new OdemePlaniSatiri(9, ((OdemePlaniYazim)a[0]!).Vade.ToDateTime(TimeOnly.MinValue),
                "A", "cek", 1m, "", null, "", null, null, "acik", "elle"),
            _ => null,
        });
        var patron = Sahte<IPatronRepository>.Kur((_, _) => null).Nesne;
        return (new OdemePlaniService(repo, patron, new Microsoft.Extensions.Caching.Memory.MemoryCache(
            new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions()), Microsoft.Extensions.Logging.Abstractions.NullLogger<OdemePlaniService>.Instance), kontrol);
    }

    [Fact]
    public async Task Cikarma_durumu_ve_anahtari_dogrulanir()
    {
        var kullanici = new OdemePlaniKullanici(1, "Ali");
        var (servis, _) = Kur();
        // The key is trimmed and the status is case-insensitive. Only paid and cancelled statuses
        // are accepted.
        Assert.Equal(OdemeCikarSonuc.Cikarildi, await servis.CikarAsync(new() { Anahtar = " t:5 ", Durum = "ODENDI" }, kullanici));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.CikarAsync(new() { Anahtar = "t:5", Durum = "ertelendi" }, kullanici));
        // Only table keys ("t:") can be removed.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.CikarAsync(new() { Anahtar = "x:5", Durum = "iptal" }, kullanici));
        var (bulunamayan, _) = Kur(satirVar: false);
        // When the repository finds no row, the result is Bulunamadi, not an exception.
        Assert.Equal(OdemeCikarSonuc.Bulunamadi, await bulunamayan.CikarAsync(new() { Anahtar = "t:5", Durum = "iptal" }, kullanici));
    }

    [Fact]
    public async Task Manuel_satir_vade_evrak_ve_tutar_kuralina_uyar()
    {
        var kullanici = new OdemePlaniKullanici(1, "Ali");
        var (servis, repo) = Kur();
        IsYeriApi.Contracts.Patron.PatronOdemeEkleIstegi Istek(string vade = "2025-07-10", string evrak = "Çek", decimal tutar = 10.5m)
            => new() { Vade = vade, Alacakli = " Tedarikçi ", EvrakTuru = evrak, Tutar = tutar, DovizKodu = "usd" };
        // The due date must be yyyy-MM-dd, the document type must be a known one, and the amount
        // may have at most two decimals.
        await Assert.ThrowsAsync<ArgumentException>(() => servis.EkleAsync(Istek(vade: "10.07.2025"), kullanici));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.EkleAsync(Istek(evrak: "havale"), kullanici));
        await Assert.ThrowsAsync<ArgumentException>(() => servis.EkleAsync(Istek(tutar: 12.345m), kullanici));
        // All three rejections happen before any repository call.
        Assert.Empty(repo.Cagrilar);
        var kalem = await servis.EkleAsync(Istek(evrak: "cek"), kullanici);
        Assert.Equal("t:9", kalem.Anahtar);
    }
}
