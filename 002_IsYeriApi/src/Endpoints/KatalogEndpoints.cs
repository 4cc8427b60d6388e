/*
 * Registers two GET handlers that pass work to the catalog service. One returns the catalog list
 * as JSON. The other sends a catalog preview image with cache validators, or 404 when the service
 * returns no preview. Both log any failure and turn it into a 500 JSON error built by
 * ErrorResponse.From with the host environment.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Endpoints;

/// <summary>Yayındaki ürün kataloglarının listesi ve önizlemesi.</summary>
public static class KatalogEndpoints
{
    public static IEndpointRouteBuilder MapKatalogEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/kataloglar", async (IKatalogService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            try
            {
                return Results.Json(await service.GetKataloglarAsync());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Katalog listesi alınamadı");
                return Results.Json(ErrorResponse.From("Katalog listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<List<Contracts.Katalog.KatalogDto>>(); // IReadOnlyList — OpenAPI şeması için somut liste tipi

        // Kataloğun önizleme resmi.
        app.MapGet("/kataloglar/{id}/onizleme", async (string id, IKatalogService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            try
            {
                // The request's cancellation token is passed on so the work stops when the client
                // aborts. The resulting cancellation reaches the first catch below, which returns
                // an empty result instead of logging an error.
                var onizleme = await service.GetOnizlemeAsync(id, ct);
                if (onizleme == null) return Results.NotFound();
                // Statik dosya olmadığı için ETag/Last-Modified burada veriliyor.
                return Results.File(onizleme.Icerik, "image/jpeg",
                    lastModified: onizleme.SonDegisim,
                    entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue(onizleme.ETag));
            }
            catch (OperationCanceledException) { return Results.Empty; }
            catch (Exception ex)
            {
                logger.LogError(ex, "Katalog önizlemesi üretilemedi: {Id}", id);
                return Results.Json(ErrorResponse.From("Katalog önizlemesi üretilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
