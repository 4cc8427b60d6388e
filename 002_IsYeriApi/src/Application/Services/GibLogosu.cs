/*
 * Loads the embedded PNG resource named by KaynakAdi once, on the first read of Bayt, and caches
 * its bytes; Bayt is null when the resource is absent.
 */
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Application.Services;

internal static class GibLogosu
{
    internal const string KaynakAdi = "IsYeriApi.Belge.gib_logo.png";

    private static readonly Lazy<byte[]?> _bayt = new(() =>
    {
        using var akis = typeof(GibLogosu).Assembly
            .GetManifestResourceStream(KaynakAdi);
        if (akis is null) return null;
        using var tampon = new MemoryStream();
        akis.CopyTo(tampon);
        return tampon.ToArray();
    });

    public static byte[]? Bayt => _bayt.Value;
}
