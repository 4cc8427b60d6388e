/*
 * Maps two routes under /pos/gelistirici/non3d: a rate-limited POST that runs a sale without 3D
 * through IPosNon3dService, and a GET that reports the current settings. Both routes first check
 * the sales:gelistirici scope and a resolved identity. The POST also requires a fixed app id and
 * an enabled option before it calls the service. It then turns service exceptions into 403, 400 or
 * 500 responses.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// TeknoSatış'ın 3D'siz (Non-3D payment) satış çekimi uçları.
/// Yalnız sales:gelistirici scope'u ve teknosatis uygulamasından gelen Bearer oturumu ile çağrılabilir.
/// </summary>
public static class PosNon3dEndpoints
{
    public static IEndpointRouteBuilder MapPosNon3dEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/pos/gelistirici/non3d");

        // The pos-non3d limiter policy is attached only to the charge route; the status route has
        // no limiter.
        group.MapPost("/cek", Non3dCekAsync).RequireRateLimiting("pos-non3d");
        group.MapGet("/durum", Non3dDurumAsync);

        return app;
    }

    private static async Task<IResult> Non3dCekAsync(
        Non3dCekimIstekDto body,
        HttpContext ctx,
        IPosNon3dService svc,
        IOptionsMonitor<PosNon3dOptions> opts,
        ILogger<Program> logger,
        IHostEnvironment env)
    {
        // Checks run in the order scope, identity, app id, enabled flag. A non-null rejection is
        // returned as is and ends the request.
        var scopeReject = ctx.RequireScope("sales:gelistirici");
        if (scopeReject != null) return scopeReject;

        var auth = ctx.GetAuthIdentity();
        if (auth is null)
            return ApiResults.Unauthorized("Bu işlem için oturum (Bearer token) zorunludur.");

        // The comparison is ordinal, so the app id must match exactly, including case, or the call
        // gets 403.
        if (!string.Equals(auth.AppId, "teknosatis", StringComparison.Ordinal))
            return ApiResults.Forbidden("Bu işlem yalnız TeknoSatış üzerinden yapılabilir.");

        // CurrentValue is read once, and the same snapshot is both checked here and passed to the
        // service. A settings change during the request cannot split the two.
        var o = opts.CurrentValue;
        if (!o.Aktif)
            return Results.Json(new { error = true, kod = "non3d_kapali", message = "3D'siz çekim kapalı." }, statusCode: StatusCodes.Status403Forbidden);

        try
        {
            var sonuc = await svc.Non3dCekAsync(
                body,
                auth.KullaniciId,
                auth.KullaniciAdi,
                IstemciIpCozumleyici.Coz(ctx),
                o,
                ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Non3dRedException ex)
        {
            // Service refusals become 403 with the exception's own kod, in the same body shape as
            // the disabled reply above.
            return Results.Json(new { error = true, kod = ex.Kod, message = ex.Message }, statusCode: 403);
        }
        catch (ArgumentException ex) { return Results.BadRequest(ErrorResponse.Of(ex.Message)); }
        catch (Exception ex)
        {
            logger.LogError(ex, "Non-3D çekim başarısız (order üretilememiş olabilir)");
            return Results.Json(ErrorResponse.From("3D'siz çekim başarısız.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// This route has no app id check. Only aktif and tekrarKilitSaniye come from options;
    /// needyLimit, sahadaCalisiyor and the provider list are fixed values.
    /// </summary>
    private static IResult Non3dDurumAsync(HttpContext ctx, IOptionsMonitor<PosNon3dOptions> opts)
    {
        var scopeReject = ctx.RequireScope("sales:gelistirici");
        if (scopeReject != null) return scopeReject;

        var auth = ctx.GetAuthIdentity();
        if (auth is null)
            return ApiResults.Unauthorized("Bu işlem için oturum (Bearer token) zorunludur.");

        var o = opts.CurrentValue;
        return Results.Json(new
        {
            aktif = o.Aktif,
            needyLimit = 1_000_000m,
            tekrarKilitSaniye = o.TekrarKilitSaniye,
            sahadaCalisiyor = true,
            desteklenenSaglayicilar = new[] { "NESTPAY", "AKBANK_POS" },
        });
    }
}
