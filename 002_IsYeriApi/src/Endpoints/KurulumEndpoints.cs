/*
 * Runs a browser setup wizard under /kurulum as one terminal middleware branch. Every request
 * passes the same gate, in order: the request must come from this machine, the wizard must still
 * be open, and the setup key must match the query, cookie or header. GETs then go to the status,
 * discovery, script and environment handlers or to the page; POSTs first pass a header and JSON
 * check and then go to the step handlers. Each step stores its results in the setup configuration
 * through KurulumService, and later steps read those stored fields back, so the order licence →
 * database → administrator → finish rests on saved state rather than on any session. Finishing
 * marks the setup complete, after which the gate answers every wizard request with a bodiless 404.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.KullaniciYonetimi;
using IsYeriApi.Contracts.Lisans;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Endpoints;

// Kurulum sihirbazı: tarayıcıdan müşteri makinesinde dört adım.
// Yalnızca makinenin kendisinden gelen istekleri kabul eder; kurulum bittikten sonra
// tüm sihirbaz uçları 404 döner.
//
// Kurulum anahtarı adreste geçer: /kurulum?anahtar=...
// Sunucu onu HttpOnly, SameSite=Strict ve yalnızca /kurulum altına geçerli bir çereze çevirip
// anahtarsız /kurulum adresine yönlendirir; sonraki istekler çerezi kendiliğinden taşır.

public static partial class KurulumEndpoints
{
    // Tarayicida calisan kurulum sayfasi POST'lari bu baslikla gonderir. Baska bir web sitesinin form POST'u
    // bu basligi ekleyemez; ozel baslik CORS on ucusu olmadan baska origin'den gonderilemez (CSRF, bkz. IstekKapisi).
    public const string IstekBasligi = "x-kurulum-istek";
    /// <summary>
    /// IstekKapisi trims the header value and compares it ordinally with this string, so "1" and "
    /// 1 " pass while "true" or "01" are rejected with 403.
    /// </summary>
    public const string IstekBasligiDegeri = "1";

    /// <summary>
    /// Key under the "Kurulum" section that holds the tunnel result's Durum text. LisansAdimiAsync
    /// writes it, and DurumYazAsync and TamamlaAsync read it back and pass it to
    /// TunelKurucu.DurumAsync to get the current tunnel status.
    /// </summary>
    private const string TunelAdimAlani = "TunelKurulumu";

    /// <summary>
    /// Extension that adds the wizard branch to the pipeline. It does its key work once, at build
    /// time, and then installs a per-request handler that does all gating and routing itself.
    /// </summary>
    public static IApplicationBuilder UseKurulumSihirbazi(this IApplicationBuilder app)
    {
        // Runs once while the pipeline is being built, before any request arrives, and uses the
        // application's root service provider rather than a request scope.
        app.ApplicationServices.GetRequiredService<KurulumService>().AnahtariEsitle();
        // StartsWithSegments matches "/kurulum" and "/KURULUM/durum" but not "/kurulum2", because
        // it compares whole segments, ignoring case. branch.Run makes the branch terminal: no
        // request under /kurulum ever reaches middleware registered later, even when it ends in
        // 404.
        return app.MapWhen(ctx => ctx.Request.Path.StartsWithSegments("/kurulum", StringComparison.OrdinalIgnoreCase), branch =>
        {
            branch.Run(async ctx =>
            {
                // The logger is created per request with a fixed category name, so every wizard
                // log line shares one category whichever handler writes it.
                var log = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("IsYeriApi.Endpoints.Kurulum");
                var servis = ctx.RequestServices.GetRequiredService<KurulumService>();

                // The locality check comes before any key or wizard state is looked at. A remote
                // caller therefore gets the same bare 404 as an unknown path and learns nothing
                // about the key or progress. The warning records the raw connection address, the
                // address IstemciIpCozumleyici resolves and the proxy header, each replaced by a
                // placeholder when missing.
                if (!Kurulum.YerelIstek(ctx))
                {
                    log.LogWarning("Kurulum sihirbazı — UZAKTAN erişim reddedildi: bağlantı {Ip}, istemci {Istemci}, vekil başlığı {Baslik}",
                        ctx.Connection.RemoteIpAddress?.ToString() ?? "(bilinmiyor)",
                        IstemciIpCozumleyici.Coz(ctx) ?? "(bilinmiyor)",
                        Kurulum.VekilBasligi(ctx.Request.Headers) ?? "(yok)");
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // Once SihirbazAcik reports false, every request calls AnahtarSil and gets a
                // bodiless 404. This check runs before the key is read, so even a correct key gets
                // no answer after setup is finished.
                if (!servis.SihirbazAcik())
                {
                    servis.AnahtarSil();
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // A null key from AnahtarHazirla also ends in a bodiless 404, so no handler below
                // ever runs without a key to compare against.
                var anahtar = servis.AnahtarHazirla();
                if (anahtar is null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // Key exchange happens only for a GET to the root path that carries an "anahtar"
                // query value. A query key on a sub-path such as /kurulum/durum is ignored here,
                // and that request must pass the cookie-or-header check further down.
                if (HttpMethods.IsGet(ctx.Request.Method)
                    && Kurulum.KokYol(ctx.Request.Path)
                    && ctx.Request.Query.ContainsKey("anahtar"))
                {
                    // A wrong query key gets a bare 404 and a warning. The cookie is never set, so
                    // the key must be right before the browser receives anything.
                    if (!Kurulum.AnahtarEsit(anahtar, ctx.Request.Query["anahtar"].ToString()))
                    {
                        log.LogWarning("Kurulum sihirbazı — adresteki anahtar YANLIŞ, reddedildi");
                        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }
                    // Path=/kurulum limits which requests the browser attaches the cookie to.
                    // HttpOnly keeps it away from page script, and SameSite=Strict keeps it off
                    // cross-site navigations. The cookie value is the key itself, which the check
                    // below compares directly.
                    ctx.Response.Cookies.Append("caltavex_kurulum", anahtar, new CookieOptions
                    {
                        HttpOnly = true,
                        SameSite = SameSiteMode.Strict,
                        Path = "/kurulum",
                        IsEssential = true,
                        Secure = false,
                    });
                    // no-store and no-referrer are set before the redirect so that the response
                    // carrying the key in its URL is neither cached nor sent onward in a Referer
                    // header.
                    ctx.Response.Headers.CacheControl = "no-store";
                    ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
                    // The redirect sends the browser to the same root path without the query, so
                    // the key leaves the address bar and the next request authenticates with the
                    // cookie alone.
                    ctx.Response.Redirect("/kurulum");
                    return;
                }

                // Either the cookie or the x-kurulum-anahtari header is enough. Only when both
                // fail is the request refused. The log line records the path but never the
                // presented value.
                if (!Kurulum.AnahtarEsit(anahtar, ctx.Request.Cookies["caltavex_kurulum"])
                    && !Kurulum.AnahtarEsit(anahtar, ctx.Request.Headers["x-kurulum-anahtari"].ToString()))
                {
                    log.LogInformation("Kurulum sihirbazı — anahtarsız ya da yanlış anahtarlı istek reddedildi: {Yol}",
                        ctx.Request.Path.Value);
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // These headers are added only after the key check passes. They forbid caching,
                // framing in another page and sending a Referer on every authenticated wizard
                // response, whether page, JSON or script download.
                ctx.Response.Headers.CacheControl = "no-store";
                ctx.Response.Headers.XFrameOptions = "DENY";
                ctx.Response.Headers["Referrer-Policy"] = "no-referrer";

                // A null Path.Value becomes an empty string so the EndsWith checks below never see
                // null. With an empty path no route matches, so a GET falls to the HTML page and a
                // POST to 404.
                var yol = ctx.Request.Path.Value ?? "";

                // GET routing uses EndsWith rather than exact paths, so "/kurulum/x/durum" also
                // reaches the status handler. Any GET that matches none of these suffixes,
                // including plain "/kurulum", returns the wizard page.
                if (HttpMethods.IsGet(ctx.Request.Method))
                {
                    // Status poll that the page uses to resume a half-finished setup.
                    if (yol.EndsWith("/durum", StringComparison.OrdinalIgnoreCase))
                    {
                        await DurumYazAsync(ctx, servis);
                        return;
                    }
                    // SQL instance discovery for step 2's server field.
                    if (yol.EndsWith("/sql-ornekleri", StringComparison.OrdinalIgnoreCase))
                    {
                        await SqlOrnekleriYazAsync(ctx);
                        return;
                    }
                    // Script download for a database administrator, linked from a failed step 2
                    // response.
                    if (yol.EndsWith("/dba-betigi", StringComparison.OrdinalIgnoreCase))
                    {
                        await DbaBetigiAsync(ctx, servis);
                        return;
                    }
                    // Windows environment check that the page polls while a warning is shown.
                    if (yol.EndsWith("/ortam", StringComparison.OrdinalIgnoreCase))
                    {
                        await OrtamYazAsync(ctx);
                        return;
                    }
                    // User list for step 3; answers 409 until step 2 has stored a connection
                    // string.
                    if (yol.EndsWith("/mikro-kullanicilari", StringComparison.OrdinalIgnoreCase))
                    {
                        await MikroKullanicilariYazAsync(ctx, servis);
                        return;
                    }
                    // Fallback for every other GET: the wizard page as UTF-8 HTML.
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.WriteAsync(KurulumSayfasi.Html);
                    return;
                }

                // Only GET and POST are served. HEAD, PUT, DELETE and others get 405 with no body.
                if (!HttpMethods.IsPost(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    return;
                }

                // The CSRF gate runs before any POST handler reads the body. A refused request
                // gets a JSON error via HataAsync with 403 or 415, and the warning logs only the
                // path and the refusal code.
                var ret = IstekKapisi(ctx.Request);
                if (ret is not null)
                {
                    log.LogWarning("Kurulum sihirbazı — CSRF kapısı: {Yol} reddedildi ({Kod})",
                        yol, ret.Kod);
                    await HataAsync(ctx, ret.Durum, ret.Kod, ret.Mesaj);
                    return;
                }

                // Each POST suffix maps to one step handler. Every handler reads its own JSON body
                // with GovdeAsync and writes its own response.
                if (yol.EndsWith("/lisans-onizle", StringComparison.OrdinalIgnoreCase))
                {
                    await LisansOnizleAsync(ctx);
                    return;
                }
                if (yol.EndsWith("/lisans", StringComparison.OrdinalIgnoreCase))
                {
                    await LisansAdimiAsync(ctx, servis, log);
                    return;
                }
                if (yol.EndsWith("/sql-dene", StringComparison.OrdinalIgnoreCase))
                {
                    await SqlDeneAdimiAsync(ctx, servis);
                    return;
                }
                if (yol.EndsWith("/veritabani", StringComparison.OrdinalIgnoreCase))
                {
                    await VeritabaniAdimiAsync(ctx, servis, log);
                    return;
                }
                if (yol.EndsWith("/yonetici", StringComparison.OrdinalIgnoreCase))
                {
                    await YoneticiAdimiAsync(ctx, servis, log);
                    return;
                }
                if (yol.EndsWith("/tamamla", StringComparison.OrdinalIgnoreCase))
                {
                    await TamamlaAsync(ctx, servis, log);
                    return;
                }
                if (yol.EndsWith("/yardim", StringComparison.OrdinalIgnoreCase))
                {
                    await YardimAdimiAsync(ctx, servis);
                    return;
                }

                // A POST that passes the gate but matches no step suffix gets a bodiless 404,
                // which the page's script treats the same way as a lost session.
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            });
        });
    }

    /// <summary>Kurulum ekranının durum yoklaması: yarım kalan kurulum kaldığı yerden sürer.</summary>
    private static async Task DurumYazAsync(HttpContext ctx, KurulumService servis)
    {
        // The stored configuration is read once, and every flag below is derived from that single
        // snapshot. A step counts as done when its key field is a non-empty string: licence code,
        // default connection string, administrator name.
        var c = servis.Oku();
        var lisansTamam = !string.IsNullOrEmpty(c["Lisans"]?["Kod"]?.ToString());
        Object? tunel = null;
        // Tunnel status is queried only after the licence step, because step 1 is where the tunnel
        // is set up and the stored tunnel field is written. Before that, "tunel" is sent as null
        // and the page shows no tunnel block.
        if (lisansTamam)
        {
            var durum = await ctx.RequestServices.GetRequiredService<TunelKurucu>()
                .DurumAsync(c["Kurulum"]?[TunelAdimAlani]?.ToString(), ctx.RequestAborted);
            tunel = TunelYaniti(durum);
        }
        // The fields that are not yet written serialize as null. The page uses the three booleans
        // to mark steps done and the rest to refill the messages of finished steps.
        await ctx.Response.WriteAsJsonAsync(new
        {
            lisansTamam,
            veritabaniTamam = !string.IsNullOrEmpty(c["ConnectionStrings"]?["DefaultConnection"]?.ToString()),
            yoneticiTamam = !string.IsNullOrEmpty(c["Kurulum"]?["Yonetici"]?.ToString()),
            kod = c["Lisans"]?["Kod"]?.ToString(),
            unvan = c["Kurulum"]?["Unvan"]?.ToString(),
            alanAdi = c["Kurulum"]?["AlanAdi"]?.ToString(),
            loginAdi = c["Kurulum"]?["LoginAdi"]?.ToString(),
            uygulamaVeritabani = c["Kurulum"]?["UygulamaVeritabani"]?.ToString(),
            merkeziVeritabani = c["Kurulum"]?["MerkeziVeritabani"]?.ToString(),
            yonetici = c["Kurulum"]?["Yonetici"]?.ToString(),
            tunel,
        });
    }

    /// Windows 11 Akilli Uygulama Denetimi (Smart App Control): kayit defterini sunucunun kendi hesabiyla okur.
    private static Task OrtamYazAsync(HttpContext ctx)
    {
        // WindowsOrtami.Coz picks the implementation from the request services. The raw state and
        // the boolean from UyarilmaliMi are both sent, so the page can show a warning or a
        // confirmation without repeating the decision rule.
        var durum = WindowsOrtami.Coz(ctx.RequestServices).AkilliUygulamaDenetimi();
        return ctx.Response.WriteAsJsonAsync(new { akilliUygulamaDenetimi = durum, uyarilmaliMi = WindowsOrtami.UyarilmaliMi(durum) });
    }

    // 2. adımın sunucu önerileri: bu makinede bulunan SQL örnekleri ve varsa tek önerilen.
    private static async Task SqlOrnekleriYazAsync(HttpContext ctx)
    {
        // Discovery is cancelled if the browser drops the request. The full list goes to
        // SunucuOnerileri and OnerilenSunucu, which derive the suggestion list and the single
        // suggested server, and the latter may be null.
        var ornekler = await ctx.RequestServices.GetRequiredService<SqlOrnekKesfi>().KesfetAsync(ctx.RequestAborted);
        await ctx.Response.WriteAsJsonAsync(new
        {
            oneriler = KurulumService.SunucuOnerileri(ornekler),
            onerilen = KurulumService.OnerilenSunucu(ornekler),
        });
    }

    // 1. adım: kurulum kodu etkinleştirilir, lisans ve API anahtarı yazılır, ardından tünel kurulur.
    private static async Task LisansAdimiAsync(HttpContext ctx, KurulumService servis, ILogger log)
    {
        // A missing body, a missing "kod" or a JSON null all become an empty string after
        // trimming, and that fails the format check below, so the licence server is never called
        // with an empty code.
        var govde = await GovdeAsync(ctx);
        var kod = govde?["kod"]?.ToString()?.Trim() ?? "";
        // The format is checked locally before any network call, so malformed input costs no
        // licence-server round trip and cannot use up a single-use code.
        if (!Kurulum.KurulumKoduBicimiGecerli(kod))
        {
            await HataAsync(ctx, 400, "kod_bicimi",
                "Kurulum kodu biçimi hatalı. Beklenen: musterikodu-PIN (örn. abcticaret-K7M2Q9)");
            return;
        }

        var istemci = ctx.RequestServices.GetRequiredService<LisansIstemcisi>();
        // This activation is the call that spends the code. A second activation of the same code
        // is answered by the licence server itself, for example with the "zaten_etkin" code that
        // OnizlemeKarari also handles.
        var sonuc = await istemci.EtkinlestirAsync(kod, ctx.RequestAborted);
        // Success needs both the flag and a response object. Any other combination ends in 400
        // with the server's summary or a fixed fallback message, and nothing is written to
        // configuration.
        if (!sonuc.Basarili || sonuc.Yanit is null)
        {
            await HataAsync(ctx, 400, "etkinlestirilemedi", sonuc.HataOzeti ?? "Kurulum kodu doğrulanamadı.");
            return;
        }

        var yanit = sonuc.Yanit;
        // A fresh API key is generated locally on every successful activation and stored under
        // Security:ApiKey. It is separate from Lisans:ApiAnahtari, which comes from the licence
        // server. The local key is the one TamamlaAsync later puts into the QR code.
        var apiAnahtari = KurulumService.ApiAnahtariUret();
        // The licence section is written first, so a later failure in the tunnel or response
        // stages still leaves the licence recorded and /durum reports step 1 as done.
        servis.AlanlariYaz("Lisans", new JsonObject
        {
            ["Aktif"] = true,
            ["Uygula"] = false,
            ["Kod"] = yanit.Kod,
            ["ApiAnahtari"] = yanit.ApiAnahtari,
        });
        servis.AlanlariYaz("Security", new JsonObject { ["ApiKey"] = apiAnahtari });
        servis.AlanlariYaz("Kurulum", new JsonObject
        {
            ["Unvan"] = yanit.Unvan,
            ["AlanAdi"] = yanit.AlanAdi,
            ["Bitis"] = yanit.Bitis,
            ["Moduller"] = yanit.Moduller is { Count: > 0 } ? string.Join(",", yanit.Moduller) : "",
        });
        log.LogWarning("Kurulum: lisans etkinleştirildi — {Kod} / {Unvan}", yanit.Kod ?? "?", yanit.Unvan ?? "?");

        // The tunnel is set up only after all licence fields are saved. The TunnelToken comes
        // straight from the activation response and, in the code shown here, is not written to
        // configuration.
        var tunelSonucu = await ctx.RequestServices.GetRequiredService<TunelKurucu>().KurAsync(yanit.TunelToken);
        // Saving the tunnel status is best effort. An IO, access or invalid-operation failure is
        // only logged, and the step still answers success, because the status is only used for
        // display.
        try
        {
            servis.AlanYaz("Kurulum", TunelAdimAlani, tunelSonucu.Durum);
        }
        catch (Exception hata) when (hata is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.LogWarning(hata, "Kurulum: tünel sonucu kurulum dosyasına yazılamadı (yalnız bilgi amaçlı)");
        }
        // The tunnel status is logged whether or not saving it above succeeded.
        log.LogWarning("Kurulum: tünel — {Durum}", tunelSonucu.Durum);

        await ctx.Response.WriteAsJsonAsync(new
        {
            kod = yanit.Kod,
            unvan = yanit.Unvan,
            alanAdi = yanit.AlanAdi,
            bitis = yanit.Bitis,
            kalanGun = yanit.KalanGun,
            moduller = yanit.Moduller,
            tunel = TunelYaniti(tunelSonucu),
            tunelToken = tunelSonucu.ElleKurulumGerekir ? Tunel.GosterilecekToken(yanit.TunelToken) : null,
        });
    }

    // 1. adımın ilk aşaması: kodun kime ait olduğu sorulur, kod kullanılmış sayılmaz.
    private static async Task LisansOnizleAsync(HttpContext ctx)
    {
        // Same body parsing and format rule as the activation step, so a code that previews
        // cleanly also passes the activation format check.
        var govde = await GovdeAsync(ctx);
        var kod = govde?["kod"]?.ToString()?.Trim() ?? "";
        if (!Kurulum.KurulumKoduBicimiGecerli(kod))
        {
            await HataAsync(ctx, 400, "kod_bicimi",
                "Kurulum kodu biçimi hatalı. Beklenen: musterikodu-PIN (örn. abcticaret-K7M2Q9)");
            return;
        }

        // The preview call does not spend the code. OnizlemeKarari turns its result into either a
        // preview object or an error.
        var sonuc = await ctx.RequestServices.GetRequiredService<LisansIstemcisi>().OnizleAsync(kod, ctx.RequestAborted);
        var karar = OnizlemeKarari(kod, sonuc);
        // When the decision carries an error code, that code is sent as the "hata" field with 400.
        // A null message falls back to a fixed text.
        if (karar.HataKodu is { } hataKodu)
        {
            await HataAsync(ctx, 400, hataKodu, karar.Mesaj ?? "Kurulum kodu doğrulanamadı.");
            return;
        }
        // The preview is written as a plain object, and its "dogrulandi" flag tells the page
        // whether the licence server confirmed it.
        await ctx.Response.WriteAsJsonAsync<object?>(karar.Onizleme);
    }

    // Lisans sunucusu kesin bir ret döndürdüyse hata; ulaşılamadıysa koddan türetilen doğrulanmamış önizleme.
    internal static OnizlemeSonucu OnizlemeKarari(string kurulumKodu, LisansCagriSonucu<LisansOnizleYaniti> sonuc)
    {
        // A confirmed answer from the licence server gives a preview built from its fields, with
        // dogrulandi=true and no error.
        if (sonuc.Basarili && sonuc.Yanit is { } yanit)
        {
            return new OnizlemeSonucu(
                new { kod = yanit.Kod, unvan = yanit.Unvan, alanAdi = yanit.AlanAdi, bitis = yanit.Bitis, dogrulandi = true },
                null, null);
        }

        // These four codes are definite refusals, so they become errors rather than a fallback
        // preview. The message keeps only the text after the first ": ". For example "Lisans: Kod
        // bulunamadı" becomes "Kod bulunamadı". A summary without ": " is kept whole, and a null
        // summary stays null, so the caller uses its fallback text.
        if (sonuc.HataKodu is "kod_yok" or "zaten_etkin" or "eksik_yapilandirma" or "kod_bicimi")
        {
            var mesaj = sonuc.HataOzeti;
            var ayrac = mesaj?.IndexOf(": ", StringComparison.Ordinal) ?? -1;
            if (ayrac >= 0)
                mesaj = mesaj!.Substring(ayrac + 2);
            return new OnizlemeSonucu(null, sonuc.HataKodu, mesaj);
        }

        // Any other failure, such as an unreachable server or an unlisted code, gives an
        // unverified preview built from the code itself. The part before the last '-' is
        // lowercased and used as the customer code and domain prefix. For example
        // "AbcTicaret-K7M2Q9" gives "abcticaret" and "abcticaret" plus the fixed domain suffix,
        // with unvan and bitis null and dogrulandi=false.
        var temiz = kurulumKodu.Trim();
        var musteri = temiz.Substring(0, temiz.LastIndexOf('-')).ToLowerInvariant();
        return new OnizlemeSonucu(
            new { kod = musteri, unvan = (string?)null, alanAdi = musteri + ".caltavex.example", bitis = (string?)null, dogrulandi = false },
            null, null);
    }

    // 2. adım: SQL sunucusuna bağlanmayı dener ve Mikro firma veritabanlarını listeler.
    private static async Task SqlDeneAdimiAsync(HttpContext ctx, KurulumService servis)
    {
        // This step only probes the server. It writes nothing to configuration and takes no lock,
        // so the user can retry it freely with other servers or credentials.
        var govde = await GovdeAsync(ctx);
        // A missing server becomes "", while username and password pass through as null when
        // absent. How blank or null credentials are treated is decided inside SqlDeneAsync.
        var sonuc = await servis.SqlDeneAsync(
            govde?["sunucu"]?.ToString() ?? "",
            govde?["kullanici"]?.ToString(),
            govde?["sifre"]?.ToString(),
            ctx.RequestAborted);
        // A null title map is replaced by an empty dictionary, so the page always receives an
        // object it can index by database name.
        await ctx.Response.WriteAsJsonAsync(new
        {
            basarili = sonuc.Basarili,
            veritabanlari = sonuc.Veritabanlari,
            unvanlar = sonuc.Unvanlar ?? new Dictionary<string, string>(),
            hata = sonuc.Hata,
            teshis = sonuc.Teshis,
            surum = sonuc.SurumAdi,
            tlsUyarisi = sonuc.TlsUyarisi,
            sifrelemeKapatildi = sonuc.SifrelemeKapatildi,
            hataNo = sonuc.HataNo,
        });
    }

    // 2. adımın ikinci yarısı: şema ve uygulama kimliği kurulur, bağlantı dizesi yazılır.
    private static async Task VeritabaniAdimiAsync(HttpContext ctx, KurulumService servis, ILogger log)
    {
        var govde = await GovdeAsync(ctx);
        var sunucu = govde?["sunucu"]?.ToString() ?? "";
        var veritabani = govde?["veritabani"]?.ToString() ?? "";
        var kullanici = govde?["kullanici"]?.ToString();
        var sifre = govde?["sifre"]?.ToString();
        // dbaKuruldu is true only when the body value prints as "true" or "True", which covers a
        // JSON true. A missing, malformed or "1" value counts as false.
        var dbaKuruldu = bool.TryParse(govde?["dbaKuruldu"]?.ToString(), out var dba) && dba;

        // Both values are required before the lock is requested, so an incomplete request never
        // waits on the lock.
        if (string.IsNullOrWhiteSpace(sunucu) || string.IsNullOrWhiteSpace(veritabani))
        {
            await HataAsync(ctx, 400, "eksik", "Sunucu ve veritabanı zorunlu.");
            return;
        }

        // Waits up to 90 seconds for the process-wide DDL lock. A null ticket means it was not
        // obtained, and the result chooses the answer: "adim_kosuyor" when another wizard run
        // holds the lock, "bakim_kosuyor" for every other result. Both answer 409 before anything
        // is written.
        var (sonuc, kilitBileti) = await KurulumDdlKilidi.Surec.SihirbazIcinAlAsync(TimeSpan.FromSeconds(90), ctx.RequestAborted);
        if (kilitBileti is null)
        {
            await HataAsync(ctx, 409,
                sonuc == KurulumDdlKilidi.Sonuc.SihirbazKosuyor ? "adim_kosuyor" : "bakim_kosuyor",
                sonuc == KurulumDdlKilidi.Sonuc.SihirbazKosuyor
                    ? "2. adım zaten koşuyor (başka bir sekme ya da pencere). Bitmesini bekleyin; sonucu o ekranda görünür."
                    : "Veritabanı bakım turu şu anda çalışıyor. Bir dakika sonra adımı tekrarlayın.");
            return;
        }

        // Everything after the lock is inside try/finally, so every early return below releases
        // the ticket, including the error answers.
        try
        {
            // The connection is tested again here rather than trusting an earlier /sql-dene
            // result. Its list of databases is the only list that the chosen database and every
            // firm entry are checked against.
            var deneme = await servis.SqlDeneAsync(sunucu, kullanici, sifre, ctx.RequestAborted);
            if (!deneme.Basarili)
            {
                await HataAsync(ctx, 400, "baglanamadi", deneme.Hata ?? "Bağlantı kurulamadı.", deneme.Teshis);
                return;
            }
            // The chosen name must be in the listed databases, ignoring case after trimming. "
            // Firma1 " passes if "FIRMA1" is listed, but the untrimmed name is what the error
            // message shows.
            if (!deneme.Veritabanlari.Contains(veritabani.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                await HataAsync(ctx, 400, "firma_degil",
                    "'" + veritabani + "' bir Mikro firma veritabanı değil (STOKLAR ve CARI_HESAPLAR yok ya da bu kimlik göremiyor). "
                    + "Listeden bir firma veritabanı seçin.",
                    deneme.Veritabanlari.Count == 0 ? deneme.Teshis : null);
                return;
            }
            // The name is trimmed only after it has been checked, and from here on only the
            // trimmed name is used for writes, the script link and logs.
            veritabani = veritabani.Trim();

            // The previous firm databases are read before this step writes anything, so
            // SemaVeKimlikKurAsync receives the state as it was before this run.
            var oncekiler = servis.OncekiMikroVeritabanlari();
            JsonArray? firmalar = null;
            // The firm list is optional. Without it, or when it is empty, firmalar stays null and
            // CalismaFirmalari is left unchanged in configuration.
            if (govde?["firmalar"] is JsonArray gelenFirmalar && gelenFirmalar.Count > 0)
            {
                var secilenler = new List<(string Kod, string Ad, string Veritabani)>();
                foreach (var firma in gelenFirmalar)
                {
                    var firmaDb = firma?["veritabani"]?.ToString()?.Trim() ?? "";
                    // Each listed database must pass the same whitelist as the main choice. The
                    // first one that fails ends the step with 400 before any configuration write.
                    if (!deneme.Veritabanlari.Contains(firmaDb, StringComparer.OrdinalIgnoreCase))
                    {
                        await HataAsync(ctx, 400, "firma_listesi",
                            "'" + firmaDb + "' bir Mikro firma veritabanı değil; listeden seçin.");
                        return;
                    }
                    var kod = firma?["kod"]?.ToString()?.Trim() ?? "";
                    var ad = firma?["ad"]?.ToString()?.Trim();
                    // Display name priority: the submitted "ad" if not blank, otherwise the title
                    // the probe found for that database, otherwise the database name itself. For
                    // example an empty "ad" with no known title gives the database name.
                    var unvan = deneme.Unvanlar is not null && deneme.Unvanlar.TryGetValue(firmaDb, out var bulunan)
                        ? bulunan
                        : firmaDb;
                    secilenler.Add((kod, string.IsNullOrWhiteSpace(ad) ? unvan : ad, firmaDb));
                }

                // Validation looks only at (code, database) pairs. Any returned messages are
                // joined with single spaces into one 400 answer, again before anything is written.
                var hatalar = CalismaFirmalari.Dogrula(secilenler.Select(f => (f.Kod, f.Veritabani)));
                if (hatalar is { Count: > 0 })
                {
                    await HataAsync(ctx, 400, "firma_listesi", string.Join(" ", hatalar));
                    return;
                }

                // Once the list passes validation, the array is always created, but it is filled
                // only when more than one firm was selected. A single selection therefore stores
                // an empty CalismaFirmalari array.
                firmalar = new JsonArray();
                if (secilenler.Count > 1)
                {
                    // Each stored entry keeps the code, display name and source database, with
                    // UygulamaVeritabani written as an empty string.
                    foreach (var (firmaKodu, firmaAdi, mikroDb) in secilenler)
                    {
                        firmalar.Add(new JsonObject
                        {
                            ["Kod"] = firmaKodu,
                            ["Ad"] = firmaAdi,
                            ["MikroVeritabani"] = mikroDb,
                            ["UygulamaVeritabani"] = "",
                        });
                    }
                }
            }

            // Adim2Durum="suruyor" is saved before the schema work starts. If the work fails or
            // the process stops partway, the stored state stays "suruyor", and TamamlaAsync
            // refuses to finish through Adim2YarimMesaji.
            var adimDurumu = new JsonObject { ["Adim2Durum"] = "suruyor" };
            if (firmalar is not null)
                adimDurumu["CalismaFirmalari"] = firmalar;
            servis.AlanlariYaz("Kurulum", adimDurumu);

            // Schema and identity setup receives the encryption setting from the probe, the
            // administrator-path flag and the previous database list read above.
            var rapor = await servis.SemaVeKimlikKurAsync(sunucu, veritabani, kullanici, sifre,
                deneme.SifrelemeKapatildi, dbaKuruldu, oncekiler, ctx.RequestAborted);
            // On failure the answer is 400 with the report's code, message and semaVar flag, plus
            // a link to GET /kurulum/dba-betigi. The link's query values are URI-escaped, and the
            // "merkez" parameter is added only when a central database name was found. Adim2Durum
            // is left at "suruyor".
            if (!rapor.Basarili)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                var merkez = rapor.MerkeziVeritabani;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    hata = rapor.HataKodu,
                    mesaj = rapor.Mesaj,
                    semaVar = rapor.SemaVar,
                    dbaBetigi = "/kurulum/dba-betigi?veritabani=" + Uri.EscapeDataString(veritabani)
                        + (string.IsNullOrEmpty(merkez) ? "" : "&merkez=" + Uri.EscapeDataString(merkez)),
                });
                return;
            }

            // When the report names no application database, the name falls back to
            // UygulamaVeritabaniAdi.
            var uygulamaDb = rapor.UygulamaVeritabani ?? servis.UygulamaVeritabaniAdi();
            // The stored connection string uses the identity and password the report returns, not
            // the ones typed into the page, and keeps the probe's encryption choice.
            var baglanti = KurulumService.BaglantiDizesiKur(sunucu, uygulamaDb, rapor.LoginAdi, rapor.Sifre, deneme.SifrelemeKapatildi);
            // Saving DefaultConnection is what /durum, step 3 and the finish step treat as "step 2
            // done". It is written before the "Kurulum" fields below.
            servis.AlanYaz("ConnectionStrings", "DefaultConnection", baglanti);

            // An empty login name is stored and shown as the "(Windows kimliği)" label rather than
            // left empty.
            var loginGorunen = string.IsNullOrWhiteSpace(rapor.LoginAdi) ? "(Windows kimliği)" : rapor.LoginAdi;
            var kurulum = new JsonObject
            {
                ["LoginAdi"] = loginGorunen,
                ["MikroVeritabani"] = veritabani,
                ["UygulamaVeritabani"] = uygulamaDb,
                ["SemaZaman"] = DateTime.UtcNow.ToString("O"),
                ["Adim2Durum"] = "tamam",
            };
            // The central database name is written only when one was found. A value stored by an
            // earlier run is otherwise left in place.
            if (!string.IsNullOrEmpty(rapor.MerkeziVeritabani))
                kurulum["MerkeziVeritabani"] = rapor.MerkeziVeritabani;
            servis.AlanlariYaz("Kurulum", kurulum);

            var uyarilar = rapor.Uyarilar;
            // The support user is created with the credentials typed for this step, which are used
            // here and not stored. If creation fails in a way the helper reports, one warning is
            // added to the report's warnings and the step still succeeds.
            var destekUyarisi = await DestekMikroKullanicisiAsync(servis, baglanti, rapor.MerkeziVeritabani,
                kullanici, sifre, log, ctx.RequestAborted);
            if (destekUyarisi is not null)
                uyarilar = [.. rapor.Uyarilar, destekUyarisi];

            string? satici = null;
            // Vendor details are saved only when the report has them and configuration has no
            // "Satici" section yet, so an existing section, perhaps edited by hand, is never
            // overwritten.
            if (rapor.Satici is not null && servis.Oku()["Satici"] is null)
            {
                servis.BolumYaz("Satici", rapor.Satici);
                satici = SaticiKunyesi.Ozet(rapor.Satici);
            }

            // The log records server, databases, identity, counts and encryption state, but never
            // the password from the report or from the request.
            log.LogWarning("Kurulum: veritabanı ayarlandı — {Sunucu}: Mikro {Mikro} → uygulama {App}, merkez {Merkez}, kimlik {Login}, "
                + "{Uygulanan} betik, {Synonym} synonym, {Uyari} uyarı, şifreleme: {Sifreleme}{Dba}",
                sunucu, veritabani, uygulamaDb, rapor.MerkeziVeritabani ?? "(bulunamadı)", loginGorunen,
                rapor.Uygulanan, rapor.SynonymSayisi, rapor.Uyarilar.Count,
                deneme.SifrelemeKapatildi ? "KAPALI" : "açık", rapor.DbaYolu ? " (DBA yolu)" : "");

            // The "uyarilar" field here may include the support-user warning added above, while
            // the log line counts only the report's own warnings.
            await ctx.Response.WriteAsJsonAsync(new
            {
                basarili = true,
                veritabani,
                uygulamaVeritabani = uygulamaDb,
                merkeziVeritabani = rapor.MerkeziVeritabani,
                synonymSayisi = rapor.SynonymSayisi,
                loginAdi = loginGorunen,
                dbaYolu = rapor.DbaYolu,
                uygulanan = rapor.Uygulanan,
                atlanan = rapor.Atlanan,
                uyarilar,
                sifrelemeKapatildi = deneme.SifrelemeKapatildi,
                satici,
            });
        }
        finally
        {
            // Releases the DDL lock on every path out of the try block.
            kilitBileti.Dispose();
        }
    }

    // 3. adımın listesi: Mikro kullanıcıları ve yeni açılacak kullanıcının numarası.
    private static async Task MikroKullanicilariYazAsync(HttpContext ctx, KurulumService servis)
    {
        // Step 3 needs the connection string saved by step 2. Without it the answer is 409
        // "eksik_adim" and no database is touched.
        var baglanti = servis.Oku()["ConnectionStrings"]?["DefaultConnection"]?.ToString();
        if (string.IsNullOrEmpty(baglanti))
        {
            await HataAsync(ctx, 409, "eksik_adim", "Önce veritabanı adımı tamamlanmalı.");
            return;
        }

        // Configuration is refreshed before the user services run, since step 2 saves the
        // connection string while this process is already running.
        servis.YapilandirmayiTazele();
        try
        {
            // Unavailable-database and SQL errors are caught below and answered with 503 and the
            // inner exception's message when there is one. Other exception types are not caught
            // here.
            var liste = await ctx.RequestServices.GetRequiredService<KullaniciYonetimiService>()
                .MikroKullanicilariAsync(ctx.RequestAborted);
            var tavan = await ctx.RequestServices.GetRequiredService<IKullaniciYonetimiRepository>()
                .KucukKimlikTavaniAsync(ctx.RequestAborted);
            // yeniNo is one above the larger of the highest listed user number and the
            // repository's ceiling. For example numbers 1, 5 and 12 with a ceiling of 20 give 21,
            // and an empty list with a ceiling of 0 gives 1.
            await ctx.Response.WriteAsJsonAsync(new
            {
                kullanicilar = liste,
                yeniNo = Math.Max(liste.Count == 0 ? 0 : liste.Max(k => k.No), tavan) + 1,
            });
        }
        catch (Exception ex) when (ex is VeritabaniErisilemezException or SqlException)
        {
            await HataAsync(ctx, 503, "mikro_kullanicilari",
                "Mikro kullanıcıları okunamadı: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    // 3. adım: ilk yönetici. Kimlik numarası Mikro kullanıcı numarasıyla aynıdır; listede yoksa Mikro'da pasif,
    // şifresiz yeni bir kullanıcı açılır (2. adımdaki SQL yönetici kimliğiyle, kimlik kaydedilmez).
    private static async Task YoneticiAdimiAsync(HttpContext ctx, KurulumService servis, ILogger log)
    {
        // Same step-2 precondition as the user list: no stored connection string means 409 before
        // the body is read.
        var baglanti = servis.Oku()["ConnectionStrings"]?["DefaultConnection"]?.ToString();
        if (string.IsNullOrEmpty(baglanti))
        {
            await HataAsync(ctx, 409, "eksik_adim", "Önce veritabanı adımı tamamlanmalı.");
            return;
        }
        servis.YapilandirmayiTazele();
        var govde = await GovdeAsync(ctx);
        // mikroKullaniciNo is null when it is missing or not an integer. In that case, unless
        // yeniMikro is set, the account is opened with a null number.
        int? mikroNo = int.TryParse(govde?["mikroKullaniciNo"]?.ToString(), out var no) ? no : null;
        // yeniMikro counts only a value that parses as boolean true, so a missing value keeps the
        // existing-user path.
        var yeniMikro = bool.TryParse(govde?["yeniMikro"]?.ToString(), out var yeni) && yeni;
        var kullanicilar = ctx.RequestServices.GetRequiredService<KullaniciYonetimiService>();
        try
        {
            // Kurallar Mikro'da kullanıcı açılmadan önce denetlenir: geçersiz bir istek Mikro'da iz bırakmaz.
            var (ad, adSoyad, sifre) = await kullanicilar.IlkYoneticiOnKontrolAsync(
                govde?["kullaniciAdi"]?.ToString(), govde?["adSoyad"]?.ToString(), govde?["sifre"]?.ToString(), ctx.RequestAborted);
            // With yeniMikro set, any submitted mikroKullaniciNo is ignored and replaced by the
            // number AcAsync returns.
            if (yeniMikro)
            {
                // The central database name comes from the value saved in step 2 and falls back to
                // MikroMerkeziVeritabani.Varsayilan when MikroMerkeziVeritabani.GecerliMi rejects
                // it.
                var merkez = servis.Oku()["Kurulum"]?["MerkeziVeritabani"]?.ToString();
                if (!MikroMerkeziVeritabani.GecerliMi(merkez))
                    merkez = MikroMerkeziVeritabani.Varsayilan;
                // The administrator connection uses the server and encryption of the stored
                // connection string, but with the credentials from this request, which are not
                // saved.
                await using var yonetici = new SqlConnection(YoneticiBaglantisi(baglanti, merkez!,
                    govde?["sqlKullanici"]?.ToString(), govde?["sqlSifre"]?.ToString()));
                await yonetici.OpenAsync(ctx.RequestAborted);
                // The repository's ceiling is passed to AcAsync, the same ceiling
                // MikroKullanicilariYazAsync uses to suggest the next number.
                var tavan = await ctx.RequestServices.GetRequiredService<IKullaniciYonetimiRepository>().KucukKimlikTavaniAsync(ctx.RequestAborted);
                (mikroNo, _) = await MikroKullaniciAcma.AcAsync(yonetici, merkez!, MikroKullaniciAcma.KisaAd(adSoyad, ad),
                    MikroKullaniciAcma.UzunAd(adSoyad, ad), tavan, ctx.RequestAborted);
                // The external user is created before the application account. If
                // IlkYoneticiAcAsync then fails, nothing in this method removes that user.
                log.LogWarning("Kurulum: Mikro'da yönetici için pasif kullanıcı açıldı — no {No}", mikroNo);
            }
            // The rules were checked before any external write, so this call runs with the
            // validated name, full name and password returned by IlkYoneticiOnKontrolAsync.
            var acilan = await kullanicilar.IlkYoneticiAcAsync(ad, adSoyad, sifre, mikroNo, ctx.RequestAborted);
            // Kurulum:Yonetici is written only after the account exists, and its presence is what
            // /durum and the finish step treat as step 3 done.
            servis.AlanYaz("Kurulum", "Yonetici", acilan.KullaniciAdi);
            await ctx.Response.WriteAsJsonAsync(new
            {
                kullaniciAdi = acilan.KullaniciAdi,
                adSoyad = acilan.AdSoyad,
                mikroKullaniciNo = mikroNo,
                mikroYeniAcildi = yeniMikro,
            });
        }
        catch (KullaniciYonetimiHatasi hata)
        {
            // "yonetici_var" maps to 409 and every other service error code to 400. The error's
            // own code is sent as "hata", and the page treats "yonetici_var" as the step already
            // being done.
            await HataAsync(ctx, hata.Kod == "yonetici_var" ? 409 : 400, hata.Kod, hata.Message);
        }
        catch (Exception ex) when (ex is VeritabaniErisilemezException or SqlException or InvalidOperationException)
        {
            // Database, SQL and invalid-operation failures from either the external user creation
            // or the account creation become 503 "yonetici_acilamadi", with the inner message when
            // there is one.
            await HataAsync(ctx, 503, "yonetici_acilamadi", "Yönetici açılamadı: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    // 4. adım: kurulum denetlenip kapatılır; telefonların bağlanacağı adres ve API anahtarı QR olarak döner.
    private static async Task TamamlaAsync(HttpContext ctx, KurulumService servis, ILogger log)
    {
        // One configuration snapshot is used for all checks and for the values returned below.
        var c = servis.Oku();
        // All three earlier steps must have left their key fields. If any is empty the answer is
        // 409 "eksik_adim".
        if (string.IsNullOrEmpty(c["Lisans"]?["Kod"]?.ToString())
            || string.IsNullOrEmpty(c["ConnectionStrings"]?["DefaultConnection"]?.ToString())
            || string.IsNullOrEmpty(c["Kurulum"]?["Yonetici"]?.ToString()))
        {
            await HataAsync(ctx, 409, "eksik_adim", "Önce 1-3. adımlar tamamlanmalı.");
            return;
        }
        // A non-null message from Adim2YarimMesaji, computed from the stored step-2 state, blocks
        // finishing with 409. This catches a step 2 that saved its "suruyor" marker but never
        // reached "tamam".
        if (KurulumService.Adim2YarimMesaji(c["Kurulum"]?[KurulumService.Adim2DurumAlani]?.ToString()) is { } yarim)
        {
            await HataAsync(ctx, 409, "adim2_yarim", yarim);
            return;
        }

        // Configuration is refreshed before the database checks, so they run against the stored
        // connection string.
        servis.YapilandirmayiTazele();
        int yoneticiSayisi;
        try
        {
            // A consistency message means 409 "tutarsiz". Unavailable-database and SQL errors here
            // or in the count below become 503 "dogrulanamadi", and the wizard stays open.
            if (await servis.KapanisTutarlilikHatasiAsync(ctx.RequestAborted) is { } tutarsiz)
            {
                await HataAsync(ctx, 409, "tutarsiz", tutarsiz);
                return;
            }
            yoneticiSayisi = await ctx.RequestServices.GetRequiredService<IKullaniciYonetimiRepository>().DigerAktifYoneticiSayisiAsync(0, ctx.RequestAborted);
        }
        catch (Exception ex) when (ex is VeritabaniErisilemezException or SqlException)
        {
            await HataAsync(ctx, 503, "dogrulanamadi", "Uygulama veritabanı doğrulanamadı: " + (ex.InnerException?.Message ?? ex.Message));
            return;
        }
        // Finishing needs at least one active administrator in the application database, not just
        // the name saved in step 3.
        if (yoneticiSayisi == 0)
        {
            await HataAsync(ctx, 409, "yonetici_yok", "Uygulama veritabanında aktif yönetici yok; 3. adımı tekrarlayın.");
            return;
        }

        var adres = "https://" + c["Kurulum"]?["AlanAdi"]?.ToString();
        // The key is the locally generated Security:ApiKey from step 1, not the licence server's
        // key, and becomes "" if it is missing.
        var apiKey = c["Security"]?["ApiKey"]?.ToString() ?? "";
        // The QR code encodes a JSON object {url, anahtar} as a PNG, with error correction level M
        // and 8 pixels per module, returned as a base64 data URI the page can use directly as an
        // image source.
        var qr = "data:image/png;base64," + Convert.ToBase64String(QRCoder.PngByteQRCodeHelper.GetQRCode(
            JsonSerializer.Serialize(new { url = adres, anahtar = apiKey }), QRCoder.QRCodeGenerator.ECCLevel.M, 8));
        // The tunnel status is read before the completion mark is written, so the answer shows
        // whether the address in the QR code is reachable.
        var tunel = await ctx.RequestServices.GetRequiredService<TunelKurucu>()
            .DurumAsync(c["Kurulum"]?[TunelAdimAlani]?.ToString(), ctx.RequestAborted);

        // İşaret yanıttan önce yazılır: bundan sonra sihirbaz uçları gövdesiz 404 döner.
        servis.TamamlandiIsaretle();
        // After the mark the gate refuses every wizard request, so this response is the last one
        // the wizard sends with a body.
        log.LogWarning("Kurulum tamamlandı — {Adres}, {Sayi} aktif yönetici", adres, yoneticiSayisi);
        await ctx.Response.WriteAsJsonAsync(new
        {
            adres,
            apiKey,
            qr,
            dogrulama = new { yoneticiSayisi },
            tunel = TunelYaniti(tunel),
            uyari = "Kurulum tamamlandı; yeniden başlatma gerekmiyor. Bu sayfa artık kapalıdır.",
        });
    }

    // Şemayı kurma yetkisi olmayan kurulumda veritabanı yöneticisine verilecek betik.
    private static async Task DbaBetigiAsync(HttpContext ctx, KurulumService servis)
    {
        // This GET handler needs the "veritabani" query value. It does not check that value
        // against any database list before passing it to DbaBetigi.
        var veritabani = ctx.Request.Query["veritabani"].ToString();
        if (string.IsNullOrWhiteSpace(veritabani))
        {
            await HataAsync(ctx, 400, "eksik", "veritabani parametresi zorunlu.");
            return;
        }

        // An empty or whitespace "merkez" is passed as null.
        var merkez = ctx.Request.Query["merkez"].ToString();
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        // The script is sent as a plain-text download with a fixed file name, so the browser saves
        // it instead of showing it.
        ctx.Response.Headers.ContentDisposition = "attachment; filename=caltavex-kurulum.sql";
        await ctx.Response.WriteAsync(servis.DbaBetigi(veritabani, string.IsNullOrWhiteSpace(merkez) ? null : merkez));
    }

    // Tanınmayan SQL hatası için uzak yardım: yalnız hata numarası, hata metni ve iki bayrak gider.
    private static async Task YardimAdimiAsync(HttpContext ctx, KurulumService servis)
    {
        // Only a non-blank error text is required. Everything else in the body is optional.
        var govde = await GovdeAsync(ctx);
        var hataMetni = govde?["hataMetni"]?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(hataMetni))
        {
            await HataAsync(ctx, 400, "eksik", "Hata metni yok.");
            return;
        }

        // The request to the licence server is authorised with the licence code and the licence
        // server's key from step 1, so help is available only after activation and otherwise gets
        // 409.
        var ayarlar = servis.Oku();
        var kod = ayarlar["Lisans"]?["Kod"]?.ToString();
        var apiAnahtari = ayarlar["Lisans"]?["ApiAnahtari"]?.ToString();
        if (string.IsNullOrWhiteSpace(kod) || string.IsNullOrWhiteSpace(apiAnahtari))
        {
            await HataAsync(ctx, 409, "lisans_yok", "Önce 1. adımı tamamlayın.");
            return;
        }

        // hataNo is null when missing or not an integer, and both flags count only a value that
        // parses as boolean true.
        int? hataNo = int.TryParse(govde?["hataNo"]?.ToString(), out var no) ? no : null;
        var windowsKimligi = bool.TryParse(govde?["windowsKimligi"]?.ToString(), out var wk) && wk;
        var ornekAdiVerildi = bool.TryParse(govde?["ornekAdiVerildi"]?.ToString(), out var oa) && oa;

        var istemci = ctx.RequestServices.GetRequiredService<LisansIstemcisi>();
        // The outgoing request holds exactly the licence code, licence key, error number, error
        // text and the two flags. No server name, username, password or connection string from the
        // wizard is added.
        var sonuc = await istemci.YardimAsync(
            new KurulumYardimIstegi(kod, apiAnahtari, hataNo, hataMetni, windowsKimligi, ornekAdiVerildi),
            ctx.RequestAborted);
        // A failed call or an empty summary gives 502 "yardim_yok", with the server's summary as
        // the message when there is one.
        if (!sonuc.Basarili || string.IsNullOrEmpty(sonuc.Yanit?.Ozet))
        {
            await HataAsync(ctx, 502, "yardim_yok", sonuc.HataOzeti ?? "Şu an yardım alınamadı.");
            return;
        }

        // A null list of steps becomes an empty array, so the page can map over it without a null
        // check.
        await ctx.Response.WriteAsJsonAsync(new
        {
            ozet = sonuc.Yanit!.Ozet,
            adimlar = sonuc.Yanit.Adimlar ?? Array.Empty<string>(),
        });
    }

    // CSRF kapısı: sihirbaz POST'ları özel başlığı ve JSON gövdeyi taşımalı.
    internal static IstekReddi? IstekKapisi(HttpRequest istek)
    {
        // The custom header is checked first, so a request without it gets 403 even if its content
        // type is also wrong.
        if (!string.Equals(istek.Headers[IstekBasligi].ToString().Trim(), IstekBasligiDegeri, StringComparison.Ordinal))
            return new IstekReddi(StatusCodes.Status403Forbidden, "istek_basligi",
                "Kurulum isteği reddedildi: 'x-kurulum-istek: 1' başlığı yok. Sihirbazı kurulum sayfasından kullanın.");
        // HasJsonContentType accepts application/json and +json types, with or without a charset
        // parameter. A form or text body gets 415.
        if (!istek.HasJsonContentType())
            return new IstekReddi(StatusCodes.Status415UnsupportedMediaType, "icerik_turu",
                "Kurulum isteği reddedildi: gövde application/json olmalı.");
        // Null means the request may continue to the step handlers.
        return null;
    }

    private static object? TunelYaniti(TunelSonucu? t)
    {
        // A null tunnel result becomes a null field, which the page's tunnel block renders as
        // nothing.
        if (t is null)
            return null;
        // Projects the tunnel result into plain fields for JSON. ElleKomutlar null stays null, and
        // the page treats that as no manual commands.
        return new
        {
            durum = t.Durum,
            mesaj = t.Mesaj,
            elleKomutlar = t.ElleKomutlar?.Select(k => new { aciklama = k.Aciklama, komut = k.Komut }).ToArray(),
        };
    }

    private static async Task<JsonObject?> GovdeAsync(HttpContext ctx)
    {
        // The whole body is read as text and then parsed. Any exception, such as invalid JSON, a
        // root that is an array or a scalar so AsObject throws, or a cancelled read, gives null.
        // Every caller therefore reads fields with null-conditional access, and a malformed body
        // looks the same as an empty one.
        try
        {
            // Disposing the reader also disposes the request body stream. That is acceptable
            // because each handler reads the body only once.
            using var okuyucu = new StreamReader(ctx.Request.Body);
            var metin = await okuyucu.ReadToEndAsync(ctx.RequestAborted);
            return string.IsNullOrWhiteSpace(metin) ? null : JsonNode.Parse(metin)?.AsObject();
        }
        catch
        {
            return null;
        }
    }

    // Mikro'da destek kullanıcısını (pasif) açar; sorun olursa kurulumu durdurmaz, uyarı metni döner.
    private static async Task<string?> DestekMikroKullanicisiAsync(
        KurulumService servis, string uygulamaDizesi, string? merkez, string? kullanici, string? sifre,
        ILogger log, CancellationToken ct)
    {
        // Unlike YoneticiAdimiAsync, an invalid central database name falls back to the literal
        // "MikroDesktop" here, not to MikroMerkeziVeritabani.Varsayilan.
        if (!MikroMerkeziVeritabani.GecerliMi(merkez))
            merkez = "MikroDesktop";
        // The user number this helper reports in its warnings and log lines and saves as
        // DestekMikroNo.
        const short no = 10000;
        try
        {
            // The connection reuses the server and encryption of the connection string just built
            // in step 2, with the credentials typed for that step.
            await using var yonetici = new SqlConnection(YoneticiBaglantisi(uygulamaDizesi, merkez!, kullanici, sifre));
            await yonetici.OpenAsync(ct);
            var durum = await MikroKullaniciAcma.DestekAcAsync(yonetici, merkez!, ct);
            // When the number belongs to someone else, no configuration is written and the caller
            // receives a warning text. The step still succeeds.
            if (durum == MikroKullaniciAcma.DestekDurumu.BaskasinaAit)
            {
                log.LogWarning("Kurulum: Mikro'da {No} numaralı kullanıcı başkasına ait — Gümrah destek kullanıcısı açılmadı", no);
                return $"Mikro'da {no} numaralı kullanıcı başka birine ait; Gümrah destek hesabı Mikro kullanıcısız açılacak "
                    + "(Mikro'ya yazan işlemleri yapamaz). Kurulum etkilenmez.";
            }

            // DestekMikroNo is saved with invariant culture, as "10000", both when the user was
            // just created and when it already existed.
            servis.AlanYaz("Kurulum", "DestekMikroNo", no.ToString(CultureInfo.InvariantCulture));
            log.LogWarning("Kurulum: Gümrah destek Mikro kullanıcısı {Durum} — no {No} ({Ad}, pasif), merkez {Merkez}",
                durum == MikroKullaniciAcma.DestekDurumu.Acildi ? "açıldı" : "zaten var", no, "GÜMRAH DESTEK", merkez);
            return null;
        }
        catch (Exception hata) when (hata is SqlException or InvalidOperationException)
        {
            log.LogWarning(hata, "Kurulum: Gümrah destek Mikro kullanıcısı açılamadı");
            return "Gümrah destek kullanıcısı Mikro'da açılamadı (" + hata.Message
                + "); destek hesabı Mikro'ya yazan işlemleri yapamaz. Kurulum etkilenmez.";
        }
    }

    // 2. adımdaki SQL yönetici kimliğiyle Mikro merkezi veritabanına bağlantı dizesi; kimlik boşsa Windows kimliği.
    internal static string YoneticiBaglantisi(string uygulamaDizesi, string merkez, string? kullanici, string? sifre)
    {
        // Only DataSource and Encrypt are taken from the application connection string. The
        // catalog becomes the central database, and the application's own identity is not reused.
        var uygulama = new SqlConnectionStringBuilder(uygulamaDizesi);
        var yonetici = new SqlConnectionStringBuilder
        {
            DataSource = uygulama.DataSource,
            InitialCatalog = merkez,
            Encrypt = uygulama.Encrypt,
            TrustServerCertificate = true,
            ConnectTimeout = 8,
        };
        // Blank or whitespace credentials switch to integrated security. Otherwise the username is
        // trimmed and a null password becomes "". For example " sa " with a null password gives
        // User ID=sa and an empty password.
        if (string.IsNullOrWhiteSpace(kullanici))
        {
            yonetici.IntegratedSecurity = true;
        }
        else
        {
            yonetici.UserID = kullanici.Trim();
            yonetici.Password = sifre ?? "";
        }
        return yonetici.ConnectionString;
    }

    /// <summary>
    /// Every handled error has the shape {hata, mesaj, teshis}. The page's script tells these apart
    /// from the gate's bodiless 404s by the presence of "hata", so a 404 from here would not be
    /// read as a lost session.
    /// </summary>
    private static Task HataAsync(HttpContext ctx, int durum, string kod, string mesaj, SqlTeshis? teshis = null)
    {
        ctx.Response.StatusCode = durum;
        return ctx.Response.WriteAsJsonAsync(new { hata = kod, mesaj, teshis });
    }

    /// <summary>
    /// OnizlemeKarari sets either Onizleme or HataKodu, never both. Mesaj travels only with an
    /// error and may be null, in which case the caller supplies its fallback text.
    /// </summary>
    internal sealed record OnizlemeSonucu(object? Onizleme, string? HataKodu, string? Mesaj);

    /// <summary>
    /// A gate refusal: the HTTP status, the machine code sent as "hata" and the message shown to
    /// the user.
    /// </summary>
    internal sealed record IstekReddi(int Durum, string Kod, string Mesaj);

    /// <summary>
    /// Wizard page markup and script: four step cards that unlock in order. Every call goes through
    /// cagir, which sends the x-kurulum-istek header and a JSON body and treats a 404 without
    /// "hata" as a lost session. On load the script asks /durum and marks finished steps. It polls
    /// /ortam while the Smart App Control warning is shown, and after finishing it switches to
    /// /saglik/derin using the API key from the finish response.
    /// </summary>
    private const string SayfaHtml = """
<!doctype html>
<html lang="tr" translate="no">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta name="google" content="notranslate">
<title>Kurulum</title>
<style>
  :root { --bg:#f8fafc; --kart:#fff; --fg:#0f172a; --sol:#64748b; --cizgi:#e2e8f0;
          --mav:#2563eb; --ye:#16a34a; --kir:#dc2626; --sa:#d97706; }
  * { box-sizing:border-box; }
  body { margin:0; padding:32px 24px; background:var(--bg); color:var(--fg);
         font:16px/1.6 system-ui,-apple-system,Segoe UI,sans-serif; }
  .kap { max-width:840px; margin:0 auto; }
  h1 { font-size:26px; margin:0 0 4px; }
  .alt { color:var(--sol); font-size:14px; margin-bottom:24px; }
  .adim { background:var(--kart); border:1px solid var(--cizgi); border-radius:12px;
          padding:22px 26px; margin-bottom:16px; }
  .adim.pasif { opacity:.45; pointer-events:none; }
  .adim h2 { font-size:18px; margin:0 0 12px; display:flex; align-items:center; gap:10px; }
  .no { width:26px; height:26px; border-radius:50%; background:var(--mav); color:#fff;
        font-size:13px; display:grid; place-items:center; flex:none; }
  .adim.bitti .no { background:var(--ye); }
  label { display:block; font-size:14px; color:var(--sol); margin:12px 0 4px; }
  input, select { width:100%; padding:10px 12px; border:1px solid var(--cizgi);
                  border-radius:8px; font:inherit; background:#fff; color:var(--fg); }
  input[type=checkbox] { width:auto; margin-right:6px; }
  button { margin-top:16px; padding:10px 20px; border:0; border-radius:8px;
           background:var(--mav); color:#fff; font:inherit; font-weight:600; cursor:pointer; }
  button:disabled { opacity:.5; cursor:default; }
  button.ikincil { background:#e2e8f0; color:var(--fg); margin-left:8px; }
  a.dugme { display:inline-block; margin-top:10px; color:var(--mav); font-weight:600; }
  .ipucu { font-size:14px; color:var(--sol); margin-top:6px; }
  .hata { color:var(--kir); font-size:14.5px; margin-top:10px; }
  .ok { color:var(--ye); font-size:14.5px; margin-top:10px; }
  /* Ikincil bilgi katlanir: kuran kisi yalniz gerekeni okusun (kullanici istegi, 24.09.2026). */
  details.ayrinti { margin-top:8px; font-size:14px; color:var(--sol); }
  details.ayrinti summary { cursor:pointer; }
  details.ayrinti[open] summary { margin-bottom:4px; }
  /* Kurulum bitti: 1-3. adimlar gizlenir, 4. adim sonuc kartina doner ve SOLDURULMAZ. Eskiden butun
     adimlar .pasif oluyordu; sayfa beyaz ve donmus gorunuyordu (24.09.2026 VM turu). */
  .kap.tamam .adim:not(#a4), .kap.tamam #a4 > h2, .kap.tamam #a4 .giris { display:none; }
  .bitis-baslik { display:flex; align-items:center; gap:12px; font-size:24px; font-weight:700;
                  color:#166534; margin:2px 0 6px; }
  .bitis-baslik .tik { width:36px; height:36px; border-radius:50%; background:var(--ye); color:#fff;
                       display:grid; place-items:center; font-size:20px; flex:none; }
  .bilgi { background:#f0fdf4; color:#14532d; border-radius:8px; padding:12px 14px;
           font-size:14.5px; margin-top:14px; }
  .kutu { background:#f1f5f9; border-radius:8px; padding:12px; margin-top:12px;
          font-family:ui-monospace,Consolas,monospace; font-size:13px; word-break:break-all; }
  .uyari { background:#fef3c7; color:#78350f; border-radius:8px; padding:12px 14px;
           font-size:14px; margin-top:12px; }
  .uyari ul { margin:6px 0 0; padding-left:18px; }
  .teshis { background:#fef2f2; border:1px solid #fecaca; border-radius:7px;
            padding:12px; margin-top:12px; }
  .teshis b { color:var(--kir); display:block; margin-bottom:6px; }
  .teshis ol { margin:0; padding-left:20px; }
  .teshis li { margin:4px 0; font-size:14px; }
  .teshis details { margin-top:10px; }
  .teshis summary { cursor:pointer; font-size:12px; color:var(--sol); }
  .teshis pre { white-space:pre-wrap; word-break:break-word; margin:6px 0 0;
                font-family:ui-monospace,Consolas,monospace; font-size:11px; color:var(--sol); }
  .ikili { display:flex; gap:10px; }
  .ikili > * { flex:1; }
  /* Cok firmali secim: her satir bir Mikro firma veritabani. */
  .fsatir { display:flex; gap:8px; align-items:center; margin:6px 0; }
  .fsatir label { display:flex; align-items:center; gap:6px; flex:2; margin:0;
                  font-size:13px; font-weight:600; color:var(--fg); cursor:pointer; }
  .fsatir input[type=text] { flex:1; margin:0; }
  .fsatir.pasif { opacity:.45; }
  img.qr { width:220px; height:220px; display:block; margin:16px auto; image-rendering:pixelated; }
  /* Windows Akilli Uygulama Denetimi uyarisi: adimlarin USTUNDE, belirgin; sihirbazi engellemez. */
  .sac { background:#fff7ed; border:2px solid #f59e0b; color:#7c2d12; border-radius:12px;
         padding:18px 22px; margin-bottom:16px; font-size:15px; }
  .sac h2 { font-size:17px; margin:0 0 8px; color:#9a3412; }
  .sac ol { margin:6px 0 0; padding-left:22px; }
  .sac li { margin:4px 0; }
  .sac .not { font-size:14px; margin-top:10px; }
  .sac details.ayrinti { color:#7c2d12; }
  .sac button { background:#c2410c; }
</style>
</head>
<body>
<div class="kap">
  <h1>Kurulum</h1>
  <div class="alt">Dört adımda biter. Bu sayfa yalnızca bu bilgisayarda açılır ve kurulum bitince kapanır.</div>
  <script>
  // Internet Explorer 11 (Windows Server 2016/2019'da varsayilan tarayici) asagidaki ana betigi hic
  // calistiramaz; adim dugmeleri sessizce olu kalirdi. Bu blok bilerek ESKI sozdizimiyle yazili (ayri
  // script: ana betigin sozdizimi hatasi bunu etkilemez).
  if (!window.fetch || !window.Promise) {
    document.write('<div class="hata" id="eskiTarayici" style="font-size:18px;padding:18px">Bu sayfa Internet Explorer\'da çalışmaz. ' +
      'Adresi Microsoft Edge ya da Google Chrome\'da açın. Sunucuda ikisi de yoksa önce Microsoft Edge\'i kurun.</div>');
  }
  </script>
  <div id="oturum"></div>
  <div id="ortam"></div>

  <!-- 1 ------------------------------------------------------------------ -->
  <div class="adim" id="a1">
    <h2><span class="no">1</span> Kurulum kodu</h2>
    <label>Size verilen kurulum kodu (tek seferlik)</label>
    <input id="kod" placeholder="abcticaret-K7M2Q9" autocomplete="off">
    <button id="lbtn" onclick="lisans()">Doğrula ve devam et</button>
    <div id="m1"></div>
  </div>

  <!-- 2 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a2">
    <h2><span class="no">2</span> Mikro veritabanı</h2>
    <label>SQL sunucusu</label>
    <input id="sunucu" list="ornekler" placeholder="localhost\SQLEXPRESS">
    <datalist id="ornekler"></datalist>
    <div class="ipucu" id="ornekNotu"></div>
    <details class="ayrinti"><summary>SQL başka bir bilgisayarda mı?</summary>
      Adını elle yazın: MAKINE\ORNEK ya da IP\ORNEK. Listenin başında bu bilgisayardaki SQL örnekleri gelir;
      Bağlan düğmesi yalnız bağlanmayı dener, yanlış ad bir şey bozmaz.</details>
    <div class="ikili">
      <div>
        <label>SQL kullanıcı adı (örn. sa)</label>
        <input id="sqlkul" placeholder="sa" autocomplete="off">
      </div>
      <div>
        <label>Şifre</label>
        <input id="sqlsif" type="password" autocomplete="new-password">
      </div>
    </div>
    <div class="ipucu">Yalnızca kurulumda kullanılır, kaydedilmez. Boş bırakırsanız Windows kimliği denenir.</div>
    <details class="ayrinti"><summary>Bu kimlikle ne yapılır?</summary>
      Uygulama aynı sunucuda <b>kendi veritabanını</b> açar (Caltavex_&lt;kod&gt;). Mikro veritabanına yalnız okuma ve
      seçili alanlara yazma yetkisi olan ayrı bir SQL kullanıcısı üretilir.</details>
    <button onclick="sqlDene()">Bağlan ve veritabanlarını listele</button>
    <div id="m2"></div>
    <div id="dbsec" style="display:none">
      <label>Firmalar</label>
      <div class="ipucu" id="firmaIpucu"></div>
      <div id="firmalar"></div>
      <button id="kurbtn" onclick="veritabani(false)">Şemayı kur ve devam et</button>
      <div id="m2b"></div>
    </div>
  </div>

  <!-- 3 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a3">
    <h2><span class="no">3</span> İlk yönetici</h2>
    <div class="ipucu">Personel hesaplarını uygulamada bu kişi açar.</div>
    <label>Mikro kullanıcısı</label>
    <select id="ymikro" onchange="mikroSecimi()"><option value="">Mikro kullanıcıları yükleniyor…</option></select>
    <div class="ipucu" id="ymikroNot">Uygulamadaki kullanıcı numarası Mikro'daki numarayla aynı olur; bu kişinin
      uygulamadan Mikro'ya yazdığı kayıtlar Mikro'da bu kullanıcıyla görünür.</div>
    <div id="yyeni" style="display:none">
      <div class="uyari" id="yyeniNot"></div>
      <div class="ikili">
        <div>
          <label>SQL yönetici kullanıcı adı (2. adımdaki, örn. sa)</label>
          <input id="ysqlkul" autocomplete="off">
        </div>
        <div>
          <label>Şifre</label>
          <input id="ysqlsif" type="password" autocomplete="new-password">
        </div>
      </div>
      <div class="ipucu">Yalnızca Mikro'da kullanıcı açmak için kullanılır, kaydedilmez. Boş bırakırsanız Windows kimliği denenir.</div>
    </div>
    <div class="ikili">
      <div>
        <label>Kullanıcı adı (küçük harf, rakam, nokta)</label>
        <input id="yad" placeholder="ahmet.yilmaz" autocomplete="off">
      </div>
      <div>
        <label>Ad soyad</label>
        <input id="yadsoyad" placeholder="AHMET YILMAZ" autocomplete="off">
      </div>
    </div>
    <div class="ikili">
      <div>
        <label>Şifre (en az 6 karakter)</label>
        <input id="ysif" type="password" autocomplete="new-password">
      </div>
      <div>
        <label>Şifre (tekrar)</label>
        <input id="ysif2" type="password" autocomplete="new-password">
      </div>
    </div>
    <button id="ybtn2" onclick="yonetici()">Yöneticiyi oluştur</button>
    <div id="m3"></div>
  </div>

  <!-- 4 ------------------------------------------------------------------ -->
  <div class="adim pasif" id="a4">
    <h2><span class="no">4</span> Bitir</h2>
    <div class="giris">
      <div class="ipucu">Telefonlar son ekrandaki QR kodla bağlanır. Yeniden başlatma gerekmez.</div>
      <!-- Seffaflik (GelistiriciHesabi.cs): sahibin destek hesabi gizli acilmaz; musteri bunu burada okur. -->
      <div class="ipucu">Gümrah desteği için <b>gelistirici.destek</b> adlı bir geliştirici hesabı açılabilir;
        Kullanıcılar ekranında görünür, istediğiniz zaman pasifleştirebilirsiniz.</div>
      <button onclick="tamamla()">Kurulumu tamamla</button>
    </div>
    <div id="m4"></div>
  </div>
</div>

<script>
const $ = i => document.getElementById(i);
// Kurulum anahtari HttpOnly cerezde (caltavex_kurulum, Path=/kurulum): sayfa onu okuyamaz ve okumasi
// gerekmez — ayni kaynaga giden her istekte tarayici kendisi gonderir. Sunucu /kurulum?anahtar=...
// adresini cereze cevirip anahtarsiz /kurulum'a yonlendirdi; adres cubugunda yine de bir sorgu kalmissa
// (eski bir yer imi) silinir.
if (location.search) history.replaceState(null, '', location.pathname);

// Anahtarsiz/yanlis anahtarli ya da kurulumu bitmis istek sunucudan GOVDESIZ 404 alir.
function oturumYokHtml() {
  const adres = 'http://' + location.host + '/kurulum?anahtar=';
  return '<div class="teshis"><b>Kurulum oturumu geçersiz.</b><ol>' +
    '<li>Kurulum tamamlandıysa bu sayfa artık kapalıdır; yapılacak bir şey yok.</li>' +
    '<li>Tamamlanmadıysa kurulum programını (CaltavexKurulum.exe) yeniden çalıştırın: sihirbazı doğru ' +
    'anahtarla açar.</li>' +
    '<li>Ya da bir yönetici kurulum klasöründeki secrets\\kurulum-anahtari.txt dosyasını ' +
    '(varsayılan C:\\Caltavex\\Api\\secrets\\kurulum-anahtari.txt) açıp içindeki anahtarla şu adresi açsın: ' +
    '<span class="kutu" style="display:block">' + guvenli(adres) + '&lt;anahtar&gt;</span></li></ol></div>';
}
function oturumYok() {
  $('oturum').innerHTML = oturumYokHtml();
  document.querySelectorAll('.adim').forEach(a => a.classList.add('pasif'));
}

async function cagir(yol, govde) {
  // x-kurulum-istek: sunucu POST'larda bu basligi ve JSON govdeyi ARAR (CSRF kapisi). Ozel baslik
  // CORS on ucusunu zorunlu kilar: ayni makinedeki baska bir localhost portundan gelen sayfa, cerez
  // gitse bile sihirbazi suremez.
  const y = { headers: { 'content-type': 'application/json', 'x-kurulum-istek': '1' }, credentials: 'same-origin' };
  if (govde) { y.method = 'POST'; y.body = JSON.stringify(govde); }
  const c = await fetch('/kurulum' + yol, y);
  const j = await c.json().catch(() => ({}));
  if (c.status === 404 && !j.hata) {
    const h = new Error('Kurulum oturumu geçersiz (sayfanın üstüne bakın).'); h.kod = 'oturum_yok'; h.govde = j;
    oturumYok();
    throw h;
  }
  // Teshis ve hata kodu hata govdesinde geliyor — Error'a iliştir, yoksa catch
  // blogunda kaybolur ve kullanici yine ham metni gorur.
  if (!c.ok) { const h = new Error(j.mesaj || ('Hata ' + c.status)); h.teshis = j.teshis; h.kod = j.hata; h.govde = j; throw h; }
  return j;
}
function ac(id) { $(id).classList.remove('pasif'); }
function bitir(id) { $(id).classList.add('bitti'); }

function guvenli(s) {
  return String(s == null ? '' : s)
    .replace(/[&<>"]/g, c => ({ '&':'&amp;', '<':'&lt;', '>':'&gt;', '"':'&quot;' }[c]));
}
function liste(dizi) {
  return (dizi && dizi.length) ? '<ul>' + dizi.map(u => '<li>' + guvenli(u) + '</li>').join('') + '</ul>' : '';
}

// Tanınmayan hatada uzak yardıma gönderilecek bağlam. sqlDene() dolduruyor.
// ⚠ Burada TAM OLARAK bu dört alan var: sifre, sunucu adi, kullanici adi ve
//   baglanti dizesi BILEREK yok.
let sonHata = null;

// Turkce teshis + katlanmis ham hata. Teshis yoksa yalniz ham hataya duser.
function teshisHtml(teshis, ham) {
  if (!teshis) return '<div class="hata">' + guvenli(ham || 'Bağlanılamadı') + '</div>';
  return '<div class="teshis"><b>' + guvenli(teshis.ozet) + '</b><ol>' +
    (teshis.adimlar || []).map(a => '<li>' + guvenli(a) + '</li>').join('') + '</ol>' +
    (ham ? '<details><summary>Teknik ayrıntı (destek hattı için)</summary><pre>' +
      guvenli(ham) + '</pre></details>' : '') +
    // ⚠ ONAY ZORUNLU. Tanınmayan hatada bile kendiliğinden dışarı bir şey gönderilmez;
    //   düğme gösterilir ve neyin gideceği yazar.
    (teshis.taninan === false && sonHata
      ? '<div class="ipucu" style="margin-top:12px">Bu hata tanınmadı. İsterseniz hata ' +
        'metni Gümrah destek sunucusuna gönderilip daha ayrıntılı bir açıklama istenebilir. ' +
        '<b>Şifreniz, sunucu adınız ve bağlantı bilgileriniz gönderilmez.</b></div>' +
        '<button id="ybtn" onclick="yardimIste()">Yardım iste</button>' +
        '<div id="ycevap"></div>'
      : '') + '</div>';
}

// Uzak yardım. Basarisizlik SESSIZ: kurulum zaten devam edebiliyor.
async function yardimIste() {
  const b = $('ybtn');
  if (b) { b.disabled = true; b.textContent = 'Soruluyor…'; }
  try {
    const y = await cagir('/yardim', sonHata);
    $('ycevap').innerHTML =
      '<div class="teshis" style="background:#f0fdf4;border-color:#bbf7d0;margin-top:12px">' +
      '<b style="color:#166534">' + guvenli(y.ozet) + '</b><ol>' +
      (y.adimlar || []).map(a => '<li>' + guvenli(a) + '</li>').join('') + '</ol></div>';
    if (b) b.style.display = 'none';
  } catch (e) {
    $('ycevap').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
    if (b) { b.disabled = false; b.textContent = 'Tekrar dene'; }
  }
}

// Tunel blogu. t: sunucunun {durum, mesaj, elleKomutlar} nesnesi (1. adim sonucu ya da canli durum).
// elleKomutlar doluysa otomatik kurulum yapilmadi/yapilamadi: uyari + (1. adimda) token + komutlar.
// Token yalniz 1. adimin yanitinda ve yalniz yedek yolda gelir; sunucu onu hicbir yere yazmaz.
function tunelHtml(t, token, alanAdi) {
  if (!t) return '';
  if (t.durum === 'kuruldu') {
    return '<div class="ok"><b>Tünel kuruldu.</b> ' + guvenli(t.mesaj) +
      (alanAdi ? ' Birkaç dakika içinde https://' + guvenli(alanAdi) + ' adresinden erişilebilir.' : '') + '</div>';
  }
  if (t.durum === 'calisiyor') return '<div class="ok">' + guvenli(t.mesaj) + '</div>';
  // Servis calisiyor ama Cloudflare'e bagli degil (disa 7844 kapali ya da token yenilenmis): elle komut yok,
  // yeniden kurmak duzeltmez; sari kutu, cunku QR'daki https adresi acilmayacak.
  if (t.durum === 'baglanamiyor') return '<div class="uyari"><b>Tünel Cloudflare\'e bağlanamadı.</b> ' + guvenli(t.mesaj) + '</div>';
  const komutlar = t.elleKomutlar || [];
  if (!komutlar.length) return '<div class="ipucu">' + guvenli(t.mesaj) + '</div>';
  const baslik = { prova: 'Prova', duruyor: 'Tünel çalışmıyor', yok: 'Gümrah tüneli kurulu değil',
                   yabanci: 'Gümrah tüneli kurulu değil' }[t.durum] || 'Tünel otomatik kurulamadı';
  return '<div class="uyari"><b>' + baslik + '.</b> ' + guvenli(t.mesaj) +
    (token
      ? '<div style="margin-top:10px">Tünel token\'ı — bu uygulamaya kaydedilmez ve bir daha gösterilmez; ' +
        'şimdi kopyalayıp saklayın:</div><div class="kutu">' + guvenli(token) + '</div>' +
        '<button type="button" onclick="kopyala(this)">Token\'ı kopyala</button>'
      : '') +
    komutlar.map(k => '<div style="margin-top:10px">' + guvenli(k.aciklama) + '</div>' +
      '<div class="kutu">' + guvenli(k.komut) + '</div>').join('') +
    '</div>';
}

function kopyala(b) {
  const kutu = b.previousElementSibling;
  if (!kutu || !navigator.clipboard) return;
  navigator.clipboard.writeText(kutu.textContent).then(
    () => { b.textContent = 'Kopyalandı'; },
    () => { b.textContent = 'Kopyalanamadı — elle seçip kopyalayın'; });
}

// 1. adim IKI asamali (26.09.2026): once kodun KIME ait oldugu sorulur (kod YANMAZ), teknisyen onaylarsa
// etkinlestirilir. Test sunucusuna TELMERA'in kodu yazilmis, kod aninda yanmis ve TELMERA'in tuneli test makinesine
// inmisti; 1. adim geri alinmiyor. Onay beklerken kod kutusu kilitli: onaylanan kod gonderilen koddur.
let onizlenenKod = null;
async function lisans() {
  const b = $('lbtn');
  const kod = $('kod').value.trim();
  b.disabled = true; $('kod').disabled = true;
  $('m1').innerHTML = '<div class="ipucu">Kod kontrol ediliyor…</div>';
  try {
    const o = await cagir('/lisans-onizle', { kod });
    onizlenenKod = kod;
    const kim = o.unvan
      ? '<b>' + guvenli(o.unvan) + '</b> (' + guvenli(o.alanAdi) + ')'
      : '<b>' + guvenli(o.kod) + '</b> müşterisi (' + guvenli(o.alanAdi) + ')';
    $('m1').innerHTML = '<div class="uyari">Bu kurulum kodu ' + kim + ' için.' +
      (o.dogrulandi ? '' : ' Unvan lisans sunucusundan alınamadı; müşteri kodunu kontrol edin.') +
      '<br>Kod tek kullanımlıktır: devam edince bu sunucu o müşterinin sunucusu olur ve dış erişim tüneli ' +
      'buraya bağlanır. <b>Doğru müşteri mi?</b></div>' +
      '<button id="lonay" onclick="lisansEtkinlestir()">Evet, ' + guvenli(o.unvan || o.kod) + ' için kur</button>' +
      '<button id="lvazgec" class="ikincil" onclick="lisansVazgec()">Hayır, kodu düzelt</button>';
  } catch (e) {
    b.disabled = false; $('kod').disabled = false;
    $('m1').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}
function lisansVazgec() {
  onizlenenKod = null;
  $('lbtn').disabled = false; $('kod').disabled = false;
  $('m1').innerHTML = '';
  $('kod').focus();
}
async function lisansEtkinlestir() {
  const b = $('lbtn');
  // Dugme kilitlenir: bu adim tunel kurulumuyla bir dakikaya kadar surebilir; ikinci tiklama
  // tek seferlik kodu tekrar gonderir ve "zaten etkin" hatasi basari mesajinin ustune yazardi.
  b.disabled = true;
  $('m1').innerHTML = '<div class="ipucu">Kod doğrulanıyor, ardından dış erişim tüneli kuruluyor. ' +
    'Bu bir dakika kadar sürebilir; lütfen sayfayı kapatmayın…</div>';
  try {
    const s = await cagir('/lisans', { kod: onizlenenKod });
    $('m1').innerHTML = '<div class="ok">' + guvenli(s.unvan || s.kod) + ' — bitiş ' + guvenli(s.bitis || '?') +
      ' (' + (s.kalanGun ?? '?') + ' gün)<br>Modüller: ' + guvenli((s.moduller || []).join(', ') || '—') + '</div>' +
      tunelHtml(s.tunel, s.tunelToken, s.alanAdi);
    bitir('a1'); ac('a2'); ornekleriYukle();
  } catch (e) {
    b.disabled = false; $('kod').disabled = false; onizlenenKod = null;
    $('m1').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}

// Sunucu onerileri: once bu makinede kayit defterinden bulunan SQL ornekleri (yerel, etiketli), sonra
// yaygin adlar. Kutu YALNIZ sunucu 'onerilen' verirse (tek yerel ornek + servisi calisiyor) ve kutu
// bossa doldurulur; deger her zaman degistirilebilir.
async function ornekleriYukle() {
  try {
    const y = await cagir('/sql-ornekleri');
    const l = (y && y.oneriler) || [];
    $('ornekler').innerHTML = l.map(o => '<option value="' + guvenli(o.sunucu) + '"' +
      (o.etiket ? ' label="' + guvenli(o.etiket) + '"' : '') + '>').join('');
    let not = '';
    if (y.onerilen && !$('sunucu').value) {
      $('sunucu').value = y.onerilen;
      not = 'Bu bilgisayarda bulunan tek SQL örneği kutuya yazıldı; Mikro başka bir sunucudaysa değiştirin.';
    } else if (!l.some(o => o.yerel)) {
      not = 'Bu bilgisayarda kurulu SQL Server örneği bulunamadı: Mikro\'nun SQL\'i büyük olasılıkla ' +
        'başka bir bilgisayarda — onun adını yazın.';
    }
    $('ornekNotu').textContent = not;
  } catch { /* keşif best-effort; elle yazılabilir */ }
}

async function sqlDene() {
  $('m2').innerHTML = ''; $('m2b').innerHTML = ''; $('dbsec').style.display = 'none';
  try {
    const s = await cagir('/sql-dene', {
      sunucu: $('sunucu').value.trim(), kullanici: $('sqlkul').value.trim(), sifre: $('sqlsif').value });
    if (!s.basarili) {
      // Uzak yardim icin baglam. ⚠ Yalniz bunlar: hata numarasi, hata metni ve iki bayrak.
      sonHata = {
        hataNo: (s.hataNo === undefined ? null : s.hataNo),
        hataMetni: s.hata || '',
        windowsKimligi: !$('sqlkul').value.trim(),
        ornekAdiVerildi: $('sunucu').value.indexOf('\\') >= 0,
      };
      $('m2').innerHTML = teshisHtml(s.teshis, s.hata);
      return;
    }
    // Baglandi ama hic veritabani gorunmuyor: hata degil ama cikis da yok.
    if (s.teshis) { $('m2').innerHTML = teshisHtml(s.teshis, null); return; }
    // Listede yalniz Mikro FIRMA veritabanlari var (STOKLAR + CARI_HESAPLAR); merkezi veritabani
    // (MikroDesktop) ve _LOGDATA/_REPORT/_WORKDATA sunucuda suzuldu.
    firmaSatirlariCiz(s.veritabanlari || [], s.unvanlar || {});
    $('m2').innerHTML =
      '<div class="ok">Bağlandı — ' + guvenli(s.surum || 'SQL Server') + ', ' +
      (s.veritabanlari || []).length + ' Mikro firma veritabanı bulundu.</div>' +
      (s.tlsUyarisi
        ? '<div class="uyari">Bu SQL Server sürümü 2014 veya daha eski. Windows 11 makinelerde ' +
          'TLS 1.0/1.1 kapalı geldiği için bağlantı ileride kopabilir — sunucuya TLS 1.2 ' +
          'güncellemesi (KB3135244) kurulması önerilir.</div>'
        : '') +
      (s.sifrelemeKapatildi
        ? '<div class="uyari"><b>Şifreleme kapatıldı.</b> Sunucu ile şifreli bağlantı ' +
          'kurulamadığı için bağlantı şifresiz yapıldı; veriler yerel ağda düz akacak. ' +
          'Kalıcı çözüm sunucuya TLS 1.2 güncellemesini (KB3135244) kurmaktır — sonrasında ' +
          'kurulum tekrarlanırsa şifreleme kendiliğinden geri açılır.</div>'
        : '');
    $('dbsec').style.display = 'block';
  } catch (e) { $('m2').innerHTML = teshisHtml(e.teshis, e.message); }
}

// Firma kodunun SQL ad hali. VeritabaniKimligi.KodTemizle ile AYNI kural olmali: ekranda
// gosterilen kod ile acilan veritabani adi ayrisirsa teknisyen yanlis firmaya bakar.
function kodUret(metin) {
  const t = String(metin || '').toLowerCase().replace(/[^a-z0-9]+/g, '_').replace(/^_+|_+$/g, '');
  return (t || 'app').slice(0, 57);
}

// Bulunan her Mikro firma veritabani icin bir satir: sec + kod + gorunen ad.
// Tek veritabani bulunduysa gorunum bugunkuyle ayni sadelikte kalir (tek satir, isaretli).
//
// ⚠ ONCEKI SECIM KORUNUR. Teknisyen "Baglan ve veritabanlarini listele"ye YENIDEN basabilir
// (sifreyi duzeltmek, baska sunucu denemek icin — saha belgesi de bunu oneriyor). Satirlar
// her seferinde sifirdan cizildigi icin sekiz firmalik isaretleme ve elle yazilmis kodlar
// sessizce ucuyordu. Ayni veritabani yeniden gelirse eski secim/kod/ad geri konur.
// Gorunen ad onerisi Mikro'nun kendi unvanindan (kisa hali, sunucu hesaplar); yoksa kutu BOS gelir.
// ⚠ Eskiden kutu VERITABANI ADIYLA doluyordu; degistirilmeyince patron ekrani "MikroDesktop_ADK"
// gosterdi (TELMERA, 27.09.2026).
function firmaSatirlariCiz(dbler, unvanlar) {
  unvanlar = unvanlar || {};
  const onceki = {};
  document.querySelectorAll('#firmalar .fsatir').forEach(function (r) {
    const k = r.querySelector('.fsec');
    onceki[k.getAttribute('data-db')] = {
      secili: k.checked,
      kod: r.querySelector('.fkod').value,
      ad: r.querySelector('.fad').value,
    };
  });
  const ilkKezMi = Object.keys(onceki).length === 0;

  $('firmalar').innerHTML = dbler.map(function (d, i) {
    const e = onceki[d];
    // Ilk cizimde yalniz ilk satir isaretli; yeniden cizimde eski karar aynen korunur ve
    // ONCEDEN GORULMEMIS bir veritabani isaretsiz gelir (kullanici bilerek eklesin).
    const secili = e ? e.secili : (ilkKezMi && i === 0);
    const kod = e ? e.kod : kodUret(d.replace(/^mikrodesktop[_]?/i, '') || d);
    const ad = e ? e.ad : (unvanlar[d] || '');
    return '<div class="fsatir' + (secili ? '' : ' pasif') + '">' +
      '<label><input type="checkbox" class="fsec" data-db="' + guvenli(d) + '"' +
        (secili ? ' checked' : '') + ' onchange="firmaSatirTazele(this)"> ' + guvenli(d) + '</label>' +
      '<input type="text" class="fkod" placeholder="kod" value="' + guvenli(kod) + '"' +
        (secili ? '' : ' disabled') + '>' +
      '<input type="text" class="fad" placeholder="Görünen ad" value="' + guvenli(ad) + '"' +
        (secili ? '' : ' disabled') + '>' +
      '</div>';
  }).join('');
  // Yeniden cizimde hicbiri isaretli kalmadiysa (liste tumden degisti) ilk satiri isaretle:
  // bos listeyle gonderim denemesi hata verir, teknisyen sebebini anlamaz.
  if (dbler.length && !document.querySelector('#firmalar .fsec:checked')) {
    const ilk = document.querySelector('#firmalar .fsec');
    ilk.checked = true; firmaSatirTazele(ilk);
  }
  $('firmaIpucu').innerHTML = dbler.length > 1
    ? 'Hizmet verilecek firmaları işaretleyin. <b>Kod kalıcıdır</b>, sonradan değiştirmeyin.' +
      '<details class="ayrinti"><summary>Ayrıntı</summary>Her firma için ayrı bir uygulama veritabanı ' +
      'açılır; kullanıcılar uygulamada firma değiştirebilir. Kodu sonradan değiştirmek sahadaki kullanıcıyı ' +
      'sessizce başka bir firmanın verisine düşürür. Görünen ad serbestçe değişir.</details>'
    : 'Tek Mikro firma veritabanı bulundu.';
}

function firmaSatirTazele(kutu) {
  const satir = kutu.closest('.fsatir');
  satir.classList.toggle('pasif', !kutu.checked);
  satir.querySelectorAll('input[type=text]').forEach(function (g) { g.disabled = !kutu.checked; });
}

// Isaretli satirlar. Bos donerse cagiran hata gosterir.
function secilenFirmalar() {
  return Array.prototype.slice.call(document.querySelectorAll('#firmalar .fsatir'))
    .filter(function (r) { return r.querySelector('.fsec').checked; })
    .map(function (r) {
      return {
        kod: r.querySelector('.fkod').value.trim(),
        ad: r.querySelector('.fad').value.trim(),
        veritabani: r.querySelector('.fsec').getAttribute('data-db'),
      };
    });
}

// Sema kurulumu 10-30 sn surebilir; dugme kilitlenir, ekranda "kuruluyor" yazar.
async function veritabani(dbaKuruldu) {
  const b = $('kurbtn');
  const secili = secilenFirmalar();
  // Istemci tarafi hizli denetim; sunucu ayni kurallari yeniden dogruluyor (firma_listesi).
  // ⚠ Tekillik SQL ad hali uzerinden: 'a-b' ve 'a_b' ayri kodlar ama ayni veritabanina duser.
  if (!secili.length) { $('m2b').innerHTML = '<div class="hata">En az bir firma işaretleyin.</div>'; return; }
  if (secili.some(function (f) { return !f.kod; })) {
    $('m2b').innerHTML = '<div class="hata">İşaretli her firmanın kodu dolu olmalı.</div>'; return;
  }
  const adlar = secili.map(function (f) { return kodUret(f.kod); });
  if (new Set(adlar).size !== adlar.length) {
    $('m2b').innerHTML = '<div class="hata">Kodlar tekil olmalı; iki firma aynı veritabanı adına düşüyor.</div>';
    return;
  }
  b.disabled = true; $('m2b').innerHTML = '<div class="ipucu">Şema kuruluyor, lütfen bekleyin…</div>';
  try {
    const s = await cagir('/veritabani', {
      // veritabani: geriye uyumluluk — isaretli ILK satirin veritabani. DBA yolu ve
      // scripts\kurulum-e2e.ps1 yalniz bu alani gonderiyor.
      sunucu: $('sunucu').value.trim(), veritabani: secili[0].veritabani, firmalar: secili,
      kullanici: $('sqlkul').value.trim(), sifre: $('sqlsif').value, dbaKuruldu: !!dbaKuruldu });
    $('m2b').innerHTML =
      '<div class="ok"><b>Veritabanı hazır.</b> ' + guvenli(s.veritabani) +
      (s.dbaYolu ? ' — şema DBA tarafından kurulmuş.' : '') + '</div>' +
      '<details class="ayrinti"><summary>Ayrıntılar</summary>' +
      (s.dbaYolu
        ? 'Uygulama veritabanı: <b>' + guvenli(s.uygulamaVeritabani) + '</b>; girilen kimlik uygulama kimliği olarak kullanılıyor.'
        : 'Uygulama veritabanı: <b>' + guvenli(s.uygulamaVeritabani) + '</b> — ' + s.uygulanan + ' şema betiği uygulandı' +
          (s.atlanan ? ' (' + s.atlanan + ' güncel)' : '') + ', ' + s.synonymSayisi + ' Mikro nesnesine synonym açıldı.' +
          '<br>Uygulama kimliği: <b>' + guvenli(s.loginAdi) + '</b> (şifresi üretildi ve yalnızca bağlantı ayarına yazıldı).') +
      (s.merkeziVeritabani
        ? '<br>Mikro merkezi veritabanı: <b>' + guvenli(s.merkeziVeritabani) + '</b> (kullanıcı listesi ve vergi daireleri buradan okunur).'
        : '') +
      (s.satici
        ? '<br>PDF künyesi Mikro\'dan alındı: <b>' + guvenli(s.satici) + '</b> — düzeltmek için appsettings.Kurulum.json içindeki Satici bölümü.'
        : '') +
      '</details>' +
      // Uyarilar: dusen yetkiler, kurulamayan gorunumler, Mikro sema denetimi, merkezi veritabani ve
      // uygulama kimligi yoklamasi. Kurulumu durdurmayan ama bir ozelligin calismayacagini soyleyen her sey.
      (s.uyarilar && s.uyarilar.length
        ? '<div class="uyari"><b>Kurulum uyarıları (' + s.uyarilar.length + ')</b> — kurulum devam etti; ilgili özellik ' +
          'çalışmayabilir. Aşağıdakileri okuyun ve destek hattına iletin.' + liste(s.uyarilar) + '</div>'
        : '');
    bitir('a2'); ac('a3'); mikroListesi();
  } catch (e) {
    b.disabled = false;
    // DBA dali 'synonym_yarim' (betik yarida kalmis) ya da 'dba_hedef' (betik baska firma icin kosulmus) donerse mesaj
    // "betigi yeniden indirip kosturun" der: indirme baglantisi ve 'DBA kurdu' onayi SILINMEMELI (24.09.2026 dorduncu
    // inceleme; eskiden panel teshis kutusuyla eziliyordu). Otomatik yolun 'synonym_yarim'i DBA paneli istemez.
    const dbaPaneli = e.kod === 'yetki_yetersiz' || e.kod === 'sema_yok' ||
      (!!dbaKuruldu && (e.kod === 'synonym_yarim' || e.kod === 'dba_hedef'));
    if (dbaPaneli) {
      const g = e.govde || {};
      $('m2b').innerHTML =
        '<div class="teshis"><b>' + guvenli(e.message) + '</b>' +
        '<div class="ipucu">İki seçenek var:</div><ol>' +
        '<li>Yukarıya şema kurma yetkisi olan bir SQL kimliği (sysadmin) yazıp tekrar deneyin.</li>' +
        '<li>Betiği indirip veritabanı yöneticinize verin; betik uygulama veritabanını açar, synonym\'leri, ' +
        'şemayı ve kimliği kurar. SSMS\'te koşturduktan sonra aşağıdaki kutuyu işaretleyip uygulama kimliğini ' +
        '(betikteki login adı ve belirlenen şifre) yukarıya yazın.</li></ol>' +
        (g.dbaBetigi ? '<a class="dugme" href="' + guvenli(g.dbaBetigi) + '" download>Kurulum betiğini indir (.sql)</a>' : '') +
        '<div style="margin-top:10px"><label style="display:flex;align-items:center;font-size:13px;color:var(--fg)">' +
        '<input type="checkbox" id="dbaok"> Şemayı DBA kurdu; yukarıdaki kimlik uygulama kimliğidir</label></div>' +
        '<button onclick="if(!$(\'dbaok\').checked){alert(\'Önce kutuyu işaretleyin.\');return;} veritabani(true)">Doğrula ve devam et</button>' +
        '</div>';
      return;
    }
    $('m2b').innerHTML = teshisHtml(e.teshis, e.message);
  }
}

// Mikro kullanicilari (3. adim). Urun kurulumunda hesabin kimlik numarasi Mikro numarasiyla AYNI olur
// (kullanici karari 25.09.2026): yonetici listeden secilir; listede yoksa Mikro'da bos numaraya PASIF,
// sifresiz yeni bir kullanici acilir (2. adimdaki SQL yonetici kimligiyle; kimlik kaydedilmez).
let mikroYeniNo = null;
async function mikroListesi() {
  const s = $('ymikro');
  try {
    const y = await cagir('/mikro-kullanicilari');
    mikroYeniNo = y.yeniNo || null;
    const l = y.kullanicilar || [];
    s.innerHTML = '<option value="">Seçin…</option>' + l.map(function (k) {
      const bagli = (k.eslenenHesaplar || []).length > 0;
      const ad = k.uzunAd || k.kisaAd || '';
      return '<option value="' + k.no + '" data-ad="' + guvenli(ad) + '"' + (bagli ? ' disabled' : '') + '>' +
        k.no + ' — ' + guvenli(ad) + (k.kisaAd && k.uzunAd ? ' (' + guvenli(k.kisaAd) + ')' : '') +
        (bagli ? ' — bağlı: ' + guvenli(k.eslenenHesaplar.join(', ')) : '') + '</option>';
    }).join('') +
      '<option value="yeni">Listede yok — Mikro\'da yeni kullanıcı aç' + (mikroYeniNo ? ' (no ' + mikroYeniNo + ')' : '') + '</option>';
  } catch (e) {
    s.innerHTML = '<option value="yeni">Liste okunamadı — Mikro\'da yeni kullanıcı aç</option>';
    $('ymikroNot').innerHTML = '<span class="hata">Mikro kullanıcıları okunamadı: ' + guvenli(e.message) + '</span>';
  }
  mikroSecimi();
}

function mikroSecimi() {
  const s = $('ymikro');
  const v = s.value;
  const yeni = v === 'yeni';
  $('yyeni').style.display = yeni ? 'block' : 'none';
  if (yeni) {
    // 2. adimda yazilan kimlik sayfada duruyorsa tasinir (sayfa yenilendiyse bos gelir, elle yazilir).
    if (!$('ysqlkul').value && $('sqlkul').value) { $('ysqlkul').value = $('sqlkul').value; $('ysqlsif').value = $('sqlsif').value; }
    $('yyeniNot').innerHTML = 'Mikro\'da <b>' + (mikroYeniNo || 'sıradaki boş') + '</b> numarasıyla, aşağıdaki ad soyadla ' +
      '<b>pasif ve şifresiz</b> bir kullanıcı açılır: Mikro\'ya giriş yapamaz, yalnız bu uygulamanın Mikro\'ya ' +
      'yazdığı kayıtlarda görünür. Mikro\'da da kullanılacaksa Mikro\'nun kullanıcı ekranından şifre verip aktifleştirin.';
  } else if (v) {
    const o = s.options[s.selectedIndex];
    if (!$('yadsoyad').value.trim() && o.getAttribute('data-ad')) $('yadsoyad').value = o.getAttribute('data-ad');
  }
}

async function yonetici() {
  $('m3').innerHTML = '';
  if ($('ysif').value !== $('ysif2').value) { $('m3').innerHTML = '<div class="hata">Şifreler aynı değil.</div>'; return; }
  const mikro = $('ymikro').value;
  if (!mikro) {
    $('m3').innerHTML = '<div class="hata">Mikro kullanıcısını seçin (listede yoksa "Mikro\'da yeni kullanıcı aç").</div>';
    return;
  }
  const govde = { kullaniciAdi: $('yad').value.trim(), adSoyad: $('yadsoyad').value.trim(), sifre: $('ysif').value };
  if (mikro === 'yeni') { govde.yeniMikro = true; govde.sqlKullanici = $('ysqlkul').value.trim(); govde.sqlSifre = $('ysqlsif').value; }
  else govde.mikroKullaniciNo = parseInt(mikro, 10);
  const b = $('ybtn2'); b.disabled = true;
  try {
    const s = await cagir('/yonetici', govde);
    $('m3').innerHTML = '<div class="ok">Yönetici oluşturuldu: <b>' + guvenli(s.kullaniciAdi) + '</b> (' + guvenli(s.adSoyad) + ')' +
      (s.mikroKullaniciNo ? ' — kullanıcı no <b>' + s.mikroKullaniciNo + '</b> (Mikro ile aynı)' +
        (s.mikroYeniAcildi ? ', Mikro\'da pasif olarak yeni açıldı' : '') : '') + '</div>';
    bitir('a3'); ac('a4');
  } catch (e) {
    b.disabled = false;
    // Mikro'da kullanici acildiysa ama hesap acilamadiysa liste tazelenir: tekrar denemede o secilir.
    if (mikro === 'yeni') mikroListesi();
    if (e.kod === 'yonetici_var') {
      // Baska bir yoldan (DBA, onceki deneme) acilmis: adim bitmis sayilir.
      $('m3').innerHTML = '<div class="ok">Bu kurulumda zaten bir yönetici var; adım atlandı.</div>';
      bitir('a3'); ac('a4');
      return;
    }
    $('m3').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>';
  }
}

async function tamamla() {
  ortamBitis('suruyor');   // SAC kutusu: bitirme surerken "tekrar kontrol et" kilitli (bkz. ortamBitis)
  try {
    const s = await cagir('/tamamla', {});
    // Bittikten sonra sihirbaz uclari kapanir; SAC yoklamasi ayni makineden /saglik/derin'e bu anahtarla
    // gider (bkz. ortamKontrol). Anahtar zaten bu ekranda QR ve metin olarak gosteriliyor.
    derinAnahtar = s.apiKey || null;
    ortamBitis('bitti');   // sunucu isareti yazdi: sihirbaz uclari artik govdesiz 404
    bitir('a4');
    // Sonuc ekrani: 1-3. adimlar gizlenir, sonuc SOLDURULMAZ (.kap.tamam). Eskiden butun adimlar .pasif
    // oluyordu; sonuc da soluklasiyor, sayfa beyaz ve donmus gorunuyordu (24.09.2026 VM turu).
    document.querySelector('.kap').classList.add('tamam');
    $('m4').innerHTML =
      '<div class="bitis-baslik"><span class="tik">✓</span>Kurulum tamamlandı</div>' +
      '<div class="ipucu">Telefonlar bu QR kodu okutarak bağlanır.</div>' +
      (s.qr ? '<img class="qr" src="' + s.qr + '" alt="QR">' : '') +
      '<div class="kutu">' + guvenli(s.adres) + '<br>' + guvenli(s.apiKey) + '</div>' +
      '<div class="ok">Doğrulandı: uygulama veritabanını görüyor, ' + (s.dogrulama ? s.dogrulama.yoneticiSayisi : '?') + ' aktif yönetici.</div>' +
      // Tunel calismiyorsa QR'daki https adresi acilmaz — son ekranda soylenmeli.
      tunelHtml(s.tunel, null, null) +
      // s.uyari her zaman "Kurulum tamamlandi, yeniden baslatma gerekmiyor" bilgisidir: yesil kutu.
      '<div class="bilgi">' + guvenli(s.uyari) + '</div>';
    window.scrollTo(0, 0);
  } catch (e) { ortamBitis(null); $('m4').innerHTML = '<div class="hata">' + guvenli(e.message) + '</div>'; }
}

// Windows 11 Akilli Uygulama Denetimi (Smart App Control). Sunucu kayit defterinden okur: kurulum surerken
// GET /kurulum/ortam, kurulum BITTIKTEN SONRA ayni makineden GET /saglik/derin (windows bolumu; bkz. ortamKontrol).
// kapali | acik | degerlendirme | yok. Uyari YALNIZ acik/degerlendirme'de ve sihirbazi ENGELLEMEZ: hicbir adim
// bu degere bakmaz, kutu yalniz yonlendirir. Metin olculu olmali: kapatmak bazi Windows surumlerinde geri
// alinamayabilir, kesin surum/sure iddia edilmez.
// Kullanici denetimi kapatinca kutu KENDILIGINDEN kalkar: uyari gorunurken sayfa degeri yoklar (24.09.2026 VM turu:
// "kapattim ama uyari kaybolmadi" -- eskiden bitisten sonra dugme de kalkiyor, sayfa bir daha bakamiyordu).
// bitis: null (kurulum suruyor) | 'suruyor' (bitir istegi yolda: dugme kilitli) | 'bitti' (kurulum bitti).
function sacHtml(durum, elle, bitis) {
  if (durum !== 'acik' && durum !== 'degerlendirme') {
    // Kapali ya da ozellik yok: acilista sessiz. Kullanici kontrol ettiyse ya da uyari az once kalktiysa soyle.
    if (!elle) return '';
    return '<div class="sac" style="background:#f0fdf4;border-color:#16a34a;color:#14532d">' +
      (durum === 'kapali'
        ? '<b>Akıllı Uygulama Denetimi kapalı.</b> Windows, Gümrah API\'yi bu ayar yüzünden engellemez.'
        : '<b>Akıllı Uygulama Denetimi bu bilgisayarda bulunamadı.</b> Bu ayar yüzünden bir engel beklenmez.') +
      '</div>';
  }
  const acik = durum === 'acik';
  return '<div class="sac" role="alert">' +
    '<h2>' + (acik
      ? 'Windows Akıllı Uygulama Denetimi AÇIK — Gümrah API engellenebilir'
      : 'Windows Akıllı Uygulama Denetimi değerlendirme modunda — ileride Gümrah API\'yi durdurabilir') + '</h2>' +
    '<div>' + (acik
      ? 'İmzasız programları engelliyor; Gümrah API yeniden başlatmada ya da güncellemede açılmayabilir.'
      : 'Şimdilik engellemiyor, ama Windows onu ileride kendiliğinden açabilir; o zaman Gümrah API durur.') +
    ' <b>Şimdi kapatın:</b></div><ol>' +
    '<li>Başlat menüsüne <b>Windows Güvenliği</b> yazıp açın.</li>' +
    '<li><b>Uygulama ve tarayıcı denetimi</b> bölümüne girin.</li>' +
    '<li><b>Akıllı Uygulama Denetimi ayarları</b> bağlantısına tıklayın.</li>' +
    '<li><b>Kapalı</b> seçeneğini işaretleyin (Windows yönetici onayı isteyebilir).</li></ol>' +
    '<div class="not">Kapattığınızda bu uyarı birkaç saniye içinde kendiliğinden kalkar.' +
    (bitis === 'bitti' ? '' : ' Bu uyarı kurulumu durdurmaz.') + '</div>' +
    (elle
      ? '<div class="not"><b>Hâlâ ' + (acik ? 'açık' : 'değerlendirme modunda') + ' görünüyor.</b> Ayarı ' +
        'değiştirdiyseniz birkaç saniye sonra yeniden deneyin.</div>'
      : '') +
    '<button id="sacbtn" type="button" onclick="ortamKontrol(true)"' + (bitis === 'suruyor' ? ' disabled' : '') +
    '>Kapattım, tekrar kontrol et</button>' +
    '<details class="ayrinti"><summary>Ayrıntı</summary>İngilizce Windows\'ta: Windows Security &gt; ' +
    'App &amp; browser control &gt; Smart App Control settings &gt; Off. Bu özellik kapatıldıktan sonra bazı ' +
    'Windows sürümlerinde, Windows sıfırlanmadan ya da yeniden kurulmadan tekrar açılamayabilir. Bu bilgisayar ' +
    'Gümrah API\'yi çalıştıracak sunucuysa kapatmanız önerilir; emin değilseniz BT sorumlunuza danışın.</details>' +
    '</div>';
}

// Son okunan SAC durumu (yalniz ortamKontrol yazar), kurulumun bitis asamasi (yalniz ortamBitis yazar), bitiste
// gelen API anahtari (yalniz tamamla yazar; bitisten sonraki yoklama icin) ve yoklama zamanlayicisi.
let sacSon = null, sacBitis = null, derinAnahtar = null, sacYoklayici = null;

// SAC degerinin sayfadaki TEK okuma yeri: /kurulum/ortam yaniti ya da /saglik/derin'in windows bolumu.
function sacOku(y) { return ((y && y.windows) || y || {}).akilliUygulamaDenetimi; }

// Acilista, "Kapattim, tekrar kontrol et"te ve uyari gorunurken yoklamada. Basarisizlik SESSIZ: bu bir uyari
// kaynagi, sihirbazin bir adimi degil. Kurulum BITTIKTEN SONRA sihirbaz uclari govdesiz 404 doner
// (TamamlandiIsaretle) ve cagir() "oturum gecersiz" bandini basardi: o zaman ayni makineden /saglik/derin'e
// (iki kapi: yalniz bu makineden + API anahtari) bitiste gelen anahtarla gidilir. Bitirme yoldayken
// ('suruyor') hicbir yere gidilmez: isaret yanittan ONCE yazildigi icin /kurulum/ortam 404 alabilir.
async function ortamKontrol(elle) {
  if (sacBitis === 'suruyor') return;
  const b = $('sacbtn');
  if (b && elle) { b.disabled = true; b.textContent = 'Kontrol ediliyor…'; }
  const onceki = sacSon;
  try {
    let y;
    if (sacBitis === 'bitti') {
      if (!derinAnahtar) return;
      const c = await fetch('/saglik/derin', { headers: { 'x-api-key': derinAnahtar }, credentials: 'same-origin' });
      if (!c.ok) throw new Error('derin saglik ' + c.status);
      y = await c.json();
    } else {
      y = await cagir('/ortam');
    }
    sacSon = sacOku(y);
    const uyari = sacSon === 'acik' || sacSon === 'degerlendirme';
    // Uyari kalkinca kutu sessizce silinmez: yesil "kapali" notu kalir (elle bakildiysa ya da az once uyari vardiysa).
    const kalkti = !uyari && (onceki === 'acik' || onceki === 'degerlendirme');
    $('ortam').innerHTML = sacHtml(sacSon, elle || kalkti, sacBitis);
    sacYoklamaAyarla(uyari);
  } catch (e) {
    if (b) { b.disabled = false; b.textContent = 'Kapattım, tekrar kontrol et'; }
  }
}

// Uyari gorunurken birkac saniyede bir yeniden yokla, kalkinca dur. Bitisten sonra derin saglik daha agir
// bir uc: aralik uzun. Hic kapatilmazsa yoklama 15 dk sonra kendiliginden durur (dugme kalir).
function sacYoklamaAyarla(uyari) {
  if (!uyari || sacBitis === 'suruyor') {
    if (sacYoklayici) { clearInterval(sacYoklayici); sacYoklayici = null; }
    return;
  }
  if (sacYoklayici) return;
  const son = Date.now() + 15 * 60 * 1000;
  sacYoklayici = setInterval(function () {
    if (Date.now() > son) { clearInterval(sacYoklayici); sacYoklayici = null; return; }
    ortamKontrol(false);
  }, sacBitis === 'bitti' ? 8000 : 4000);
}

// tamamla() haber verir: 'suruyor' dugmeyi kilitler ve yoklamayi durdurur (isaret yanittan ONCE yazilir);
// 'bitti' yoklamayi derin sagliga tasir; null (bitirme basarisiz) dugmeyi ve /kurulum/ortam yoklamasini geri
// verir. 'bitti' geri alinmaz. Kutu yalniz uyari gosteriliyorsa yeniden cizilir.
function ortamBitis(asama) {
  if (sacBitis === 'bitti') return;
  sacBitis = asama;
  if (sacYoklayici) { clearInterval(sacYoklayici); sacYoklayici = null; }
  if (sacSon === 'acik' || sacSon === 'degerlendirme') {
    $('ortam').innerHTML = sacHtml(sacSon, false, asama);
    sacYoklamaAyarla(true);
  }
}

// Yarim kalmis kurulumda kaldigi yerden devam et.
(async () => {
  try {
    const d = await cagir('/durum');
    if (d.lisansTamam) { bitir('a1'); ac('a2'); ornekleriYukle(); $('lbtn').disabled = true; $('kod').disabled = true;
      $('m1').innerHTML = '<div class="ok">Lisans zaten alınmış: ' + guvenli(d.unvan || d.kod) + '</div>' +
        tunelHtml(d.tunel, null, d.alanAdi); }
    if (d.veritabaniTamam) { bitir('a2'); ac('a3');
      $('m2').innerHTML = '<div class="ok">Veritabanı zaten ayarlanmış' + (d.uygulamaVeritabani ? ' (' + guvenli(d.uygulamaVeritabani) + ')' : '') +
        (d.loginAdi ? ' — uygulama kimliği ' + guvenli(d.loginAdi) : '') + '.</div>';
      if (!d.yoneticiTamam) mikroListesi(); }
    if (d.yoneticiTamam) { bitir('a3'); ac('a4');
      $('m3').innerHTML = '<div class="ok">Yönetici zaten oluşturulmuş: ' + guvenli(d.yonetici) + '</div>'; }
  } catch { /* ilk açılış; oturum yoksa cagir() uyarıyı zaten gösterdi */ }
  // Adimlardan BAGIMSIZ: uyari hangi adimda kalinmis olursa olsun ustte gorunur.
  ortamKontrol(false);
})();
</script>
</body>
</html>
""";
}
