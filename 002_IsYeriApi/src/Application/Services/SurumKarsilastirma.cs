namespace IsYeriApi.Application.Services;

/// <summary>
/// Sürüm damgası ("1.2.31+commit/build") ile lisans sunucusunun yayınladığı sürümü ("1.2.32")
/// karşılaştırır.
/// </summary>
public static class SurumKarsilastirma
{
    /// <summary>Yayınlanan sürüm bu kurulumunkinden yeniyse true; biri okunamazsa false.</summary>
    public static bool GuncellemeVar(string? mevcutDamga, string? yayinSurumu)
        => Surum(mevcutDamga) is { } mevcut && Surum(yayinSurumu) is { } yayin && yayin > mevcut;

    /// <summary>Damganın okunaklı hâli: "1.2.31 (commit)".</summary>
    public static string Gosterim(string? damga)
    {
        if (string.IsNullOrWhiteSpace(damga))
            return "?";
        var arti = damga.IndexOf('+');
        if (arti < 0)
            return damga.Trim();
        var commit = damga[(arti + 1)..].Split('/')[0];
        return damga[..arti] + (commit.Length == 0 ? "" : " (" + commit + ")");
    }

    private static Version? Surum(string? metin)
    {
        var cekirdek = (metin ?? "").Trim().TrimStart('v', 'V').Split('+', '-', ' ')[0];
        return Version.TryParse(cekirdek, out var v) ? v : null;
    }
}
