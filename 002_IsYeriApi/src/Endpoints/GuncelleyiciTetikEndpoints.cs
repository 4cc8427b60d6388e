/*
 * Serves two routes under /gelistirici/guncelleme. A GET reports the updater task state, the last
 * result file and the tail of the updater log. A POST starts the task unless its current state
 * blocks a start. Both routes run the gate check first and return its result unchanged when it is
 * non-null. The POST records every attempt (refused, failed or started) as one JSON line under
 * data/ in the content root, and the appends are serialized through a shared semaphore. The read
 * helpers catch all errors and return an empty list or null, so a missing or unreadable file still
 * yields a status response.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Otomatik güncelleyici görevini izleme ve elle başlatma uçları.
/// </summary>
public static class GuncelleyiciTetikEndpoints
{
    /// <summary>Tetikleme günlüğü dosyasının adı (içerik kökünde, <c>data/</c> altında).</summary>
    internal const string GunlukDosyasi = "guncelleme-tetik.jsonl";

    /// <summary>Durum yanıtında gösterilen azami günlük satırı sayısı.</summary>
    internal const int GunlukSatiri = 40;

    /// <summary>Dosya sonundan okunacak azami bayt.</summary>
    private const int GunlukOkumaBayti = 24 * 1024;

    /// <summary>Gösterilen bir günlük satırının azami uzunluğu.</summary>
    private const int SatirUzunlugu = 400;

    /// <summary>
    /// Initial and maximum count of 1 make this an awaitable mutex, so concurrent requests in this
    /// process cannot interleave their appends to the log.
    /// </summary>
    private static readonly SemaphoreSlim GunlukKilidi = new(1, 1);

    public static IEndpointRouteBuilder MapGuncelleyiciTetikEndpoints(this IEndpointRouteBuilder app)
    {
        var grup = app.MapGroup("/gelistirici/guncelleme");

        grup.MapGet("", (
                HttpContext ctx,
                IConfiguration cfg,
                IWebHostEnvironment env,
                IGuncelleyiciGorevi gorev) =>
        {
            // A non-null gate result ends the request here with that result.
            var kapi = SqlKonsoluEndpoints.Kapi(ctx);
            if (kapi is not null)
            {
                return kapi;
            }

            // The updater folder is where son-sonuc.json and guncelleme.log are read from below.
            var klasor = GuncelleyiciKlasoru(cfg, env);
            // The state is read once, and Var is false only for Yok.
            var bilgi = gorev.Oku();

            var dto = new GuncelleyiciDurumDto
            {
                Var = bilgi.Durum != GuncelleyiciGorevDurumu.Yok,
                Durum = DurumKodu(bilgi.Durum),
                GorevAdi = "Caltavex API Guncelleme",
                ApiSurumu = LisansNabizService.SurumDamgasi(),
                SonKosu = bilgi.SonKosu,
                SonCikisKodu = bilgi.SonCikisKodu,
                SiradakiKosu = bilgi.SiradakiKosu,
                SonSonuc = SonSonucOku(Path.Combine(klasor, "son-sonuc.json")),
                GunlukSonu = SonSatirlar(Path.Combine(klasor, "guncelleme.log"), GunlukSatiri)
            };

            return Results.Json(dto);
        })
        .Produces<GuncelleyiciDurumDto>(StatusCodes.Status200OK);

        grup.MapPost("/tetikle", async (
                HttpContext ctx,
                IGuncelleyiciGorevi gorev,
                IWebHostEnvironment env,
                ILogger<Program> logger) =>
        {
            var kapi = SqlKonsoluEndpoints.Kapi(ctx);
            if (kapi is not null)
            {
                return kapi;
            }

            var kimlik = ctx.GetAuthIdentity();
            var bilgi = gorev.Oku();

            // Blocking states map to a message. Hazir and any unlisted value give null and go on
            // to Baslat.
            var engel = bilgi.Durum switch
            {
                GuncelleyiciGorevDurumu.Yok =>
                    "Bu kurulumda otomatik güncelleyici görevi yok (elle dağıtılan kurulum ya da geliştirme makinesi).",
                GuncelleyiciGorevDurumu.Kapali =>
                    "Güncelleyici görevi Görev Zamanlayıcı'da devre dışı; önce etkinleştirilmeli.",
                GuncelleyiciGorevDurumu.Calisiyor =>
                    "Güncelleyici zaten çalışıyor; günlüğü izleyin.",
                _ => null
            };

            if (engel is not null)
            {
                // The refusal is logged with the state code before the 409 is returned.
                await GunlugeYazAsync(env, kimlik, DurumKodu(bilgi.Durum), "reddedildi: " + engel);
                return Results.Json(ErrorResponse.Of(engel), statusCode: StatusCodes.Status409Conflict);
            }

            try
            {
                // Only InvalidOperationException becomes a 503, and other exceptions propagate.
                gorev.Baslat();
            }
            catch (InvalidOperationException ex)
            {
                await GunlugeYazAsync(env, kimlik, DurumKodu(bilgi.Durum), "hata: " + ex.Message);
                logger.LogWarning("Güncelleyici tetiklenemedi — kullanıcı {Kullanici}: {Hata}",
                    kimlik.KullaniciId, ex.Message);
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // The logged state is the one read before Baslat, not the state after starting.
            await GunlugeYazAsync(env, kimlik, DurumKodu(bilgi.Durum), "baslatildi");
            logger.LogWarning("Güncelleyici elle tetiklendi — kullanıcı {Kullanici} ({KullaniciAdi})",
                kimlik.KullaniciId, kimlik.KullaniciAdi);

            // 202 Accepted reports that the run was started, not that it finished.
            return Results.Json(new GuncelleyiciTetikDto
            {
                Baslatildi = true,
                Zaman = DateTimeOffset.Now,
                Mesaj = "Güncelleyici başlatıldı. Yeni sürüm varsa servis birkaç saniye için yeniden başlar."
            }, statusCode: StatusCodes.Status202Accepted);
        })
        .Produces<GuncelleyiciTetikDto>(StatusCodes.Status202Accepted);

        return app;
    }

    /// <summary>
    /// Any enum value not listed maps to "bilinmiyor".
    /// </summary>
    internal static string DurumKodu(GuncelleyiciGorevDurumu d) => d switch
    {
        GuncelleyiciGorevDurumu.Yok => "yok",
        GuncelleyiciGorevDurumu.Hazir => "hazir",
        GuncelleyiciGorevDurumu.Calisiyor => "calisiyor",
        GuncelleyiciGorevDurumu.Kapali => "kapali",
        _ => "bilinmiyor"
    };

    internal static string GuncelleyiciKlasoru(IConfiguration cfg, IWebHostEnvironment env)
    {
        // A non-empty configured folder overrides the derived path.
        var acik = cfg["Guncelleyici:Klasor"];
        if (!string.IsNullOrEmpty(acik))
        {
            return acik;
        }

        // Trailing separators are trimmed so GetDirectoryName returns the parent. For example,
        // C:\App\api\ becomes C:\App\api, its parent is C:\App, and the result is
        // C:\App\Guncelleyici. With no parent, the content root itself is used.
        var kurulum = env.ContentRootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var kok = Path.GetDirectoryName(kurulum) ?? kurulum;
        return Path.Combine(kok, "Guncelleyici");
    }

    internal static IReadOnlyList<string> SonSatirlar(string yol, int adet)
    {
        try
        {
            // These share flags let the log be opened while another process writes, renames or
            // deletes it.
            using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // At most the last 24 KiB is read. A 100 KB log reads its final 24576 bytes, while a 1
            // KB log is read whole.
            var okunacak = (int)Math.Min(akis.Length, GunlukOkumaBayti);
            akis.Seek(-okunacak, SeekOrigin.End);

            var tampon = new byte[okunacak];
            akis.ReadExactly(tampon);

            // The BOM only appears when the read starts at the file's beginning. A cut that splits
            // a multi-byte character lands in the first line, which is dropped below.
            var metin = System.Text.Encoding.UTF8.GetString(tampon).TrimStart('\uFEFF');
            var satirlar = metin.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.TrimEnd('\r'))
                .Where(s => s.Length > 0)
                .ToList();

            // Okuma dosyanın başına ulaşmadıysa ilk satır kesik olabilir; gösterilmez.
            if (akis.Length > okunacak && satirlar.Count > 0)
            {
                satirlar.RemoveAt(0);
            }

            // Only the last adet lines are kept, each cut to 400 characters plus an ellipsis, so a
            // 500-character line shows 400 characters and "…".
            var gosterilen = new List<string>();
            gosterilen.AddRange(satirlar
                .TakeLast(adet)
                .Select(s => s.Length > SatirUzunlugu ? s[..SatirUzunlugu] + "…" : s));

            return gosterilen;
        }
        catch
        {
            // A missing file, a denied access or any other failure gives an empty list.
            return Array.Empty<string>();
        }
    }

    internal static GuncelleyiciSonSonucDto? SonSonucOku(string yol)
    {
        try
        {
            // A missing file means no last result is shown.
            if (!File.Exists(yol))
            {
                return null;
            }

            using var belge = System.Text.Json.JsonDocument.Parse(
                File.ReadAllText(yol, System.Text.Encoding.UTF8).TrimStart('\uFEFF'));
            var kok = belge.RootElement;
            if (kok.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // Only string properties are taken, and absent or non-string values become null.
            string? Metin(string ad) => kok.TryGetProperty(ad, out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String
                ? d.GetString()
                : null;

            var sonuc = Metin("sonuc");
            // A document without a non-empty "sonuc" is treated as having no result.
            return string.IsNullOrEmpty(sonuc)
                ? null
                : new GuncelleyiciSonSonucDto(sonuc, Metin("kurulu"), Metin("saglikli"), Metin("ayrinti"), Metin("zaman"));
        }
        catch
        {
            return null;
        }
    }

    private static async Task GunlugeYazAsync(IWebHostEnvironment env, TokenValidationResult kimlik, string gorevDurumu, string sonuc)
    {
        // The record is built before the try using the round-trip "O" timestamp, one JSON object
        // per line.
        var kayit = System.Text.Json.JsonSerializer.Serialize(new
        {
            zaman = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            kullaniciId = kimlik.KullaniciId,
            kullanici = kimlik.KullaniciAdi,
            gorev = gorevDurumu,
            sonuc
        });

        try
        {
            var klasor = Path.Combine(env.ContentRootPath, "data");
            // The data folder is created if it is missing, and nothing happens if it already
            // exists.
            Directory.CreateDirectory(klasor);
            var yol = Path.Combine(klasor, GunlukDosyasi);

            // The wait stays outside the inner try so Release runs only after the semaphore was
            // acquired.
            await GunlukKilidi.WaitAsync();
            try
            {
                await File.AppendAllTextAsync(yol, kayit + Environment.NewLine);
            }
            finally
            {
                GunlukKilidi.Release();
            }
        }
        catch
        {
            // Günlük yazılamazsa işlem yine sürer.
        }
    }
}
