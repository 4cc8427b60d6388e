using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// PDF'e basılan logo ve kaşe görseli için ortak yerleşim kuralı.
///
/// Oran korunur: <see cref="GorselKutusu"/> genişliği bağlar, yükseklik ise genişliğin
/// <see cref="BoyTavaniOrani"/> katıyla sınırlanır.
/// </summary>
public static class BelgeGorseli
{
    /// <summary>Boy tavanı, bağlandığı genişliğin katı olarak.</summary>
    public const float BoyTavaniOrani = 1.5f;

    /// <summary>SVG dosyaları için savunma amaçlı azami boyut (4 MB).</summary>
    private const int SvgAzamiBayt = 4 * 1024 * 1024;

    /// <summary>SVG rasterleştirilirken uzun kenarın piksel sayısı.</summary>
    public const int RasterUzunKenarPiksel = 1600;

    /// <summary>
    /// Width is fixed and height may grow to 1.5 times it, so a 80 pt box allows at most 120 pt of
    /// height.
    /// </summary>
    public static IContainer GorselKutusu(this IContainer kap, float genislik)
        => kap.Width(genislik).MaxHeight(genislik * BoyTavaniOrani);

    /// <summary>
    /// İsteğe bağlı günlük; atanmazsa uyarılar yazılmaz.
    /// </summary>
    public static Microsoft.Extensions.Logging.ILogger? Gunluk { get; set; }

    /// <summary>
    /// Dosya çizilebiliyorsa yolunu, değilse null döner. Sonuç, dosyanın damgası ve boyutuyla
    /// önbelleğe alınır; çözülemeyen görsel için uyarı yazılır.
    /// </summary>
    public static string? CizilebilirYol(string? yol)
    {
        // A null or blank path returns null without touching the cache or the file system.
        if (string.IsNullOrWhiteSpace(yol)) return null;

        DateTime damga;
        long boyut;
        try
        {
            var bilgi = new FileInfo(yol);
            // Kısa ömürlü dosya race'i (logo silindi ama <img> hâlâ gösterilebilir): atlayalım, belgeyi öldürmeyelim.
            if (!bilgi.Exists) return null;
            damga = bilgi.LastWriteTimeUtc;
            boyut = bilgi.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        // A cached verdict is reused only while both last-write time and length match, so a
        // replaced file is checked again.
        if (Onbellek.TryGetValue(yol, out var bilinen) && bilinen.Damga == damga && bilinen.Boyut == boyut)
        {
            // Failed checks are cached too, so a broken file is not reopened for every document.
            if (!bilinen.Tamam) return null; // yenisi yüklenince damga değişir ve bu satır geçerli olmaz
            return yol;
        }

        var (tamam, sebep) = Cozuluyor(yol);
        // The result is stored before logging, so the warning appears once per file stamp and size
        // rather than on every call.
        Onbellek[yol] = (damga, boyut, tamam);

        if (!tamam)
        {
            Gunluk?.LogWarning(
                "Belge görseli ÇÖZÜLEMEDİ, atlandı — {Yol} ({Kb} KB): {Sebep} Belge bu görsel olmadan üretildi. Dosya bozuk/kesik olabilir (yarım deploy, yedekten geri yükleme, elle kopyalama); yeniden yükleyin: PUT /firma/logo ya da PUT /firma/kase/<tur>.",
                yol, boyut / 1024, sebep ?? "görsel açılamadı.");
        }
        return tamam ? yol : null;
    }

    /// <summary>Görselin açılıp açılamadığını dener; SVG'de boyut sınırı ve içerik doğrulaması da yapılır.</summary>
    private static (bool Tamam, string? Sebep) Cozuluyor(string yol)
    {
        try
        {
            if (SvgMi(yol))
            {
                var bayt = File.ReadAllBytes(yol);
                // 4 MB is 4,194,304 bytes, and the whole file is read before the check.
                if (bayt.Length > SvgAzamiBayt) return (false, $"SVG çok büyük ({bayt.Length / 1024} KB).");
                return IsYeriApi.Common.SvgGorsel.Dogrula(bayt, out var sebep) ? (true, null) : (false, sebep);
            }
            // The image is decoded only to prove it opens, and the loaded object is discarded.
            QuestPDF.Infrastructure.Image.FromFile(yol);
            return (true, null);
        }
        catch { return (false, null); }
    }

    /// <summary>Dosya uzantısı .svg ise true döner.</summary>
    public static bool SvgMi(string yol)
        => yol.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SVG ise vektör olarak, değilse raster görsel olarak basar.
    /// </summary>
    public static void GorselCiz(this IContainer kap, string yol)
    {
        if (SvgMi(yol)) kap.Svg(yol);
        else kap.Image(yol);
    }

    /// <summary>
    /// Önceden yüklenmiş görseli basar.
    /// </summary>
    public static void GorselCiz(this IContainer kap, OnYukluGorsel gorsel)
        => gorsel.Ciz(kap);

    /// <summary>
    /// SVG'yi PNG'ye çevirir. Sonuç yol başına önbelleğe alınır ve dosyanın damgası ya da
    /// boyutu değişince yeniden üretilir.
    /// </summary>
    internal static byte[]? SvgRastere(string yol)
    {
        DateTime damga;
        long boyut;
        try
        {
            var bilgi = new FileInfo(yol);
            if (!bilgi.Exists) return null;
            damga = bilgi.LastWriteTimeUtc;
            boyut = bilgi.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        // This uses the same stamp-and-size rule as the check cache. A failed rasterisation is
        // never stored, so it is retried on every call.
        if (RasterOnbellegi.TryGetValue(yol, out var onbellekte)
            && onbellekte.Damga == damga && onbellekte.Boyut == boyut)
            return onbellekte.Png;

        // Yerleşim için SVG'nin kendi en/boy oranı kullanılır.
        var kunye = IsYeriApi.Common.SvgGorsel.Olculer(yol);
        // The negated comparison also rejects NaN. A null, zero, negative or infinite ratio
        // returns null, and the caller then draws the SVG as a vector.
        if (kunye is null || !(kunye.Oran > 0f) || !float.IsFinite(kunye.Oran)) return null;

        const float enHedef = 1600f;
        float duvarEn, duvarBoy;
        // The long edge gets 1600 px and the short edge follows the ratio. A ratio of 2 gives
        // 1600×800, and 0.5 gives 800×1600.
        if (kunye.Oran >= 1f) { duvarEn = enHedef; duvarBoy = enHedef / kunye.Oran; }
        else { duvarBoy = enHedef; duvarEn = enHedef * kunye.Oran; }

        byte[] cikti;
        try
        {
            using var svg = SvgImage.FromFile(yol);
            // Zemin şeffaf bırakılır.
            cikti = PdfUretimi.SiraliPngUret(Document.Create(doc =>
            {
                doc.Page(p =>
                {
                    // Sayfa ölçüsü punto cinsinden; 144 DPI ile basılınca uzun kenar 1600 piksel olur.
                    p.Size(new PageSize(System.MathF.Max(1f, duvarEn * 72f / 144f), System.MathF.Max(1f, duvarBoy * 72f / 144f), Unit.Point));
                    p.Margin(0);
                    p.PageColor(Colors.Transparent);
                    p.Content().Svg(svg).FitArea();
                });
            }), dpi: 144);
        }
        catch (Exception ex)
        {
            // Returning null makes the caller load the SVG as a vector instead.
            Gunluk?.LogWarning(ex, "SVG rastere çevrilemedi, vektör basılacak — {Yol}", yol);
            return null;
        }

        RasterOnbellegi[yol] = (damga, boyut, cikti);
        return cikti;
    }

    /// <summary>
    /// Keys compare case-insensitively, so paths that differ only in letter case share one entry.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Damga, long Boyut, bool Tamam)> Onbellek =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Yol başına rasterleştirilmiş PNG; damga ve boyut değişince geçersiz sayılır.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Damga, long Boyut, byte[] Png)> RasterOnbellegi =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Logo/kaşe görselini bir kez yükleyip aynı belgede birden çok kez çizmek için kullanılır.
/// </summary>
public sealed class OnYukluGorsel : IDisposable
{
    private readonly Image? _raster;
    private readonly SvgImage? _svg;

    /// <summary>
    /// Yukle always sets exactly one of the two fields.
    /// </summary>
    private OnYukluGorsel(Image? raster, SvgImage? svg)
    {
        _raster = raster;
        _svg = svg;
    }

    /// <summary>
    /// Görseli yükler. Çok sayfalı belgelerde SVG önce rastere çevrilmeye çalışılır;
    /// olmazsa vektör olarak yüklenir.
    /// </summary>
    public static OnYukluGorsel? Yukle(string? yol, bool cokSayfali = false)
    {
        // Only null is filtered here. Any other path goes straight to the loaders, and their
        // errors are not caught.
        if (yol is null) return null;

        if (!BelgeGorseli.SvgMi(yol)) return new OnYukluGorsel(Image.FromFile(yol), null);
        // Single-page documents always keep the SVG as a vector. Only multi-page ones try the
        // cached PNG first.
        if (cokSayfali)
        {
            var raster = BelgeGorseli.SvgRastere(yol);
            if (raster is not null) return new OnYukluGorsel(Image.FromBinaryData(raster), null);
        }
        return new OnYukluGorsel(null, SvgImage.FromFile(yol));
    }

    internal bool RasterMi => _raster is not null;

    internal void Ciz(IContainer kap)
    {
        // The SVG field is checked first. When it is null, the raster field is the one Yukle set.
        if (_svg is not null) kap.Svg(_svg);
        else kap.Image(_raster!);
    }

    public void Dispose()
    {
        _svg?.Dispose();
        _raster?.Dispose();
    }
}
