/*
 * Exposes two groups of HTTP entry points: a key-guarded system suspension endpoint branched off
 * the middleware pipeline, and order action endpoints (approve, reject, close, reopen, partial
 * close) mapped as minimal API POST routes. The suspension branch compares the x-aski-key header
 * with the configured key in constant time and answers 404 on any mismatch. On a match, GET reads
 * the current level, while POST stores a new level, empties the SistemAskiSaglayici cache and
 * returns the state read back from the repository. Four order routes hand off to AksiyonCalistir,
 * which checks scope, rows, session and representative code in a fixed order before calling a
 * service delegate. Partial close repeats those checks inline for its own request type and adds a
 * Mikro stamping rule.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.SiparisAksiyon;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Holds the suspension endpoint registration and its key comparison helper; branch.Run makes the
/// branch terminal, so no later middleware sees a path that matched.
/// </summary>
public static class SistemAskiEndpoints
{
    /// <summary>Uca özel güvenlik anahtarı başlığı — yalnız
    /// <see cref="IsYeriApi.Security.ApiSecurityOptions.AskiKey"/> ile dolu ve değere eşitse mantık çalışır;
    /// aksi hâlde ucun varlığı bile sızdırılmaz (404).</summary>
    public const string AnahtarBasligi = "x-aski-key";

    /// <summary>Sistem askı ucunu boru hattına yolla dallandırarak bağlar.
    /// <para><c>GET /sistem/aski</c> — güncel kademeyi okur.<br/>
    /// <c>POST /sistem/aski</c> — kademe/mesaj/neden/değiştiren alanlarıyla (form veya sorgu dizgisi) kademeyi
    /// ayarlar, önbelleği boşaltır, değişikliği günlüğe yazar ve güncel durumu okuyarak döndürür.</para></summary>
    public static IApplicationBuilder UseSistemAskiYonetimUcu(this IApplicationBuilder app) =>
        app.MapWhen(
            ctx => ctx.Request.Path.StartsWithSegments("/sistem/aski", StringComparison.OrdinalIgnoreCase),
            branch => branch.Run(async ctx =>
            {
                var log = ctx.RequestServices.GetRequiredService<ILoggerFactory>()
                             .CreateLogger("IsYeriApi.Endpoints.SistemAski");
                var cfg = ctx.RequestServices.GetRequiredService<IOptions<ApiSecurityOptions>>().Value;
                // Anahtar yoksa uç tamamen görünmez (404) — aksi hâlde varlığı/yolu açıklanırdı.
                var anahtar = cfg.AskiKey;
                // A missing header yields null, which SabitZamanliEsit turns into false.
                var gonderilen = ctx.Request.Headers[AnahtarBasligi].FirstOrDefault();
                // An unset or whitespace key rejects every request, even one whose header is also
                // blank, so the endpoint stays off until a key is configured.
                if (string.IsNullOrWhiteSpace(anahtar) || !SabitZamanliEsit(gonderilen, anahtar))
                {
                    // The reason (no key versus wrong key) goes only to the log; the caller gets
                    // the same bare 404 in both cases.
                    log.LogWarning("Sistem askı ucu — reddedildi ({Sebep}) | {Metot} {Yol}",
                        string.IsNullOrWhiteSpace(anahtar) ? "AskiKey tanımsız" : "anahtar hatalı",
                        ctx.Request.Method, ctx.Request.Path.Value);
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                // Services are resolved only after the key check, so rejected requests never touch
                // the repository or provider.
                var repo = ctx.RequestServices.GetRequiredService<ISistemAskiRepository>();
                var saglayici = ctx.RequestServices.GetRequiredService<SistemAskiSaglayici>();
                // The key check runs before the method check, so a caller without the key gets 404
                // rather than 405 for an unsupported method.
                if (HttpMethods.IsGet(ctx.Request.Method))
                {
                    // RequestAborted cancels the read if the client disconnects.
                    var mevcut = await repo.DurumGetirAsync(ctx.RequestAborted);
                    // Kademe numarasının yanında okunaklı adı da verilir.
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        kademe = (int)mevcut.Kademe,
                        kademeAdi = mevcut.Kademe.ToString(),
                        mesaj = SistemAski.Mesaj(mevcut)
                    });
                    return;
                }

                // Any method other than GET or POST (for example PUT) ends here with 405 and no
                // body.
                if (!HttpMethods.IsPost(ctx.Request.Method))
                {
                    ctx.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    return;
                }

                // Alanlar form gövdesinden veya sorgu dizgisinden gelir (curl/araç kolaylığı için her ikisi).
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync(ctx.RequestAborted) : null;
                // The form value wins over the query string: with form mesaj=x and query mesaj=y
                // the result is x. A field missing from both yields null.
                string? Alan(string ad) => form?[ad].FirstOrDefault() ?? ctx.Request.Query[ad].FirstOrDefault();

                var kademeDeger = Alan("kademe");
                // Both parsing and enum membership must succeed: "abc" fails TryParse, "7" parses
                // but is not a defined SistemAskiKademe, and either case returns 400; "2" passes
                // and becomes Aski.
                if (!int.TryParse(kademeDeger, out var kademeSayi) ||
                    !Enum.IsDefined(typeof(SistemAskiKademe), kademeSayi))
                {
                    ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        hata = true,
                        mesaj = "kademe zorunlu: 0=Normal, 1=Uyari, 2=Aski, 3=SaltOkunur"
                    });
                    return;
                }

                var kademe = (SistemAskiKademe)kademeSayi;
                // mesaj, neden and degistiren are optional and reach AyarlaAsync as null when
                // absent.
                var mesaj = Alan("mesaj");
                var neden = Alan("neden");
                var degistiren = Alan("degistiren");

                await repo.AyarlaAsync(kademe, mesaj, neden, degistiren, ctx.RequestAborted);
                // The cache is emptied after the repository write succeeds. If AyarlaAsync throws,
                // the cache is not touched.
                saglayici.Bosalt();
                // The change is logged at Error level, with "(belirtilmedi)" in place of a missing
                // reason or changer.
                log.LogError(
                    "SİSTEM ASKI KADEMESİ DEĞİŞTİ → {Kademe} | neden: {Neden} | değiştiren: {Kim}",
                    kademe, neden ?? "(belirtilmedi)", degistiren ?? "(belirtilmedi)");

                // The response is built from a fresh repository read rather than from the inputs,
                // so it shows what was actually stored.
                var guncel = await repo.DurumGetirAsync(ctx.RequestAborted);
                await ctx.Response.WriteAsJsonAsync(new
                {
                    kademe = (int)guncel.Kademe,
                    kademeAdi = guncel.Kademe.ToString(),
                    mesaj = SistemAski.Mesaj(guncel)
                });
            }));

    /// <summary>Sabit zamanlı anahtar karşılaştırması.</summary>
    private static bool SabitZamanliEsit(string? aday, string guvenilir)
    {
        // A null candidate is rejected before encoding, since GetBytes would not accept it.
        if (aday is null) return false;
        var a = System.Text.Encoding.UTF8.GetBytes(aday);
        var b = System.Text.Encoding.UTF8.GetBytes(guvenilir);
        // Both strings are compared as UTF-8 bytes. Unequal lengths return false at once;
        // otherwise FixedTimeEquals scans every byte regardless of where they differ.
        return a.Length == b.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }
}

public static class SiparisAksiyonEndpoints
{
    /// <summary>
    /// Registers five POST routes and returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapSiparisAksiyonEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/siparisler/onayla",
            async (SiparisAksiyonRequest request, HttpContext httpContext,
                ISiparisAksiyonService service, IAuthScopeService scope,
                ILogger<Program> logger, IHostEnvironment env) =>
            {
                // The Mikro check applies only when an identity exists. A null identity falls
                // through to AksiyonCalistir, which returns 401 before the delegate runs, so the
                // null-forgiving dereference in the lambda is reached only with a non-null
                // identity whose MikroKullaniciNo was verified here.
                var identity = httpContext.GetAuthIdentity();
                // Onaylayan, Mikro'da karşılığı olan bir kullanıcı olmalı.
                if (identity is not null && !identity.MikroKullaniciNo.HasValue)
                    return Results.Json(ErrorResponse.Of(
                        "Hesabınızın Mikro karşılığı tanımlı değil — onaylama yapamazsınız."), statusCode: 403);
                // Only approval passes the Mikro user number to the service; the other three
                // actions use the four-argument delegate as is.
                return await AksiyonCalistir(request, httpContext, scope, logger, env,
                    (req, kod, kid, kad) => service.OnaylaAsync(req, kod, kid, kad, identity!.MikroKullaniciNo!.Value), "onaylama");
            }).Produces<SiparisAksiyonResponse>();

        app.MapPost("/siparisler/geri-cevir",
            async (SiparisAksiyonRequest request, HttpContext httpContext,
                ISiparisAksiyonService service, IAuthScopeService scope,
                ILogger<Program> logger, IHostEnvironment env) =>
                await AksiyonCalistir(request, httpContext, scope, logger, env,
                    (req, kod, kid, kad) => service.GeriCevirAsync(req, kod, kid, kad), "geri çevirme"))
            .Produces<SiparisAksiyonResponse>();

        app.MapPost("/siparisler/kapat",
            async (SiparisAksiyonRequest request, HttpContext httpContext,
                ISiparisAksiyonService service, IAuthScopeService scope,
                ILogger<Program> logger, IHostEnvironment env) =>
                await AksiyonCalistir(request, httpContext, scope, logger, env,
                    (req, kod, kid, kad) => service.KapatAsync(req, kod, kid, kad), "kapatma"))
            .Produces<SiparisAksiyonResponse>();

        app.MapPost("/siparisler/geri-ac",
            async (SiparisAksiyonRequest request, HttpContext httpContext,
                ISiparisAksiyonService service, IAuthScopeService scope,
                ILogger<Program> logger, IHostEnvironment env) =>
                await AksiyonCalistir(request, httpContext, scope, logger, env,
                    (req, kod, kid, kad) => service.GeriAcAsync(req, kod, kid, kad), "geri açma"))
            .Produces<SiparisAksiyonResponse>();

        // Kısmi kapatma — tek bir satırın yalnızca "miktar" kadarını kapatır.
        app.MapPost("/siparisler/kismi-kapat",
            async (KismiKapatRequest request, HttpContext httpContext,
                ISiparisAksiyonService service, IAuthScopeService scope,
                IOptionsMonitor<IsYeriApi.Application.Options.MikroDamgaKurali> damga,
                ILogger<Program> logger, IHostEnvironment env,
                CancellationToken ct) =>
            {
                // A non-null result from RequireScope is returned as the response, stopping the
                // request before any validation.
                var scopeRedirect = httpContext.RequireScope(
                    "sales:yonetici", "sales:plasiyer",
                    "sales:mudur", "sales:depocu");
                if (scopeRedirect is not null) return scopeRedirect;

                // A row reference is invalid only when all three keys are missing: Uid null or
                // empty, Seri blank and Sira zero. For example, an empty Uid with Seri "A" and
                // Sira 0 passes.
                if ((request.Uid is null || request.Uid == Guid.Empty)
                    && (string.IsNullOrWhiteSpace(request.Seri) && request.Sira == 0))
                    return Results.Json(ErrorResponse.Of("Geçersiz satır referansı."), statusCode: 400);
                // Zero and negative quantities are both rejected.
                if (request.Miktar <= 0)
                    return Results.Json(ErrorResponse.Of("Kapatılacak miktar 0'dan büyük olmalı."), statusCode: 400);

                var identity = httpContext.GetAuthIdentity();
                if (identity is null)
                    return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: 401);

                // Mikro kullanıcı eşleşmesi olmayan hesap, kural gerektiriyorsa yazamaz.
                if (damga.CurrentValue.UrundeEslemesiz(identity.MikroKullaniciNo))
                    return ApiResults.Forbidden("Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");

                // Temsilci kapsamı AksiyonCalistir deseniyle birebir —
                // HasFullAccess/depocu atlanıyor, diğer roller scope'tan çözüyor.
                string? temsilciKodu = null;
                // Full-access and depocu accounts keep temsilciKodu null; any other account must
                // resolve a non-blank code or receives 403.
                if (!identity.HasFullAccess() && identity.Scope != "sales:depocu")
                {
                    // Unlike AksiyonCalistir, this lookup is given the request cancellation token.
                    temsilciKodu = await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct);
                    if (string.IsNullOrWhiteSpace(temsilciKodu))
                        return Results.Json(ErrorResponse.Of(
                            "Bu işlem için yetkili olduğunuz plasiyer kodu bulunamadı."), statusCode: 403);
                }

                try
                {
                    var kullanici = identity.MikroKullaniciAdi ?? identity.KullaniciAdi;
                    // When the user has no Mikro number and the stamping rule allows it, 0 is
                    // passed as the number.
                    var result = await service.KismiKapatAsync(
                        request, temsilciKodu, identity.KullaniciId, kullanici,
                        identity.MikroKullaniciNo ?? 0, ct);
                    return Results.Json(result);
                }
                catch (Exception ex)
                {
                    // The log records the row reference and quantity, not the whole request.
                    logger.LogError(ex,
                        "Sipariş kısmi kapatma başarısız — kullanıcı: {Kid}, satır: {Seri}/{Sira}/{SatirNo}, miktar: {Miktar}",
                        identity.KullaniciId, request.Seri, request.Sira, request.SatirNo, request.Miktar);
                    // Any exception from the service becomes a 500 whose body ErrorResponse.From
                    // builds from the exception and the host environment.
                    return Results.Json(ErrorResponse.From("Sipariş kısmi kapatma başarısız.", ex, env), statusCode: 500);
                }
            }).Produces<KismiKapatResponse>();

        return app;
    }

    /// <summary>
    /// Shared pipeline for the multi-row actions: scope, row list, row references, session,
    /// representative code, then the delegate. The first failing check decides the status code (the
    /// RequireScope result, 400, 401 or 403). The delegate receives the request, the representative
    /// code or null, the user id and a display name.
    /// </summary>
    private static async Task<IResult> AksiyonCalistir(
        SiparisAksiyonRequest request, HttpContext httpContext,
        IAuthScopeService scope, ILogger logger, IHostEnvironment env,
        Func<SiparisAksiyonRequest, string?, int, string, Task<SiparisAksiyonResponse>> aksiyon, string aksiyonAdi)
    {
        var scopeRedirect = httpContext.RequireScope(
            "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
        if (scopeRedirect is not null) return scopeRedirect;

        // Both a null list and an empty list give 400, which also keeps request.Satirlar non-null
        // for the count in the catch block.
        if (request.Satirlar is null || request.Satirlar.Count == 0)
            return Results.Json(ErrorResponse.Of("En az bir satır gönderilmelidir."), statusCode: 400);

        // A single invalid row rejects the whole request; no rows are processed partially.
        if (request.Satirlar.Any(s =>
                (s.Uid == null || s.Uid == Guid.Empty)
                && (string.IsNullOrWhiteSpace(s.Seri) && s.Sira == 0)))
            return Results.Json(ErrorResponse.Of("Geçersiz satır referansı."), statusCode: 400);

        var identity = httpContext.GetAuthIdentity();
        if (identity is null)
            return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: 401);

        // Tam yetkili ve depocu hesaplar temsilci kapsamından muaf; diğerleri scope'tan çözülür.
        string? temsilciKodu = null;
        // Same exemption rule as the partial close route: full-access and depocu accounts skip the
        // representative lookup.
        if (!identity.HasFullAccess() && identity.Scope != "sales:depocu")
        {
            temsilciKodu = await scope.GetTemsilciKodlariAsync(identity.KullaniciId, default);
            if (string.IsNullOrWhiteSpace(temsilciKodu))
                return Results.Json(ErrorResponse.Of(
                    "Bu işlem için yetkili olduğunuz plasiyer kodu bulunamadı."), statusCode: 403);
        }

        try
        {
            // Mikro kullanıcı adı varsa o, yoksa oturumdaki kullanıcı adı geçilir.
            var kullanici = identity.MikroKullaniciAdi ?? identity.KullaniciAdi;
            // Exceptions from the service delegate are caught below. Results returned normally,
            // including any error flags inside the response object, are serialized as given with
            // status 200.
            var result = await aksiyon(request, temsilciKodu, identity.KullaniciId, kullanici);
            return Results.Json(result);
        }
        catch (Exception ex)
        {
            // The log carries the action name and row count so each of the four routes can be told
            // apart.
            logger.LogError(ex,
                "Sipariş {Aksiyon} başarısız — kullanıcı: {Kid}, satırSayisi: {Adet}",
                aksiyonAdi, identity.KullaniciId, request.Satirlar.Count);
            return Results.Json(ErrorResponse.From($"Sipariş {aksiyonAdi} başarısız.", ex, env), statusCode: 500);
        }
    }
}
