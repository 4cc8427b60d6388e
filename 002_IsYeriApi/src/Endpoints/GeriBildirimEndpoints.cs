using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.GeriBildirim;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Geri bildirim (destek kutusu) uçları: oturumu olan her kullanıcı konu açar, kendi konularını
/// görür ve yazar; geliştirici bütün konuları görür, yanıtlar ve çözer.
/// </summary>
public static class GeriBildirimEndpoints
{
    public static IEndpointRouteBuilder MapGeriBildirimEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/geri-bildirim");

        // Any signed-in user can open a topic. The returned id is the new topic's identifier.
        g.MapPost("", (GeriBildirimOlusturIstek istek, HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Geri bildirim gönderilemedi.", async k =>
                Results.Json(new { id = await service.OlusturAsync(k.KullaniciId, istek, ctx.RequestAborted) })));

        // A developer gets the full management list; other users get only their own topics.
        g.MapGet("", (HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Geri bildirimler alınamadı.", async k =>
                Results.Json(Gelistirici(k)
                    ? await service.YonetimListesiAsync(ctx.RequestAborted)
                    : await service.KullaniciListesiAsync(k.KullaniciId, ctx.RequestAborted))));

        // Unread count depends on role: a developer counts across all topics.
        g.MapGet("/okunmamis", (HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Okunmamış sayısı alınamadı.", async k =>
                Results.Json(new { okunmamis = await service.OkunmamisAsync(k.KullaniciId, Gelistirici(k), ctx.RequestAborted) })));

        // Null from the service covers both "missing" and "not yours", so other users' topics are
        // indistinguishable from missing ones.
        g.MapGet("/{id:long}", (long id, HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Geri bildirim alınamadı.", async k =>
                await service.DetayGetirAsync(id, k.KullaniciId, Gelistirici(k), ctx.RequestAborted) is { } detay
                    ? Results.Json(detay)
                    : Results.NotFound(ErrorResponse.Of("Geri bildirim bulunamadı."))));

        // False means not found or not visible. A resolved topic surfaces as
        // InvalidOperationException, which maps to 409.
        g.MapPost("/{id:long}/mesaj", (long id, GeriBildirimMesajIstek istek, HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Mesaj gönderilemedi.", async k =>
                await service.MesajEkleAsync(id, k.KullaniciId, Gelistirici(k), istek.Icerik, ctx.RequestAborted)
                    ? Results.Ok(new { ok = true })
                    : Results.NotFound(ErrorResponse.Of("Geri bildirim bulunamadı."))));

        // The role is checked before calling the service, so non-developers never touch the topic
        // and get a scope denial instead of 404.
        g.MapPost("/{id:long}/coz", (long id, HttpContext ctx, IGeriBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
            Calistir(ctx, logger, env, "Geri bildirim çözülemedi.", async k =>
                !Gelistirici(k)
                    ? ApiResults.ScopeDenied("Yalnız geliştirici çözebilir.")
                    : await service.CozAsync(id, k.KullaniciId, ctx.RequestAborted)
                        ? Results.Ok(new { ok = true })
                        : Results.NotFound(ErrorResponse.Of("Geri bildirim bulunamadı."))));

        return app;
    }

    /// <summary>
    /// Only this one scope counts as developer. Other elevated scopes are treated as ordinary users
    /// here.
    /// </summary>
    private static bool Gelistirici(TokenValidationResult kimlik) => kimlik.Scope == AuthScope.SalesGelistirici;

    /// <summary>
    /// Ortak kapı ve hata eşlemesi: oturum yoksa 401; geçersiz girdi 400, çözülmüş konuya mesaj 409.
    /// </summary>
    private static async Task<IResult> Calistir(
        HttpContext ctx, ILogger logger, IHostEnvironment env, string hataMesaji, Func<TokenValidationResult, Task<IResult>> is_)
    {
        // Scope check runs first. A request without a user identity after it still gets 401.
        var red = ctx.RequireScope();
        if (red is not null) return red;
        var kimlik = ctx.GetAuthIdentity();
        if (kimlik is null) return ApiResults.Unauthorized("Bu işlem için kullanıcı oturumu gerekiyor.");
        try
        {
            return await is_(kimlik);
        }
        catch (ArgumentException ex) { return Results.BadRequest(ErrorResponse.Of(ex.Message)); }
        catch (InvalidOperationException ex) { return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status409Conflict); }
        catch (Exception ex)
        {
            // Unexpected errors are logged with the user id. ErrorResponse.From decides from the
            // host environment how much detail to return.
            logger.LogError(ex, "{Hata} — kullanıcı: {Kid}", hataMesaji, kimlik.KullaniciId);
            return Results.Json(ErrorResponse.From(hataMesaji, ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
