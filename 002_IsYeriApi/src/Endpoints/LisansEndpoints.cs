/*
 * Serves a license-management branch for paths under /sistem/lisans, guarded by the x-aski-key
 * header. The header is compared in fixed time against the configured AskiKey. Any rejection,
 * including an unset key, yields a bare 404. Accepted requests are routed by HTTP method and path
 * suffix: GET writes a live status JSON, POST …/etkinlestir activates a setup code through
 * LisansIstemcisi, and POST …/dogrula runs one LisansNabizService turn. Services are resolved per
 * request from RequestServices, and each handler passes RequestAborted so a client disconnect
 * cancels the work.
 */
using System.Security.Cryptography;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Lisans <b>yönetim</b> ucu. Yetki = AskiKey ("x-aski-key" başlığı); anahtar tanımsız ya da hatalıysa 404 döner.
/// <list type="number">
///   <item><b>GET /sistem/lisans</b> — yapılandırma, son lisans durumu ve etkin kademeyi canlı olarak döndürür.</item>
///   <item><b>POST /sistem/lisans/etkinlestir?kod=...</b> — kurulum kodunu etkinleştirir.
///         Kod body'de de verilebilir.</item>
///   <item><b>POST /sistem/lisans/dogrula</b> — lisans nabız turunu hemen atar.</item>
/// </list>
/// </summary>
public static class LisansEndpoints
{
    /// <summary>
    /// The MapWhen branch ends in Run, so a matching request never reaches middleware registered
    /// after this call.
    /// </summary>
    public static IApplicationBuilder UseLisansYonetimUcu(this IApplicationBuilder app)
    {
        // StartsWithSegments matches whole segments, case-insensitively: "/sistem/lisans" and
        // "/Sistem/Lisans/dogrula" enter the branch, "/sistem/lisansX" does not.
        return app.MapWhen(
            ctx => ctx.Request.Path.StartsWithSegments("/sistem/lisans", StringComparison.OrdinalIgnoreCase),
            branch => branch.Run(async ctx =>
            {
                var log = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("IsYeriApi.Endpoints.Lisans");
                // IOptions<T>.Value is a fixed snapshot, so the key in use is the one present when
                // the options were first built; DurumYazAsync instead reads license options
                // through IOptionsMonitor.
                var secOpts = ctx.RequestServices.GetRequiredService<IOptions<IsYeriApi.Security.ApiSecurityOptions>>().Value;
                var beklenen = secOpts.AskiKey;
                var gelen = ctx.Request.Headers["x-aski-key"].FirstOrDefault();
                // AskiKey tanımsız→devre dışı; eşitlik sabit-zaman.
                if (string.IsNullOrWhiteSpace(beklenen) || !SabitZamanliEsit(gelen, beklenen))
                {
                    // The log records whether the key is unset or wrong, but the caller gets the
                    // same empty 404 either way.
                    log.LogWarning("Lisans ucu — reddedildi ({Sebep}) | {Metot} {Yol}",
                        string.IsNullOrWhiteSpace(beklenen) ? "AskiKey tanımsız" : "anahtar hatalı",
                        ctx.Request.Method, ctx.Request.Path.Value);
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // A null path becomes "" so the suffix checks below cannot throw.
                var yol = ctx.Request.Path.Value ?? "";

                // GET is answered with the status on every sub-path, so GET /sistem/lisans/dogrula
                // also returns the status and runs no check.
                if (HttpMethods.IsGet(ctx.Request.Method))
                {
                    await DurumYazAsync(ctx);
                    return;
                }

                if (!HttpMethods.IsPost(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    return;
                }

                // Only the suffix is tested, so any POST path in the branch ending in /etkinlestir
                // activates.
                if (yol.EndsWith("/etkinlestir", StringComparison.OrdinalIgnoreCase))
                {
                    await EtkinlestirAsync(ctx, log);
                    return;
                }

                if (yol.EndsWith("/dogrula", StringComparison.OrdinalIgnoreCase))
                {
                    var nabiz = ctx.RequestServices.GetRequiredService<LisansNabizService>();
                    // The boolean returned by the turn is echoed as {"tazelendi": …}.
                    var tazelendi = await nabiz.TurAtAsync(ctx.RequestAborted);
                    ctx.Response.StatusCode = StatusCodes.Status200OK;
                    await ctx.Response.WriteAsJsonAsync(new { tazelendi });
                    return;
                }

                // POST to /sistem/lisans itself or to an unknown suffix lands here.
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            }));
    }

    /// <summary>
    /// GET /sistem/lisans — yapılandırma, son lisans durumu ve etkin kademeyi döndürür.
    /// Son başarılı doğrulamanın üzerinden pay günü geçtiyse durum bayat sayılır.
    /// </summary>
    private static async Task DurumYazAsync(HttpContext ctx)
    {
        var opts = ctx.RequestServices.GetRequiredService<IOptionsMonitor<Application.Options.LisansOptions>>().CurrentValue;
        var repo = ctx.RequestServices.GetRequiredService<ILisansRepository>();
        var durum = await repo.DurumGetirAsync(ctx.RequestAborted);
        var kademe = await ctx.RequestServices.GetRequiredService<EtkinKademeSaglayici>().KademeAsync(ctx.RequestAborted);
        // bayat stays false when no successful check has ever been recorded. The threshold clamps
        // PayGunu to 1–365, so 0 acts as 1 day and 1000 as 365. With PayGunu 7 and a last success
        // 8 days ago, bayat is true. The payGunu field below reports the unclamped value.
        var bayat = durum.SonBasariliUtc.HasValue &&
                    DateTime.UtcNow - durum.SonBasariliUtc.Value > TimeSpan.FromDays(Math.Clamp(opts.PayGunu, 1, 365));
        await ctx.Response.WriteAsJsonAsync(new
        {
            strokedExists = opts.YapilandirilmisMi(),
            active = opts.Uygula,
            isActive = durum.SunucuUygula,
            effective = LisansUygulama.Etkin(opts.Uygula, durum.SunucuUygula),
            subscriberCode = opts.Kod,
            envKod = opts.BaseUrl,
            envToken = !string.IsNullOrWhiteSpace(opts.ApiAnahtari),
            kademe = (int)durum.Kademe,
            kademeName = durum.Kademe.ToString(),
            unvan = durum.Unvan,
            bitis = durum.Bitis?.ToString("yyyy-MM-dd"),
            kalanGun = durum.KalanGun,
            kalanMesajAdi = durum.Mesaj,
            moduller = durum.Moduller,
            ekranlar = durum.Ekranlar,
            // Gösterimli sürüm damgası + ham damga.
            kayitZamani = SurumKarsilastirma.Gosterim(LisansNabizService.SurumDamgasi()),
            kayitZamaniHam = LisansNabizService.SurumDamgasi(),
            yayinSurumu = durum.YayinSurumu,
            guncellemeVar = SurumKarsilastirma.GuncellemeVar(LisansNabizService.SurumDamgasi(), durum.YayinSurumu),
            sonBasariliZamani = durum.SonBasariliUtc,
            sonDenemeZamani = durum.SonDenemeUtc,
            sonHata = durum.SonHata,
            payGunu = opts.PayGunu,
            bayat,
            esikKademe = (int)kademe.Kademe,
            esikKademeName = kademe.Kademe.ToString(),
            esikKaynak = kademe.Kaynak,
        });
    }

    /// <summary>
    /// POST /sistem/lisans/etkinlestir?kod=... (veya body düz metin) — kurulum kodunu etkinleştirir,
    /// yanıtı ve kurulum talimatlarını döndürür.
    /// </summary>
    private static async Task EtkinlestirAsync(HttpContext ctx, ILogger log)
    {
        // The query string wins; the body is read whole as UTF-8 and trimmed only when the query
        // value is missing or whitespace.
        var kod = ctx.Request.Query["kod"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(kod))
        {
            using var okuyucu = new StreamReader(ctx.Request.Body, Encoding.UTF8);
            kod = (await okuyucu.ReadToEndAsync(ctx.RequestAborted)).Trim();
        }
        if (string.IsNullOrWhiteSpace(kod))
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Response.WriteAsJsonAsync(new { hata = "kod_bos", mesaj = "Kurulum kodu gerekli. Biçim: musterikodu-PIN" });
            return;
        }

        var istemci = ctx.RequestServices.GetRequiredService<LisansIstemcisi>();
        var cagri = await istemci.EtkinlestirAsync(kod, ctx.RequestAborted);
        // Either a false Basarili or a null Yanit counts as failure, and the reply uses HataOzeti
        // when present or a fixed message otherwise.
        if (!cagri.Basarili || cagri.Yanit == null)
        {
            log.LogWarning("Lisans etkinleştirme başarısız — {Hata}", cagri.HataOzeti ?? "(bilinmiyor)");
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            await ctx.Response.WriteAsJsonAsync(new
            {
                hata = "etkinlestirilemedi",
                mesaj = cagri.HataOzeti ?? "Kurulum kodu doğrulanamadı.",
            });
            return;
        }

        var y = cagri.Yanit;
        // "?" replaces null fields only in the log line; the JSON below passes them through
        // unchanged.
        log.LogWarning("Lisans etkinleştirildi — {Kod} / {Unvan}, bitiş {Bitis}", y.Kod ?? "?", y.Unvan ?? "?", y.Bitis ?? "?");
        // Step 3 of talimat depends on TunelToken: a non-empty token gives the cloudflared
        // instruction, while null or empty gives the skip text.
        await ctx.Response.WriteAsJsonAsync(new
        {
            kod = y.Kod,
            unvan = y.Unvan,
            alanAdi = y.AlanAdi,
            bitis = y.Bitis,
            kalanGun = y.KalanGun,
            kademe = y.Kademe,
            moduller = y.Moduller,
            ekranlar = y.Ekranlar,
            apiAnahtari = y.ApiAnahtari,
            tunelToken = y.TunelToken,
            talimat = new[]
            {
                "1) apiAnahtari değerini prod appsettings.json → Lisans:ApiAnahtari alanına yazın.",
                "2) Lisans:Kod alanına yukarıdaki 'kod' değerini yazın.",
                y.TunelToken is { Length: > 0 }
                    ? "3) tunelToken değerini cloudflared yapılandırmasına koyun (API'ye GİRMEZ)."
                    : "3) tunelToken yok: bu müşterinin tüneli panel dışında yönetiliyor, adım atlanır.",
                "4) Lisans:Aktif=true, Lisans:Uygula=false ile başlatın (gözlem modu).",
                "5) 2-3 gün panelde doğru göründüğünü teyit edip Uygula=true yapın.",
            },
        });
    }

    /// <summary>Sabit-zamanlı dize karşılaştırma — zamanlama yan kanalı kapalı.</summary>
    private static bool SabitZamanliEsit(string? a, string? b)
    {
        // A null on either side is unequal, so a request without the header is rejected.
        if (a is null || b is null) return false;
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        // Both strings are compared as UTF-8 bytes, so matching is exact and case-sensitive.
        // Inputs of different length return false before FixedTimeEquals runs. For equal lengths,
        // FixedTimeEquals compares every byte without stopping at the first mismatch.
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }
}
