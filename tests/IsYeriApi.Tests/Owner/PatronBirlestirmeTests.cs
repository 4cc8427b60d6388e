using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using Xunit;

namespace IsYeriApi.Tests.Owner;

public class PatronBirlestirmeTests
{
    /// <summary>
    /// A null value carries an error text, which is what marks that firm as failed in the merge.
    /// </summary>
    private static PatronFirmaSonucu<T> Sonuc<T>(string kod, T? deger) where T : class
        => new(new CalismaFirmasi(kod, kod + " A.Ş.", "", ""), deger, deger is null ? "okunamadı" : null);

    [Fact]
    public void Tek_firma_konsolidesiz_aynen_doner_hatali_firma_hatalara_yazilir()
    {
        var a = new PatronMasrafDto { Firma = "A", ToplamGider = 10m };
        // With one firm and no consolidation, the same instance comes back, not a copy.
        Assert.Same(a, PatronBirlestirme.Masraf([Sonuc("A", a)], "A", false, 0));

        // Failed firm B adds nothing to the totals and is listed exactly once in FirmaHatalari.
        var b = PatronBirlestirme.Masraf([Sonuc("A", a), Sonuc<PatronMasrafDto>("B", null)], "hepsi", true, 0);
        Assert.Equal(10m, b.ToplamGider);
        Assert.Equal("B", Assert.Single(b.FirmaHatalari).FirmaKod);
    }

    [Fact]
    public void Masraf_kalemleri_kodla_birlesir_kirilimsiz_sona_duser()
    {
        PatronMasrafDto Firma(params PatronMasrafKalemiDto[] k) => new() { Kalemler = k };
        var d = PatronBirlestirme.Masraf(
            [Sonuc("A", Firma(new() { Kod = "(yok)", Tutar = 900m, Kirilimsiz = true }, new() { Kod = "YAKIT", Ad = "Yakıt", Tutar = 100m, Miktar = 2m, Birim = "lt" })),
             Sonuc("B", Firma(new PatronMasrafKalemiDto { Kod = "yakit", Tutar = 50m, Miktar = 1m, Birim = "LT" }))],
            "hepsi", true, 0);

        // "YAKIT" and "yakit" merge regardless of case and keep the first spelling. The Kirilimsiz
        // "(yok)" row sorts last even though its amount is larger.
        Assert.Equal(["YAKIT", "(yok)"], d.Kalemler.Select(k => k.Kod));
        // Tutar is 100 + 50 = 150 and Miktar is 2 + 1 = 3. The unit keeps firm A's spelling "lt".
        Assert.Equal((150m, 3m, "lt"), (d.Kalemler[0].Tutar, d.Kalemler[0].Miktar, d.Kalemler[0].Birim));
    }

    [Fact]
    public void Nakit_akis_acilis_yalniz_tum_firmalarda_varsa_toplanir()
    {
        PatronNakitAkisDto Akis(decimal? acilis) => new()
        {
            AcilisBakiyesi = acilis,
            Kovalar = [new() { Anahtar = "2026-03", IleriToplamaDahil = true, Net = 20m }],
            Kaynaklar = [new() { Kaynak = "cek_senet", Giris = 5m, Adet = 1 }],
        };

        var tam = PatronBirlestirme.NakitAkis([Sonuc("A", Akis(100m)), Sonuc("B", Akis(50m))], "hepsi", true, 0);
        Assert.Equal(150m, tam.AcilisBakiyesi);
        // The cumulative value is the opening 100 + 50 = 150 plus the nets 20 + 20, giving 190.
        Assert.Equal(190m, Assert.Single(tam.Kovalar).Kumulatif);
        Assert.Equal((10m, 2), (tam.Kaynaklar[0].Giris, tam.Kaynaklar[0].Adet));

        var eksik = PatronBirlestirme.NakitAkis([Sonuc("A", Akis(100m)), Sonuc("B", Akis(null))], "hepsi", true, 0);
        // One firm without an opening balance nulls the summed opening and every cumulative value,
        // rather than giving a partial sum.
        Assert.Null(eksik.AcilisBakiyesi);
        Assert.Null(eksik.Kovalar[0].Kumulatif);
    }

    [Fact]
    public void Stok_gruplari_kodla_birlesir_deger_maliyetli_grupta_kalir()
    {
        PatronStokDto Stok(decimal? deger) => new()
        {
            MaliyetliKalem = deger is null ? 0 : 1, MaliyetsizKalem = deger is null ? 1 : 0, MaliyetKuru = 40m,
            Gruplar = [new() { Kod = "G1", Ad = "Seramik", Miktar = 5m, Ciro = 10m, KalemSayisi = 1, Deger = deger }],
            Birimler = [new() { Birim = "m2", Miktar = 5m, KalemSayisi = 1 }],
        };

        var d = PatronBirlestirme.Stok([Sonuc("A", Stok(100m)), Sonuc("B", Stok(null))], "hepsi", true, 0, 0);
        var g = Assert.Single(d.Gruplar);
        // Miktar is 5 + 5 and Ciro is 10 + 10. Deger is 100 from A only, since B has no cost, so
        // the status is DegerKismi.
        Assert.Equal((10m, 20m, 100m, 2), (g.Miktar, g.Ciro, g.Deger, g.KalemSayisi));
        Assert.Equal(PatronStokHesabi.DegerKismi, d.DegerDurumu);
        Assert.Equal(10m, Assert.Single(d.Birimler).Miktar);
    }
}
