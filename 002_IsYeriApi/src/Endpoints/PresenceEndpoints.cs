/*
 * Provides presence routes under /presence for callers holding the listed sales roles. A heartbeat
 * and an offline call act on the caller's own user id, and a lookup parses a comma-separated id
 * list and asks IPresenceService for those users. Every route checks scope first, then a resolved
 * identity, and answers through the shared 401 helper when there is none.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Presence;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class PresenceEndpoints
{
    /// <summary>
    /// The same list guards all three routes.
    /// </summary>
    private static readonly string[] AllRoles =
        ["sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "sales:gelistirici"];

    public static IEndpointRouteBuilder MapPresenceEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/presence");

        // Only the token's user id is used, so a caller can update presence for itself alone.
        group.MapPost("/heartbeat", async (
            HttpContext ctx,
            IPresenceService service,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            var scopeReject = ctx.RequireScope(AllRoles);
            if (scopeReject != null) return scopeReject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return Unauthorized();

            try
            {
                await service.HeartbeatAsync(identity.KullaniciId, ct);
                return Results.Json(new { error = false });
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings with the user id, and the reply is the same body
                // as on success.
                logger.LogWarning(ex, "Heartbeat hatası — kullaniciId: {Id}", identity.KullaniciId);
                return Results.Json(new { error = false }); // Heartbeat hataları istemciye yansıtılmaz
            }
        });

        group.MapPost("/offline", async (
            HttpContext ctx,
            IPresenceService service,
            CancellationToken ct) =>
        {
            var scopeReject = ctx.RequireScope(AllRoles);
            if (scopeReject != null) return scopeReject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return Unauthorized();

            // This route has no catch, so a service exception here is not turned into an
            // error=false reply.
            await service.OfflineYapAsync(identity.KullaniciId, ct);
            return Results.Json(new { error = false });
        });

        group.MapGet("/", async (
            string kullaniciIds,
            HttpContext ctx,
            IPresenceService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var scopeReject = ctx.RequireScope(AllRoles);
            if (scopeReject != null) return scopeReject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return Unauthorized();

            if (string.IsNullOrWhiteSpace(kullaniciIds))
                return Results.BadRequest(ErrorResponse.Of("kullaniciIds parametresi gerekli."));

            var ids = new List<int>();
            // Example: "5, x,0,5,,12" splits into "5", " x", "0", "5", "12". After trimming, x
            // fails parsing and 0 fails id > 0, which leaves [5, 5, 12]. Bad parts are dropped
            // silently and duplicates are kept.
            foreach (var part in kullaniciIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part.Trim(), out var id) && id > 0)
                    ids.Add(id);
            }

            if (ids.Count == 0)
                return Results.BadRequest(ErrorResponse.Of("Geçerli kullanıcı id'si bulunamadı."));

            // The cap counts ids after filtering and still includes duplicates, so 201 valid
            // entries are refused even if some of them repeat.
            if (ids.Count > 200)
                return Results.BadRequest(ErrorResponse.Of("En fazla 200 kullanıcı sorgulayabilirsiniz."));

            try
            {
                var result = await service.PresenceGetirAsync(ids, ct);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Presence sorgulanamadı");
                return Results.Json(ErrorResponse.From("Presence sorgulanamadı.", ex, env), statusCode: 500);
            }
        });

        return app;
    }

    /// <summary>
    /// This is the shared 401 body for the three routes when no identity resolves.
    /// </summary>
    private static IResult Unauthorized() =>
        Results.Json(new { error = true, message = "Oturum gerekli." }, statusCode: 401);
}
