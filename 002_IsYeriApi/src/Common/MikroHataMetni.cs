/*
 * Appends a shortened Mikro error message to a base error text while keeping the whole result
 * within a length limit, 500 by default. Ozetle collapses whitespace, strips the document header,
 * the failed-result marker and the generic trailing phrase, then truncates. Ekle calls it only
 * when enough room remains after the base text and label.
 */
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

public static class MikroHataMetni
{
    public const int SonHataSiniri = 500;
    private const string Etiket = " Mikro: ";
    private const RegexOptions Secenek = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;
    private static readonly Regex Bosluk = new(@"\s+", RegexOptions.CultureInvariant);
    private static readonly Regex EvrakBasligi = new(@"^Evrak Tarihi\s*:.*?Evrak S[ıiIİ]ra\s*:\s*\S+\s*", Secenek);
    private static readonly Regex IslemSonucu = new(@"[İIıi][şŞsS]lem sonucu\s*:\s*Ba[şŞsS]ar[ıiIİ]s[ıiIİ]z\s*,?", Secenek);
    private static readonly Regex GenelSon = new(@"[\s,]*G[öÖoO]nderim [iİıI][şŞsS]lemi yap[ıiIİ]lamad[ıiIİ]\.?\s*$", Secenek);

    public static string Ekle(string temel, string? mikroMesaji, int sinir = SonHataSiniri)
    {
        // Example: with limit 500, a 400-character base and the 8-character label leave 92. Below
        // 20, the base is returned unchanged.
        var kalan = sinir - temel.Length - Etiket.Length;
        if (kalan < 20)
            return temel;
        var ozet = Ozetle(mikroMesaji, kalan);
        return ozet is null ? temel : temel + Etiket + ozet;
    }

    public static string? Ozetle(string? ham, int azami)
    {
        if (string.IsNullOrWhiteSpace(ham))
            return null;
        var metin = Bosluk.Replace(ham, " ").Trim();
        metin = EvrakBasligi.Replace(metin, "");
        metin = IslemSonucu.Replace(metin, " ");
        metin = GenelSon.Replace(metin, "");
        // Removals leave doubled spaces and stray edge commas, so the text is cleaned a second
        // time.
        metin = Bosluk.Replace(metin, " ").Trim().Trim(',').Trim();
        if (metin.Length == 0)
            return null;
        if (metin.Length > azami)
            return metin.Substring(0, Math.Max(azami, 2) - 1).TrimEnd() + "…";
        return metin;
    }
}
