/*
 * Serves card-collection reports and the editing of commission rates under one route group. Every
 * handler first checks the manager scope, then parses its query values, and only then calls the
 * repository. TarihCoz turns date strings into DateOnly values or a ready 400 result. Repository
 * results go back as JSON, and any exception is logged with the request values and turned into a
 * 500 ErrorResponse built with the host environment. Saving rates records the caller's user id and
 * answers 204.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class KartTahsilatEndpoints
{
    /// <summary>
    /// Scope that every route here demands; changing it changes access to all six routes at once.
    /// </summary>
    private const string Yonetici = "sales:yonetici";

    public static IEndpointRouteBuilder MapKartTahsilatEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/raporlar/kart-tahsilat");

        group.MapGet("/gunluk", async (string? tarih, HttpContext ctx,
            IKartTahsilatRepository repo, ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            // The scope check runs before any parsing, so a caller without the scope gets the
            // denial result even for malformed dates; a non-null result is returned as is.
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;
            // A missing date is allowed here and means today in Turkish time; when TarihCoz
            // returns false, hata is always set, so the null-forgiving operator holds.
            if (!TarihCoz(tarih, out var gun, out var hata)) return hata!;
            try
            {
                var sonuc = await repo.GetGunlukAsync(gun, ct);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kart tahsilat günlük raporu alınamadı — {Gun}", gun);
                return Results.Json(ErrorResponse.From("Kart tahsilat raporu alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<KartTahsilatGunDto>();

        group.MapGet("/ozet", async (string? tip, string? tarih, HttpContext ctx,
            IKartTahsilatRepository repo, ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;

            // A missing tip defaults to monthly; trimming and lowercasing make " YIL " match
            // "yil", and the normalized value is what reaches the repository and the log.
            var t = (tip ?? "ay").Trim().ToLowerInvariant();
            if (t != "ay" && t != "yil")
                return Results.BadRequest(new { hata = true, mesaj = "tip 'ay' ya da 'yil' olmalı." });
            if (!TarihCoz(tarih, out var gun, out var hata)) return hata!;

            try
            {
                var sonuc = await repo.GetOzetAsync(t, gun, ct);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kart tahsilat özet raporu alınamadı — tip={Tip}, tarih={Tarih}", t, gun);
                return Results.Json(ErrorResponse.From("Kart tahsilat özeti alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<KartTahsilatOzetDto>();

        group.MapGet("/makbuzlar", async (string? baslangic, string? bitis, string? banka, HttpContext ctx,
            IKartTahsilatRepository repo, ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;
            // Both range ends are required, unlike the other reports, and each gets its own error
            // variable because an out variable can't be declared twice in one scope.
            if (!TarihCoz(baslangic, out var bas, out var hata, zorunlu: true)) return hata!;
            if (!TarihCoz(bitis, out var bit, out var hata2, zorunlu: true)) return hata2!;
            // Only a reversed range is rejected, so a single-day range with equal ends passes.
            if (bit < bas) return Results.BadRequest(new { hata = true, mesaj = "bitis < baslangic." });

            try
            {
                // banka is passed through as given and may be null when the query omits it.
                var sonuc = await repo.GetMakbuzlarAsync(bas, bit, banka, ct);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kart tahsilat makbuzları alınamadı — {Bas}..{Bit} banka={Banka}", bas, bit, banka);
                return Results.Json(ErrorResponse.From("Kart tahsilat makbuzları alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<KartMakbuzDto>>();

        group.MapGet("/oranlar", async (HttpContext ctx, IKartTahsilatRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;
            try
            {
                var sonuc = await repo.GetOranlarAsync(ct);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Komisyon oranları alınamadı");
                return Results.Json(ErrorResponse.From("Komisyon oranları alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<KomisyonOraniDto>>();

        group.MapGet("/oranlar/bankalar", async (HttpContext ctx, IKartTahsilatRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;
            try
            {
                var sonuc = await repo.GetBankaAdaylariAsync(ct);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Komisyon editörü banka listesi alınamadı");
                return Results.Json(ErrorResponse.From("Banka listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<KomisyonBankaAdayiDto>>();

        group.MapPost("/oranlar", async (List<KomisyonOraniDto> body, HttpContext ctx,
            IKartTahsilatRepository repo, ILogger<Program> logger,
            IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Yonetici) is { } deny) return deny;
            // An empty list is refused before the repository is touched, so a save never runs with
            // nothing to write.
            if (body is null || body.Count == 0)
                return Results.Json(ErrorResponse.Of("En az bir banka oranı gönderin."), statusCode: 400);
            try
            {
                // The identity may be absent, so uid can be null and is passed on as such.
                var uid = ctx.GetAuthIdentity()?.KullaniciId;
                await repo.KaydetOranlarAsync(body, uid, ct);
                return Results.NoContent();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Komisyon oranları kaydedilemedi");
                return Results.Json(ErrorResponse.From("Komisyon oranları kaydedilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }

    // zorunlu=true'da boş değer hata döner
    private static bool TarihCoz(string? tarih, out DateOnly sonuc, out IResult? hata, bool zorunlu = false)
    {
        // Both success paths leave hata null; only the failing paths set it.
        hata = null;
        if (string.IsNullOrWhiteSpace(tarih))
        {
            if (zorunlu)
            {
                sonuc = default;
                hata = Results.BadRequest(new { hata = true, mesaj = "tarih (yyyy-MM-dd) zorunlu." });
                return false;
            }
            // Today is taken as UTC plus a fixed three hours, so at 22:30 UTC the date is already
            // the next day.
            sonuc = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3).Date); // TR saati
            return true;
        }
        // Parsing is exact and culture-invariant: a single-digit month or day, or any other
        // layout, fails and yields a 400.
        if (!DateOnly.TryParseExact(tarih, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out sonuc))
        {
            hata = Results.BadRequest(new { hata = true, mesaj = "tarih yyyy-MM-dd formatında olmalı." });
            return false;
        }
        return true;
    }
}
