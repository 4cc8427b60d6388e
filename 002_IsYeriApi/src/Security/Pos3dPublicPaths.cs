/*
 * Holds the 3D Secure return and webhook paths that the gates exempt. Muaf matches the two fixed
 * paths exactly and the success and error prefixes by their start, ignoring case, and returns
 * false for a null or empty path.
 */
namespace IsYeriApi.Security;

/// <summary>
/// 3D Secure tarayıcı dönüş / webhook path'leri — kapılardan muaf tutulan yollar.
/// </summary>
public static class Pos3dPublicPaths
{
    public const string Donus = "/pos/odeme/3d-donus";
    public const string Webhook = "/pos/odeme/3d-webhook";
    private const string TamamOnek = "/pos/odeme/3d-tamam/";
    private const string HataOnek = "/pos/odeme/3d-hata/";

    public static bool Muaf(string? path) =>
        !string.IsNullOrEmpty(path)
        && (path.Equals(Donus, StringComparison.OrdinalIgnoreCase)
            || path.Equals(Webhook, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(TamamOnek, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(HataOnek, StringComparison.OrdinalIgnoreCase));
}
