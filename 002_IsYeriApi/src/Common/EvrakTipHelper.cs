namespace IsYeriApi.Common;

/// <summary>
/// EvrkTipi sayısal değerini Türkçe görünen ada çevirir.
/// Bilinmeyen tipler sayı olarak döner.
/// </summary>
public static class EvrakTipHelper
{
    /// <summary>
    /// Unmapped codes return their digits, for example 7 gives "7", and null gives an empty string,
    /// so callers always get text.
    /// </summary>
    public static string ToDisplayName(int? tip) => tip switch
    {
        1 => "Satış İrsaliyesi",
        3 => "Alış Faturası",
        4 => "Satış Faturası",
        13 => "Alış İrsaliyesi",
        _ => tip?.ToString() ?? string.Empty
    };
}
