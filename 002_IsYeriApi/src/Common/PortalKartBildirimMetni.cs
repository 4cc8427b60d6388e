/*
 * Builds the title, push type and body for a customer's card payment made through the portal, with
 * amounts in Turkish format.
 */
namespace IsYeriApi.Common;

public static class PortalKartBildirimMetni
{
    public const string Baslik = "Müşteri kart geçti";

    public const string PushTipi = "portal_kart_odemesi";

    public static string Govde(
        string? kim, decimal tutar, int taksit, string? makbuzSeri, int? makbuzSira)
    {
        var musteri = string.IsNullOrWhiteSpace(kim) ? "Müşteri" : kim.Trim();
        var para = tutar.ToString("N2", TrKultur);

        // Zero or one instalment reads as a single charge, and more instalments show their count.
        var (kartSozu, taksitEki) = taksit <= 1
            ? ("tek çekim ", string.Empty)
            : (string.Empty, $" ({taksit} taksit)");

        var evrakEki = EvrakEki(makbuzSeri, makbuzSira);

        return $"{musteri} — {para} TL {kartSozu}kart ödemesi yaptı{taksitEki}.{evrakEki}";
    }

    private static string EvrakEki(string? seri, int? sira)
    {
        // Without a sequence no receipt suffix is added, even when a series is given. Example:
        // 1500, 3, "A", 7 gives "... 1.500,00 TL kart ödemesi yaptı (3 taksit). (A-7)".
        if (sira is not { } tutanak) return string.Empty;

        var s = seri?.Trim();
        return string.IsNullOrEmpty(s)
            ? $" ({tutanak.ToString(TrKultur)})"
            : $" ({s}-{tutanak})";
    }

    private static readonly System.Globalization.CultureInfo TrKultur =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
