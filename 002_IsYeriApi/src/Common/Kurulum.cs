using Microsoft.AspNetCore.Http;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>Kurulumun yapıldığı dizin.</summary>
public sealed record KurulumDizini(string Yol);

/// <summary>
/// Kurulum sihirbazının saf yardımcıları: sabitler, dosya yolları, anahtar denetimi.
/// </summary>
public static class Kurulum
{
    /// <summary>Seçimin yazıldığı dosyanın adı.</summary>
    public const string DosyaAdi = "appsettings.Kurulum.json";

    /// <summary>Sihirbazın kök uç noktası: GET /kurulum.</summary>
    public const string Yol = "/kurulum";

    /// <summary>Anahtar dosyalarının bulunduğu klasör.</summary>
    public const string AnahtarKlasoru = "secrets";

    /// <summary>Kurulum anahtarı dosyasının adı.</summary>
    public const string AnahtarDosyaAdi = "kurulum-anahtari.txt";

    /// <summary>Sağlık-anahtarı dosyasının adı.</summary>
    public const string SaglikAnahtarDosyaAdi = "saglik-anahtari.txt";

    /// <summary>Anahtar çerezi.</summary>
    public const string AnahtarCerezi = "caltavex_kurulum";

    /// <summary>Anahtarın taşındığı başlık: x-kurulum-anahtari.</summary>
    public const string AnahtarBasligi = "x-kurulum-anahtari";

    /// <summary>Anahtarın taşındığı sorgu parametresi: anahtar.</summary>
    public const string AnahtarParametresi = "anahtar";

    /// <summary>Anahtar biçimi: 32 rastgele baytın Base64Url hâli, 43 karakter.</summary>
    private static readonly Regex AnahtarDeseni =
        new("^[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Yerel isteği vekil üzerinden gelmiş sayan başlıklar.
    /// </summary>
    public static readonly IReadOnlyList<string> VekilBasliklari =
    [
        "CF-Connecting-IP", // Cloudflare gerçek istemci IP'si
        "CF-Ray",           // Cloudflare istek kimliği
        "CDN-Loop",
        "X-Forwarded-For",
        "X-Forwarded-Host",
        "X-Forwarded-Proto",
        "Forwarded",        // RFC 7239 — açık RFC biçimi
        "Via",              // HTTP/1.1 — proxy'ler ve CDN'ler
        "X-Real-IP",        // nginx
        "True-Client-IP",   // Cloudflare kurumsal özelliklerinden
    ];

    /// <summary>Kurulum dosyasının tam yolu.</summary>
    public static string DosyaYolu(string kokDizin)
        => Path.Combine(kokDizin, DosyaAdi);

    /// <summary>Kurulum anahtarı dosyasının tam yolu: secrets/kurulum-anahtari.txt.</summary>
    public static string AnahtarDosyaYolu(string kokDizin)
        => Path.Combine(kokDizin, AnahtarKlasoru, AnahtarDosyaAdi);

    /// <summary>Yeni bir anahtar üretir: 32 rastgele bayt, Base64Url.</summary>
    public static string AnahtarUret()
        => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// This accepts exactly 43 characters of the Base64Url alphabet. \z rejects a trailing newline,
    /// which $ would let through, for example when the key is read back from a file.
    /// </summary>
    public static bool AnahtarBicimiGecerli(string? anahtar)
        => anahtar is not null && AnahtarDeseni.IsMatch(anahtar);

    /// <summary>Beklenen ile verilen anahtarı sabit sürede karşılaştırır.</summary>
    public static bool AnahtarEsit(string? beklenen, string? verilen)
    {
        // An expected key of null, empty or the wrong shape never matches, so an unset key can't
        // be matched by an empty value. FixedTimeEquals returns false when the lengths differ.
        if (!AnahtarBicimiGecerli(beklenen) || string.IsNullOrEmpty(verilen)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(beklenen!),
            Encoding.UTF8.GetBytes(verilen));
    }

    /// <summary>Yol sihirbazın kök uç noktası mı (sondaki / yok sayılır).</summary>
    public static bool KokYol(PathString yol)
        => string.Equals(yol.Value?.TrimEnd('/'), Yol, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sihirbaz açık mı: tamamlandıysa kapalı; kurulum dosyası varsa açık;
    /// yoksa bağlantı dizesi yokken açık.
    /// </summary>
    public static bool SihirbazAcik(bool kurulumDosyasiVar, bool tamamlandiIsareti, bool baglantiDizesiVar)
    {
        // The completion mark takes priority. A leftover setup file or a missing connection string
        // can't reopen the wizard once it is set.
        if (tamamlandiIsareti) return false;
        if (kurulumDosyasiVar) return true;
        // If there is no setup file, the wizard is open only when no connection string is
        // configured yet.
        return !baglantiDizesiVar;
    }

    /// <summary>Kurulum kodunun biçimi geçerli mi.</summary>
    public static bool KurulumKoduBicimiGecerli(string? kod)
        => !string.IsNullOrWhiteSpace(kod)
           && Regex.IsMatch(kod.Trim(), "^[a-zA-Z0-9][a-zA-Z0-9-]{1,30}[a-zA-Z0-9]-[A-Za-z0-9]{4,12}$");

    /// <summary>
    /// Yerel istek: uzak adres loopback ve hiçbir vekil başlığı yok.
    /// </summary>
    public static bool YerelIstek(HttpContext ctx)
    {
        // RemoteIpAddress can be null, for example on in-memory test servers. That case is treated
        // as not local.
        var uzak = ctx.Connection.RemoteIpAddress;
        if (uzak is null || !System.Net.IPAddress.IsLoopback(uzak)) return false;
        return VekilBasligi(ctx.Request.Headers) is null;
    }

    /// <summary>
    /// İstekteki ilk vekil başlığının adı; yoksa null.
    /// </summary>
    public static string? VekilBasligi(IHeaderDictionary basliklar)
    {
        // The headers are checked in list order, and the first one found is returned. The
        // dictionary lookup is case-insensitive.
        foreach (var b in VekilBasliklari)
            if (basliklar.ContainsKey(b)) return b;
        return null;
    }
}
