using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>
/// Destek paketinde gizli bilginin çıkmasını engelleyen tek nokta. Ayar değerlerinde
/// önce ANAHTAR ADINA, sonra değerin BİÇİMİNE bakar; serbest metinde bilinen gizli
/// biçimleri maskeler.
/// </summary>
public static partial class DestekMaskesi
{
    public const string Gizli = "«gizli»";

    private static readonly string[] SirKokleri =
    {
        "password", "passwd", "parola", "sifre", "şifre", "secret", "anahtar", "apikey",
        "api_key", "token", "jwt", "signature", "private", "sertifika", "certificate",
        "credential", "kimlikbilgisi", "vapid", "serviceaccount", "hesapjson", "iban",
        "kartno"
    };

    // Yalnız son bölümün sonunda aranan kısa kökler.
    private static readonly string[] SonEkKokleri = { "key", "pin", "salt", "tuz", "otp", "hash", "pwd", "imza" };

    // Sır kökü taşısa da sır olmayan bilinen ayar adları.
    private static readonly HashSet<string> SirOlmayanParcalar = new(StringComparer.OrdinalIgnoreCase)
    {
        "KeyPath", "Keys", "PrimaryKey", "KeyColumn", "AnahtarKolon", "TokenOmruDakika",
        "TokenLifetimeMinutes", "AccessTokenMinutes", "RefreshTokenDays", "JwtIssuer",
        "JwtAudience", "Issuer", "Audience", "TokenMinutes", "PinUzunluk",
        "HashAlgoritmasi", "Terminaller"
    };

    private static readonly string[] BolumSirKokleri =
        { "secret", "password", "parola", "sifre", "şifre", "credential", "private", "serviceaccount", "kimlikbilgisi" };

    [GeneratedRegex(@"eyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}", RegexOptions.CultureInvariant)]
    private static partial Regex Jwt();

    [GeneratedRegex(@"(?i)\b(bearer|basic)(\s+)[A-Za-z0-9._~+/=-]{8,}", RegexOptions.CultureInvariant)]
    private static partial Regex Tasiyici();

    [GeneratedRegex(@"(?i)(""?\b(?:password|passwd|pwd|parola|sifre|şifre|secret|client[_-]?secret|api[_-]?key|apikey|api[_-]?anahtari|apianahtari|x-api-key|access[_-]?token|refresh[_-]?token|token|anahtar|saglik[_-]?anahtari|kurulum[_-]?anahtari|private[_-]?key)\b""?\s*[:=]\s*)(""[^""]*""|'[^']*'|[^;&\s""',}]+)", RegexOptions.CultureInvariant)]
    private static partial Regex AnahtarDeger();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Eposta();

    [GeneratedRegex(@"(?i)\bTR\s?\d{2}(?:\s?\d{4}){5}\s?\d{2}\b", RegexOptions.CultureInvariant)]
    private static partial Regex Iban();

    // Yalnız sınırlarında rakam, nokta ya da virgül olmayan, bitişik ya da boşluk/tire
    // ile gruplanmış 13–19 haneli diziler; ondalık ve binlik gruplamalı tutarlar uymaz.
    [GeneratedRegex(@"(?<![\d.,])(?:\d[ -]?){12,18}\d(?![\d.,])", RegexOptions.CultureInvariant)]
    private static partial Regex Kart();

    [GeneratedRegex(@"(?<!\d)(?:\+?90[\s.-]?|0)?5\d{2}[\s.-]?\d{3}[\s.-]?\d{2}[\s.-]?\d{2}(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex Telefon();

    // Sınırında rakam, nokta ya da virgül olmayan 10–11 haneli sayılar.
    [GeneratedRegex(@"(?<![\d.,])\d{10,11}(?![\d.,])", RegexOptions.CultureInvariant)]
    private static partial Regex KimlikNo();

    [GeneratedRegex(@"(?i)\b([A-Z]:\\(?:Users|Documents and Settings)\\)[^\\\s""'<>|]+", RegexOptions.CultureInvariant)]
    private static partial Regex KullaniciYolu();

    /// <summary>
    /// Bir metindeki bilinen gizli biçimlerini işaretler: jwt, taşıyıcı jeton,
    /// anahtar=değer çiftleri, bağlantı dizesi parolası, e-posta, IBAN, telefon,
    /// kart numarası, kimlik numarası ve kullanıcı klasörü yolları.
    /// </summary>
    public static string Metin(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return metin ?? "";
        // Order matters: JWTs and key=value pairs are masked before the e-mail, phone and number
        // patterns run, so a token's digits are never reported as a phone or ID number.
        var s = Jwt().Replace(metin, "«jwt»");

        // Şema adı ve ardından gelen boşluk korunur, yalnız jeton maskelenir.
        s = Tasiyici().Replace(s, m => m.Groups[1].Value + m.Groups[2].Value + Gizli);
        s = AnahtarDeger().Replace(s, m => m.Groups[1].Value + Gizli);
        s = BaglantiDizesiParolasi(s);
        s = Eposta().Replace(s, "«e-posta»");
        s = Iban().Replace(s, "«iban»");
        // Phone runs before the card and ID patterns; an 11-digit 05xxxxxxxxx mobile would
        // otherwise become «no».
        s = Telefon().Replace(s, "«telefon»");
        // The regex alone also catches order numbers and amounts of 13–19 digits, so only runs
        // that pass the Luhn check become «kart»; the rest are written back unchanged.
        s = Kart().Replace(s, m => RakamSayisi(m.Value) >= 13 && LuhnGecerli(m.Value) ? "«kart»" : m.Value);
        // This runs after the card step, so a 13–19 digit run already marked «kart» is not touched
        // here.
        s = KimlikNo().Replace(s, "«no»");
        s = KullaniciYolu().Replace(s, m => m.Groups[1].Value + "«kullanici»");
        return s;
    }

    [GeneratedRegex(@"(?i)((?:^|;)\s*(?:password|pwd)\s*=\s*)([^;]*)", RegexOptions.CultureInvariant)]
    private static partial Regex DizeParola();

    // ADO.NET bağlantı dizesindeki parola değeri, sonraki ';' karakterine kadar maskelenir.
    private static string BaglantiDizesiParolasi(string s) =>
        s.Contains('=') ? DizeParola().Replace(s, m => m.Groups[1].Value + Gizli) : s;

    private static int RakamSayisi(string s)
    {
        var sayi = 0;
        foreach (var c in s)
            if (char.IsAsciiDigit(c)) sayi++;
        return sayi;
    }

    /// <summary>Rakam dışı karakterleri atlayarak Luhn denetimi yapar.</summary>
    internal static bool LuhnGecerli(string s)
    {
        var toplam = 0; var ikinci = false;
        for (var i = s.Length - 1; i >= 0; i--)
        {
            if (!char.IsAsciiDigit(s[i])) continue;
            var d = s[i] - '0';
            // Every second digit from the right is doubled and 9 is subtracted above 9, e.g. 8 →
            // 16 → 7.
            if (ikinci) { d *= 2; if (d > 9) d -= 9; }
            toplam += d; ikinci = !ikinci;
        }
        return toplam % 10 == 0;
    }

    public static string TekSatir(string? metin, int azami)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        var sb = new StringBuilder(Math.Min(metin.Length, azami + 1));
        var bosluk = false;
        foreach (var c in metin)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                // A run of whitespace or control characters collapses into one space, and nothing
                // is added at the start, so leading blanks vanish.
                if (!bosluk && sb.Length > 0) sb.Append(' ');
                bosluk = true;
                continue;
            }
            bosluk = false;
            sb.Append(c);
            if (sb.Length > azami) break;
        }
        var s = sb.ToString().TrimEnd();
        // The loop stops one character past azami, so an overflow always reaches here; cutting to
        // azami-1 and appending "…" keeps the result at exactly azami characters. A negative azami
        // fails at this slice.
        return s.Length <= azami ? s : s[..(azami - 1)] + "…";
    }

    public static string MetinTekSatir(string? metin, int azami) => TekSatir(Metin(metin), azami);

    [GeneratedRegex("^[A-Za-z0-9+/=_-]{32,}$", RegexOptions.CultureInvariant)]
    private static partial Regex UzunJeton();

    /// <summary>Anahtar adından bağımsız olarak değerin kendisi uzun, harf ve rakam
    /// karışık, yüksek entropili bir jetona benziyor mu?</summary>
    public static bool SirGibiDeger(string deger)
    {
        if (deger.Length < 32 || !UzunJeton().IsMatch(deger)) return false;

        var harf = false; var rakam = false;
        foreach (var c in deger)
        {
            if (char.IsAsciiLetter(c)) harf = true;
            else if (char.IsAsciiDigit(c)) rakam = true;
        }

        // Shannon entropy in bits per character; a value made of only two symbols in equal share
        // gives 1.0, well under the 3.5 threshold.
        if (!harf || !rakam || Entropi(deger) < 3.5) return false;
        var parcalar = deger.Split('_');
        // Identifiers built from three or more underscore-joined words of at least 3 characters
        // each count as names, not secrets; one short part is enough to treat the value as a
        // secret.
        return parcalar.Length < 3 || !parcalar.All(p => p.Length >= 3);
    }

    internal static double Entropi(string s)
    {
        var sayim = new Dictionary<char, int>();
        foreach (var c in s) sayim[c] = sayim.GetValueOrDefault(c) + 1;
        double toplam = 0;
        foreach (var n in sayim.Values)
        {
            var p = (double)n / s.Length;
            toplam -= p * Math.Log2(p);
        }
        return toplam;
    }

    /// <summary>
    /// Yapılandırma ayarı yanıt için hazırlar: adında anahtar/şifre/parola/token geçiyorsa
    /// değeri her zaman maskelenir.
    /// </summary>
    public static string AyarDegeri(string anahtarYolu, string? deger)
    {
        // null and empty get distinct markers so the report shows whether a setting is missing or
        // set to empty.
        if (deger == null) return "(null)";
        if (deger.Length == 0) return "(boş)";
        // Mantıksal değerler olduğu gibi döner.
        if (bool.TryParse(deger, out _)) return deger;
        // Connection strings are summarised before the secret-name check, so a value under
        // ConnectionStrings: never goes through the free-text mask.
        if (anahtarYolu.StartsWith("ConnectionStrings:", StringComparison.OrdinalIgnoreCase) ||
            BaglantiDizesineBenziyor(deger))
            return BaglantiDizesiOzeti(deger);
        // Sır adlı anahtar ya da sırra benzeyen değer maskelenir; kalanı metin
        // maskesinden geçirilip tek satıra indirilir.
        return SirAnahtariMi(anahtarYolu) || SirGibiDeger(deger) ? "«gizli: dolu»" : TekSatir(Metin(deger), 300);
    }

    private static bool BaglantiDizesineBenziyor(string d)
    {
        if (!d.Contains(';')) return false;
        return (d.Contains("Data Source=", StringComparison.OrdinalIgnoreCase) ||
                d.Contains("Server=", StringComparison.OrdinalIgnoreCase)) &&
               (d.Contains("Database=", StringComparison.OrdinalIgnoreCase) ||
                d.Contains("Initial Catalog=", StringComparison.OrdinalIgnoreCase));
    }

    public static string BaglantiDizesiOzeti(string dize)
    {
        try
        {
            var b = new SqlConnectionStringBuilder(dize);
            var parcalar = new List<string>
            {
                $"sunucu={b.DataSource}",
                $"veritabani={b.InitialCatalog}",
                b.IntegratedSecurity ? "kimlik=Windows" : $"kimlik=SQL ({b.UserID})",
                $"parola={(string.IsNullOrEmpty(b.Password) ? "yok" : "dolu")}",
                $"encrypt={b.Encrypt}",
                $"trustServerCertificate={b.TrustServerCertificate}"
            };
            // Yalnız varsayılandan farklı seçenekler eklenir.
            if (b.ConnectTimeout != 15) parcalar.Add($"connectTimeout={b.ConnectTimeout}");
            if (!b.Pooling) parcalar.Add("pooling=False");
            if (b.MultipleActiveResultSets) parcalar.Add("mars=True");
            if (!string.IsNullOrEmpty(b.ApplicationName)) parcalar.Add($"app={b.ApplicationName}");
            return string.Join("; ", parcalar);
        }
        catch (Exception)
        {
            return "«bağlantı dizesi ayrıştırılamadı»";
        }
    }

    /// <summary>Ayar yolunun bölümlerinden biri sır adı mı: son bölümde (ardından yalnız
    /// dizi indeksi gelse de) tüm kökler ve son ekler, ara bölümlerde yalnız bölüm
    /// kökleri aranır.</summary>
    public static bool SirAnahtariMi(string anahtarYolu)
    {
        // Intermediate segments are checked only against the narrower section roots, so a section
        // like "Token" does not mask every setting under it.
        var parcalar = anahtarYolu.Split(':');
        for (var i = 0; i < parcalar.Length; i++)
        {
            var p = parcalar[i];
            // Known harmless names are skipped only as a whole segment; another segment of the
            // same path can still mark it secret.
            if (p.Length == 0 || SirOlmayanParcalar.Contains(p)) continue;
            var pp = p.ToLowerInvariant();
            // A trailing numeric segment is an array index, so the segment before it is treated as
            // the last one, e.g. "Keys:Imza:0" checks "imza" with the full lists.
            var sonda = i == parcalar.Length - 1 ||
                        (int.TryParse(parcalar[^1], out _) && i == parcalar.Length - 2);

            foreach (var s in sonda ? SirKokleri : BolumSirKokleri)
                if (pp.Contains(s, StringComparison.Ordinal)) return true;

            if (sonda)
                foreach (var s in SonEkKokleri) if (pp.EndsWith(s, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
/// <summary>Bir tarama API çağrısının sonucu.</summary>
/// <typeparam name="T">Başarıdaki gövde tipi.</typeparam>
public sealed record TaramaCagriSonucu<T>(bool Basarili, T? Yanit, int HttpDurum, string? Hata, bool UcYok = false)
    where T : class;
