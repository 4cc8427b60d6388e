/*
 * Resolves the central Mikro database name from configuration, falling back to MikroDesktop when
 * the value is missing or invalid. It builds bracket-quoted [db].dbo.[object] names from that
 * name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Common;

public static class MikroMerkeziVeritabani
{
    public const string Anahtar = "Kurulum:MerkeziVeritabani";
    public const string Varsayilan = "MikroDesktop";

    /// <summary>
    /// The name must start with a letter or underscore and be at most 127 characters long.
    /// </summary>
    private static readonly Regex GecerliAd = new(@"^[A-Za-z_][A-Za-z0-9_$#@.\- ]{0,126}$", RegexOptions.Compiled);

    public static bool GecerliMi([NotNullWhen(true)] string? ad) =>
        !string.IsNullOrWhiteSpace(ad) && GecerliAd.IsMatch(ad.Trim());

    public static string Adi(IConfiguration? yapilandirma)
    {
        var ad = yapilandirma?[Anahtar]?.Trim();
        return GecerliMi(ad) ? ad : Varsayilan;
    }

    public static string Nesne(IConfiguration? yapilandirma, string nesneAdi) =>
        Nesne(Adi(yapilandirma), nesneAdi);

    public static string Nesne(string? veritabani, string nesneAdi)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nesneAdi);
        var vt = GecerliMi(veritabani) ? veritabani.Trim() : Varsayilan;
        // Doubling ] escapes it inside brackets, so "a]b" becomes [a]]b].
        return $"[{vt.Replace("]", "]]")}].dbo.[{nesneAdi.Trim().Replace("]", "]]")}]";
    }
}
