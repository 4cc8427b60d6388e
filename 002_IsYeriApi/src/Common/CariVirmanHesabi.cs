namespace IsYeriApi.Common;

/// <summary>
/// Müşteri-tedarikçi cari virmanının saf hesabı. HTTP/DB yok.
/// </summary>
public static class CariVirmanHesabi
{
    /// <summary>
    /// Virman evrağının serisi.
    /// </summary>
    public const string Seri = "X";

    /// <summary>
    /// Virman evrağının evrak tipi.
    /// </summary>
    public const int EvrakTipi = 33;

    /// <summary>
    /// Açıklama verilmediğinde kullanılan varsayılan ibare.
    /// </summary>
    public const string VarsayilanAciklama = "120-320 AKTARIM";

    /// <summary>
    /// Müşteri carisi kod öneki.
    /// </summary>
    public const string MusteriOnEki = "120";

    /// <summary>
    /// Tedarikçi carisi kod öneki.
    /// </summary>
    public const string TedarikciOnEki = "320";

    /// <summary>
    /// Evrak açıklamasının azami karakter sayısı.
    /// </summary>
    public const int AciklamaMaksKarakter = 127;

    public const int TekrarPenceresiDakika = 15;

    public const string YonOtomatik = "otomatik";
    public const string YonMusteriAlacak = "musteri-alacak";
    public const string YonMusteriBorc = "musteri-borc";

    /// <summary>
    /// Virman tutarının üst sınırı.
    /// </summary>
    public const decimal TutarUstSinir = 999999999.99m;

    /// <summary>
    /// Kırpılmış kod <see cref="MusteriOnEki"/> ile başlıyorsa müşteri kodudur.
    /// </summary>
    public static bool MusteriKoduMu(string kod) =>
        !string.IsNullOrWhiteSpace(kod) && kod.Trim().StartsWith(MusteriOnEki, StringComparison.Ordinal);

    public static bool TedarikciKoduMu(string kod) =>
        !string.IsNullOrWhiteSpace(kod) && kod.Trim().StartsWith(TedarikciOnEki, StringComparison.Ordinal);

    /// <summary>
    /// Boş yön otomatik sayılır; geçersiz yön null döner.
    /// </summary>
    public static string? YonuCoz(string? yon)
    {
        if (string.IsNullOrWhiteSpace(yon))
            return YonOtomatik;

        // Matching is case-insensitive; the normalised lowercase form is returned.
        var k = yon.Trim().ToLowerInvariant();
        return k is YonOtomatik or YonMusteriAlacak or YonMusteriBorc ? k : null;
    }

    /// <summary>
    /// Bakiyeler ters işaretliyse yönü döner: müşteri bakiyesi pozitif ve tedarikçi bakiyesi negatifse true,
    /// tersiyse false; aksi hâlde null.
    /// </summary>
    public static bool? OtomatikYon(decimal musteriBakiye, decimal tedarikciBakiye)
    {
        // Zero on either side, or both balances with the same sign, gives null: there is nothing
        // to offset.
        if (musteriBakiye > 0m && tedarikciBakiye < 0m) return true;
        if (musteriBakiye < 0m && tedarikciBakiye > 0m) return false;
        return null;
    }

    /// <summary>
    /// Mahsup edilebilecek tutar: seçilen yöndeki iki büyüklükten küçüğü, kuruşa aşağı yuvarlanır;
    /// pozitif değilse 0.
    /// </summary>
    public static decimal NetlestirmeTutari(decimal musteriBakiye, decimal tedarikciBakiye, bool musteriAlacak)
    {
        // Both values are turned into positive magnitudes for the chosen direction; a side with
        // the wrong sign becomes negative and the result falls to 0.
        var musteriMagnitudu = musteriAlacak ? musteriBakiye : -musteriBakiye;
        var tedarikciMagnitudu = musteriAlacak ? -tedarikciBakiye : tedarikciBakiye;
        var tutar = Math.Min(musteriMagnitudu, tedarikciMagnitudu);
        if (tutar <= 0m)
            return 0m;
        // Floor after scaling cuts to whole kuruş, e.g. min(150.567, 200) gives 150.56, never
        // rounding up beyond a balance.
        return Math.Floor(tutar * 100m) / 100m;
    }

    /// <summary>Tutarı sıfırdan uzağa doğru kuruşa yuvarlar.</summary>
    public static decimal Kurus(decimal tutar) =>
        Math.Round(tutar, 2, MidpointRounding.AwayFromZero);

    public static string EvrakNo(string seri, int sira) => $"{seri}-{sira}";
}
