using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Stok;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Stok görselini web için küçültür ve WebP olarak <c>cache/stok-resim/</c> altında diske önbelleğe alır.
///
/// Önbellek anahtarı görselin damgasıdır: görsel değişince damga da, ETag de değişir.
/// Süre tabanlı tahliye yok; aynı stoğun başka damgalı dosyaları yeni dosya yazılınca silinir.
/// </summary>
public sealed class StokResimService(IStokRepository repo, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : IStokResimService
{
    const int UzunKenar = 192;
    const int Kalite = 80;

    /// <summary>Çok büyük görseller için bellek koruması.</summary>
    const long PikselTavani = 40_000_000;

    /// <summary>
    /// At most two thumbnails are generated at once across all requests; cache hits skip this gate,
    /// so only decode and resize work is throttled.
    /// </summary>
    static readonly SemaphoreSlim UretimKilidi = new(2, 2);

    public async Task<StokResimDto?> GetKucukResimAsync(string stokKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(stokKod)) return null;

        var damga = await repo.GetStokResimDamgasiAsync(stokKod, ct);
        if (damga is null) return null; // görselsiz stok

        // The stamp is part of the name, so a new picture gets a new file and an old file is never
        // served for it.
        var cacheAdi = $"{DosyaAdiParcasi(stokKod)}__{damga}.webp";
        var cacheYolu = Path.Combine(OnbellekKlasoru(), cacheAdi);
        // The ETag uses the same part and stamp as the file name, so it changes exactly when the
        // cached file does.
        var etag = $"\"{DosyaAdiParcasi(stokKod)}-{damga}\"";

        // Fast path without the semaphore; a file present here is always complete, because writes
        // go through a temp file and a move.
        if (File.Exists(cacheYolu))
        {
            var onbellekten = await File.ReadAllBytesAsync(cacheYolu, ct);
            return new StokResimDto(onbellekten, etag);
        }

        // Kilit SONRASI diski yeniden denetle: beklerken başka istek üretmiş olabilir.
        await UretimKilidi.WaitAsync(ct);
        try
        {
            if (File.Exists(cacheYolu))
            {
                var onbellektenSonra = await File.ReadAllBytesAsync(cacheYolu, ct);
                return new StokResimDto(onbellektenSonra, etag);
            }

            var orijinal = await repo.GetStokResmiAsync(stokKod, ct);
            // The stamp was read earlier, so the picture may be gone by now; this returns null
            // rather than throwing.
            if (orijinal is null) return null;

            var webp = KucukUret(orijinal);
            if (webp is null) return null; // desteksiz biçim/bozuk veri

            await CacheYazAsync(cacheYolu, DosyaAdiParcasi(stokKod), webp, ct);
            return new StokResimDto(webp, etag);
        }
        finally
        {
            UretimKilidi.Release();
        }
    }

    /// <summary>ContentRootPath/cache/stok-resim</summary>
    private string OnbellekKlasoru() => Path.Combine(env.ContentRootPath, "cache", "stok-resim");

    /// <summary>
    /// Stok kodundan dosya-adı-güvenli parça: harf/rakam/-/_ kalır, diğerleri '_' olur, en fazla 40 karakter;
    /// sonuna kodun SHA-256 özetinin ilk 8 hex karakteri eklenir, böylece benzer kodlar çakışmaz.
    /// </summary>
    private static string DosyaAdiParcasi(string stokKod)
    {
        var ham = stokKod.Trim();
        var temiz = new System.Text.StringBuilder(ham.Length);
        foreach (var ch in ham)
            temiz.Append(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        var follu = temiz.ToString();
        // The 40-character cap bounds the file name length; the hash suffix keeps truncated or
        // remapped codes apart, for example "A/1" and "A.1" both clean to "A_1" but hash
        // differently.
        if (follu.Length > 40) follu = follu[..40];
        return follu + "-" + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ham)))[..8];
    }

    private static byte[]? KucukUret(byte[] blob)
    {
        try
        {
            var info = Image.Identify(blob);
            // Width and height are multiplied as long, because their product can overflow int; for
            // example 8000 x 6000 is 48,000,000, which is over the ceiling and is refused before
            // decoding.
            if (info is null || (long)info.Width * info.Height > PikselTavani) return null;

            using var img = Image.Load<Rgba32>(blob);
            img.Mutate(x => x.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,          // en-boy oranı korunur
                Size = new SixLabors.ImageSharp.Size(UzunKenar, UzunKenar),
                Sampler = KnownResamplers.Lanczos3,
            }));
            using var ms = new MemoryStream();
            img.Save(ms, new WebpEncoder { Quality = Kalite, FileFormat = WebpFileFormatType.Lossy });
            return ms.ToArray();
        }
        catch
        {
            return null; // desteklenmeyen biçim veya bozuk veri
        }
    }

    /// <summary>
    /// Küçük görseli geçici dosya üzerinden yazar, ardından aynı stoğun başka damgalı eski dosyalarını siler.
    /// </summary>
    private static async Task CacheYazAsync(string cacheYolu, string adParcasi, byte[] webp, CancellationToken ct)
    {
        try
        {
            var klasor = Path.GetDirectoryName(cacheYolu)!;
            Directory.CreateDirectory(klasor);

            var gecici = cacheYolu + ".tmp";
            await File.WriteAllBytesAsync(gecici, webp, ct);
            // The move into place is done after the full write, so readers never see a partly
            // written file.
            File.Move(gecici, cacheYolu, overwrite: true);

            // aynı görselin eski/başka-damgalı sürümleri
            foreach (var dosya in Directory.GetFiles(klasor, adParcasi + "__*.webp"))
                if (!string.Equals(dosya, cacheYolu, StringComparison.OrdinalIgnoreCase))
                    File.Delete(dosya);
        }
        catch
        {
            // önbelleğe yazılamadı (disk dolu/izin): sunum zaten başarılı; sonraki istek yeniden üretir
        }
    }
}
