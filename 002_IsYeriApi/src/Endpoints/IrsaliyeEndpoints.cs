/*
 * Registers five minimal-API routes for delivery notes: list, line items, create, edit and cancel.
 * Each handler first calls RequireScope with the sales roles, then reads the auth identity and
 * decides whether the caller is unrestricted (full access or the depocu scope) or must be narrowed
 * by representative codes or by cari and salesperson ownership through IAuthScopeService. The data
 * work is done by IIrsaliyeService, and the handlers turn its results and exceptions into HTTP
 * responses. The three write routes also require a Mikro user number on the identity and pass it
 * to the service.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Satış yöneticisi ve plasiyer için irsaliye uçları.
/// Kapsam kontrolü <see cref="Application.Interfaces.IAuthScopeService"/>.
/// </summary>
public static class IrsaliyeEndpoints
{
    /// <summary>
    /// Roles accepted by RequireScope on every route here. The per-record checks below treat depocu
    /// as unrestricted by comparing the scope string directly, so a role added to this array gets
    /// route access but is still narrowed unless those comparisons also name it.
    /// </summary>
    private static readonly string[] SatisRolleri = ["sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu"];

    /// <summary>
    /// Maps all routes on the given builder and returns the same builder so registration calls can
    /// be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapIrsaliyeEndpoints(this IEndpointRouteBuilder app)
    {
        // GET /irsaliyeler?baslangic=YYYY-MM-DD&durum=X
        app.MapGet("/irsaliyeler", async (DateTime? baslangic, string? durum,
                                       HttpContext httpContext,
                                       Application.Interfaces.IIrsaliyeService service,
                                       Application.Interfaces.IAuthScopeService scope,
                                       ILogger<Program> logger,
                                       IHostEnvironment env) =>
        {
            // A non-null result is returned at once, so no identity lookup or service call runs
            // for a caller outside these roles.
            var scopeErr = httpContext.RequireScope(SatisRolleri);
            if (scopeErr is not null) return scopeErr;

            // Stays null for full-access and depocu callers, and also when no identity is found.
            // In those cases the service receives null instead of a representative code list;
            // otherwise it receives the caller's codes from the scope service.
            string? temsilciler = null;
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !identity.HasFullAccess() && identity.Scope != "sales:depocu")
                temsilciler = await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            // An omitted start date defaults to three calendar months before today in server local
            // time; AddMonths clamps the day, so a request on the 31st of a month can resolve to
            // the 30th or earlier.
            var effectiveBaslangic = baslangic ?? DateTime.Today.AddMonths(-3);
            try
            {
                var result = await service.GetListeAsync(temsilciler, effectiveBaslangic, durum);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                // The effective start date is logged rather than the raw query value, so a
                // defaulted request still shows which window failed.
                logger.LogError(ex, "İrsaliye listesi alınamadı — baslangic: {Baslangic}, durum: {Durum}", effectiveBaslangic, durum);
                // Failures are reported with status 500, and the response body is built by
                // ErrorResponse.From from the exception and the host environment.
                return Results.Json(ErrorResponse.From("İrsaliye listesi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<List<IrsaliyeDto>>(200);

        // GET /irsaliyeler/{sira}/kalemler
        app.MapGet("/irsaliyeler/{sira:int}/kalemler", async (int sira,
                                                           HttpContext httpContext,
                                                           Application.Interfaces.IIrsaliyeService service,
                                                           Application.Interfaces.IAuthScopeService scope,
                                                           ILogger<Program> logger,
                                                           IHostEnvironment env) =>
        {
            var scopeErr = httpContext.RequireScope(SatisRolleri);
            if (scopeErr is not null) return scopeErr;

            // Restricted callers must pass an ownership check before any line items are read;
            // unrestricted callers skip straight to the query.
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !identity.HasFullAccess() && identity.Scope != "sales:depocu")
            {
                // An unknown number gives a restricted caller 404 before any access decision is
                // made, not 403.
                var sahiplik = await service.GetSahiplikAsync(sira);
                if (sahiplik is null)
                    return Results.NotFound(ErrorResponse.Of("İrsaliye bulunamadı."));
                // The cari check decides first, and the salesperson check runs only when it fails
                // and a salesperson code exists. For example, CariKod null and SaticiKodu set
                // leaves the decision to the plasiyer check alone. With both codes null, access is
                // denied.
                bool allowed = sahiplik.CariKod is not null && await scope.CanAccessCariAsync(sahiplik.CariKod, identity);
                if (!allowed && sahiplik.SaticiKodu is not null)
                    allowed = await scope.CanAccessPlasiyerAsync(sahiplik.SaticiKodu, identity);
                if (!allowed)
                    return ApiResults.ScopeDenied();
            }

            try
            {
                // For unrestricted callers this null check is the only existence check, because
                // they never reach GetSahiplikAsync.
                var result = await service.GetKalemlerAsync(sira);
                if (result is null)
                    return Results.NotFound(ErrorResponse.Of("İrsaliye bulunamadı."));
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İrsaliye kalemleri alınamadı — sira: {Sira}", sira);
                return Results.Json(ErrorResponse.From("İrsaliye kalemleri alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IrsaliyeKalemlerResponseDto>(200);

        // POST /irsaliyeler — yeni irsaliye oluşturur
        app.MapPost("/irsaliyeler", async (IrsaliyeOlusturRequest request,
                                           HttpContext httpContext,
                                           Application.Interfaces.IIrsaliyeService service,
                                           Application.Interfaces.IAuthScopeService scope,
                                           ILogger<Program> logger,
                                           IHostEnvironment env) =>
        {
            var scopeErr = httpContext.RequireScope(SatisRolleri);
            if (scopeErr is not null) return scopeErr;

            var identity = httpContext.GetAuthIdentity();
            // Rejects both a missing identity and an identity without a Mikro number; the later
            // MikroKullaniciNo.Value depends on this guard.
            if (identity?.MikroKullaniciNo is null)
                return Results.Json(new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; irsaliye oluşturamazsınız." }, statusCode: 403);

            // Tam erişim veya depocu scope'u kapsam kontrolünü atlar (mevcut politika).
            bool isFullAccess = identity.HasFullAccess() || identity.Scope == "sales:depocu";
            // Restricted callers are checked only against the cari code in the request body.
            if (!isFullAccess && !await scope.CanAccessCariAsync(request.CariKod, identity))
                return ApiResults.ScopeDenied("Bu cari sizin kapsamınızda değil.");

            try
            {
                // Falls back to the application user name when no Mikro user name is mapped.
                string username = identity.MikroKullaniciAdi ?? identity.KullaniciAdi;
                var result = await service.OlusturAsync(request, identity.MikroKullaniciNo.Value, username, identity.KullaniciId);
                return Results.Json(result);
            }
            catch (GecersizIrsaliyeException ex)
            {
                // Validation failures from the service return 400 with their own message and are
                // not logged; any other exception is logged and returned as 500.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İrsaliye oluşturulamadı — cari: {Cari}", request.CariKod);
                return Results.Json(ErrorResponse.From("İrsaliye oluşturulamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IrsaliyeOlusturResponse>(200);

        // PUT /irsaliyeler/{sira} — mevcut irsaliyeyi düzenler
        app.MapPut("/irsaliyeler/{sira:int}", async (int sira, IrsaliyeOlusturRequest request,
                                                     HttpContext httpContext,
                                                     Application.Interfaces.IIrsaliyeService service,
                                                     Application.Interfaces.IAuthScopeService scope,
                                                     ILogger<Program> logger,
                                                     IHostEnvironment env) =>
        {
            var scopeErr = httpContext.RequireScope(SatisRolleri);
            if (scopeErr is not null) return scopeErr;

            var identity = httpContext.GetAuthIdentity();
            if (identity?.MikroKullaniciNo is null)
                return Results.Json(new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; düzenleyemezsiniz." }, statusCode: 403);

            bool tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";
            // Unlike create, edit makes no access check here. The service receives the full-access
            // flag and the representative codes and signals a refusal with YetkiYokException.
            string? temsilciler = tamErisim ? null : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            try
            {
                string username = identity.MikroKullaniciAdi ?? identity.KullaniciAdi;
                var result = await service.DuzenleAsync(sira, request, identity.MikroKullaniciNo.Value, username, identity.KullaniciId, tamErisim, temsilciler);
                return Results.Json(result);
            }
            catch (YetkiYokException ex)
            {
                // The 403 body is built inline, with the same error and message shape as the
                // missing-Mikro-user response.
                return Results.Json(new { error = true, message = ex.Message }, statusCode: 403);
            }
            catch (GecersizIrsaliyeException ex)
            {
                // The specific exception types must be caught before Exception, because C# rejects
                // a catch clause that an earlier, more general clause already covers.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İrsaliye düzenlenemedi — sira: {Sira}", sira);
                return Results.Json(ErrorResponse.From("İrsaliye düzenlenemedi.", ex, env), statusCode: 500);
            }
        })
        .Produces<IrsaliyeOlusturResponse>(200);

        // POST /irsaliyeler/{sira}/iptal — irsaliyeyi iptal eder
        app.MapPost("/irsaliyeler/{sira:int}/iptal", async (int sira,
                                                              HttpContext httpContext,
                                                              Application.Interfaces.IIrsaliyeService service,
                                                              Application.Interfaces.IAuthScopeService scope,
                                                              ILogger<Program> logger,
                                                              IHostEnvironment env) =>
        {
            var scopeErr = httpContext.RequireScope(SatisRolleri);
            if (scopeErr is not null) return scopeErr;

            var identity = httpContext.GetAuthIdentity();
            if (identity?.MikroKullaniciNo is null)
                return Results.Json(new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; iptal edemezsiniz." }, statusCode: 403);

            bool tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";
            // Cancel follows the same pattern as edit: only the service decides whether this
            // caller may cancel the note.
            string? temsilciler = tamErisim ? null : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            try
            {
                await service.IptalAsync(sira, identity.MikroKullaniciNo.Value, identity.KullaniciId, tamErisim, temsilciler);
                // Success echoes the cancelled number, because IptalAsync returns no payload.
                return Results.Json(new { ok = true, sira });
            }
            catch (YetkiYokException ex)
            {
                return Results.Json(new { error = true, message = ex.Message }, statusCode: 403);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İrsaliye iptal edilemedi — sira: {Sira}", sira);
                return Results.Json(ErrorResponse.From("İrsaliye iptal edilemedi.", ex, env), statusCode: 500);
            }
        });

        // Returning the builder lets the caller chain further route registrations.
        return app;
    }
}
