/*
 * Binds the Firebase section: the default service account, project, topic and delivery channel,
 * plus per-app project settings under Apps. The channel is normalised to "role" or "yerel".
 * EtkinKanal uses the configured channel and reads the licence hint only when Kanal is blank. Bul
 * and VarsayilanaDuser match app ids case-insensitively.
 */
namespace IsYeriApi.Application.Options;

public sealed class FirebaseOptions
{
    public const string SectionName = "Firebase";
    public const string YerelKanal = "yerel";
    public const string RoleKanal = "role";

    public string ServiceAccountJsonPath { get; init; } = string.Empty;
    public string ProjectId { get; init; } = string.Empty;
    public string DefaultTopic { get; init; } = "all_users";
    public string Kanal { get; init; } = string.Empty;
    public int RoleZamanAsimiSaniye { get; init; } = 10;
    /// <summary>
    /// Trimmed and compared case-insensitively, so " Role " counts as the role channel.
    /// </summary>
    public bool RoleKanali => string.Equals(Kanal?.Trim(), RoleKanal, StringComparison.OrdinalIgnoreCase);

    /// Apps:<AppId> eşlemeleri.
    public Dictionary<string, FirebaseProjeOptions> Apps { get; init; } = [];
    public string VarsayilanAppId { get; init; } = "teknosatis";

    /// Kanal ayarda yazıldıysa normalize edilmiş değeri; boşsa null (kanal belirtilmemiş).
    public string? AyardakiKanal => string.IsNullOrWhiteSpace(Kanal) ? null : (RoleKanali ? RoleKanal : YerelKanal);

    /// <summary>
    /// Example: Kanal "" with hint "ROLE" gives "role". Kanal "xyz" gives "yerel" whatever the
    /// hint, because any non-blank value other than role normalises to yerel.
    /// </summary>
    public string EtkinKanal(string? lisansIpucu) =>
        AyardakiKanal
        ?? (string.Equals(lisansIpucu?.Trim(), RoleKanal, StringComparison.OrdinalIgnoreCase) ? RoleKanal : YerelKanal);

    /// Boş ya da bilinmeyen AppId için null.
    public FirebaseProjeOptions? Bul(string? appId)
    {
        if (string.IsNullOrWhiteSpace(appId) || Apps.Count == 0) return null;
        // A linear scan is used so keys match case-insensitively; if two keys differ only in case,
        // the first one enumerated wins.
        foreach (var (k, v) in Apps)
            if (string.Equals(k, appId, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }

    /// Boş AppId ya da VarsayilanAppId varsayılan projeye düşer.
    public bool VarsayilanaDuser(string? appId) =>
        string.IsNullOrWhiteSpace(appId) || string.Equals(appId, VarsayilanAppId, StringComparison.OrdinalIgnoreCase);
}

/// Bir Firebase uygulamasının proje ayarları.
public sealed class FirebaseProjeOptions
{
    public string ServiceAccountJsonPath { get; init; } = string.Empty;
    public string ProjectId { get; init; } = string.Empty;
}
