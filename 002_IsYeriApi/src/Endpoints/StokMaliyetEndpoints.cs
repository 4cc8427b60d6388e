/*
 * Maps HTTP endpoints for stock cost data onto the route builder: three read endpoints open to
 * every role in ReadRoles and two admin POSTs limited to AdminScope. Each handler checks scope
 * first and returns the forbidden result unchanged when there is one, so nothing else runs for an
 * unauthorized caller. Read handlers ask IStokMaliyetService for data, passing a flag that is true
 * only for the plasiyer scope. Admin handlers also require StokMaliyet Enabled and answer 409
 * through SenkronKapali when it is off. Failures are logged and turned into a 500 body by
 * ErrorResponse.From.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Stok maliyet (cost_price) ucları.
/// Okuma uçları sales:* rollerine açık.
/// Admin uçları (bootstrap, sync) yalnız sales:gelistirici.
/// </summary>
public static class StokMaliyetEndpoints
{
    /// <summary>
    /// This is the single scope accepted by the bootstrap and sync endpoints; it is also listed in
    /// ReadRoles, so the same caller can use the read endpoints too.
    /// </summary>
    private const string AdminScope = "sales:gelistirici";

    // Stok maliyetini okumaya açık roller.
    private static readonly string[] ReadRoles =
    {
        "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "sales:gelistirici"
    };

    /// <summary>
    /// Registers all five routes on the given builder and returns that same builder so further
    /// mappings can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapStokMaliyetEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/stoklar/{kod}/maliyet", async (
            string kod,
            HttpContext ctx,
            IStokMaliyetService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // RequireScope returns a result only when the request should be refused; null means
            // the handler may go on.
            var forbidden = ctx.RequireScope(ReadRoles);
            if (forbidden is not null) return forbidden;

            // The raw route segment is passed through RotaKodHelper.Coz before use, so both the
            // service lookup and the error log see the converted code.
            kod = RotaKodHelper.Coz(kod);

            try
            {
                // The flag is true only when the identity's scope is exactly sales:plasiyer; a
                // missing identity or any other scope gives false.
                bool raporlanan = IsPlasiyer(ctx);
                var maliyet = await service.GetMaliyetAsync(kod, raporlanan, ct);
                // A null from the service means no cost has been computed for this code, and that
                // is answered as 404 rather than treated as an error.
                if (maliyet is null)
                    return Results.Json(new { error = true, message = "Bu stok için henüz maliyet hesaplanmamış." }, statusCode: 404);
                return Results.Json(maliyet);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Stok maliyet okunamadı — kod: {Kod}", kod);
                // Any exception type ends here with status 500; the host environment is handed to
                // ErrorResponse.From along with the exception.
                return Results.Json(ErrorResponse.From("Stok maliyet okunamadı.", ex, env), statusCode: 500);
            }
        });

        // ============================================================
        // GET /stoklar/maliyetler  (toplu liste)
        // ============================================================
        app.MapGet("/stoklar/maliyetler", async (
            HttpContext ctx,
            IStokMaliyetService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var forbidden = ctx.RequireScope(ReadRoles);
            if (forbidden is not null) return forbidden;

            try
            {
                bool raporlanan = IsPlasiyer(ctx);
                var liste = await service.GetTumMaliyetlerAsync(raporlanan, ct);
                return Results.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Toplu stok maliyeti okunamadı");
                return Results.Json(ErrorResponse.From("Maliyet listesi okunamadı.", ex, env), statusCode: 500);
            }
        });

        // ============================================================
        // GET /stoklar/maliyet/kar-notr
        //   StokMaliyet ayarlarındaki kâr-nötr stok kodları ve kod önekleri.
        // ============================================================
        app.MapGet("/stoklar/maliyet/kar-notr", (
            HttpContext ctx, IOptionsMonitor<StokMaliyetOptions> opts) =>
        {
            var forbidden = ctx.RequireScope(ReadRoles);
            if (forbidden is not null) return forbidden;

            // CurrentValue is read on each request, so option changes picked up by IOptionsMonitor
            // show in this response without a restart.
            var cfg = opts.CurrentValue;
            return Results.Json(new
            {
                stokKodlari      = cfg.KarNotrStokKodlari,
                stokKodOnekleri  = cfg.KarNotrStokKodOnekleri,
            });
        });

        // ============================================================
        // POST /stoklar/maliyet/admin/bootstrap?reset=true|false
        //   Tam initial import.
        // ============================================================
        app.MapPost("/stoklar/maliyet/admin/bootstrap", async (
            bool? reset,
            HttpContext ctx,
            IStokMaliyetService service,
            IOptionsMonitor<StokMaliyetOptions> opts,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var forbidden = ctx.RequireScope(AdminScope);
            if (forbidden is not null) return forbidden;

            // The Enabled check comes after authorization, so an unauthorized caller gets the
            // forbidden result even when syncing is off.
            if (!opts.CurrentValue.Enabled) return SenkronKapali();

            try
            {
                // A missing reset query value is treated as false.
                var sonuc = await service.BootstrapAsync(reset ?? false, ct);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException is caught before the general handler, so a cancelled
                // bootstrap returns 499 and is not logged as an error.
                return Results.Json(new { error = true, message = "Bootstrap iptal edildi." }, statusCode: 499);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Stok maliyet bootstrap hata aldı");
                return Results.Json(ErrorResponse.From("Bootstrap hata aldı.", ex, env), statusCode: 500);
            }
        });

        // ============================================================
        // POST /stoklar/maliyet/admin/sync   (manuel: önce SLS reconcile, sonra incremental)
        // ============================================================
        app.MapPost("/stoklar/maliyet/admin/sync", async (
            HttpContext ctx,
            IStokMaliyetService service,
            IOptionsMonitor<StokMaliyetOptions> opts,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var forbidden = ctx.RequireScope(AdminScope);
            if (forbidden is not null) return forbidden;

            if (!opts.CurrentValue.Enabled) return SenkronKapali();

            try
            {
                // Reconcile runs first and must finish before the incremental pass starts; its
                // return value is reported as the number of cleaned rows.
                int temizlenen = await service.ReconcileSatisLoglariAsync(arkaPlan: true, ct);
                // The incremental pass is called with maxHareket set to 5000. This handler has no
                // separate cancellation catch, so a cancellation here is logged and returned as
                // 500.
                int guncellenen = await service.IncrementalSyncAsync(maxHareket: 5000, ct);
                return Results.Json(new
                {
                    error = false,
                    reconcileTemizlenenSatir = temizlenen,
                    incrementalGuncellenenStok = guncellenen
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Stok maliyet manuel sync hata aldı");
                return Results.Json(ErrorResponse.From("Sync hata aldı.", ex, env), statusCode: 500);
            }
        });

        return app;
    }

    /// <summary>
    /// Shared 409 response for both admin endpoints when StokMaliyet Enabled is false.
    /// </summary>
    private static IResult SenkronKapali() =>
        Results.Json(new { error = true, message = "Stok maliyet senkronu kapalı (StokMaliyet:Enabled=false)." }, statusCode: 409);

    // Plasiyer rolü yalnız raporlanan maliyetleri görür.
    private static bool IsPlasiyer(HttpContext ctx) =>
        ctx.GetAuthIdentity()?.Scope == "sales:plasiyer";
}
