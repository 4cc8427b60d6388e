/*
 * Serves a yearly VAT summary. It checks the requested year, loads that year's raw data from the
 * repository, and in January of the current year also loads the previous year's data. It then
 * builds the response with KdvTakipHesabi.Olustur using today's date. Cancellation is excluded
 * from the catch, so it propagates out of the handler.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>Patron ekranının KDV özeti — seçili yıla ait salt-okunur uç nokta.</summary>
public static class KdvTakipEndpoints
{
    private const string Gelistirici = "sales:gelistirici";

    public static IEndpointRouteBuilder MapKdvTakipEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/patron/kdv-takip", async (
            int? yil, HttpContext httpContext,
            IKdvTakipRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (httpContext.RequireScope(Gelistirici) is { } yok) return yok;

            var bugun = DateTime.Today;
            // A missing yil becomes the current year. Any year before 2000 or after the current
            // year is rejected with 400 before the repository is touched.
            var istenen = yil ?? bugun.Year;
            if (istenen < 2000 || istenen > bugun.Year)
                return Results.Json(ErrorResponse.Of("Yıl 2000 ile içinde bulunulan yıl arasında olmalı."), statusCode: 400);

            try
            {
                var ham = await repo.GetYilAsync(istenen, ct);
                // Ocak ayında önceki yılın verisi de hesaba katılıyor.
                var onceki = istenen == bugun.Year && bugun.Month == 1
                    ? await repo.GetYilAsync(istenen - 1, ct) : null;
                return Results.Json(KdvTakipHesabi.Olustur(ham, onceki, bugun));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "KDV takip alınamadı — yıl: {Yil}", istenen);
                return Results.Json(ErrorResponse.From("KDV takip alınamadı.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
