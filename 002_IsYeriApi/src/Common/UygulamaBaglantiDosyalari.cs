/*
 * Builds the texts of the two app-link association files from the options. Olustur resolves the
 * Android and iOS entries through the options type and passes them to AssetLinksMetni and
 * AasaMetni. Both writers assemble JSON by hand with fixed indentation and '\n' line endings, and
 * every variable value goes through Js so that quotes and backslashes are escaped.
 */
using System.Text.Json;

namespace IsYeriApi.Common;

/// <summary>
/// Android App Links (/.well-known/assetlinks.json) ve iOS Universal Links (/.well-known/apple-app-site-association)
/// dosyalarının metni. JSON sabit girintiyle elle yazılır; değerler <see cref="JsonSerializer"/> ile kaçırılır.
/// </summary>
public sealed record UygulamaBaglantiDosyalari(string AssetLinks, string AppleAppSiteAssociation)
{
    /// <summary>
    /// Relation string written into every assetlinks entry's relation array.
    /// </summary>
    private const string Iliski = "delegate_permission/common.handle_all_urls";

    public static UygulamaBaglantiDosyalari Olustur(IsYeriApi.Application.Options.UygulamaBaglantilariOptions o)
        => new(
            AssetLinksMetni(IsYeriApi.Application.Options.UygulamaBaglantilariOptions.AndroidCoz(o)),
            AasaMetni(IsYeriApi.Application.Options.UygulamaBaglantilariOptions.IosCoz(o)));

    /// <summary>Her paket adı ve imza parmak izleri için bir assetlinks.json kaydı; kayıt yoksa boş dizi.</summary>
    internal static string AssetLinksMetni(IReadOnlyList<(string PackageName, IReadOnlyList<string> Parmakizleri)> kayitlar)
    {
        // With no entries the result is an empty JSON array, not an empty string.
        if (kayitlar.Count == 0) return "[]";
        var sb = new System.Text.StringBuilder();
        sb.Append("[\n");
        for (var i = 0; i < kayitlar.Count; i++)
        {
            var (pkg, fp) = kayitlar[i];
            sb.Append("  {\n");
            sb.Append("    \"relation\": [").Append(Js(Iliski)).Append("],\n");
            sb.Append("    \"target\": {\n");
            sb.Append("      \"namespace\": \"android_app\",\n");
            sb.Append("      \"package_name\": ").Append(Js(pkg)).Append(",\n");
            sb.Append("      \"sha256_cert_fingerprints\": [\n");
            for (var j = 0; j < fp.Count; j++)
                sb.Append("        ").Append(Js(fp[j])).Append(j < fp.Count - 1 ? ",\n" : "\n");
            sb.Append("      ]\n");
            sb.Append("    }\n");
            sb.Append(i < kayitlar.Count - 1 ? "  },\n" : "  }\n");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>Verilen uygulama kimlikleri için /ac/ altındaki derin bağlantıları kapsayan apple-app-site-association metni.</summary>
    internal static string AasaMetni(IReadOnlyList<string> uygulamaKimlikleri)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("{\n");
        sb.Append("  \"applinks\": {\n");
        // Without app IDs the file still contains the applinks object, with an empty details
        // array.
        if (uygulamaKimlikleri.Count == 0)
        {
            sb.Append("    \"details\": []\n");
        }
        else
        {
            sb.Append("    \"details\": [\n");
            sb.Append("      {\n");
            sb.Append("        \"appIDs\": [\n");
            for (var i = 0; i < uygulamaKimlikleri.Count; i++)
                sb.Append("          ").Append(Js(uygulamaKimlikleri[i])).Append(i < uygulamaKimlikleri.Count - 1 ? ",\n" : "\n");
            sb.Append("        ],\n");
            sb.Append("        \"components\": [\n");
            // The three patterns match paths with one, two or three segments under /ac/. The
            // comment keys are part of the served JSON.
            sb.Append("          { \"/\": \"/ac/*\",     \"comment\": \"deep links — tek segment (cariler, stoklar, teklifler, ...)\" },\n");
            sb.Append("          { \"/\": \"/ac/*/*\",   \"comment\": \"iki segment\" },\n");
            sb.Append("          { \"/\": \"/ac/*/*/*\", \"comment\": \"uc segment — teklif/{seri}/{sira}, orn /ac/teklif/A/1234\" }\n");
            sb.Append("        ]\n");
            sb.Append("      }\n");
            sb.Append("    ]\n");
        }
        sb.Append("  }\n");
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Serializing a string gives a quoted JSON literal with escapes, so a value containing a quote
    /// comes back wrapped in quotes with that quote escaped.
    /// </summary>
    private static string Js(string s) => JsonSerializer.Serialize(s);
}
