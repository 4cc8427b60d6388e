/*
 * Exposes read-only bank data: the full list and a single bank looked up by code. Both forward
 * directly to the bank service. Any exception is logged and turned into a 500 error body built by
 * ErrorResponse.From, which also receives the host environment.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Mvc;

namespace IsYeriApi.Endpoints;

public static class BankaEndpoints
{
    public static IEndpointRouteBuilder MapBankaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/bankalar", async (
            IBankaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            try
            {
                return Results.Json(await service.GetBankalarAsync());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Banka listesi alınamadı");
                return Results.Json(
                    ErrorResponse.From("Banka verileri alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        app.MapGet("/bankalar/{kod}", async (
            string kod,
            IBankaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            try
            {
                // The route code is passed to the service unchanged, and the service result is
                // serialized as returned.
                return Results.Json(await service.GetBankaByKodAsync(kod));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Banka kaydı alınamadı — kod: {Kod}", kod);
                return Results.Json(
                    ErrorResponse.From("Banka kaydı alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        return app;
    }
}
