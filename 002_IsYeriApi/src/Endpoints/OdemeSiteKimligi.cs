/*
 * Builds branding data from the marka and satici options, then renders HTML fragments from it: a
 * title suffix, a logo or name, a footer and a contact block. Each fragment escapes its values
 * through Kacis and skips null parts.
 */
using System.Text;
using IsYeriApi.Application.Options;

namespace IsYeriApi.Endpoints;

internal sealed record OdemeSiteKimligi(string? KisaAd, string? TamAd, string? LogoUrl, string? Tel, string? Email)
{
    public static OdemeSiteKimligi Coz(MarkaOptions? marka, SaticiOptions? satici)
    {
        // A null marka falls back to default options so the resolvers below still run.
        marka ??= new MarkaOptions();
        return new(
            KisaAd: marka.KisaAdCoz(),
            TamAd: marka.TamAdCoz(satici),
            LogoUrl: Dolu(marka.OdemeLogoUrl),
            Tel: Dolu(satici?.Tel),
            Email: Dolu(satici?.Email));
    }

    public string BaslikSoneki() => KisaAd is null ? "" : " — " + Kacis(KisaAd);

    /// <summary>
    /// Uses an img tag when a logo URL is set, otherwise a span with the name, and returns empty
    /// when no name exists.
    /// </summary>
    public string LogoHtml()
        => LogoUrl is not null
            ? "<img class=\"brand-logo\" src=\"" + Kacis(LogoUrl) + "\"" + " alt=\"" + Kacis(TamAd ?? KisaAd ?? "") + "\" />"
            : (KisaAd ?? TamAd) is { } ad ? "<span class=\"brand-ad\">" + Kacis(ad) + "</span>" : "";

    public string AltBilgi()
    {
        // Keeps the TamAd, Email, Tel order, so a missing email gives "name — phone".
        var parcalar = new[] { TamAd, Email, Tel }.Where(p => p is not null).Select(p => Kacis(p!)).ToList();
        return parcalar.Count == 0 ? "© 2026" : "© 2026 " + string.Join(" — ", parcalar);
    }

    public string IletisimHtml()
    {
        if (Tel is null && Email is null) return "";
        var b = new StringBuilder("<p class=\"hint\" style=\"margin-top:14px;\">Sorularınız için: ");
        if (Tel is not null) b.Append("<strong>").Append(Kacis(Tel)).Append("</strong>");
        if (Tel is not null && Email is not null) b.Append("<br>");
        if (Email is not null) b.Append(Kacis(Email));
        return b.Append("</p>").ToString();
    }

    /// <summary>
    /// Ampersand goes first, or the "&amp;lt;" added later would become "&amp;amp;lt;".
    /// </summary>
    internal static string Kacis(string s)
        => s.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// " x " becomes "x" and "  " becomes null, so blank settings count as absent.
    /// </summary>
    private static string? Dolu(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
