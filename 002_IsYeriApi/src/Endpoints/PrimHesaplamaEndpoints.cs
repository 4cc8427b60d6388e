/*
 * Serves two report routes under /raporlar/prim for the sales:gelistirici scope: a summary over a
 * date range and a detail for one plasiyer over a range. Each route checks scope and validates its
 * inputs before it touches IPrimHesaplamaRepository. Bad inputs get a 400 and any repository
 * exception becomes a logged 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class PrimHesaplamaEndpoints
{
    private const string Gelistirici = "sales:gelistirici";

    public static IEndpointRouteBuilder MapPrimHesaplamaEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/raporlar/prim");

        // baslangic and bitis are required query values, so minimal API binding rejects a missing
        // or unparsable date before the handler runs.
        group.MapGet("/ozet", async (
            DateTime baslangic,
            DateTime bitis,
            HttpContext httpContext,
            IPrimHesaplamaRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var scopeReject = httpContext.RequireScope(Gelistirici);
            if (scopeReject != null) return scopeReject;

            // Equal values pass; only bitis strictly before baslangic is refused. Time parts
            // count, so the same day with an earlier hour fails.
            if (bitis < baslangic)
                return Results.Json(
                    ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."),
                    statusCode: 400);

            try
            {
                // This route always passes null as the third argument.
                var result = await repo.GetOzetAsync(baslangic, bitis, null, ct);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Prim özeti alınamadı.");
                return Results.Json(
                    ErrorResponse.From("Prim özeti alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        group.MapGet("/detay", async (
            string plasiyer,
            DateTime baslangic,
            DateTime bitis,
            HttpContext httpContext,
            IPrimHesaplamaRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var scopeReject = httpContext.RequireScope(Gelistirici);
            if (scopeReject != null) return scopeReject;

            // A whitespace-only plasiyer is refused. Any other value is passed to the repository
            // untrimmed.
            if (string.IsNullOrWhiteSpace(plasiyer))
                return Results.Json(
                    ErrorResponse.Of("Plasiyer boş olamaz."),
                    statusCode: 400);

            if (bitis < baslangic)
                return Results.Json(
                    ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."),
                    statusCode: 400);

            try
            {
                var result = await repo.GetDetayAsync(plasiyer, baslangic, bitis, ct);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                // The plasiyer value is logged as a structured property so failures can be traced
                // to one input.
                logger.LogError(ex, "Prim detayı alınamadı — plasiyer: {Plasiyer}", plasiyer);
                return Results.Json(
                    ErrorResponse.From("Prim detayı alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        return app;
    }
}
