/*
 * Resolves mobile app link settings into two lists: Android packages with their SHA-256
 * fingerprints, and iOS app identifiers prefixed with a team id. Both resolvers trim values, drop
 * blanks and fall back to the built-in product package lists when none are configured.
 * MarkaOptions treats a non-empty result on either platform as proof that links are configured.
 */
namespace IsYeriApi.Application.Options;
public sealed class UygulamaBaglantilariOptions
{
    public List<AndroidUygulamaBaglantisi>? Android { get; set; }
    public IosUygulamaBaglantisi? Ios { get; set; }
    public static readonly IReadOnlyList<string> UrunAndroidPaketleri =
    [
        "com.caltavex.saha",
        "com.caltavex.saha.debug"
    ];

    public static readonly IReadOnlyList<string> UrunIosPaketleri =
    [
        "com.caltavex.saha",
        "com.caltavex.saha.debug"
    ];

    public static IReadOnlyList<(string Paket, IReadOnlyList<string> Sha256)> AndroidCoz(
        UygulamaBaglantilariOptions? o)
    {
        // Configured entries replace the product list. The fallback pairs each product package
        // with no fingerprints, and the filter that follows drops entries without a fingerprint,
        // so the fallback always resolves to an empty list.
        IEnumerable<(string Paket, IReadOnlyList<string> Sha256)> liste = o?.Android is { Count: > 0 }
            ? o.Android.Select(a => (
                Paket: a?.Paket?.Trim() ?? "",
                Sha256: (IReadOnlyList<string>)Temiz(a?.Sha256)))
            : UrunAndroidPaketleri.Select(p => (p, (IReadOnlyList<string>)Array.Empty<string>()));
        // For example, an entry with package "x" and Sha256 [" ", ""] is dropped, because Temiz
        // leaves it no fingerprints.
        return liste.Where(a => a.Paket.Length > 0 && a.Sha256.Count > 0).ToList();
    }

    public static IReadOnlyList<string> IosCoz(UygulamaBaglantilariOptions? o)
    {
        var takim = o?.Ios?.TakimKimligi?.Trim();
        // Without a team id, iOS resolves to nothing even when packages are listed.
        if (string.IsNullOrEmpty(takim))
            return Array.Empty<string>();
        // Falls back to the product package list when none are configured. Example: team "T1" with
        // the default list gives "T1.com.caltavex.saha" and "T1.com.caltavex.saha.debug".
        var paketler = o!.Ios!.Paketler is { Count: > 0 } p ? Temiz(p) : (IReadOnlyList<string>)UrunIosPaketleri;
        return paketler.Select(x => takim + "." + x).ToList();
    }
    /// <summary>
    /// Trims each value and drops null, empty and whitespace entries; a null sequence gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> Temiz(IEnumerable<string>? degerler) =>
        (degerler ?? Array.Empty<string>()).Select(d => d?.Trim() ?? "").Where(d => d.Length > 0).ToList();
}

public sealed class AndroidUygulamaBaglantisi
{
    public string? Paket { get; set; }
    public List<string>? Sha256 { get; set; }
}

public sealed class IosUygulamaBaglantisi
{
    public string? TakimKimligi { get; set; }
    public List<string>? Paketler { get; set; }
}
