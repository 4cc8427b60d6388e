/*
 * Registers four minimal-API routes under one route group that read or refresh stored central bank
 * exchange rates through ITcmbKurService. Each handler first checks the caller's scope and returns
 * the denial result unchanged when one is produced; the two GET routes accept several sales
 * scopes, while the two admin POST routes accept only AdminScope. Date inputs are parsed strictly
 * as yyyy-MM-dd with the invariant culture before the service is called. Unexpected exceptions are
 * logged and turned into a 500 JSON body built by ErrorResponse.From with the host environment.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// TCMB döviz kuru endpoint'leri (Plasiyer Mobil PWA).
///
/// 4 endpoint:
///   GET  /api/v1/tcmb-kur/latest                        — son kayıtlı kur
///   GET  /api/v1/tcmb-kur/{tarih}                       — yyyy-MM-dd için kur (yoksa önceki tarihe düşer; o tarihe kadar hiç yoksa 404)
///   POST /api/v1/tcmb-kur/admin/bootstrap?baslangic=&amp;bitis=  — geçmiş tarih aralığını çek/doldur (gelistirici)
///   POST /api/v1/tcmb-kur/admin/bugun                   — bugünkü kuru manuel TCMB'den çek+kaydet (gelistirici)
/// </summary>
public static class TcmbKurEndpoints
{
    /// <summary>
    /// Scopes passed to RequireScope by both GET routes; the admin routes check AdminScope instead.
    /// </summary>
    private static readonly string[] ReadRoles =
        { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "sales:gelistirici" };
    private const string AdminScope = "sales:gelistirici";

    /// <summary>
    /// Returns the same builder it received so registrations can be chained; every route below is
    /// relative to the /tcmb-kur group prefix.
    /// </summary>
    public static IEndpointRouteBuilder MapTcmbKurEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/tcmb-kur");

        // GET /latest — son kur; kayıt yoksa 404
        g.MapGet("/latest", async (
            HttpContext ctx,
            ITcmbKurService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // A non-null result means the caller is refused, and it is returned before the service
            // is touched.
            var deny = ctx.RequireScope(ReadRoles);
            if (deny != null) return deny;

            try
            {
                var son = await service.GetLatestAsync(ct);
                // A null from the service means no rate is stored at all, so this answers 404
                // rather than an empty 200.
                if (son == null)
                    return Results.Json(new { hata = true, mesaj = "Henüz kayıtlı kur yok." }, statusCode: 404);
                return Results.Json(son);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "TCMB latest okunamadı");
                return Results.Json(ErrorResponse.From("TCMB kuru okunamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // GET /{tarih} — yyyy-MM-dd
        g.MapGet("/{tarih}", async (
            string tarih,
            HttpContext ctx,
            ITcmbKurService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var deny = ctx.RequireScope(ReadRoles);
            if (deny != null) return deny;

            // The exact format rejects values without zero padding or with another separator,
            // answering 400 before any service call.
            if (!DateOnly.TryParseExact(tarih, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var tarihDto))
                return Results.BadRequest(new { hata = true, mesaj = "Tarih yyyy-MM-dd formatında olmalı." });

            try
            {
                var sonuc = await service.GetByDateOrPrevAsync(tarihDto, ct);
                // Null here is reported as no stored rate up to the requested date, so a 404 means
                // the store holds nothing on or before it.
                if (sonuc == null)
                    return Results.Json(new { hata = true, mesaj = "Bu tarihe kadar kayıtlı kur yok." }, statusCode: 404);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "TCMB kuru okunamadı — tarih: {Tarih}", tarihDto);
                return Results.Json(ErrorResponse.From("TCMB kuru okunamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // POST /admin/bootstrap?baslangic=yyyy-MM-dd&bitis=yyyy-MM-dd (geliştirici)
        g.MapPost("/admin/bootstrap", async (
            string? baslangic,
            string? bitis,
            HttpContext ctx,
            ITcmbKurService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var deny = ctx.RequireScope(AdminScope);
            if (deny != null) return deny;

            DateOnly basDto;
            // An empty or whitespace start falls back to a fixed default; a present but malformed
            // value is rejected rather than defaulted.
            if (string.IsNullOrWhiteSpace(baslangic))
            {
                // Default 2020-01-01
                basDto = new DateOnly(2020, 1, 1);
            }
            else if (!DateOnly.TryParseExact(baslangic, "yyyy-MM-dd",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out basDto))
            {
                return Results.BadRequest(new { hata = true, mesaj = "baslangic yyyy-MM-dd formatında olmalı." });
            }

            DateOnly bitDto;
            if (string.IsNullOrWhiteSpace(bitis))
            {
                // Default bugün TR
                var trNow = DateTime.UtcNow.AddHours(3);
                bitDto = DateOnly.FromDateTime(trNow.Date);
            }
            else if (!DateOnly.TryParseExact(bitis, "yyyy-MM-dd",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out bitDto))
            {
                return Results.BadRequest(new { hata = true, mesaj = "bitis yyyy-MM-dd formatında olmalı." });
            }

            // Equal dates pass and give a one-day range; only a reversed range is rejected.
            if (bitDto < basDto)
                return Results.BadRequest(new { hata = true, mesaj = "bitis < baslangic." });

            try
            {
                var sonuc = await service.BootstrapRangeAsync(basDto, bitDto, ct);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException)
            {
                // Cancellation through ct, for example when the client disconnects, gets the
                // non-standard status 499 and is not logged; this catch must stay ahead of the
                // general one.
                return Results.Json(new { hata = true, mesaj = "Bootstrap iptal edildi." }, statusCode: 499);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "TCMB bootstrap hata aldı");
                return Results.Json(ErrorResponse.From("TCMB bootstrap hata aldı.", ex, env),
                    statusCode: 500);
            }
        });

        // POST /admin/bugun — bugünkü kuru TCMB'den manuel çekip kaydet (upsert)
        g.MapPost("/admin/bugun", async (
            HttpContext ctx,
            ITcmbKurService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var deny = ctx.RequireScope(AdminScope);
            if (deny != null) return deny;

            try
            {
                // The service's return value is passed through as yeniKayit next to hata false,
                // and its meaning is decided by the service.
                var yeni = await service.UpsertBugunAsync(ct);
                return Results.Json(new
                {
                    hata = false,
                    yeniKayit = yeni,
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "TCMB bugün kuru manuel çekme hata aldı");
                return Results.Json(ErrorResponse.From("TCMB bugün kuru çekilemedi.", ex, env),
                    statusCode: 500);
            }
        });

        // The original builder is returned, not the group, so callers keep their own prefix.
        return app;
    }
}
