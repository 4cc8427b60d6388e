namespace IsYeriApi.Common;

/// <summary>
/// Mikro seri şablonu: yıllı serilerde seri "{YY}" içerir (2026 → "26").
/// Üretirken çözülür.
/// </summary>
public static class SeriYili
{
    /// <summary>
    /// Matched case-insensitively by both YilliMi and Coz, so "{yy}" counts as a placeholder too.
    /// </summary>
    public const string YerTutucu = "{YY}";

    /// <summary>
    /// YY biçimi: yılın son İKİ hanesi (2026→"26").
    /// </summary>
    public static string Iki(int yil) => (yil % 100).ToString("D2");

    /// <summary>
    /// A null or empty template is treated as not yearly.
    /// </summary>
    public static bool YilliMi(string? sablon)
        => sablon?.Contains(YerTutucu, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Replaces every occurrence. For example, "DF{YY}" with year 2026 becomes "DF26". A negative
    /// year gives a value such as "-05", because % keeps the sign.
    /// </summary>
    public static string Coz(string sablon, int yil)
        => sablon.Replace(YerTutucu, Iki(yil), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yıllı seri kodunu ayırır ("DF26"→("DF", 2026)): son iki hane yıl (20YY) olur,
    /// öncesindeki karakter rakam olmamalıdır. Uymayan değer null.
    /// </summary>
    public static (string Baz, int Yil)? Ayir(string? seri)
    {
        // Null becomes empty and then fails the length check. Surrounding spaces are ignored, so "
        // DF26 " also splits.
        var t = (seri ?? "").Trim();
        // The character before the two year digits must not be a digit. "A126" is rejected rather
        // than read as base "A1" with year 2026. Codes shorter than three characters have no base
        // and return null.
        if (t.Length < 3 || !char.IsAsciiDigit(t[^1]) || !char.IsAsciiDigit(t[^2])
            || char.IsAsciiDigit(t[^3]))
            return null;
        // Always yields a year from 2000 to 2099. int.Parse cannot fail here, because both
        // characters were checked as ASCII digits.
        return (t[..^2], 2000 + int.Parse(t[^2..]));
    }

}
