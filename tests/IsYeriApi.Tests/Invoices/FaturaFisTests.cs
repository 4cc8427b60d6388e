using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class FaturaFisTests
{
    /// <summary>
    /// Header total 1180.01 is one kuruş above net 1000 plus VAT 180, so the default fiş must
    /// absorb a 0.01 difference.
    /// </summary>
    private static FisBacagi Bacak(decimal meblag = 1180.01m, int normalIade = 0) => new(
        Guid.NewGuid(), "TEK26", 42, "", new DateTime(2026, 3, 10), EvrakTip: 63, Cinsi: 6, NormalIade: normalIade,
        CariCins: 0, DovizCinsi: 0, "120.01.0001", "120.01.0001", "ÖRNEK", "", "1234567890",
        EBelgeGonderildi: false, Meblag: meblag, Aratoplam: 1000m, KdvToplam: 180m, TevkifatToplam: 0m, OtvOivTutari: 0m,
        "SM1", "", SubeNo: 0);

    private static FisStokSatiri Satir(decimal tutar, decimal vergi, int satirNo = 1, string hesap = "600.01") => new(
        Guid.NewGuid(), "IRS", 7, satirNo, "STK" + satirNo, Miktar: 10m, Miktar2: 0m, Tutar: tutar, Iskonto: 0m, Masraf: 0m,
        Vergi: vergi, VergiPntr: 4, TevkifatTuru: 0, OtvOivTutari: 0m, Cins: 0, NormalIade: 0, HarDovizCinsi: 0,
        Vergisiz: false, "SM1", "", hesap, 0m, 0m, 0m);

    private static readonly Dictionary<int, string> Kdv = new() { [4] = "391.01.020" };

    [Fact]
    public void Fis_borc_alacak_dengeli_uretilir_kurus_farki_tampona_yazilir()
    {
        // Lines give 600 + 400 = 1000 net and 108 + 72 = 180 VAT, against a header of 1180.01.
        var uretim = FaturaFisUretici.Uret(Bacak(), [Satir(600m, 108m, 1), Satir(400m, 72m, 2, "600.02")], Kdv);

        Assert.True(uretim.Uretildi);
        var satirlar = uretim.Satirlar!;
        // Debit is positive and credit negative, so a balanced fiş sums to exactly zero.
        Assert.Equal(0m, satirlar.Sum(s => s.Tutar));
        Assert.Equal(1180.01m, satirlar.Single(s => s.Tur == FisSatirTuru.Cari).Tutar);
        Assert.Equal(-180m, satirlar.Single(s => s.Tur == FisSatirTuru.Kdv).Tutar);
        // The VAT row carries the 1000 net base as a negated second column and the other columns
        // as zero.
        Assert.Equal((0m, -1000m, 0m, 0m), satirlar.Single(s => s.Tur == FisSatirTuru.Kdv).Kolonlar);
        var tampon = satirlar.Single(s => s.KurFarki);
        // The 0.01 kuruş difference becomes its own credit row on the buffer account instead of
        // changing the sales rows.
        Assert.Equal((FaturaFisUretici.TamponAlacakHesabi, -0.01m), (tampon.HesapKod, tampon.Tutar));
        // Row numbers run from 0 with no gaps, in output order.
        Assert.Equal(Enumerable.Range(0, satirlar.Count), satirlar.Select(s => s.SatirNo));
        // Description uses series-order/date, with the date written as dd.MM.yyyy.
        Assert.StartsWith("Sat.fat : TEK26-42/10.03.2026/", satirlar[0].Aciklama);
    }

    /// <summary>
    /// A return invoice (NormalIade 1) and a header that does not match its lines (1250 against
    /// 1180) both fail, and the reason names the cause.
    /// </summary>
    [Theory]
    [InlineData(1180, 1, "iade")]
    [InlineData(1250, 0, "başlığı")]
    public void Uretilemeyen_fis_gerekcesini_soyler(decimal meblag, int iade, string beklenen)
    {
        var uretim = FaturaFisUretici.Uret(Bacak(meblag, iade), [Satir(1000m, 180m)], Kdv);
        Assert.False(uretim.Uretildi);
        Assert.Contains(beklenen, uretim.Gerekce);
    }

    [Fact]
    public void Mevcut_fis_uretilenle_karsilastirilir()
    {
        // Meblag is exactly 1180 here, so no buffer row is produced.
        var uretilen = FaturaFisUretici.Uret(Bacak(1180m), [Satir(1000m, 180m)], Kdv).Satirlar!;
        var mevcut = uretilen.Select(s =>
        {
            var (m3, m4, m5, m6) = s.Kolonlar;
            // The generator may leave responsibility and project codes null while stored rows hold
            // "", and the comparison must still report them as the same.
            return new FisMevcutSatir(s.SatirNo, s.HesapKod, s.Tutar, m3, m4, m5, m6, s.SorumlulukKodu ?? "", s.ProjeKodu ?? "", s.KurFarki);
        }).ToList();

        Assert.True(FaturaFisKarsilastirma.Karsilastir(mevcut, uretilen).Ayni);
        // An empty existing fiş never counts as matching.
        Assert.False(FaturaFisKarsilastirma.Karsilastir([], uretilen).Ayni);

        // Satış tutarı kaymış fiş: satırlar tutmaz, para toplamları da tutmaz.
        var kaymis = mevcut.Select(m => m.HesapKod == "600.01" ? m with { Tutar = m.Tutar + 5m } : m).ToList();
        // Shifting one sales row by 5 breaks both the row match and the money totals, and the
        // summary names the account.
        var fark = FaturaFisKarsilastirma.Karsilastir(kaymis, uretilen);
        Assert.False(fark.Ayni);
        Assert.False(fark.ParaAyni);
        Assert.Contains("600.01", fark.Ozet);
    }
}
