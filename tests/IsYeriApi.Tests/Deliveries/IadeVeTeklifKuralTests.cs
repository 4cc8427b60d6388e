using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Deliveries;

public class IadeLifoEslestirmeTests
{
    /// <summary>
    /// Sale movement whose discount is a single line-level amount, so 3 × 15 with 4.5 discount nets
    /// 40.5.
    /// </summary>
    private static IadeLifoEslestirme.Hareket Satis(int gun, int sira, decimal miktar, decimal fiyat, decimal isk = 0) =>
        new(new DateTime(2026, 3, gun), "S", sira, 0, Guid.NewGuid(), true, miktar, fiyat, [isk]);

    /// <summary>
    /// Return movements carry no price; the price is resolved from the sales they close.
    /// </summary>
    private static IadeLifoEslestirme.Hareket Iade(int gun, decimal miktar, Guid? g = null) =>
        new(new DateTime(2026, 3, gun), "I", 1, 0, g ?? Guid.NewGuid(), false, miktar, 0, []);

    [Fact]
    public void Iade_en_yeni_acik_satistan_kapanir_ve_agirlikli_net_fiyat_verir()
    {
        var hedef = Guid.NewGuid();
        // Returning 4 against sales of 2 @ 10 and 3 @ 15 (less 4.5) closes the newer sale fully,
        // then 1 from the older one.
        var sonuc = IadeLifoEslestirme.Coz([Satis(1, 1, 2, 10), Satis(2, 2, 3, 15, isk: 4.5m), Iade(5, 4, hedef)], hedef);

        Assert.Equal(IadeLifoEslestirme.IadeLifoDurum.Cozuldu, sonuc.Durum);
        Assert.Equal(4, sonuc.KapananMiktar);
        // 3 × (45 − 4,5)/3 + 1 × 10 → 50,5 / 4
        Assert.Equal(12.625m, sonuc.NetBirimFiyat);
        // Sources are listed newest first: sequence 2, then 1.
        Assert.Equal([2, 1], sonuc.Kaynaklar.Select(k => k.Sira));
    }

    [Fact]
    public void Onceki_iadelerin_tukettigi_satis_hedefe_kalmaz()
    {
        var hedef = Guid.NewGuid();
        // The earlier return of 2 already consumes the only sale, so the target return finds no
        // open source.
        var sonuc = IadeLifoEslestirme.Coz([Satis(1, 1, 2, 10), Iade(2, 2), Iade(3, 1, hedef)], hedef);
        Assert.Equal(IadeLifoEslestirme.IadeLifoDurum.KaynakYok, sonuc.Durum);
        Assert.Equal(0, sonuc.KapananMiktar);
    }
}

public class IadeReferansKuraliTests
{
    private static readonly DateTime Bugun = new(2026, 3, 10);

    [Fact]
    public void Ikisi_bos_temizler_biri_eksikse_reddeder()
    {
        // A blank number with no date means clear the reference, not reject it.
        Assert.True(IadeReferansKurali.Degerlendir(" ", null, Bugun).Temizle);
        Assert.Equal("İade edilen faturanın tarihi de girilmeli.", IadeReferansKurali.Degerlendir("A1", null, Bugun).Hata);
        Assert.Equal("İade edilen faturanın numarası da girilmeli.", IadeReferansKurali.Degerlendir(null, Bugun, Bugun).Hata);
    }

    [Fact]
    public void Numara_buyutulur_tarih_sinirlari_uygulanir()
    {
        // The number is trimmed and upper-cased, and the time of day is dropped from the date.
        var k = IadeReferansKurali.Degerlendir(" abc2026000000001 ", new DateTime(2026, 3, 1, 14, 0, 0), Bugun);
        Assert.True(k.Gecerli);
        Assert.Equal("ABC2026000000001", k.No);
        Assert.Equal(new DateTime(2026, 3, 1), k.Tarih);

        // Rejected in turn: the Mikro empty date, a date after today, a date after the return
        // document's own date, and a 26-character number.
        Assert.False(IadeReferansKurali.Degerlendir("A1", IadeReferansKurali.MikroBosTarih, Bugun).Gecerli);
        Assert.False(IadeReferansKurali.Degerlendir("A1", Bugun.AddDays(1), Bugun).Gecerli);
        Assert.False(IadeReferansKurali.Degerlendir("A1", new DateTime(2026, 3, 5), Bugun, iadeBelgeTarihi: new DateTime(2026, 3, 4)).Gecerli);
        Assert.False(IadeReferansKurali.Degerlendir(new string('X', 26), new DateTime(2026, 3, 1), Bugun).Gecerli);
    }
}

public class TeklifBaglamaKuraliTests
{
    private static readonly DateTime Fatura = new(2026, 3, 10);

    /// <summary>
    /// Order line for customer 120.01, stock ST-1, quantity 5, dated March of the given day. The
    /// invoice date is the 10th, so the default day 9 is earlier.
    /// </summary>
    private static TeklifBaglamaKurali.SipSatiri Satir(string srmrk = "", bool onayli = true, decimal teslim = 0, int gun = 9) =>
        new("120.01", "ST-1", srmrk, 5, teslim, onayli, false, false, new DateTime(2026, 3, gun));

    [Fact]
    public void Uygun_teklif_satiri_baglanir_kurallar_sirayla_reddeder()
    {
        Assert.Null(TeklifBaglamaKurali.Hata(Satir(), "120.01", "ST-1", "", Fatura));
        // A line with a salesperson code still binds when the invoice gives none.
        Assert.Null(TeklifBaglamaKurali.Hata(Satir(srmrk: "S1"), "120.01", "ST-1", "", Fatura));
        Assert.Equal("Teklif satırı bu cariye ait değil.", TeklifBaglamaKurali.Hata(Satir(), "120.02", "ST-1", "", Fatura));
        // Only differing non-empty codes are a mismatch.
        Assert.StartsWith("Teklif satırı bu müşterinin", TeklifBaglamaKurali.Hata(Satir(srmrk: "S1"), "120.01", "ST-1", "S2", Fatura));
        // The line is also dated after the invoice, yet the approval error is reported first,
        // which shows the checks run in order.
        Assert.Equal("Teklif satırı onaylı değil.", TeklifBaglamaKurali.Hata(Satir(onayli: false, gun: 11), "120.01", "ST-1", "", Fatura));
        Assert.Equal("Teklif satırının bekleyen miktarı kalmamış.", TeklifBaglamaKurali.Hata(Satir(teslim: 5), "120.01", "ST-1", "", Fatura));
        // A quote dated after the invoice cannot be bound.
        Assert.StartsWith("Teklifin tarihi (11.03.2026)", TeklifBaglamaKurali.Hata(Satir(gun: 11), "120.01", "ST-1", "", Fatura));
    }

    [Fact]
    public void Kalan_toleransla_yeterli_sayilir()
    {
        // Remaining 5 − 2 = 3 covers 3.00005 within tolerance, but not 3.01.
        Assert.True(TeklifBaglamaKurali.Yeterli(5, 2, 3.00005m));
        Assert.False(TeklifBaglamaKurali.Yeterli(5, 2, 3.01m));
    }
}

public class AracPlakasiTests
{
    [Theory]
    [InlineData("20 adh 124", "20 ADH 124")]
    [InlineData(" 20ABU444 ", "20 ABU 444")]
    [InlineData("20 abu444", "20 ABU 444")]
    public void Plaka_bosluk_ve_harf_farkina_bakmadan_bulunur(string girilen, string normal)
        => Assert.Equal(normal, AllowedAracPlakalari.Bul(girilen)?.Normal);

    [Fact]
    public void Izinli_olmayan_plaka_bulunmaz_desen_parcalari_birlestirir()
    {
        Assert.Null(AllowedAracPlakalari.Bul("34 XYZ 1"));
        // Each plate part is wrapped in % for a SQL LIKE, so spacing in stored plates does not
        // matter.
        Assert.Equal("%20%HH%994%", AllowedAracPlakalari.Bul("20 HH 994")!.LikePattern);
    }
}
