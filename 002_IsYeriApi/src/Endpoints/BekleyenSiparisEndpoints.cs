/*
 * Serves pending orders for a sales representative code, limited by the caller's session scope.
 * The session's accessible code decides which code is actually queried. The requested code is
 * checked only for callers that are not flagged by IsOzelGizliYetkisiz.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.BekleyenSiparis;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class BekleyenSiparisEndpoints
{
    public static IEndpointRouteBuilder MapBekleyenSiparisEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/bekleyen-siparisler", async (
            string temsilciKodu,
            DateTime? baslangic,
            HttpContext httpContext,
            IBekleyenSiparisService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            try
            {
                var oturumTemsilciKodu = await scope.GetAccessibleTemsilciKoduAsync(httpContext);
                // Flagged callers must have a session code, because their requested code is never
                // trusted.
                if (httpContext.IsOzelGizliYetkisiz() && string.IsNullOrWhiteSpace(oturumTemsilciKodu))
                {
                    return Results.BadRequest(new { hata = "Temsilci kodu gerekli" });
                }

                // Other callers may only ask for a code their session owns.
                if (!httpContext.IsOzelGizliYetkisiz() && !await scope.IsOwnedTemsilciCodeAsync(httpContext, temsilciKodu))
                {
                    return ApiResults.Forbidden("Bekleyen sipariş verileri oturum kapsamı dışında.");
                }

                // Flagged callers always use the session code. Others use the session code when
                // one exists and otherwise fall back to the requested code.
                var kodHint = httpContext.IsOzelGizliYetkisiz()
                    ? oturumTemsilciKodu!
                    : (string.IsNullOrWhiteSpace(oturumTemsilciKodu) ? temsilciKodu : oturumTemsilciKodu);
                // Without a start date, the query covers the last three months from today's date.
                return Results.Json(await service.GetBekleyenSiparislerAsync(kodHint, baslangic ?? DateTime.Today.AddMonths(-3)));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bekleyen siparişler alınamadı - temsilci: {TemsilciKodu}", temsilciKodu);
                return Results.Json(ErrorResponse.From("Bekleyen siparişler alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<BekleyenSiparisDto>>();

        return app;
    }
}
