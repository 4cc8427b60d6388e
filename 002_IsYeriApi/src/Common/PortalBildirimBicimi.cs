/*
 * Provides shared Turkish-culture formatters for portal notification texts: document numbers,
 * quantities and money amounts.
 */
namespace IsYeriApi.Common;

public static class PortalBildirimBicimi
{
    private static readonly System.Globalization.CultureInfo TrKultur =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// A document number is used first, then series-sequence; a blank series falls back to the bare
    /// sequence.
    /// </summary>
    public static string EvrakNo(string? belgeNo, string? seri, int sira)
    {
        var kart = belgeNo?.Trim();
        if (!string.IsNullOrEmpty(kart))
            return kart;

        var s = seri?.Trim();
        if (!string.IsNullOrEmpty(s))
            return $"{s}-{sira}";

        return sira.ToString(TrKultur);
    }

    /// <summary>
    /// A quantity within 0.005 of a whole number prints without decimals, so 3.0 gives "3", 1234
    /// gives "1.234" and 2.5 gives "2,50".
    /// </summary>
    public static string Miktar(double miktar)
        => MiktarBicimle(miktar, Math.Abs(miktar - Math.Round(miktar)) < 0.005);

    public static string Miktar(decimal miktar)
        => miktar.ToString(
            Math.Abs(miktar - Math.Round(miktar)) < 0.005m ? "N0" : "N2", TrKultur);

    private static string MiktarBicimle(double miktar, bool tamSayi)
    {
        var bicim = tamSayi ? "N0" : "N2";
        return miktar.ToString(bicim, TrKultur);
    }

    public static string Tutar(decimal tutar)
        => tutar.ToString("N2", TrKultur);
}
