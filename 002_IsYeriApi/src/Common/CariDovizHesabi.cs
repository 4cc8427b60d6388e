using IsYeriApi.Application.Options;

namespace IsYeriApi.Common;

/// <summary>
/// Dövizli cari bakiyelerinin güncel kurla TL karşılığı ve işlem günü
/// kurlarına göre farkı.
/// </summary>
public static class CariDovizHesabi
{
    public static (decimal? Kur, decimal? TutarTl) GuncelKurla(decimal dovizBakiye, int dovizCinsi,
        PatronDovizKuru kur)
    {
        // Rate direction follows the balance sign: zero or positive reads the debit rate, negative
        // the credit rate.
        var k = kur?.Kur(dovizCinsi, dovizBakiye >= 0 ? PatronBakiyeYonu.Borc : PatronBakiyeYonu.Alacak);
        // No rate gives both results as null, never a zero amount.
        if (k is null) return (null, null);
        return (k, PatronHesapHesabi.Yuvarla(dovizBakiye * k.Value));
    }

    /// <summary>
    /// USD ve EUR için güncel kurla işlem günü TL tutarı arasındaki fark;
    /// ikisi de varsa toplanır.
    /// </summary>
    public static decimal? KarisikFark(decimal? usd, decimal? usdTl, decimal? eur, decimal? eurTl, PatronDovizKuru kur)
    {
        var usdFark = CinsFarki(usd, usdTl, cins: 1, kur);
        var eurFark = CinsFarki(eur, eurTl, cins: 2, kur);
        // Null only when neither currency can be computed; one missing side counts as 0.
        return usdFark is null && eurFark is null
            ? null : PatronHesapHesabi.Yuvarla((usdFark ?? 0) + (eurFark ?? 0));
    }

    private static decimal? CinsFarki(decimal? doviz, decimal? islemGunuTl, int cins, PatronDovizKuru kur)
    {
        if (doviz is not { } d || islemGunuTl is not { } tl) return null;
        var kur2 = kur?.Kur(cins, d >= 0 ? PatronBakiyeYonu.Borc : PatronBakiyeYonu.Alacak);
        // A missing, zero or negative rate gives no difference.
        if (kur2 is not > 0m) return null;
        // For example, 100 USD at 32.5 with 3,000 TL on the transaction day gives 3,250 - 3,000 =
        // 250.
        return d * kur2.Value - tl;
    }

    /// <summary>Tek dövizli cariyi çıkarır: bakiye cinsi ile hareketlerin cinsi aynı.</summary>
    public static int TekDovizCinsi(int? cariDovizCinsi, int? hareketMin, int? hareketMax)
    {
        // Returns 0 unless the account currency is positive and every movement shares it, as when
        // min and max both equal it.
        if (cariDovizCinsi is not > 0 || hareketMin != cariDovizCinsi || hareketMax != cariDovizCinsi)
            return 0;
        return cariDovizCinsi.Value;
    }
}
