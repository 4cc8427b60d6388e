/*
 * Serves the endpoints under /belge/cari-tasima that look up target accounts, preview a move and
 * then apply it for one document, identified by type, document type, series and sequence. A group
 * filter hides every route with a 404 on a product install. Each handler then checks the same
 * scope and calls the matching IBelgeCariTasimaRepository method. The apply step also needs a
 * signed-in identity, and its result is logged. Known domain and permission exceptions become
 * their own status codes, and anything else becomes a logged 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Bir belgenin cari kodunu başka bir cariye taşır. Hedef cariler ve önizleme Get, Uygula Post
/// uçlarıyla sunulur. Yalnızca geliştirici rolüne açıktır. Ürün kurulumu bu uçları kapatır (404).
/// </summary>
public static class BelgeCariTasimaEndpoints
{
    /// <summary>
    /// All three handlers check this one scope, so changing it changes who can reach the whole
    /// group.
    /// </summary>
    private const string Rol = "sales:gelistirici";

    public static IEndpointRouteBuilder MapBelgeCariTasimaEndpoints(this IEndpointRouteBuilder app)
    {
        var grup = app.MapGroup("/belge/cari-tasima");
        // This filter runs before each handler in the group. When the configuration reports a
        // product install, the handler body never runs, so the scope check and the repository are
        // both skipped.
        grup.AddEndpointFilter(async (ictx, next) =>
        {
            if (AyarOkuma.UrunKurulumuMu(ictx.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()))
                return Results.NotFound();
            return await next(ictx);
        });

        grup.MapGet("/hedefler", async (
            string cariKod,
            HttpContext ctx,
            IBelgeCariTasimaRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
            {
                // RequireScope returns null when access is allowed, and otherwise returns a ready
                // error result that is sent back unchanged.
                var red = ctx.RequireScope(Rol);
                if (red is not null) return red;
                // Any repository failure is logged with the requested cari code and turned into a
                // 500 whose body is built together with the hosting environment.
                try { return Results.Json(await repo.HedeflerAsync(cariKod, ct)); }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari taşıma hedefleri alınamadı — {Cari}", cariKod);
                    return Results.Json(ErrorResponse.From("Hedef cariler alınamadı.", ex, env), statusCode: 500);
                }
            });

        grup.MapGet("/onizleme", async (
            string tur,
            int evrakTip,
            string seri,
            int sira,
            string yeniCari,
            HttpContext ctx,
            IBelgeCariTasimaRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
            {
                var red = ctx.RequireScope(Rol);
                if (red is not null) return red;
                try
                {
                    // The query values are packed into the same request type that the apply
                    // endpoint binds from its body, so preview and apply take identical inputs.
                    var istek = new BelgeCariTasimaIstek(tur, evrakTip, seri, sira, yeniCari);
                    var onizleme = await repo.OnizleAsync(istek, ct);
                    return Results.Json(onizleme);
                }
                catch (BelgeCariTasimaException ex) { return Results.Json(ErrorResponse.Of(ex.Message), statusCode: ex.HttpKodu); }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari taşıma önizlemesi alınamadı — {Tur} {Seri}/{Sira}", tur, seri, sira);
                    return Results.Json(ErrorResponse.From("Önizleme alınamadı.", ex, env), statusCode: 500);
                }
            });

        grup.MapPost("/uygula", async (
            BelgeCariTasimaIstek istek,
            HttpContext ctx,
            IBelgeCariTasimaRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
            {
                var red = ctx.RequireScope(Rol);
                if (red is not null) return red;
                // An identity is required here because the repository receives the user id and a
                // user name. MikroKullaniciAdi is used when it is present, and otherwise
                // KullaniciAdi, so a null MikroKullaniciAdi passes the plain user name.
                var id = ctx.GetAuthIdentity();
                if (id is null) return ApiResults.Unauthorized("Kimlik yok.");
                try
                {
                    var sonuc = await repo.TasiAsync(istek, id.KullaniciId, id.MikroKullaniciAdi ?? id.KullaniciAdi, ct);
                    // A successful move is logged at warning level with the old and new codes, the
                    // five Etki values from the result and the caller's KullaniciAdi.
                    logger.LogWarning("Belge cari taşındı — {Tur} {Seri}/{Sira}: {Eski} → {Yeni} (cha {Cha}, sth {Sth}, sck {Sck}, sip {Sip}, app {App}) — {Kullanici}",
                        sonuc.Tur, sonuc.Seri, sonuc.Sira, sonuc.EskiCariKod, sonuc.YeniCariKod,
                        sonuc.Etki.CariHareket, sonuc.Etki.StokHareket, sonuc.Etki.Portfoy, sonuc.Etki.Siparis, sonuc.Etki.AppKopya, id.KullaniciAdi);
                    return Results.Json(sonuc);
                }
                catch (BelgeCariTasimaException ex) { return Results.Json(ErrorResponse.Of(ex.Message), statusCode: ex.HttpKodu); }
                catch (YetkiYokException ex) { return ApiResults.Forbidden(ex.Message); }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Belge cari taşınamadı — {Tur} {Seri}/{Sira}", istek.Tur, istek.Seri, istek.Sira);
                    return Results.Json(ErrorResponse.From("Belge taşınamadı.", ex, env), statusCode: 500);
                }
            });

        return app;
    }
}
