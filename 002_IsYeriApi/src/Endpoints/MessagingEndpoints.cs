/*
 * Maps the HTTP routes under /messaging onto IMesajService: listing users and conversations,
 * creating conversations, fetching, sending, editing and deleting messages, read markers,
 * membership changes and announcements. Every handler follows the same sequence. It runs a scope
 * check against one of the static role arrays, then resolves the caller's identity, then makes a
 * single service call keyed by the caller's KullaniciId. Exceptions are turned into status codes
 * per handler: UnauthorizedAccessException gives 403 and ArgumentException gives 400 where a
 * handler catches them, and anything else is logged and answered with 500 through
 * ErrorResponse.From. The handlers share only these role arrays and the Unauthorized helper.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Messaging;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class MessagingEndpoints
{
    /// <summary>
    /// Taken from MesajlasmaErisimi.Scopelar rather than listed here. Every handler checks against
    /// it except the status update and the announcement.
    /// </summary>
    private static readonly string[] AllRoles = MesajlasmaErisimi.Scopelar;
    /// <summary>
    /// Checked only by the announcement route.
    /// </summary>
    private static readonly string[] AdminRoles = ["sales:yonetici", "sales:mudur"];   // duyuru
    /// <summary>
    /// Used only by the conversation status PATCH, so that route checks a different scope list than
    /// the other messaging routes.
    /// </summary>
    private static readonly string[] GelistiriciRoles = ["sales:gelistirici"];          // konuşma durumu güncelleme

    /// <summary>
    /// Extension method that registers all routes on one group with the /messaging prefix. It
    /// returns the same builder it was given, so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapMessagingEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/messaging");

        // Lists the users the caller may message. The service receives only the caller's id, so
        // the result is scoped to that user.
        group.MapGet("/users", async (HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // The scope check runs before the identity lookup. A request without the scope gets
            // the result RequireScope produced and never reaches the 401 branch below. Every
            // handler repeats this order.
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            // A request that passes the scope check but yields no identity gets the 401 body from
            // Unauthorized().
            if (user is null) return Unauthorized();
            try
            {
                var users = await service.MesajlasilabilirKullanicilariGetirAsync(user.KullaniciId, ct);
                return Results.Json(users);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kullanıcı listesi alınamadı");
                // ErrorResponse.From receives the host environment along with the exception, so
                // the content of the 500 body is decided there. The same call closes every
                // handler.
                return Results.Json(ErrorResponse.From("Kullanıcı listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<MesajlasilabilirKullaniciDto>>();

        group.MapGet("/conversations", async (HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                var list = await service.KonusmalariListeleAsync(user.KullaniciId, ct);
                return Results.Json(list);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Konuşma listesi alınamadı");
                return Results.Json(ErrorResponse.From("Konuşma listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<KonusmaDto>>();

        // The :long constraint means a non-numeric id never matches this route, so the handler
        // only sees parsed ids.
        group.MapGet("/conversations/{id:long}", async (long id, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                var dto = await service.KonusmaGetirAsync(id, user.KullaniciId, ct);
                // A null from the service covers both a missing conversation and one the caller
                // cannot see. Both give the same 404, so the response does not tell them apart.
                return dto is null
                    ? Results.NotFound(new { error = true, message = "Konuşma bulunamadı veya erişiminiz yok." })
                    : Results.Json(dto);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Konuşma alınamadı — id: {Id}", id);
                return Results.Json(ErrorResponse.From("Konuşma alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<KonusmaDto>();

        group.MapPost("/conversations", async (KonusmaOlusturRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // The caller is passed first as the creating user, with the JSON body bound as the
                // request.
                var response = await service.KonusmaOlusturAsync(user.KullaniciId, request, ct);
                return Results.Json(response);
            }
            catch (ArgumentException aex)
            {
                // An ArgumentException is treated as a validation failure, and its message is
                // returned to the client in a 400 body.
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Konuşma oluşturulamadı");
                return Results.Json(ErrorResponse.From("Konuşma oluşturulamadı.", ex, env), statusCode: 500);
            }
        }).Produces<KonusmaOlusturResponse>();

        group.MapPatch("/conversations/{id:long}/durum", async (long id, KonusmaDurumGuncelleRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // Only GelistiriciRoles passes here, unlike the other conversation routes.
            var identityError = ctx.RequireScope(GelistiriciRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                var ok = await service.KonusmaDurumGuncelleAsync(id, user.KullaniciId, request.Durum, ct);
                // A false result gives 400. An access failure becomes 403 only when it arrives as
                // UnauthorizedAccessException.
                return ok ? Results.Json(new { error = false }) : Results.BadRequest(ErrorResponse.Of("Durum güncellenemedi."));
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (ArgumentException aex)
            {
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Konuşma durumu güncellenemedi — id: {Id}", id);
                return Results.Json(ErrorResponse.From("Durum güncellenemedi.", ex, env), statusCode: 500);
            }
        });

        // sinceId, beforeId and take are not in the route template, so minimal APIs bind them from
        // the query string. Each one is optional.
        group.MapGet("/conversations/{id:long}/messages", async (long id, long? sinceId, long? beforeId, int? take, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // An absent take becomes 50; for example, GET
                // /messaging/conversations/7/messages?beforeId=900 calls the service with beforeId
                // 900 and take 50. sinceId and beforeId pass through unchanged, and their meaning
                // and any limit on take are left to the service.
                var response = await service.MesajlariListeleAsync(id, user.KullaniciId, sinceId, beforeId, take ?? 50, ct);
                return Results.Json(response);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (Exception ex)
            {
                // This handler has no ArgumentException branch, so such an exception from the
                // service is logged here and answered with 500.
                logger.LogError(ex, "Mesajlar alınamadı — konusma: {Id}", id);
                return Results.Json(ErrorResponse.From("Mesajlar alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<MesajListResponse>();

        // Sending is the only message operation behind the "messaging" rate-limiter policy. Edits,
        // deletes and read markers carry no limiter on these routes.
        group.MapPost("/conversations/{id:long}/messages", async (long id, MesajGonderRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // The returned MesajDto is sent back as is, so the client receives the stored
                // message rather than echoing its own request.
                var dto = await service.MesajGonderAsync(id, user.KullaniciId, request, ct);
                return Results.Json(dto);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (ArgumentException aex)
            {
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Mesaj gönderilemedi — konusma: {Id}", id);
                return Results.Json(ErrorResponse.From("Mesaj gönderilemedi.", ex, env), statusCode: 500);
            }
        }).RequireRateLimiting("messaging").Produces<MesajDto>();

        group.MapPatch("/conversations/{id:long}/messages/{mesajId:long}", async (long id, long mesajId, MesajDuzenleRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // Only Icerik from the body reaches the service. The conversation id and message
                // id both come from the route.
                var ok = await service.MesajDuzenleAsync(id, mesajId, user.KullaniciId, request.Icerik, ct);
                // A false result is reported as 400, and the text names both the 24-hour window
                // and another user's authorship. The service gives no reason back, so both cases
                // share one message.
                return ok ? Results.Json(new { error = false }) : Results.BadRequest(ErrorResponse.Of("Mesaj düzenlenemedi (24 saat geçmiş olabilir veya sizin değil)."));
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (ArgumentException aex)
            {
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Mesaj düzenlenemedi — id: {Id}", mesajId);
                return Results.Json(ErrorResponse.From("Mesaj düzenlenemedi.", ex, env), statusCode: 500);
            }
        });

        group.MapDelete("/conversations/{id:long}/messages/{mesajId:long}", async (long id, long mesajId, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // A false result gives 400, while an access failure must be thrown as
                // UnauthorizedAccessException to become 403. An ArgumentException has no own
                // branch and falls to the 500 handler.
                var ok = await service.MesajSilAsync(id, mesajId, user.KullaniciId, ct);
                return ok ? Results.Json(new { error = false }) : Results.BadRequest(ErrorResponse.Of("Mesaj silinemedi (sizin değil)."));
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Mesaj silinemedi — id: {Id}", mesajId);
                return Results.Json(ErrorResponse.From("Mesaj silinemedi.", ex, env), statusCode: 500);
            }
        });

        group.MapPost("/conversations/{id:long}/read", async (long id, OkunduIsaretleRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // Nothing is returned for this handler to check, so success is reported whenever
                // the call completes without throwing. SonOkunanMesajId from the body is the read
                // marker passed to the service.
                await service.OkunduIsaretleAsync(id, user.KullaniciId, request.SonOkunanMesajId, ct);
                return Results.Json(new { error = false });
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(ErrorResponse.Of("Bu konuşmaya erişiminiz yok."), statusCode: 403);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Okundu işareti yazılamadı — konusma: {Id}", id);
                return Results.Json(ErrorResponse.From("Okundu işareti yazılamadı.", ex, env), statusCode: 500);
            }
        });

        group.MapPost("/conversations/{id:long}/members", async (long id, UyeEkleRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // KullaniciIdleri from the body is passed to the service as given, and the
                // caller's id goes along as the acting user.
                var ok = await service.UyeEkleAsync(id, user.KullaniciId, request.KullaniciIdleri, ct);
                // Unlike the message routes, a false result here becomes 403, not 400.
                // UnauthorizedAccessException has no own branch and would reach the 500 handler.
                return ok ? Results.Json(new { error = false }) : Results.Json(ErrorResponse.Of("Üye eklemek için admin olmalısınız."), statusCode: 403);
            }
            catch (ArgumentException aex)
            {
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Üye eklenemedi — konusma: {Id}", id);
                return Results.Json(ErrorResponse.From("Üye eklenemedi.", ex, env), statusCode: 500);
            }
        });

        // The route supplies both the conversation id and the target user, constrained to long and
        // int respectively.
        group.MapDelete("/conversations/{id:long}/members/{kullaniciId:int}", async (long id, int kullaniciId, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            var identityError = ctx.RequireScope(AllRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                // The caller is passed as the acting user and the route's kullaniciId as the
                // member to remove, in that order. A false result becomes 403. There is no
                // ArgumentException branch, so such exceptions surface as 500.
                var ok = await service.UyeCikarAsync(id, user.KullaniciId, kullaniciId, ct);
                return ok ? Results.Json(new { error = false }) : Results.Json(ErrorResponse.Of("Başkasını çıkarmak için admin olmalısınız."), statusCode: 403);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Üye çıkarılamadı — konusma: {Id}, kullanici: {K}", id, kullaniciId);
                return Results.Json(ErrorResponse.From("Üye çıkarılamadı.", ex, env), statusCode: 500);
            }
        });

        // Duyuru (admin only)
        group.MapPost("/announcements", async (DuyuruGonderRequest request, HttpContext ctx, IMesajService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // Only the two AdminRoles scopes pass here. This route also sits behind the
            // "notifications" rate-limiter policy rather than the "messaging" one used for
            // sending.
            var identityError = ctx.RequireScope(AdminRoles);
            if (identityError is not null) return identityError;
            var user = ctx.GetAuthIdentity();
            if (user is null) return Unauthorized();
            try
            {
                var id = await service.DuyuruGonderAsync(user.KullaniciId, request, ct);
                // The value the service returns is sent back as conversationId alongside
                // error=false.
                return Results.Json(new { error = false, conversationId = id });
            }
            catch (ArgumentException aex)
            {
                return Results.BadRequest(ErrorResponse.Of(aex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Duyuru gönderilemedi");
                return Results.Json(ErrorResponse.From("Duyuru gönderilemedi.", ex, env), statusCode: 500);
            }
        }).RequireRateLimiting("notifications");

        return app;
    }

    /// <summary>
    /// Shared 401 response with error=true and a message, the same shape as the 404 body in the
    /// single-conversation GET.
    /// </summary>
    private static IResult Unauthorized() => Results.Json(new { error = true, message = "Oturum gerekli." }, statusCode: 401);
}
