/*
 * Builds the push title and one-line body for an issued collection receipt, with amounts in
 * Turkish grouping and decimal comma.
 */
namespace IsYeriApi.Common;

public static class MakbuzBildirimMetni
{
    public const string Baslik = "Makbuz düzenlendi";

    public static string? CinsSozcugu(int? cinsi) => cinsi switch
    {
        0  => "nakit",
        1  => "çek",
        2  => "senet",
        3  => "firma çeki",
        5  => "dekont",
        17 => "havale",
        19 => "kredi kartı",
        41 => "firma kredi kartı",
        _  => null
    };

    /// <summary>
    /// An unknown or null payment kind just drops the kind word. Example: 1234.5, kind 17, series "
    /// A " and 12 give "... 1.234,50 TL havale tahsilat makbuzu kesildi. (A-12)".
    /// </summary>
    public static string Govde(string baslik, decimal tutar, int? tekCinsi, string? seri, int sira)
    {
        var cinsSozcugu = CinsSozcugu(tekCinsi);
        var cinsEki = cinsSozcugu is null ? string.Empty : cinsSozcugu + " ";
        var evrak = string.IsNullOrWhiteSpace(seri)
            ? sira.ToString(FiyatlamaBildirimKurali.TrKultur)
            : $"{seri!.Trim()}-{sira}";
        var para = tutar.ToString("N2", FiyatlamaBildirimKurali.TrKultur);
        return $"{baslik} — {para} TL {cinsEki}tahsilat makbuzu kesildi. ({evrak})";
    }
}
