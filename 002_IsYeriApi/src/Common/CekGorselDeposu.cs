using System.IO;
using System.Text.RegularExpressions;
using Dto = IsYeriApi.Contracts.CekSenet.CekGorselDto;

namespace IsYeriApi.Common;

/// <summary>
/// Çek görseli deposu — dosya sistemi, veritabanı yok. Her çek için Guid anahtarıyla adlandırılmış bir klasör
/// kullanılır. Guid'e çevrilemeyen anahtar dizine inmez; görsel ID'si yalnız damga + hex + izin verilen uzantı
/// şeklinde kabul edilir.
/// </summary>
public sealed class CekGorselDeposu
{
    public const long MaxBoyutBayt = 10 * 1024 * 1024;  // 10 MB
    public const int CekBasinaMaxAdet = 8;

    /// <summary>Görsel sayılarının önbellekte tutulma süresi.</summary>
    private static readonly TimeSpan SayiOnbellekSuresi = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only "14 digits, dash, 8 lowercase hex, known extension" passes, so an id can never contain
    /// path separators or "..".
    /// </summary>
    private static readonly Regex IdDesen = new(@"^\d{14}-[0-9a-f]{8}\.(jpg|png|webp)$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly string _kok;
    private readonly object _kilit = new();
    private DateTime _sayiZamani = DateTime.MinValue;
    private IReadOnlyDictionary<string, int> _sayilar = new Dictionary<string, int>();

    public CekGorselDeposu(string kok)
    {
        _kok = kok;
    }

    /// <summary>Ham yol segmenti (rotadan) güvenli anahtar olur mu — Guid'e çevrilemezse dizine değer inmez.</summary>
    public static bool CekAnahtari(string? ham, out string anahtar)
    {
        anahtar = "";
        // Guid.Empty is rejected too, and the "D" form makes every spelling of the same Guid map
        // to one folder name.
        if (!Guid.TryParse(ham, out Guid g) || g == Guid.Empty)
            return false;
        anahtar = g.ToString("D");
        return true;
    }

    public static bool IdGecerli(string? id) => id is not null && IdDesen.IsMatch(id);

    /// <summary>Dosyanın BAŞ BAYTLARINDAN tür — istemci dosya adı/Content-Type'ına güvenilmez.
    /// JPEG FF D8 FF / PNG 89 50 4E 47 0D 0A 1A 0A / WebP RIFF…WEBP dışı → false.</summary>
    public static bool TurBul(ReadOnlySpan<byte> bas, out string uzanti, out string mime)
    {
        uzanti = mime = "";
        if (bas.Length >= 3 && bas[0] == 0xFF && bas[1] == 0xD8 && bas[2] == 0xFF)
        {
            uzanti = ".jpg"; mime = "image/jpeg"; return true;
        }
        if (bas.Length >= 8 && bas[0] == 0x89 && bas[1] == 0x50 && bas[2] == 0x4E && bas[3] == 0x47 &&
            bas[4] == 0x0D && bas[5] == 0x0A && bas[6] == 0x1A && bas[7] == 0x0A)
        {
            uzanti = ".png"; mime = "image/png"; return true;
        }
        // WebP also needs bytes 4 to 7 (the RIFF size) to exist, hence the 12-byte minimum though
        // they are not checked.
        if (bas.Length >= 12 && bas[0] == 0x52 && bas[1] == 0x49 && bas[2] == 0x46 && bas[3] == 0x46 &&
            bas[8] == 0x57 && bas[9] == 0x45 && bas[10] == 0x42 && bas[11] == 0x50)
        {
            uzanti = ".webp"; mime = "image/webp"; return true;
        }
        return false;
    }

    /// <summary>Kaydedilmiş ID'nin uzantısından içerik türü; tanınmayan uzantı
    /// <c>application/octet-stream</c> olur.</summary>
    public static string MimeUzantidan(string id) => Path.GetExtension(id).ToLowerInvariant() switch
    {
        ".jpg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    private string Klasor(string anahtar) => Path.Combine(_kok, anahtar);

    public IReadOnlyList<Dto> Liste(string anahtar)
    {
        string k = Klasor(anahtar);
        if (!Directory.Exists(k))
            return Array.Empty<Dto>();
        var liste = new List<Dto>();
        foreach (var f in new DirectoryInfo(k).EnumerateFiles().OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            // Files not named by this store are skipped, so stray files are neither listed nor
            // counted.
            if (!IdGecerli(f.Name)) continue;
            liste.Add(new Dto(f.Name, MimeUzantidan(f.Name), f.Length, DamgaTarihi(f.Name)));
        }
        return liste;
    }

    /// <summary>Doğrulanmış görsel dosya yolu; bulunmazsa null.</summary>
    public string? Yol(string anahtar, string id)
    {
        if (!IdGecerli(id)) return null;
        string tam = Path.Combine(Klasor(anahtar), id);
        return File.Exists(tam) ? tam : null;
    }

    /// <summary>Görsel ekler — boyut sınırı ve adet sınırı denetlenir, tür baş baytlarından belirlenir.</summary>
    public async Task<(Dto? dto, string? hata)> EkleAsync(string anahtar, ReadOnlyMemory<byte> veri, CancellationToken ct = default)
    {
        if (veri.Length == 0)
            return (null, "Dosya boş.");
        if (veri.Length > MaxBoyutBayt)
            return (null, $"Maksimum {MaxBoyutBayt / (1024 * 1024)} MB.");
        if (!TurBul(veri.Span, out string uzanti, out string mime))
            return (null, "Desteklenmeyen dosya tipi. (jpg/png/webp)");

        string k = Klasor(anahtar);
        Directory.CreateDirectory(k);
        // Count and write are not under a lock, so two parallel uploads may both pass this limit.
        int mevcut = Directory.EnumerateFiles(k).Count(d => IdGecerli(Path.GetFileName(d)));
        if (mevcut >= CekBasinaMaxAdet)
            return (null, $"Bir çeke en fazla {CekBasinaMaxAdet} görsel eklenebilir.");
        DateTime an = DateTime.UtcNow;
        // Eight hex characters from a new Guid keep ids unique within the same second; CreateNew
        // throws instead of overwriting if one still collides.
        string id = $"{an:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..8]}{uzanti}";
        string yol = Path.Combine(k, id);
        await using (var fs = new FileStream(yol, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            await fs.WriteAsync(veri, ct);
        // The cached counts are invalidated so the next Sayilar call rescans after this upload.
        OnbellegiDusur();
        return (new Dto(id, mime, veri.Length, an), null);
    }

    public bool Sil(string anahtar, string id)
    {
        string? yol = Yol(anahtar, id);
        if (yol is null) return false;
        // Yol has already validated the id, so the path stays inside the cheque folder.
        File.Delete(yol);
        // Klasör boşaldıysa kaldırılır.
        string k = Klasor(anahtar);
        try
        {
            // A new file written between this check and the delete makes Delete throw, which is
            // swallowed below.
            if (!Directory.EnumerateFileSystemEntries(k).Any())
                Directory.Delete(k);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Boş kalan klasör zararsız: sayımda görseli yokmuş gibi davranır.
        }
        OnbellegiDusur();
        return true;
    }

    /// <summary>Çek anahtarı başına görsel adedi. Kökteki klasörler tek seferde taranır, klasör başına bir sayım
    /// yapılır ve sonuç 30 sn önbellekte tutulur. Görseli olmayan çek sözlükte yer almaz.</summary>
    public IReadOnlyDictionary<string, int> Sayilar()
    {
        lock (_kilit)
        {
            // Counts up to 30 seconds old are served from cache; uploads and deletes reset the
            // timestamp to force a rescan.
            if (DateTime.UtcNow - _sayiZamani < SayiOnbellekSuresi)
                return _sayilar;
            var yeni = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                if (Directory.Exists(_kok))
                    foreach (string klasor in Directory.EnumerateDirectories(_kok))
                    {
                        int n = Directory.EnumerateFiles(klasor).Count(d => IdGecerli(Path.GetFileName(d)));
                        if (n > 0)
                            yeni[Path.GetFileName(klasor).ToLowerInvariant()] = n;
                    }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Okunamayan kök boş sayılır.
                yeni.Clear();
            }
            // The new map replaces the old one instead of being mutated, so callers holding the
            // previous map are not affected.
            _sayilar = yeni;
            _sayiZamani = DateTime.UtcNow;
            return _sayilar;
        }
    }

    private void OnbellegiDusur()
    {
        lock (_kilit)
        {
            // Setting MinValue makes the next age check exceed the cache window.
            _sayiZamani = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Only called with ids that passed IdGecerli, so the first 14 characters are always digits;
    /// invalid dates still fall back to MinValue.
    /// </summary>
    private static DateTime DamgaTarihi(string id) =>
        // ID'nin ilk 14 karakteri UTC zaman damgasıdır.
        DateTime.TryParseExact(id[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out DateTime dt)
            ? dt
            : DateTime.MinValue;
}
