/*
 * Locates a customer's `<id>.svg` logo under the web root.
 */
namespace IsYeriApi.Common;

public static class MusteriLogoDosyasi
{
    public const string Klasor = "logo_musteri";

    public static string Yol(string webRoot, int kullaniciId)
        => Path.Combine(webRoot, Klasor, $"{kullaniciId}.svg");

    /// <summary>
    /// File-system and path errors are reported as "not present" instead of being thrown.
    /// </summary>
    public static bool Var(string webRoot, int kullaniciId)
    {
        try { return System.IO.File.Exists(Yol(webRoot, kullaniciId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// Falls back to `&lt;contentRoot&gt;/wwwroot` when no web root path is set.
    /// </summary>
    public static string WebKoku(string? webRootPath, string contentRootPath)
        => webRootPath ?? Path.Combine(contentRootPath, "wwwroot");
}
