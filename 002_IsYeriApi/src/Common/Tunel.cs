/*
 * Helpers for running the Cloudflare tunnel as a Windows service. They locate the cloudflared.exe
 * expected beside the content root, decide whether an installed service runs that exe, extract and
 * check a tunnel token from pasted text, and pick the next action. Sahip reduces the service image
 * path with ExeYolu and compares it through AyniYol with BeklenenExe's result. Karar then combines
 * that ownership with TokenAyikla's verdict. Gizle and CiktiOzeti mask tokens before process
 * output is shown, and the other methods parse sc query output and the service command line or
 * build manual and icacls commands.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IsYeriApi.Common;

/// <summary>
/// Cloudflare tünel servisi için yardımcılar: beklenen cloudflared.exe yolu, servis sahipliği,
/// token ayıklama/doğrulama/gizleme, sc çıktısı çözümleme, elle kurulum ve izin daraltma komutları.
/// </summary>
public static class Tunel
{
    public const string ServisAdi = "Cloudflared";
    public const string KurulumProgrami = "CaltavexKurulum.exe";
    /// <summary>
    /// Used both for the folder beside the content root that holds cloudflared.exe and for the
    /// ProgramData subfolder that holds the token file.
    /// </summary>
    public const string TokenKlasorAdi = "cloudflared";
    public const string TokenDosyaAdi = "token";
    /// <summary>
    /// Inclusive length bounds that TokenAyikla applies after extraction, so a 79-character
    /// candidate is rejected even if its content decodes.
    /// </summary>
    public const int TokenEnKisa = 80;
    public const int TokenEnUzun = 4096;

    /// <summary>
    /// Whole-string token shape: the fixed prefix, base64 or base64url characters, and at most two
    /// trailing '='. The \z anchor stops a trailing newline from passing, as it would with $.
    /// </summary>
    private static readonly Regex TokenDeseni = new(@"^eyJ[A-Za-z0-9+/_-]+={0,2}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Looser, unanchored pattern used only for masking. It matches any run of 16 or more allowed
    /// characters after the prefix, with '=' allowed anywhere.
    /// </summary>
    private static readonly Regex TokenBenzeri = new(@"eyJ[A-Za-z0-9+/_=-]{16,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 keeps the flag and its separator so Gizle masks only the value, and (?!-) skips a
    /// following flag. '--token-file' does not match because '--token' must be followed by '=' or
    /// whitespace.
    /// </summary>
    private static readonly Regex TokenArgumani = new(@"(--token[=\s]+)(?!-)\S+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Lazily matches up to the first '.exe' that is followed by whitespace or the end. An unquoted
    /// 'C:\Program Files\app\x.exe run' therefore yields 'C:\Program Files\app\x.exe' with its
    /// spaces kept.
    /// </summary>
    private static readonly Regex ExeSonu = new(@"^(.*?\.exe)(?=\s|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DurumSatiri = new(@"STATE\s*:\s*(\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex TokenDosyasiArgumaniDeseni = new(@"--token-file(?:=|\s+)(?:""(?<y>[^""]+)""|(?<y>\S+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs '=' or whitespace and then a non-dash character after '--token', so '--token-file' and
    /// a bare '--token --other' both fail.
    /// </summary>
    private static readonly Regex DuzTokenArgumani = new(@"--token(?:=|\s+)(?!-)\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>İçerik kökünün üst klasöründeki cloudflared\cloudflared.exe yolu; çözülemezse <see langword="null"/>.</summary>
    public static string? BeklenenExe(string? icerikKoku)
    {
        // Relative paths are refused, so the result never depends on the process's current
        // directory.
        if (string.IsNullOrWhiteSpace(icerikKoku) || !Path.IsPathFullyQualified(icerikKoku))
            return null;
        try
        {
            // The trailing separator is trimmed first; otherwise the parent of 'C:\app\web\' would
            // come out as 'C:\app\web'. Traced: 'C:\app\web\' → 'C:\app\web' → parent 'C:\app' →
            // 'C:\app\cloudflared\cloudflared.exe'.
            var kok = Path.TrimEndingDirectorySeparator(Path.GetFullPath(icerikKoku));
            var ust = Path.GetDirectoryName(kok);
            // A drive root such as 'C:\' has no parent, so there is no folder to place the exe in.
            if (string.IsNullOrEmpty(ust))
                return null;
            return Path.GetFullPath(Path.Combine(ust, TokenKlasorAdi, "cloudflared.exe"));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Servis komut satırından çalıştırılabilir dosyanın yolunu çıkarır.</summary>
    public static string ExeYolu(string? komutSatiri)
    {
        // A blank command line gives an empty path, which AyniYol then treats as not matching.
        if (string.IsNullOrWhiteSpace(komutSatiri))
            return "";

        var metin = komutSatiri.Trim();
        // In the quoted form the path is the text between the first two quotes, so '"C:\Program
        // Files\cf.exe" tunnel run' yields the path without quotes or arguments.
        if (metin[0] == '"')
        {
            var kapanis = metin.IndexOf('"', 1);
            // With no closing quote (index -1) or an empty pair (index 1), the fallback strips
            // quotes from both ends of the whole text.
            if (kapanis <= 1)
                return metin.Trim('"');
            return metin[1..kapanis];
        }

        var eslesme = ExeSonu.Match(metin);
        if (eslesme.Success)
            return eslesme.Groups[1].Value;

        // Last resort when no word ends in '.exe': the first whitespace-separated word. Passing
        // default(char[]) splits on any whitespace.
        return metin.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)[0];
    }

    /// <summary>
    /// Compares two absolute paths case-insensitively after GetFullPath resolves '.' and '..'. A
    /// blank, relative or invalid value counts as different, so two unknown paths never compare
    /// equal.
    /// </summary>
    public static bool AyniYol(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        if (!Path.IsPathFullyQualified(a) || !Path.IsPathFullyQualified(b))
            return false;
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null beklenenExe makes any existing service Yabanci, because AyniYol rejects blank paths.
    /// </summary>
    public static TunelServisSahibi Sahip(bool servisVar, string? imagePath, string? beklenenExe)
    {
        if (!servisVar)
            return TunelServisSahibi.Yok;
        if (!AyniYol(ExeYolu(imagePath), beklenenExe))
            return TunelServisSahibi.Yabanci;
        return TunelServisSahibi.Bizim;
    }

    /// <summary>
    /// Ham metinden tek bir tünel token'ı ayıklar (yapıştırılmış komut satırı da olabilir);
    /// uzunluk ve içerik geçerli değilse <see langword="null"/>.
    /// </summary>
    public static string? TokenAyikla(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham))
            return null;

        var token = ham.Trim();
        // When the trimmed text is not itself a token, it is treated as pasted text, such as a
        // whole install command, and split on whitespace and quotes.
        if (!TokenDeseni.IsMatch(token))
        {
            var adaylar = token
                .Split(new[] { ' ', '\t', '\r', '\n', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => TokenDeseni.IsMatch(p))
                .ToArray();
            // No candidate and more than one candidate both fail; only a single unambiguous
            // candidate is taken.
            if (adaylar.Length != 1)
                return null;
            token = adaylar[0];
        }

        // Length is checked after extraction, so surrounding command text does not count toward
        // the limits.
        if (token.Length < TokenEnKisa || token.Length > TokenEnUzun)
            return null;
        if (!TokenIcerigiGecerli(token))
            return null;
        return token;
    }

    /// <summary>Token base64 çözüldüğünde dolu "a", "t" ve "s" metin alanları olan bir JSON nesnesi olmalıdır.</summary>
    private static bool TokenIcerigiGecerli(string token)
    {
        try
        {
            // Converts base64url to standard base64 and re-pads it. A body of length 10 gets (4 -
            // 10 % 4) % 4 = 2 '=' characters, and a length that divides by 4 gets none.
            var base64 = token.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            using var belge = JsonDocument.Parse(json);
            if (belge.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            // Each key must be present, hold a JSON string and not be blank; a number or an empty
            // string fails.
            foreach (var alan in new[] { "a", "t", "s" })
            {
                if (!belge.RootElement.TryGetProperty(alan, out var deger)
                    || deger.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(deger.GetString()))
                    return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the extracted token when one is found, otherwise the trimmed raw text, so the user's
    /// input stays visible even when it is invalid. It returns null only for blank input.
    /// </summary>
    public static string? GosterilecekToken(string? ham)
    {
        var token = TokenAyikla(ham);
        if (token is null && !string.IsNullOrWhiteSpace(ham))
            return ham.Trim();
        return token;
    }

    /// <summary>
    /// The checks run in priority order. A foreign service is therefore reported even when the tool
    /// is missing, and a dry run returns before Kur and YenidenKur are chosen between. Kur covers
    /// every owner other than Bizim.
    /// </summary>
    public static TunelEylem Karar(string? hamToken, bool aracVar, TunelServisSahibi sahip, bool prova)
    {
        if (string.IsNullOrWhiteSpace(hamToken))
            return TunelEylem.TokenYok;
        if (TokenAyikla(hamToken) is null)
            return TunelEylem.TokenBozuk;
        if (sahip == TunelServisSahibi.Yabanci)
            return TunelEylem.YabanciServis;
        if (!aracVar)
            return TunelEylem.AracYok;
        if (prova)
            return TunelEylem.Prova;
        if (sahip != TunelServisSahibi.Bizim)
            return TunelEylem.Kur;
        return TunelEylem.YenidenKur;
    }

    /// <summary>Metindeki token'ı, --token argümanlarını ve token'a benzeyen dizgileri "***" ile gizler.</summary>
    public static string Gizle(string? metin, string? token = null)
    {
        if (string.IsNullOrEmpty(metin))
            return "";

        var sonuc = metin;
        if (!string.IsNullOrWhiteSpace(token))
        {
            var temiz = token.Trim();
            // The known token is replaced literally first. Values under 8 characters are skipped
            // so that a short string does not blank out ordinary words.
            if (temiz.Length >= 8)
                sonuc = sonuc.Replace(temiz, "***", StringComparison.Ordinal);
        }
        // Next, --token values are masked with the flag text kept, and then any remaining
        // token-shaped run anywhere in the text.
        sonuc = TokenArgumani.Replace(sonuc, "$1***");
        return TokenBenzeri.Replace(sonuc, "***");
    }

    /// <summary>Gizlenmiş çıktının boş olmayan son satırı, en fazla <paramref name="enFazla"/> karakter.</summary>
    public static string CiktiOzeti(string? cikti, string? token = null, int enFazla = 240)
    {
        // Masking runs on the whole output before the last line is picked, so the summary comes
        // from text that is already masked.
        var satirlar = Gizle(cikti, token).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (satirlar.Length == 0)
            return "";

        var son = satirlar[^1];
        // A 300-character last line with the default limit becomes its first 240 characters plus
        // '…'.
        if (son.Length > enFazla)
            return son[..enFazla] + "…";
        return son;
    }

    /// <summary>"sc query" çıktısındaki STATE kodu; bulunamazsa <see langword="null"/>.</summary>
    public static int? ServisDurumKodu(string? scCiktisi)
    {
        var eslesme = DurumSatiri.Match(scCiktisi ?? "");
        // NumberStyles.None accepts digits only. A code too large for int fails TryParse and gives
        // null, as does null or non-matching output.
        if (!eslesme.Success || !int.TryParse(eslesme.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var kod))
            return null;
        return kod;
    }

    /// <summary>
    /// Without a spaced path, the command is the bare exe path. A path with spaces needs
    /// PowerShell's '&amp;' call operator, because a quoted path alone is only a string there. If
    /// the tool is missing or its path is blank, the user is told to re-run the setup program.
    /// </summary>
    public static IReadOnlyList<TunelElleKomut> ElleKomutlar(string? beklenenExe, bool aracVar)
    {
        if (aracVar && !string.IsNullOrWhiteSpace(beklenenExe))
        {
            if (!beklenenExe.Contains(' '))
                return [new TunelElleKomut("Yönetici olarak açılmış Komut İstemi'nde ya da PowerShell'de (servisi kurar ve başlatır):", beklenenExe + " service install <token>")];
            return [new TunelElleKomut("Yönetici olarak açılmış PowerShell'de (servisi kurar ve başlatır):", "& \"" + beklenenExe + "\" service install <token>")];
        }

        var yol = string.IsNullOrWhiteSpace(beklenenExe) ? "yolu çözülemedi" : beklenenExe;
        return [new TunelElleKomut("cloudflared.exe bu sunucuda yok (" + yol + "). Kurulum programını yönetici olarak yeniden çalıştırın (cloudflared.exe'yi yerine koyar), ardından bu sayfayı yenileyin — tünel kurulum komutu burada görünür:", KurulumProgrami)];
    }

    /// <summary>ProgramData altındaki cloudflared\token dosyasının yolu; çözülemezse <see langword="null"/>.</summary>
    public static string? TokenDosyasi(string? programData)
    {
        // Same absolute-path rule as BeklenenExe; the result is <programData>\cloudflared\token.
        if (string.IsNullOrWhiteSpace(programData) || !Path.IsPathFullyQualified(programData))
            return null;
        try
        {
            return Path.GetFullPath(Path.Combine(programData, TokenKlasorAdi, TokenDosyaAdi));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Servis komut satırındaki --token-file değeri; yoksa <see langword="null"/>.</summary>
    public static string? TokenDosyasiArgumani(string? imagePath)
    {
        var eslesme = TokenDosyasiArgumaniDeseni.Match(imagePath ?? "");
        if (!eslesme.Success)
            return null;
        // Group y holds the value without quotes, whichever alternative matched.
        return eslesme.Groups["y"].Value;
    }

    /// <summary>Servis komut satırında token'ın açıkça (--token) yazılı olup olmadığı.</summary>
    public static bool TokenKomutSatirinda(string? imagePath)
        => !string.IsNullOrEmpty(imagePath) && DuzTokenArgumani.IsMatch(imagePath);

    /// <summary>
    /// icacls argümanları: sahibi Administrators yapar, izinleri sıfırlar, mirası kaldırıp yalnız
    /// SYSTEM ve Administrators'a tam yetki verir.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> IzinDaraltmaKomutlari(string yol, bool klasor)
    {
        // Folders get (OI)(CI) so files and subfolders created inside inherit the grants; files
        // get no inheritance flags.
        var miras = klasor ? "(OI)(CI)" : "";
        // Three icacls argument lists meant to run in this order: set the owner, reset the ACL,
        // then remove inherited entries and replace the grants. Accounts are given as '*'-prefixed
        // SIDs, a form icacls accepts in place of names, and /Q suppresses success messages.
        return
        [
            [yol, "/setowner", "*S-1-5-32-544", "/Q"],
            [yol, "/reset", "/Q"],
            [yol, "/inheritance:r", "/grant:r", "*S-1-5-18:" + miras + "F", "/grant:r", "*S-1-5-32-544:" + miras + "F", "/Q"],
        ];
    }
}
