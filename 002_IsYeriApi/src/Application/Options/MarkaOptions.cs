/*
 * Holds branding settings bound from the "Marka" configuration section and resolves display names
 * from them, treating blank text as missing. Oku binds the section or returns an empty instance,
 * and the name resolvers fall back from a title to a second source. ElleKurulumEksikleri lists
 * required keys that are still blank on a manually installed server, while product installs skip
 * the check. ElleKurulumEksikUyarisi turns that list into one warning sentence and adds a
 * deep-link note when no app links resolve.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;
public sealed class MarkaOptions
{
    public const string SectionName = "Marka";
    public const string UrunSatisUygulamaAdi = "Gümrah Saha";

    public string? FirmaKodu { get; set; }
    public string? Ad { get; set; }
    public string? Renk { get; set; }
    public string? LogoUrl { get; set; }
    public string? KisaUnvan { get; set; }
    public string? TamUnvan { get; set; }
    public string? OdemeLogoUrl { get; set; }
    public string? PortalUygulamaAdi { get; set; }
    public string? SatisUygulamaAdi { get; set; }
    public UygulamaBaglantilariOptions? UygulamaBaglantilari { get; set; }
    /// <summary>
    /// Returns the trimmed KisaUnvan, or the trimmed Ad when the short title is null or whitespace,
    /// and null when both are blank.
    /// </summary>
    public string? KisaAdCoz() => Dolu(KisaUnvan) ?? Dolu(Ad);
    /// <summary>
    /// The seller's Unvan is used only when TamUnvan is blank, and a null seller then gives null.
    /// </summary>
    public string? TamAdCoz(SaticiOptions? satici) =>
        Dolu(TamUnvan) ?? Dolu(satici?.Unvan);
    /// <summary>
    /// A null configuration or an absent section yields a fresh instance with every property null,
    /// so callers never receive null.
    /// </summary>
    public static MarkaOptions Oku(IConfiguration? yapilandirma) =>
        yapilandirma?.GetSection(SectionName).Get<MarkaOptions>() ?? new();

    /// <summary>
    /// Returns entries shaped as "Marka:&lt;property&gt;" so the warning can print them as
    /// configuration paths; product installs get an empty list at once.
    /// </summary>
    public static IReadOnlyList<string> ElleKurulumEksikleri(MarkaOptions marka, bool urunKurulumu)
    {
        if (urunKurulumu) return [];
        var eksik = new List<string>();
        // Links count as present if either platform resolves at least one entry. AndroidCoz keeps
        // only entries that have a package and a fingerprint, and IosCoz needs a team id, so
        // Android packages without fingerprints still count as missing.
        if (UygulamaBaglantilariOptions.AndroidCoz(marka.UygulamaBaglantilari).Count == 0
            && UygulamaBaglantilariOptions.IosCoz(marka.UygulamaBaglantilari).Count == 0)
            eksik.Add("Marka:" + nameof(MarkaOptions.UygulamaBaglantilari));

        // Each of these five keys is reported when it is null, empty or whitespace, in the order
        // listed.
        foreach (var (ad, deger) in new (string Ad, string? Deger)[]
                 {
                     (nameof(KisaUnvan), marka.KisaUnvan),
                     (nameof(TamUnvan), marka.TamUnvan),
                     (nameof(OdemeLogoUrl), marka.OdemeLogoUrl),
                     (nameof(PortalUygulamaAdi), marka.PortalUygulamaAdi),
                     (nameof(SatisUygulamaAdi), marka.SatisUygulamaAdi)
                 })
            if (Dolu(deger) is null) eksik.Add("Marka:" + ad);

        return eksik;
    }

    public static string? ElleKurulumEksikUyarisi(MarkaOptions marka, bool urunKurulumu)
    {
        var eksik = ElleKurulumEksikleri(marka, urunKurulumu);
        // An empty list, which includes every product install, means there is nothing to warn
        // about and is signalled by null.
        if (eksik.Count == 0) return null;

        // The deep-link note is added only when the links entry itself is missing, matched by the
        // exact string built in ElleKurulumEksikleri.
        var deepLinkNotu = eksik.Contains("Marka:" + nameof(MarkaOptions.UygulamaBaglantilari))
            ? " Deep link doğrulama dosyaları (/.well-known/assetlinks.json, apple-app-site-association) HİÇBİR uygulama yayınlamıyor: uygulamaların https://.../ac/... linkleri doğrulanmaz ve tarayıcıda açılır."
            : "";
        return "Marka ayarı eksik — bu sunucu ürün kurulumu DEĞİL (elle kurulmuş), ama şu anahtarlar yazılmamış: "
               + string.Join(", ", eksik) + "." + deepLinkNotu
               + " /odeme sayfasının adı/logosu, giriş uyarıları ve Portal "
               + "davet/şifre yenileme metinleri nötr adlara düşer. Marka bölümünü appsettings.json'a yazıp servisi yeniden başlatın (deep link dosyaları açılışta bir kez üretilir).";
    }
    /// <summary>
    /// Turns whitespace-only text into null so the ?? chains fall through, and otherwise trims the
    /// value.
    /// </summary>
    private static string? Dolu(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
