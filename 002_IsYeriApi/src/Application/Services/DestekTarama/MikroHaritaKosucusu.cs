/*
 * Runs an embedded PowerShell discovery script against one database and turns its output into a
 * MikroHaritaSonucu. KosAsync parses the connection string, writes the script and its wrapper into
 * a temporary folder, and tries a 12-month window first and a 6-month window only if that fails.
 * The folder is deleted afterwards. DeneAsync passes the settings as JSON text and can call a
 * heartbeat every minute while the script runs. It then reads the .txt report and the .json data,
 * masks both, and shrinks the data with VeriKirp; any failure becomes a report built by Hatali.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services.DestekTarama;

public sealed record MikroHaritaSonucu(string Veritabani, bool Basarili, string Rapor, JsonObject Veri, string BetikSurumu, string? Hata);

public static partial class MikroHaritaKosucusu
{
    public const string KesifKaynak = "Kesif-Profil.ps1";
    public const string SariciKaynak = "KesifSarici.ps1";

    /// <summary>
    /// Captures the single-quoted value assigned to $BetikSurumu in the script text.
    /// </summary>
    [GeneratedRegex(@"\$BetikSurumu\s*=\s*'([^']+)'", RegexOptions.CultureInvariant)]
    private static partial Regex SurumDeseni();

    /// <summary>
    /// Falls back to "kesif" when the pattern does not match or reading the embedded script throws.
    /// </summary>
    public static string KesifSurumu()
    {
        try
        {
            var m = SurumDeseni().Match(PowerShellKosucusu.GomuluMetin(KesifKaynak));
            return m.Success ? m.Groups[1].Value : "kesif";
        }
        catch (Exception)
        {
            return "kesif";
        }
    }

    /// <summary>
    /// 32 random bytes become a 64-character uppercase hex string.
    /// </summary>
    public static string YeniTuz() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// A bad connection string yields a failed result instead of an exception, but a heartbeat
    /// exception raised inside DeneAsync propagates to the caller.
    /// </summary>
    public static async Task<MikroHaritaSonucu> KosAsync(
        string temelDize, string veritabani, string tuz,
        TimeSpan zamanAsimi, Func<CancellationToken, Task>? nabiz, CancellationToken ct)
    {
        // Computed once and stamped onto every result, because DeneAsync always leaves BetikSurumu
        // empty.
        var surum = KesifSurumu();

        SqlConnectionStringBuilder b;
        try
        {
            b = new SqlConnectionStringBuilder(temelDize);
        }
        catch (Exception ex)
        {
            return Hatali(veritabani, surum, $"bağlantı dizesi ayrıştırılamadı: {ex.GetType().Name}");
        }

        var klasor = PowerShellKosucusu.GeciciKlasor();
        try
        {
            // Both scripts go into the same folder, but only the wrapper's path is kept and run.
            PowerShellKosucusu.GomuluYaz(KesifKaynak, klasor);
            var sarici = PowerShellKosucusu.GomuluYaz(SariciKaynak, klasor);

            var sonuc = await DeneAsync(b, veritabani, tuz, klasor, sarici, 12, zamanAsimi, nabiz, ct);
            if (sonuc.Basarili)
            {
                return sonuc with { BetikSurumu = surum };
            }

            // The second result's report is prefixed with the first attempt's error. If both
            // attempts fail, Hata joins both reasons with " | ".
            var ikinci = await DeneAsync(b, veritabani, tuz, klasor, sarici, 6, zamanAsimi, nabiz, ct);
            return ikinci.Basarili
                ? ikinci with { BetikSurumu = surum, Rapor = $"[Not: ilk deneme düştü ({sonuc.Hata}); 6 aylık pencereyle yeniden koşuldu]\n\n" + ikinci.Rapor }
                : ikinci with { BetikSurumu = surum, Hata = $"iki deneme de düştü: {sonuc.Hata} | {ikinci.Hata}" };
        }
        finally
        {
            // Runs on success, failure, exception or cancellation, so the temporary folder never
            // outlives the call.
            PowerShellKosucusu.Sil(klasor);
        }
    }

    private static async Task<MikroHaritaSonucu> DeneAsync(
        SqlConnectionStringBuilder b, string veritabani, string tuz, string klasor,
        string sarici, int ayGeri, TimeSpan zamanAsimi, Func<CancellationToken, Task>? nabiz, CancellationToken ct)
    {
        // Each window gets its own subfolder, so the 6-month attempt never picks up files left by
        // the 12-month one.
        var cikti = Path.Combine(klasor, "cikti-" + ayGeri);
        Directory.CreateDirectory(cikti);

        // With integrated security the user and password fields are sent as empty strings.
        var jeton = new
        {
            Sunucu = b.DataSource,
            MsSqlDb = veritabani,
            Sql = b.IntegratedSecurity ? "" : b.UserID,
            Sifre = b.IntegratedSecurity ? "" : b.Password,
            Guvenli = b.IntegratedSecurity,
            Cikti = cikti,
            AyGeri = ayGeri,
            Anonim = true,
            Tuz = tuz,
            Gsv = 120,
        };
        var jetonMetni = JsonSerializer.Serialize(jeton);

        string rapor;

        // nabizDur stops only the heartbeat and kosu cancels only the script run; both still
        // follow the caller's ct.
        using var nabizDur = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var kosu = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Exception? nabizHatasi = null;
        // Waits a full minute before each heartbeat call. Cancellation ends the loop quietly,
        // while any other exception is stored and cancels the script run.
        var nabizIsi = nabiz is null ? Task.CompletedTask : Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), nabizDur.Token);
                    await nabiz(nabizDur.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                nabizHatasi = ex;
                kosu.Cancel();
            }
        });

        PowerShellSonucu s;
        try
        {
            try
            {
                s = await PowerShellKosucusu.KosAsync(sarici, [], jetonMetni, zamanAsimi, kosu.Token);
            }
            catch (OperationCanceledException) when (nabizHatasi is not null && !ct.IsCancellationRequested)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(nabizHatasi);
                throw;
            }
        }
        finally
        {
            // The heartbeat task is stopped and awaited before the using-scoped token sources are
            // disposed.
            nabizDur.Cancel();
            await nabizIsi;
        }

        // Covers a heartbeat failure that happened after the script had already returned.
        if (nabizHatasi is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(nabizHatasi);
        }

        var rapor_dosyasi = Directory.EnumerateFiles(cikti, "*.txt").FirstOrDefault();
        // Files ending in "-sema.json" are skipped so that the main data file is chosen.
        var json_dosyasi = Directory.EnumerateFiles(cikti, "*.json").FirstOrDefault(f => !f.EndsWith("-sema.json", StringComparison.OrdinalIgnoreCase));

        // Success needs exit code 0 plus both files; anything else falls through to the failure
        // report.
        if (s.CikisKodu == 0 && rapor_dosyasi is not null && json_dosyasi is not null)
        {
            rapor = DestekMaskesi.Metin(await File.ReadAllTextAsync(rapor_dosyasi, Encoding.UTF8, ct));
            JsonObject d;
            try
            {
                d = JsonNode.Parse(await File.ReadAllTextAsync(json_dosyasi, Encoding.UTF8, ct)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException ex)
            {
                // The empty version is filled in by KosAsync, which also treats this failure as a
                // reason to retry.
                return Hatali(veritabani, "", $"Kesif JSON'u okunamadı: {DestekMaskesi.MetinTekSatir(ex.Message, 200)}");
            }

            // Records which window, 12 or 6 months, produced the data.
            d["taramaPenceresiAy"] = ayGeri;
            return new MikroHaritaSonucu(veritabani, true, YolMaskele(rapor, klasor), VeriKirp(d, 512_000), "", null);
        }

        // Timeout takes precedence, then exit code 4, then any other exit code with stderr on one
        // line cut to 300 characters.
        var neden = s.ZamanAsimi
            ? $"zaman aşımı ({(int)zamanAsimi.TotalMinutes} dk)"
            : (s.CikisKodu == 4 ? "PowerShell kısıtlı dil kipinde (Uygulama Denetimi)" : $"çıkış {s.CikisKodu}: {DestekMaskesi.TekSatir(s.Hata, 300)}");
        // The detail is stdout, followed by stderr after a separator when stderr is not empty,
        // with the temporary folder path hidden.
        return Hatali(veritabani, "", neden, YolMaskele(DestekMaskesi.Metin(s.Cikti + (s.Hata.Length > 0 ? "\n--- stderr ---\n" + s.Hata : "")), klasor));
    }

    private static MikroHaritaSonucu Hatali(string veritabani, string surum, string neden, string? ayrinti = null)
    {
        var rapor = $"MIKRO HARITASI ALINAMADI -- {veritabani}\n\nNeden: {neden}\n";
        if (!string.IsNullOrWhiteSpace(ayrinti))
        {
            // Keeps the last 20000 characters and then limits the result to 64 KB.
            rapor += "\nKesif çıktısı (son kısım):\n" + TaramaParcasi.Kirp(ayrinti.Length > 20000 ? ayrinti[^20000..] : ayrinti, 64 * 1024);
        }
        // The data object carries ozet.durum "HATA", so consumers can detect failure from the JSON
        // alone.
        return new MikroHaritaSonucu(veritabani, false, rapor, new JsonObject { ["ozet"] = new JsonObject { ["durum"] = "HATA", ["neden"] = DestekMaskesi.TekSatir(neden, 200) }, ["hata"] = neden }, surum, neden);
    }

    private static string YolMaskele(string metin, string klasor) => metin.Replace(klasor, "<tarama klasörü>", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Measures the UTF-8 byte size of the serialized JSON and applies escalating cuts,
    /// re-measuring after each one and skipping later cuts once the size is within azami. Data
    /// already under the limit is returned untouched, without haritaKirpma. Otherwise each applied
    /// step is listed in haritaKirpma.
    /// </summary>
    internal static JsonObject VeriKirp(JsonObject veri, int azami)
    {
        int Boyut() => Encoding.UTF8.GetByteCount(veri.ToJsonString());
        var kirpma = new JsonArray();
        if (Boyut() <= azami) return veri;

        if (veri.Remove("olcum")) kirpma.Add("olcum");

        if (Boyut() > azami && veri["olgular"]?["SEMA-INSERT-ZORUNLU"] is JsonObject sig)
        {
            foreach (var (_, o) in sig) (o as JsonObject)?.Remove("fazla");
            kirpma.Add("olgular/SEMA-INSERT-ZORUNLU/*/fazla");
        }

        if (Boyut() > azami)
        {
            foreach (var ad in new[] { "varsayimlar", "uyarilar" })
            {
                if (veri[ad] is not JsonArray dizi) continue;
                for (var i = 0; i < dizi.Count; i++)
                {
                    // For example, a 450-character string becomes its first 300 characters plus
                    // "…", which is 301 characters.
                    if (dizi[i] is JsonValue dv && dv.TryGetValue<string>(out var s) && s.Length > 300) dizi[i] = s[..300] + "…";
                    else if (dizi[i] is JsonObject o && o["kanit"] is JsonValue kv && kv.TryGetValue<string>(out var k) && k.Length > 300) o["kanit"] = k[..300] + "…";
                }
            }
            kirpma.Add("uzun metinler 300 karakter");
        }

        if (Boyut() > azami)
        {
            // Shortens every nested array to 40 items and records how many arrays were cut.
            var kirpilan = DizileriKirp(veri, 40);
            if (kirpilan > 0) kirpma.Add($"{kirpilan} dizi 40 öğeye");
        }

        if (Boyut() > azami && veri["olgular"] is JsonObject ol)
        {
            // Only these keys survive in olgular; the comparison is ordinal, so the case must
            // match exactly.
            string[] cekirdek = ["SEMA-UYUM", "SEMA-INSERT-ZORUNLU", "YETKI", "ENV-SURUM", "HACIM", "KIMLIK"];
            cekirdek = [.. cekirdek, .. new[] { "PASS-STH", "PASS-CHA", "PASS-SIP", "PASS-FIS", "PASS-EIR", "SURUM-DAMGA" }];
            // Keys are copied with ToList first, because removing entries while enumerating the
            // object would fail.
            foreach (var ad in ol.Select(p => p.Key).Where(k => !cekirdek.Contains(k, StringComparer.Ordinal)).ToList()) ol.Remove(ad);
            kirpma.Add("olgular (çekirdek dışı)");
        }

        if (Boyut() > azami)
        {
            foreach (var ad in new[] { "varsayimlar", "uyarilar", "veritabanlari" }) veri.Remove(ad);
            kirpma.Add("varsayimlar, uyarilar, veritabanlari");
        }
        if (Boyut() > azami)
        {
            var kirpilan = DizileriKirp(veri, 10);
            if (kirpilan > 0) kirpma.Add($"{kirpilan} dizi 10 öğeye");
        }

        if (Boyut() > azami)
        {
            // As a last resort, only the listed keys are deep-cloned into a new object, since a
            // JsonNode cannot belong to two parents.
            var temiz = new JsonObject();
            foreach (var ad in new[] { "ozet", "moduller", "ayarOnerileri", "kimlik", "betikSurumu", "veritabani" })
                if (veri[ad] is { } v) temiz[ad] = v.DeepClone();
            veri = temiz;
            kirpma.Add("yalnız özet/modüller/ayar önerileri/kimlik");
        }

        veri["haritaKirpma"] = kirpma;
        return veri;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion. Extra items are
    /// dropped from the end of each array, and children of the shortened arrays are still visited.
    /// For example, a 55-item array with azami 40 loses its last 15 items and adds one to the
    /// count.
    /// </summary>
    private static int DizileriKirp(JsonNode kok, int azami)
    {
        var kirpilan = 0;
        var yigin = new Stack<JsonNode?>();
        yigin.Push(kok);
        while (yigin.Count > 0)
        {
            var n = yigin.Pop();
            switch (n)
            {
                case JsonArray dizi:
                    if (dizi.Count > azami)
                    {
                        while (dizi.Count > azami) dizi.RemoveAt(dizi.Count - 1);
                        kirpilan++;
                    }
                    foreach (var o in dizi) if (o is not null) yigin.Push(o);
                    break;
                case JsonObject nesne:
                    foreach (var (_, o) in nesne) if (o is not null) yigin.Push(o);
                    break;
            }
        }
        return kirpilan;
    }
}
