/*
 * Exposes equivalent-item groups and their suggestions under /muadil-gruplar, with handlers to
 * list groups, list suggestions, reject a suggestion, create or update a group, and delete one.
 * Every handler first passes the same two scopes to RequireScope and returns its non-null result
 * directly. It then validates the request, calls IMuadilRepository, and turns any exception into a
 * logged 500 built by ErrorResponse.From. Upsert is the only handler that also maps
 * ArgumentException to a 400 carrying the exception message.
 */
using System;
using System.Threading;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Endpoints;

// Muadil grupları + öneriler. Listeleme ve CRUD (grup kaydet/sil, öneri reddet)
// sales:yonetici veya sales:depocu kapsamı ister.
public static class MuadilEndpoints
{
    /// <summary>
    /// Scope names passed together to every handler's scope check.
    /// </summary>
    private const string Yonetici = "sales:yonetici";
    private const string Depocu = "sales:depocu";

    public static IEndpointRouteBuilder MapMuadilEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below share this prefix, so the empty pattern is the list endpoint itself.
        var g = app.MapGroup("/muadil-gruplar");

        g.MapGet("", async (HttpContext ctx, IMuadilRepository repo,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(new[] { Yonetici, Depocu }) is { } guard) return guard;
            try { return Results.Json(await repo.GetGruplarAsync(ct)); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Muadil grup listesi alınamadı");
                return Results.Json(ErrorResponse.From("Muadil grup listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        g.MapGet("/oneri", async (HttpContext ctx, IMuadilRepository repo,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            IHostEnvironment env, bool? onlyUnassigned, CancellationToken ct) =>
        {
            if (ctx.RequireScope(new[] { Yonetici, Depocu }) is { } guard) return guard;
            // onlyUnassigned is bound from the query string; when it is absent the repository is
            // called with true.
            try { return Results.Json(await repo.GetOnerilerAsync(onlyUnassigned ?? true, ct)); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Muadil öneriler üretilemedi");
                return Results.Json(ErrorResponse.From("Muadil öneriler alınamadı.", ex, env), statusCode: 500);
            }
        });

        g.MapPost("/oneri/reddet", async (MuadilOneriRedDto body, HttpContext ctx, IMuadilRepository repo,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(new[] { Yonetici, Depocu }) is { } guard) return guard;
            // Null or whitespace keys are rejected with 400 before the repository is reached.
            if (string.IsNullOrWhiteSpace(body.Anahtar)) return Results.Json(ErrorResponse.Of("Anahtar zorunlu."), statusCode: 400);
            try
            {
                await repo.OneriReddetAsync(body.Anahtar, ct);
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Muadil öneri reddedilemedi");
                return Results.Json(ErrorResponse.From("Öneri reddedilemedi.", ex, env), statusCode: 500);
            }
        });

        g.MapPost("/upsert", async (MuadilGrupUpsertDto body, HttpContext ctx, IMuadilRepository repo,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(new[] { Yonetici, Depocu }) is { } guard) return guard;
            // Only the group name is checked here; any further validation is left to the
            // repository.
            if (string.IsNullOrWhiteSpace(body.GrupAd)) return Results.Json(ErrorResponse.Of("Grup adı zorunlu."), statusCode: 400);
            // ArgumentException is caught before the general handler, so repository validation
            // errors return 400 with their message instead of a logged 500.
            try
            {
                var id = await repo.UpsertGrupAsync(body, ct);
                // Status follows the request: a body with GrupId returns 200 for an update, and
                // one without it returns 201. Both return the repository's id.
                return Results.Json(new { id }, statusCode: body.GrupId.HasValue ? 200 : 201);
            }
            catch (ArgumentException ex) { return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Muadil grup upsert hatası");
                return Results.Json(ErrorResponse.From("Muadil grup kaydedilemedi.", ex, env), statusCode: 500);
            }
        });

        // The int constraint means a non-numeric id never matches this route, so this handler only
        // sees integers.
        g.MapDelete("/{id:int}", async (int id, HttpContext ctx, IMuadilRepository repo,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(new[] { Yonetici, Depocu }) is { } guard) return guard;
            try
            {
                var silindi = await repo.SilGrupAsync(id, ct);
                // A false result from the repository, meaning nothing was deleted, becomes 404
                // instead of 204.
                return silindi ? Results.NoContent() : Results.NotFound(ErrorResponse.Of("Muadil grup bulunamadı."));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Muadil grup silinemedi (id={Id})", id);
                return Results.Json(ErrorResponse.From("Muadil grup silinemedi.", ex, env), statusCode: 500);
            }
        });

        // Returns the original builder, not the group, so callers keep mapping at the root.
        return app;
    }
}
