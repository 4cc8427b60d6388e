using System.Security.Cryptography;

namespace IsYeriApi.Common;

/// <summary>
/// Stores company logos as files. Local files are named "yerel.&lt;ext&gt;", licence files
/// "lisans.&lt;version&gt;.&lt;ext&gt;", and the dark variant sits in the "koyu" subfolder under
/// the same naming scheme.
/// </summary>
public static class FirmaLogosu
{
    /// <summary>logo_firma/ altındaki firma başına klasör</summary>
    public const string Klasor = "logo_firma";

    /// <summary>Firma klasöründe A kaynağı: yönetici logoyu arayüzden yüklerse (öncelikli).</summary>
    public const string YerelAd = "yerel";

    /// <summary>Firma klasöründe B kaynağı: lisans koleksiyonundan indirilmişse; dosya adı "lisans.&lt;sürüm&gt;.&lt;ext&gt;".</summary>
    public const string LisansAd = "lisans";

    /// <summary>Firma klasöründe koyu tema logosunun saklandığı alt klasör.</summary>
    public const string KoyuAltKlasor = "koyu";

    /// <summary>Kabul edilen en büyük logo boyutu.</summary>
    public const int AzamiBayt = 512 * 1024;

    /// <summary>Raster logolar için kenar ve toplam piksel sınırı.</summary>
    public const int AzamiKenarPiksel = 4000;
    /// <summary>
    /// Both limits are checked while decoding, so a 4000x1000 image passes the edge rule and
    /// reaches exactly the 4,000,000 total.
    /// </summary>
    public const int AzamiPiksel = 4_000_000;

    /// <summary>Logonun varyant klasörü: koyu=true ise logo_firma/{firma}/koyu/, değilse logo_firma/{firma}/.
    /// Aynı ad/uzantı şeması her iki klasörde kullanılır.</summary>
    public static string VaryantKlasoru(string klasorYolu, bool koyu)
        => koyu ? Path.Combine(klasorYolu, KoyuAltKlasor) : klasorYolu;

    /// <summary>Kabul edilen biçimler: uzantı ve içerik türü.</summary>
    public static readonly IReadOnlyList<(string Uzanti, string Icerik)> Bicimler =
    [
        ("svg", "image/svg+xml"),
        ("png", "image/png"),
        ("jpg", "image/jpeg"),
        ("webp", "image/webp")
    ];

    /// <summary>
    /// This one lock is shared by every folder and prefix. A write together with its cleanup never
    /// overlaps another write or cleanup in this process.
    /// </summary>
    private static readonly SemaphoreSlim YazmaKilidi = new(1, 1);

    public static string IcerikTuru(string uzanti)
    {
        foreach (var (son, icerik) in Bicimler)
            if (string.Equals(son, uzanti, StringComparison.OrdinalIgnoreCase))
                return icerik;
        // Unknown extensions fall back to a generic binary type rather than failing.
        return "application/octet-stream";
    }

    /// <summary>Content-Type'dan dosya uzantısını çözer (parametre ve büyük/küçük harf toleranslı);
    /// tanınmayan türde null döner.</summary>
    public static string? UzantiCoz(string? contentType)
    {
        // Only the media type before any parameters is kept. For example, "IMAGE/PNG; charset=x"
        // becomes "image/png".
        var kesit = contentType?.Split(';')[0].Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(kesit)) return null;
        if (kesit == "image/jpg") return "jpg"; // yaygın standart dışı MIME
        foreach (var (son, icerik) in Bicimler)
            if (kesit == icerik) return son;
        return null;
    }

    /// <summary>Bayt boyutu + içerik gerçekliği denetimi: uzantı/Content-Type'a güvenilmez,
    /// dosya başlığı ve içeriğin çözülebilirliği denetlenir.</summary>
    public static bool Dogrula(ReadOnlySpan<byte> veri, string uzanti, out string? hata)
    {
        hata = null;
        if (veri.Length == 0) { hata = "Dosya boş."; return false; }
        if (veri.Length > AzamiBayt)
        {
            // Integer division rounds down, so a 600,000-byte file is reported as 585 KB against a
            // limit of 512 KB.
            hata = $"Logo en fazla {AzamiBayt / 1024} KB olabilir (gelen: {veri.Length / 1024} KB).";
            return false;
        }
        switch (uzanti.ToLowerInvariant())
        {
            case "png":
                // The extension is checked against the file's own header bytes, so a renamed file
                // is rejected.
                if (!Basliyor(veri, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]))
                { hata = "Dosya PNG değil."; return false; }
                break;
            case "jpg":
                if (!Basliyor(veri, [0xFF, 0xD8, 0xFF]))
                { hata = "Dosya JPEG değil."; return false; }
                break;
            case "webp":
                // The length check has to come before Slice(8, 4). Without it, a buffer that
                // starts with "RIFF" but is shorter than 12 bytes would throw.
                if (!Basliyor(veri, "RIFF"u8) || veri.Length < 12 || !veri.Slice(8, 4).SequenceEqual("WEBP"u8))
                { hata = "Dosya WebP değil."; return false; }
                break;
            case "svg":
                // SVG is text and has no header to decode, so its own validator decides the result
                // and the raster check is skipped.
                return SvgGorsel.Dogrula(veri, out hata);
            default:
                hata = "Desteklenmeyen biçim. Kabul edilenler: SVG, PNG, JPEG, WebP.";
                return false;
        }
        // Başlık yetmez; raster gerçekten çözülebilmeli.
        return RasterGorsel.Cozulebilir(veri, uzanti.ToLowerInvariant(), AzamiKenarPiksel, AzamiPiksel, out hata);
    }

    /// <summary>SVG ya da raster logo için en-boy oranı uyarısı. Okunamayan girdide null.</summary>
    public static string? Uyari(ReadOnlySpan<byte> veri, string uzanti)
    {
        if (string.Equals(uzanti, "svg", StringComparison.OrdinalIgnoreCase))
            return SvgGorsel.Uyari(veri);

        // Null means the dimensions could not be read. In that case no warning is given instead of
        // an error.
        var olc = RasterGorsel.Olculer(veri);
        if (olc is null) return null;
        var (en, boy) = olc.Value;
        return RasterGorsel.OranUyarisi(en, boy);
    }

    /// <summary>Sürüm tam 8 karakterlik onaltılık dizge olmalı.</summary>
    public static bool SurumGecerliMi(string? surum)
        => surum is not null && surum.Length == 8 && surum.All(c => c is (>= 'a' and <= 'f') or (>= 'A' and <= 'F') or (>= '0' and <= '9'));

    /// <summary>
    /// Input shorter than the signature simply returns false; the slice is never attempted.
    /// </summary>
    private static bool Basliyor(ReadOnlySpan<byte> veri, ReadOnlySpan<byte> imza)
        => veri.Length >= imza.Length && veri[..imza.Length].SequenceEqual(imza);

    /// <summary>İçerik özetinden üretilen kısa sürüm (8 küçük harf hex).</summary>
    public static string Surum(ReadOnlySpan<byte> veri)
        => Convert.ToHexString(SHA256.HashData(veri)).Substring(0, 8).ToLowerInvariant();

    /// <summary>Bulunan logonun tam yolu, uzantısı, sürümü ve yerel mi lisans mı olduğu.</summary>
    public sealed record Bulunan(string TamYol, string Uzanti, string Surum, bool Yerel);

    /// <summary>
    /// Returns null when the folder is missing, when nothing matches, or when reading fails. The
    /// version of a local file is recomputed from its content on every call, while a licence
    /// version is taken from its file name.
    /// </summary>
    public static Bulunan? Coz(string klasorYolu)
    {
        if (!Directory.Exists(klasorYolu)) return null;

        // A: yerel logo önceliklidir
        foreach (var (ext, _) in Bicimler)
        {
            var yerelTam = Path.Combine(klasorYolu, $"{YerelAd}.{ext}");
            if (File.Exists(yerelTam))
            {
                // If the first local file found cannot be read, the method returns null instead of
                // falling back to licence files.
                try { return new Bulunan(yerelTam, ext, Surum(File.ReadAllBytes(yerelTam)), Yerel: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            }
        }

        // B: lisans logoları; her biçimde en son yazılan dosya esas alınır
        foreach (var (ext, _) in Bicimler)
        {
            string[] adaylar;
            // The pattern can also match names with extra dots. The three-part check further down
            // filters those out.
            try { adaylar = Directory.GetFiles(klasorYolu, $"{LisansAd}.*.{ext}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
            if (adaylar.Length == 0) continue;

            // Sorts newest first by last write time, so the first entry is the most recent
            // download for this format.
            Array.Sort(adaylar, (a, b) =>
                File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            var aday = adaylar[0];
            var parcalar = Path.GetFileName(aday).Split('.');
            // Only names of the form lisans.<version>.<ext> count. If the newest candidate is
            // malformed, this format is skipped and the next format is tried.
            if (parcalar.Length == 3)
                return new Bulunan(aday, ext, parcalar[1], Yerel: false);
        }

        return null;
    }

    /// <summary>Verilen sürümde, hangi biçimde olursa olsun lisans.{sürüm}.{ext} varsa true.</summary>
    public static bool LisansLogosuGuncelMi(string klasorYolu, string? surum)
    {
        // A null or blank version never counts as up to date.
        if (!Directory.Exists(klasorYolu) || string.IsNullOrWhiteSpace(surum)) return false;
        foreach (var (ext, _) in Bicimler)
        {
            var aday = Path.Combine(klasorYolu, $"{LisansAd}.{surum}.{ext}");
            if (File.Exists(aday)) return true;
        }
        return false;
    }

    /// <summary>Klasördeki "onEk.*" dosyalarını siler.
    /// haricTut verilirse aynı tam yoldaki dosya silinmez.</summary>
    public static int Temizle(string klasorYolu, string onEk, string? haricTut = null)
    {
        if (!Directory.Exists(klasorYolu)) return 0;
        int silinen = 0;
        // The prefix is followed by a dot, so "lisans" matches "lisans.x.png" but not
        // "lisansX.png".
        foreach (var dosya in Directory.GetFiles(klasorYolu, onEk + ".*"))
        {
            // Paths are compared in full form and case-insensitively, so a relative haricTut still
            // protects the file just written.
            if (haricTut is not null && string.Equals(Path.GetFullPath(dosya), Path.GetFullPath(haricTut), StringComparison.OrdinalIgnoreCase))
                continue;
            try { File.Delete(dosya); silinen++; }
            // Silinemeyen dosya atlanır
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return silinen;
    }

    /// <summary>Logoyu atomik yazar ve aynı önekli eski dosyaları TEK kilit altında siler;
    /// yeni yazılan dosya temizlikten hariç tutulur.</summary>
    public static async Task<string> YazAsync(string klasorYolu, string onEk, string dosyaAdi, byte[] veri, CancellationToken ct = default)
    {
        var hedef = Path.Combine(klasorYolu, dosyaAdi);
        await YazmaKilidi.WaitAsync(ct);
        try
        {
            // The new file is written completely before old files are deleted. A failed write
            // therefore leaves the previous logo in place.
            await DosyaYazimi.AtomikYazAsync(hedef, veri, ct);
            // The new file is excluded here, because otherwise a same-prefix cleanup would delete
            // it.
            Temizle(klasorYolu, onEk, haricTut: hedef);
        }
        finally { YazmaKilidi.Release(); }
        return hedef;
    }

    /// <summary>Temizle'nin yazma kilidi altında çalışan hali.</summary>
    public static async Task<int> TemizleKilitliAsync(string klasorYolu, string onEk, CancellationToken ct = default)
    {
        await YazmaKilidi.WaitAsync(ct);
        try { return Temizle(klasorYolu, onEk); }
        finally { YazmaKilidi.Release(); }
    }

    /// <summary>Logonun sürümlü adresi; koyu=true ise koyu varyantın adresi.</summary>
    public static string Adres(string surum, bool koyu = false)
        => koyu ? "/firma/logo/koyu?v=" + surum : "/firma/logo?v=" + surum;
}
