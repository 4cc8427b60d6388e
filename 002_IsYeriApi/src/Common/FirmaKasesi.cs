using System.Security.Cryptography;

namespace IsYeriApi.Common;

/// <summary>
/// Static helpers for company stamp images kept as files under one folder; the disk name encodes
/// kind, optional company code and extension, so one kind can have one file per extension.
/// </summary>
public static class FirmaKasesi
{
    /// <summary>data/ altında şirket kaşesini tutan klasör.</summary>
    public const string Klasor = "kase_firma";

    /// <summary>Azami bayt (4 MB) — kaşe küçük bir logo dosyasıdır.</summary>
    public const int AzamiBayt = 4 * 1024 * 1024;

    /// <summary>Azami kenar (piksel).</summary>
    public const int AzamiKenarPiksel = 4000;

    /// <summary>Azami toplam piksel.</summary>
    public const int AzamiPiksel = 4_000_000;

    /// <summary>İçerik kökü altındaki data/kase_firma klasörünün yolu.</summary>
    public static string KlasorYolu(string contentRootPath) =>
        Path.Combine(contentRootPath, "data", Klasor);

    /// <summary>Türün dosya adında kullanılan biçimi (imzali/imzasiz/imza).</summary>
    public static string TurAdi(KaseTuru tur) => tur switch
    {
        KaseTuru.Imzali => "imzali",
        KaseTuru.Imzasiz => "imzasiz",
        KaseTuru.Imza => "imza",
        _ => throw new ArgumentOutOfRangeException(nameof(tur)),
    };

    /// <summary>
    /// Human-readable purpose of each kind; the switch must list every KaseTuru value or the call
    /// throws.
    /// </summary>
    public static string TurAciklamasi(KaseTuru tur) => tur switch
    {
        KaseTuru.Imzali => "İmzalı kaşe — tahsilat/tediye makbuzu",
        KaseTuru.Imzasiz => "İmzasız kaşe — cari mutabakat mektubu",
        KaseTuru.Imza => "İmza — e-Fatura (e-Arşiv) / e-İrsaliye",
        _ => throw new ArgumentOutOfRangeException(nameof(tur)),
    };

    /// <summary>Tür adı → tür (büyük-küçük harf duyarsız); tanınmayan/boş → null.</summary>
    public static KaseTuru? TurCoz(string? ad)
    {
        // Null, empty and whitespace names all resolve to null rather than throwing.
        if (string.IsNullOrWhiteSpace(ad))
        {
            return null;
        }

        // Matches only the names TurAdi produces, so the accepted names are exactly "imzali",
        // "imzasiz" and "imza" in any case.
        foreach (var tur in Turler)
        {
            if (string.Equals(TurAdi(tur), ad, StringComparison.OrdinalIgnoreCase))
            {
                return tur;
            }
        }

        return null;
    }

    /// <summary>Uzantıdan Content-Type — önizleme için (<see cref="Bicimler"/> tek kaynağı).</summary>
    public static string IcerikTuru(string uzanti)
    {
        foreach (var (u, t) in Bicimler)
        {
            if (string.Equals(u, uzanti, StringComparison.OrdinalIgnoreCase))
            {
                return t;
            }
        }

        // Unknown extensions fall back to a generic binary type instead of failing.
        return "application/octet-stream";
    }

    /// <summary>
    /// Firma kodu path'te/dosya adında kullanıldığı için sıkı doğrulanır:
    /// harf/rakam/altçizgi/tire, azami 40 karakter.
    /// </summary>
    public static bool FirmaKoduGecerliMi(string? kod)
    {
        if (string.IsNullOrWhiteSpace(kod))
        {
            return false;
        }

        // The length limit applies after trimming, so surrounding spaces do not count toward the
        // 40 characters.
        string k = kod.Trim();
        if (k.Length > 40)
        {
            return false;
        }

        foreach (char ch in k)
        {
            // ASCII only: letters like 'ş' or 'İ' are rejected, which keeps the lower-cased key
            // identical on every culture.
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '_' && ch != '-')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Depo anahtarı (küçük harfli, trim'li). Geçersiz giriş path traversal'a yol
    /// vereceği için null döner.
    /// </summary>
    public static string? FirmaKoduNormalle(string? kod)
    {
        // Trim and lower-casing happen only after validation, so two codes differing in case or
        // padding share one file.
        return FirmaKoduGecerliMi(kod) ? kod!.Trim().ToLowerInvariant() : null;
    }

    /// <summary>
    /// Diskteki ad: <c>&lt;tur&gt;.&lt;firmaKodu&gt;.&lt;uzanti&gt;</c>;
    /// firma kodu boş/geçersizse <c>&lt;tur&gt;.&lt;uzanti&gt;</c>.
    /// </summary>
    public static string DosyaAdi(KaseTuru tur, string? firmaKodu, string uzanti)
    {
        // An invalid code silently falls back to the codeless name, so a bad code reads and writes
        // the shared file rather than failing.
        string? kod = FirmaKoduNormalle(firmaKodu);
        return kod is null
            ? $"{TurAdi(tur)}.{uzanti}"
            : $"{TurAdi(tur)}.{kod}.{uzanti}";
    }

    /// <summary>
    /// Content-Type → uzantı: parametreler atılır, boşluklar kırpılır, küçük harfe
    /// çevrilir ve <see cref="Bicimler"/> ile tam eşleşme aranır (<c>"image/jpg"</c> de
    /// kabul edilir). Bilinmiyorsa <c>null</c>.
    /// </summary>
    public static string? UzantiCoz(string? contentType)
    {
        // Parameters are stripped first, e.g. "Image/PNG; charset=x" becomes "image/png" and maps
        // to "png".
        string? icerik = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(icerik))
        {
            return null;
        }

        // Non-standard alias handled before the table search because the table only holds
        // "image/jpeg".
        if (icerik == "image/jpg")
        {
            return "jpg";
        }

        foreach (var (uzanti, tur) in Bicimler)
        {
            if (icerik == tur)
            {
                return uzanti;
            }
        }

        return null;
    }

    /// <summary>
    /// Geçerli biçim mi: dosya boş olmamalı, <see cref="AzamiBayt"/>'ı aşmamalı,
    /// <paramref name="uzanti"/> <see cref="Bicimler"/>'de bilinen bir uzantı olmalı ve
    /// içerik o biçime uymalı. SVG ayrı doğrulanır. <paramref name="hata"/>
    /// <c>false</c>'ta kullanıcıya gösterilecek mesajdır.
    /// </summary>
    public static bool Dogrula(byte[] veri, string uzanti, out string? hata)
    {
        hata = null;
        if (veri.Length == 0)
        {
            hata = "Dosya boş.";
            return false;
        }

        if (veri.Length > AzamiBayt)
        {
            // Sizes are shown in whole KB by integer division, e.g. 4 MB gives 4096 KB and
            // 5,000,000 bytes shows as 4882 KB.
            hata = $"Kaşe en fazla {AzamiBayt / 1024} KB olabilir (gelen: {veri.Length / 1024} KB).";
            return false;
        }

        // Lower-cased so "PNG" and "png" match the table entries, which are all lower case.
        string beklenenUzanti = uzanti.ToLowerInvariant();

        if (!Bicimler.Any(b => b.Uzanti == beklenenUzanti))
        {
            hata = "Desteklenmeyen biçim. Kabul edilenler: PNG, JPEG, WebP, SVG.";
            return false;
        }

        // SVG is text, so it is checked by its own validator instead of being decoded as a raster
        // image.
        if (beklenenUzanti == "svg")
        {
            return SvgGorsel.Dogrula(veri, out hata);
        }

        return RasterGorsel.Cozulebilir(veri, beklenenUzanti, AzamiKenarPiksel, AzamiPiksel, out hata);
    }

    /// <summary>
    /// Önizleme cevabındaki en-boy uyarısı; sorun yoksa null. SVG için uyarı
    /// <c>SvgGorsel.Uyari</c>'dan gelir.
    /// </summary>
    public static string? Uyari(ReadOnlySpan<byte> veri, string uzanti)
    {
        // When the raster size cannot be read, no warning is returned rather than an error.
        if (string.Equals(uzanti, "svg", StringComparison.OrdinalIgnoreCase))
        {
            return SvgGorsel.Uyari(veri);
        }

        return RasterGorsel.Olculer(veri) is (int w, int h)
            ? RasterGorsel.OranUyarisi(w, h)
            : null;
    }

    /// <summary>
    /// Baytların sürümü: SHA-256 özetinin ilk 8 hex karakteri (küçük harf).
    /// Aynı kaşe → aynı sürüm.
    /// </summary>
    public static string Surum(ReadOnlySpan<byte> veri) =>
        Convert.ToHexString(SHA256.HashData(veri)).Substring(0, 8).ToLowerInvariant();

    /// <summary>Bir firma kaşesinin diskteki yolu, uzantısı, boyutu ve firma kodu; önizleme için.</summary>
    public sealed record Bulunan(string TamYol, string Uzanti, long Boyut, string? FirmaKodu = null);

    /// <summary>Kabul edilen biçimler (uzantı, Content-Type).</summary>
    public static readonly IReadOnlyList<(string Uzanti, string Tur)> Bicimler = new (string, string)[]
    {
        ("png", "image/png"), ("jpg", "image/jpeg"), ("webp", "image/webp"), ("svg", "image/svg+xml"),
    };

    /// <summary>Kaydedilebilir türler.</summary>
    public static readonly IReadOnlyList<KaseTuru> Turler = new KaseTuru[] { KaseTuru.Imzali, KaseTuru.Imzasiz, KaseTuru.Imza };

    /// <summary>
    /// Yazım + diğer uzantıların temizliği ile kilitli temizliği sıraya sokan kilit.
    /// </summary>
    private static readonly SemaphoreSlim YazmaKilidi = new(1, 1);

    /// <summary>
    /// Firma+tür için kaşe dosyası: geçerli firma kodu varsa önce kodlu ad, bulunamazsa
    /// kodsuz ad denenir; aynı ad için birden çok uzantı varsa en son yazılan kazanır
    /// (erişilemeyen dosyalar sessizce atlanır). Hiç yoksa null.
    /// </summary>
    public static Bulunan? Coz(string klasorYolu, KaseTuru tur, string? firmaKodu = null)
    {
        if (!Directory.Exists(klasorYolu))
        {
            return null;
        }

        string? kod = FirmaKoduNormalle(firmaKodu);
        return (kod is not null ? CozTekAlan(klasorYolu, tur, kod) : null)
            ?? CozTekAlan(klasorYolu, tur, null);
    }

    /// <summary>Tek alan anahtarı (kodlu ya da kodsuz) için en son yazılan uzantı.</summary>
    private static Bulunan? CozTekAlan(string klasorYolu, KaseTuru tur, string? kod)
    {
        Bulunan? en = null;
        // Holds the newest write time seen so far despite its name; a file replaces the current
        // pick only when strictly newer.
        DateTime enEski = DateTime.MinValue;
        foreach (var (uzanti, _) in Bicimler)
        {
            var tam = Path.Combine(klasorYolu, DosyaAdi(tur, kod, uzanti));
            try
            {
                var fi = new FileInfo(tam);
                // With equal timestamps the earlier extension in Bicimler wins, because the
                // comparison is strictly greater.
                if (fi.Exists && fi.LastWriteTimeUtc > enEski)
                {
                    enEski = fi.LastWriteTimeUtc;
                    en = new Bulunan(tam, uzanti, fi.Length, kod);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // erişilemezse bu uzantıyı önemseme
            }
        }

        return en;
    }

    /// <summary>
    /// Firma+tür için tüm uzantılardaki kaşe dosyalarını siler; <paramref name="haricTut"/>
    /// yolu (tam yol, büyük-küçük harf duyarsız karşılaştırma) korunur. Başarılı silmelerin sayısı.
    /// </summary>
    public static int Temizle(string klasorYolu, KaseTuru tur, string? firmaKodu = null, string? haricTut = null)
    {
        if (!Directory.Exists(klasorYolu))
        {
            return 0;
        }

        string? kod = FirmaKoduNormalle(firmaKodu);
        int n = 0;
        foreach (var (uzanti, _) in Bicimler)
        {
            var tam = Path.Combine(klasorYolu, DosyaAdi(tur, kod, uzanti));
            // Both sides go through GetFullPath so relative and absolute forms of the kept file
            // compare equal.
            if (haricTut is not null &&
                string.Equals(Path.GetFullPath(tam), Path.GetFullPath(haricTut), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // A missing file is skipped without counting, so the result counts only files
                // actually removed.
                if (!File.Exists(tam))
                {
                    continue;
                }

                File.Delete(tam);
                n++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // dosya kilitli/erişilemez; devam
            }
        }

        return n;
    }

    /// <summary>
    /// Writes the stamp for a company and kind, removes other extensions of the same name, and
    /// returns the written path.
    /// </summary>
    public static async Task<string> YazAsync(
        string klasorYolu, KaseTuru tur, string uzanti, byte[] veri,
        string? firmaKodu = null, CancellationToken ct = default)
    {
        string? kod = FirmaKoduNormalle(firmaKodu);
        // The path is built before taking the lock; only the write and the cleanup are serialised.
        string hedef = Path.Combine(klasorYolu, DosyaAdi(tur, kod, uzanti));

        await YazmaKilidi.WaitAsync(ct);
        try
        {
            // Önce atomik yazım, sonra diğer uzantı varyantlarının temizliği.
            await DosyaYazimi.AtomikYazAsync(hedef, veri, ct);
            // Cleanup runs after the write succeeds, so a failed write leaves the previous stamp
            // in place; the new file is excluded by path.
            Temizle(klasorYolu, tur, kod, haricTut: hedef);
        }
        finally
        {
            // Released in finally so a cancelled or failed write never leaves the lock held for
            // later writers.
            YazmaKilidi.Release();
        }

        return hedef;
    }

    /// <summary>Tek başına temizlik (Kaldir) için — kilit altında siler.</summary>
    public static async Task<int> TemizleKilitliAsync(
        string klasorYolu, KaseTuru tur, string? firmaKodu = null, CancellationToken ct = default)
    {
        await YazmaKilidi.WaitAsync(ct);
        try
        {
            // Shares the write lock so a removal cannot interleave with a write and delete the
            // file just written.
            return Temizle(klasorYolu, tur, firmaKodu);
        }
        finally
        {
            YazmaKilidi.Release();
        }
    }
}
