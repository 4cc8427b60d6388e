/*
 * Binds the app version gate settings and, for one app id and platform, works out the minimum
 * version, store link, message and rejection status code. Resolve looks up a per-app entry by
 * name, ignoring case. Each non-null field of that entry replaces the top-level value, so an entry
 * only needs to set what differs.
 */
namespace IsYeriApi.Application.Options;

public sealed record ResolvedAppVersionGate(
    string MinAppVersion,
    string UpdateUrl,
    string Message,
    int RejectionStatusCode);

public sealed class AppVersionGateOptions
{
    public const string SectionName = "AppVersionGate";

    public string MinAppVersion { get; init; } = string.Empty;

    public string UpdateUrl { get; init; } = string.Empty;

    public string UpdateUrlIos { get; init; } = string.Empty;

    public string UpdateUrlWindows { get; init; } = string.Empty;

    public string Message { get; init; } = "Uygulamayı güncelleyin.";

    public int RejectionStatusCode { get; init; } = 426;

    /// <summary>Uygulama adına göre MinAppVersion / UpdateUrl* / Message /
    /// RejectionStatusCode ezilebilir.</summary>
    public Dictionary<string, AppVersionGateOverride> Apps { get; init; } = new();

    public ResolvedAppVersionGate Resolve(string appId, string platform)
    {
        var o = Bul(appId);
        if (o is null)
        {
            return new ResolvedAppVersionGate(
                MinAppVersion,
                MagazaLinki(PlatformLinki(platform, UpdateUrlIos, UpdateUrlWindows), UpdateUrl),
                Message,
                RejectionStatusCode);
        }

        // The entry's own platform link wins. The top-level platform link is used only when the
        // entry gives no general UpdateUrl. For example, an entry with UpdateUrl set but no
        // UpdateUrlIos, on platform "ios", yields that UpdateUrl and not the top-level iOS link.
        var link = PlatformLinki(platform, o.UpdateUrlIos, o.UpdateUrlWindows)
                   ?? (o.UpdateUrl is null ? PlatformLinki(platform, UpdateUrlIos, UpdateUrlWindows) : null);
        return new ResolvedAppVersionGate(
            o.MinAppVersion ?? MinAppVersion,
            MagazaLinki(link, o.UpdateUrl ?? UpdateUrl),
            o.Message ?? Message,
            o.RejectionStatusCode ?? RejectionStatusCode);
    }

    /// <summary>
    /// Platform is matched exactly and case-sensitively, so "iOS" or any other value gets no
    /// platform link.
    /// </summary>
    private static string? PlatformLinki(string platform, string? iosLink, string? windowsLink) =>
        platform switch
        {
            "ios" => iosLink,
            "windows" => windowsLink,
            _ => null
        };

    /// <summary>
    /// A blank platform link falls back to the general link, and a missing general link becomes an
    /// empty string.
    /// </summary>
    private static string MagazaLinki(string? platformLinki, string? genelLink) =>
        string.IsNullOrWhiteSpace(platformLinki) ? genelLink ?? string.Empty : platformLinki;

    private AppVersionGateOverride? Bul(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId) || Apps.Count == 0)
        {
            return null;
        }

        // The dictionary is scanned rather than indexed so that keys match appId ignoring case;
        // for example "Mobil" finds an entry named "mobil".
        foreach (var (ad, ayar) in Apps)
        {
            if (string.Equals(ad, appId, StringComparison.OrdinalIgnoreCase))
            {
                return ayar;
            }
        }

        return null;
    }
}

/// <summary>Apps altındaki uygulamanın yalnız verdiğiyle geçer; verilmeyen üst kuraldan okunur.</summary>
public sealed class AppVersionGateOverride
{
    public string? MinAppVersion { get; init; }
    public string? UpdateUrl { get; init; }
    public string? UpdateUrlIos { get; init; }
    public string? UpdateUrlWindows { get; init; }
    public string? Message { get; init; }
    public int? RejectionStatusCode { get; init; }
}
