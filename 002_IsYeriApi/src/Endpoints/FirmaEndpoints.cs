/*
 * Registers four read-only GET routes: two company lists, one company's sorumluluk merkezleri, and
 * one merkez's movements. Each handler first runs an access gate and returns its result at once if
 * it is non-null, then calls IFirmaService and sends the result as JSON. Any other exception is
 * logged and returned as a 500 built by ErrorResponse.From. Two routes instead map
 * UnauthorizedAccessException to a 403 carrying its message. On the two list routes, the query's
 * kullaniciId is replaced by the authenticated identity's id when one exists.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Firma endpoint'leri — EskiSistem appFirma.cs + appSorumlulukMerkezi.cs portu.
/// GET /firmalar/tumu
/// GET /firmalar
/// GET /firmalar/{cariKod}/sorumluluk-merkezleri?hareketsizDahil=bool
/// GET /firmalar/{cariKod}/hareketler?srmrkKodu=string&amp;limit=int
/// </summary>
public static class FirmaEndpoints
{
    /// <summary>
    /// Returns the same builder so startup code can chain further Map calls.
    /// </summary>
    public static IEndpointRouteBuilder MapFirmaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/firmalar/tumu", async (
            int kullaniciId,
            HttpContext httpContext,
            IFirmaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Only the yonetici scope passes. A non-null result from RequireScope is the response
            // to send, and it ends the handler.
            if (httpContext.RequireScope("sales:yonetici") is { } halt) return halt;

            // Tüm firmalar listesi — genel web sayfasındaki "Firmalar" butonu
            var auth = httpContext.GetAuthIdentity();
            // Without an identity, the kullaniciId taken from the query string is used unchanged.
            if (auth != null) kullaniciId = auth.KullaniciId;

            try
            {
                var firmalar = await service.GetTumFirmalarAsync(kullaniciId);
                return Results.Json(firmalar);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denials from the service become a 403 with the exception message and are
                // not logged. This catch must come before the general one, or they would turn into
                // 500s.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 403);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Tüm firmalar alınamadı — kullaniciId: {KullaniciId}", kullaniciId);
                return Results.Json(
                    ErrorResponse.From("Firma listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        app.MapGet("/firmalar", async (
            int kullaniciId,
            HttpContext httpContext,
            IFirmaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Any one of the four listed scopes passes this gate. Narrowing the result by role is
            // left to the service.
            if (httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur",
                    "sales:depocu") is { } halt) return halt;

            // Yetki kapısı artık auth katmanında (RequireScope yalnız uygulamaya görünürlüğü denetler);
            // asıl plasiyer/müdür/yönetici/depocu ayrımı ve kapsamı FirmaService'te uygulanıyor (Teklif/Siparis
            // ile aynı desen). Şifresiz oturumlar (Scope=null) kısıtlanmaz (geri uyumluluk).
            // Kimlik bilgisi varsa kullaniciId ondan alınır ve istekteki değer geçersiz kılınır;
            // depocu tüm firmaları görür.
            bool depocu = false;
            var auth = httpContext.GetAuthIdentity();
            if (auth != null)
            {
                kullaniciId = auth.KullaniciId;
                // Only the exact scope string "sales:depocu" sets this flag, and only when an
                // identity is present.
                depocu = auth.Scope == "sales:depocu";
            }

            try
            {
                // A depocu gets the full list, the same call as /firmalar/tumu. Every other
                // caller, including one with no identity, gets GetFirmalarAsync filtered by its
                // id.
                var firmalar = depocu
                    ? await service.GetTumFirmalarAsync(kullaniciId)
                    : await service.GetFirmalarAsync(kullaniciId);
                return Results.Json(firmalar);
            }
            catch (Exception ex)
            {
                // This route has no UnauthorizedAccessException branch, so such an error from the
                // service ends up as a logged 500 rather than a 403.
                logger.LogError(ex, "Firmalar alınamadı — kullaniciId: {KullaniciId}", kullaniciId);
                return Results.Json(
                    ErrorResponse.From("Firma listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        app.MapGet("/firmalar/{cariKod}/sorumluluk-merkezleri", async (
            string cariKod,
            bool? hareketsizDahil,
            HttpContext httpContext,
            IFirmaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Access to this cari code is checked before any data is read. A non-null result ends
            // the request.
            if (httpContext.RequireCariAccess(scope, cariKod) is { } halt) return halt;
            try
            {
                // An omitted hareketsizDahil is treated as false.
                var liste = await service.GetSorumlulukMerkezleriAsync(cariKod, hareketsizDahil ?? false);
                return Results.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Şube listesi alınamadı — cariKod: {CariKod}", cariKod);
                return Results.Json(
                    ErrorResponse.From("Şube listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        app.MapGet("/firmalar/{cariKod}/hareketler", async (
            string cariKod,
            string srmrkKodu,
            int? limit,
            HttpContext httpContext,
            IFirmaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            if (httpContext.RequireCariAccess(scope, cariKod) is { } halt) return halt;
            // limit: verilmezse tüm hareketler (geriye dönük uyumluluk); verilirse son N hareket —
            // müşteri kartı "Son (15) Hareket" kısayolu (AppFirma.TopHareketGetir(Limit=15))
            try
            {
                // The limit goes to the service as given, so a missing value arrives as null
                // rather than a default number.
                var liste = await service.GetSorumlulukMerkeziHareketleriAsync(cariKod, srmrkKodu, limit);
                return Results.Json(liste);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Same mapping as on /firmalar/tumu: denials become a 403 without logging, and
                // anything else falls to the 500 branch below.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 403);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari hareketler alınamadı — cariKod: {CariKod}", cariKod);
                return Results.Json(
                    ErrorResponse.From("Cari hareket listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
