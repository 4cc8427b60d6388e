using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Katalog;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace IsYeriApi.Application.Services;

public partial class KatalogService : IKatalogService
{
    private readonly IWebHostEnvironment _env;
    private readonly IHttpContextAccessor _httpContextAccessor;

    private static readonly Dictionary<string, string> Kategoriler = new()
    {
        ["firma"] = "Firma Katalogları",
        ["fabrika"] = "Fabrika Katalogları"
    };

    /// <summary>Kapak önizlemesinin kısa kenarı; sayfa 240×480 boyutunda render edilir.</summary>
    private const int OnizlemeKisaKenar = 240;
    private const int OnizlemeKalite = 60;

    /// <summary>Kapaklar <c>{id}__{ticks}.jpg</c> olarak buraya üretilir. Her istekte yeniden üretmek PDF'i açmak demekti;
    /// yalnız ilk açılışta bir kez üretilip sonrakiler diskten servis ediliyor.</summary>
    private const string OnizlemeKlasor = "_onizleme";

    /// <summary>Aynı kapak için iki istek geldiğinde (ekrandaki img'ler paralel inerken) ikisi de PDF'i eşzamanlı açıp ikisi birden
    /// diske yazmasın diye.</summary>
    private static readonly SemaphoreSlim OnizlemeKilidi = new(1, 1);

    /// <summary>Son süpürmenin web kökü ve beklenen kapak kümesi. <see cref="SahipsizKapaklariSil"/> ikisi de değişmemişse
    /// süpürmeyi atlar.</summary>
    private static (string WebRoot, HashSet<string> Beklenen)? _sonSupurulen;
    private static readonly object SupurmeKilidi = new();

    public KatalogService(IWebHostEnvironment env, IHttpContextAccessor httpContextAccessor)
    {
        _env = env;
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<IReadOnlyList<KatalogDto>> GetKataloglarAsync()
    {
        var baseUrl = GetBaseUrl();
        // Dosyalar bir kez taranır; hem Select hem aşağıdaki süpürme aynı listeyi kullanır.
        var dosyalar = KatalogDosyalari().ToList();
        var kataloglar = dosyalar
            .Select(k => new KatalogDto(
                k.Id,
                k.Ad,
                k.Kategori,
                k.Bilgi.LastWriteTimeUtc.ToString("o"),
                $"{baseUrl}/kataloglar/{k.Kategori}/{Uri.EscapeDataString(k.Bilgi.Name)}",
                k.Bilgi.Length,
                $"{baseUrl}/kataloglar/{k.Id}/onizleme?v={k.Bilgi.LastWriteTimeUtc.Ticks}"))
            .ToList();

        // Yalnız liste isteğinde süpürülür; önizleme isteği kapak üretirken süpürmeyle yarışmaz.
        SahipsizKapaklariSil(WebRoot(), dosyalar);

        return Task.FromResult<IReadOnlyList<KatalogDto>>(kataloglar);
    }

    public Task<IReadOnlyList<KatalogDamgasi>> GetDamgalarAsync(CancellationToken ct = default)
    {
        var damgalar = KatalogDosyalari()
            .Select(k => new KatalogDamgasi(
                k.Id,
                k.Ad,
                k.Kategori,
                k.Bilgi.LastWriteTimeUtc.ToString("o"),
                k.Bilgi.LastWriteTimeUtc))
            .ToList();
        return Task.FromResult<IReadOnlyList<KatalogDamgasi>>(damgalar);
    }

    public async Task<KatalogOnizlemeDto?> GetOnizlemeAsync(string id, CancellationToken ct = default)
    {
        // Ids are matched case-insensitively, so "Firma-X" and "firma-x" resolve to the same
        // catalog. An unknown id returns null rather than throwing.
        var kayit = KatalogDosyalari().FirstOrDefault(k => string.Equals(k.Id, id, StringComparison.OrdinalIgnoreCase));
        if (kayit is null) return null;
        var damga = kayit.Bilgi.LastWriteTimeUtc;

        // The cache file name carries the PDF's write ticks. Replacing a PDF therefore changes the
        // name, and the old cover is never served for the new file.
        var cacheYolu = Path.Combine(WebRoot(), "kataloglar", OnizlemeKlasor, $"{kayit.Id}__{damga.Ticks}.jpg");
        var etag = $"\"{kayit.Id}-{damga.Ticks}\"";

        // Hızlı yol: kilit yok, parse yok. Liste zaten <img>'lerin URL'sine ?v=ticks basıyor; bu yüzden aynı ticks'te aynı dosya.
        if (File.Exists(cacheYolu))
        {
            var dolu = await File.ReadAllBytesAsync(cacheYolu, ct);
            return new KatalogOnizlemeDto(dolu, damga, etag);
        }

        // The lock is one process-wide semaphore for all catalogs, so covers for different ids are
        // also rendered one at a time.
        await OnizlemeKilidi.WaitAsync(ct);
        try
        {
            // Kilit beklerken başka bir istek aynı kapağı üretmiş olabilir.
            if (File.Exists(cacheYolu))
            {
                var doluAl = await File.ReadAllBytesAsync(cacheYolu, ct);
                return new KatalogOnizlemeDto(doluAl, damga, etag);
            }

            var jpeg = KapakUret(kayit.Bilgi.FullName);
            // A PDF that cannot be rendered or has no pages is not cached, so every request for it
            // retries the render and returns null again.
            if (jpeg is null) return null;

            await CacheYazAsync(cacheYolu, kayit.Id, jpeg, ct);
            return new KatalogOnizlemeDto(jpeg, damga, etag);
        }
        finally
        {
            OnizlemeKilidi.Release();
        }
    }

    private sealed record KatalogKayit(string Id, string Ad, string Kategori, FileInfo Bilgi);

    private IEnumerable<KatalogKayit> KatalogDosyalari()
    {
        var webRoot = WebRoot();
        foreach (var (kategori, _) in Kategoriler)
        {
            var klasor = Path.Combine(webRoot, "kataloglar", kategori);
            if (!Directory.Exists(klasor))
                continue;

            // Files are sorted by path, so the list order stays stable between requests regardless
            // of file system enumeration order.
            foreach (var dosya in Directory.GetFiles(klasor, "*.pdf", SearchOption.TopDirectoryOnly).OrderBy(f => f))
            {
                var bilgi = new FileInfo(dosya);
                var ad = Path.GetFileNameWithoutExtension(bilgi.Name);
                // Two PDFs in one category whose names slugify to the same value get the same id.
                // Preview lookup then returns only the first in sorted order.
                var id = $"{kategori}-{Slugify(ad)}";
                yield return new KatalogKayit(id, ad, kategori, bilgi);
            }
        }
    }

    [GeneratedRegex(@"[^a-z0-9\-]")]
    private static partial Regex SlugifyDisallowedChars();

    // Örn. "Wireless Display Specification.pdf" → "wireless-display-specification", kategori "firma" → "firma-wireless-display-specification"
    private static string Slugify(string ad)
    {
        var temiz = ad.ToLowerInvariant().Replace(' ', '-');
        temiz = SlugifyDisallowedChars().Replace(temiz, "");
        return temiz.Trim('-');
    }

    private string WebRoot() => _env.WebRootPath ?? Path.Combine(_env.ContentRootPath, "wwwroot");

    private static byte[]? KapakUret(string pdfYolu)
    {
        try
        {
            var docLib = Docnet.Core.DocLib.Instance;
            // The 240×480 dimensions are passed as the render size. The pixel buffer is then read
            // back using the page's actual width and height, so it is not assumed to match them.
            using var doc = docLib.GetDocReader(pdfYolu, new Docnet.Core.Models.PageDimensions(OnizlemeKisaKenar, OnizlemeKisaKenar * 2));
            if (doc.GetPageCount() == 0) return null;
            using var page = doc.GetPageReader(0);
            var genislik = page.GetPageWidth();
            var yukseklik = page.GetPageHeight();
            var bytes = page.GetImage(new Docnet.Core.Converters.NaiveTransparencyRemover(255, 255, 255)); // Saydam pikselleri beyaz zemine çevir
            // Docnet returns BGRA bytes, so the buffer is loaded as Bgra32 to keep the channels in
            // the right order.
            using var img = Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Bgra32>(bytes, genislik, yukseklik);
            using var ms = new MemoryStream();
            img.Save(ms, new JpegEncoder { Quality = OnizlemeKalite });
            return ms.ToArray();
        }
        catch
        {
            return null; // Bozuk/korumalı PDF kapakta patlamasın
        }
    }

    /// <summary>Diske geçici dosya + rename ile yazar: eşzamanlı okuyucu yarım dosya görmez.
    /// Aynı id'nin eski <c>{id}__{ticks}</c> kapakları hemen silinir.</summary>
    private static async Task CacheYazAsync(string cacheYolu, string id, byte[] jpeg, CancellationToken ct)
    {
        try
        {
            var klasor = Path.GetDirectoryName(cacheYolu)!;
            Directory.CreateDirectory(klasor);
            var gecici = cacheYolu + ".tmp";
            await File.WriteAllBytesAsync(gecici, jpeg, ct);
            // The move is the point where the file appears under its final name. Readers on the
            // fast path check File.Exists and only see a complete file.
            File.Move(gecici, cacheYolu, overwrite: true);

            // Old ticks variants for this id are removed here, so a replaced PDF leaves at most
            // one cover behind per id.
            foreach (var eski in Directory.GetFiles(klasor, id + "__*.jpg"))
            {
                if (!string.Equals(eski, cacheYolu, StringComparison.OrdinalIgnoreCase))
                    File.Delete(eski);
            }
        }
        catch
        {
            // Diskteki cache sadece performans: yazılamasa bile o istek kapağı bir kez daha üretir.
        }
    }

    /// <summary>Güncel kataloglara ait olmayan kapakları ve bir saatten eski yarım .tmp dosyalarını siler.</summary>
    private static void SahipsizKapaklariSil(string webRoot, IReadOnlyList<KatalogKayit> kayitlar)
    {
        // The expected set is built from the same file listing the response used, so a cover is
        // never deleted for a catalog the response still lists.
        var beklenen = kayitlar.Select(k => $"{k.Id}__{k.Bilgi.LastWriteTimeUtc.Ticks}.jpg").ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Web kökü ve beklenen küme değişmemişse yeniden süpürmeye gerek yok.
        lock (SupurmeKilidi)
        {
            // A sweep is skipped only when both the web root and the exact set of names match the
            // last run. Any PDF that is added, removed or rewritten triggers a new sweep.
            if (_sonSupurulen is { } son && string.Equals(son.WebRoot, webRoot, StringComparison.OrdinalIgnoreCase) && son.Beklenen.SetEquals(beklenen))
                return;
            // The set is recorded before sweeping so that concurrent list requests do not sweep in
            // parallel. A failure below clears it again.
            _sonSupurulen = (webRoot, beklenen);
        }

        var klasor = Path.Combine(webRoot, "kataloglar", OnizlemeKlasor);
        var hata = false;
        try
        {
            if (!Directory.Exists(klasor)) return;

            foreach (var yol in Directory.EnumerateFiles(klasor))
            {
                var ad = Path.GetFileName(yol);
                try
                {
                    // .tmp'ler dokunmadan geçilirse diskte sessizce birikirlerdi; kimsenin 1 saatte yazamayacağı kadar eskiler çöp.
                    if (ad.EndsWith(".jpg.tmp", StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.GetLastWriteTimeUtc(yol) < DateTime.UtcNow.AddHours(-1))
                            File.Delete(yol);
                    }
                    else if (ad.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !beklenen.Contains(ad))
                        File.Delete(yol);
                }
                catch { hata = true; } // Yazılıyor/okunuyor olan dosya bir sonraki süpürmede yeniden denenir
            }
        }
        catch { hata = true; }

        // Yarım kalmış süpürmeyi “şimdi temiz” saymak o dosyaları süreç ömrü boyu bırakırdı; bir sonraki liste isteğinde yeniden denenir.
        if (hata)
            lock (SupurmeKilidi) _sonSupurulen = null;
    }

    private string GetBaseUrl()
    {
        var req = _httpContextAccessor.HttpContext?.Request;
        if (req is null) return string.Empty;

        // Forwarded headers take precedence so links point at the public scheme and host when the
        // app sits behind a proxy. Only the first value is used.
        var protocol = req.Headers["X-Forwarded-Proto"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(protocol))
            protocol = req.Scheme;

        var host = req.Headers["X-Forwarded-Host"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(host))
            host = req.Host.ToString();

        // With no HttpContext this returns an empty string, and the DTO links become root-relative
        // paths such as "/kataloglar/...".
        return $"{protocol}://{host}";
    }
}
