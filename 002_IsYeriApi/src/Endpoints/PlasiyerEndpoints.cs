/*
 * Registers four minimal API routes for salesperson collection and sales reporting on the route
 * builder. The three GET routes share one pattern: they check the caller's scope, narrow the user
 * filter for identities without full access, validate the date range, then call IPlasiyerService
 * and return its result as JSON. Any exception becomes a 500 built by ErrorResponse.From. The POST
 * route saves monthly targets and is limited to the single manager scope, with its own input
 * checks before the upsert.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Plasiyer mali raporlama — minimum API rotaları.
/// </summary>
public static class PlasiyerEndpoints
{
    public static void MapPlasiyerEndpoints(this IEndpointRouteBuilder app)
    {
        // Each route runs its checks in a fixed order: scope first, then the user override, then
        // the dates, then the service call.
        var g = app.MapGet("/plasiyer/tahsilat-raporu", async (DateTime baslangic, DateTime bitis, string? kullaniciAdi,
            HttpContext httpContext, IPlasiyerService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // A non-null result from RequireScope ends the handler and is returned as is; null
            // means the scope check passed.
            if (httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur") is { } unauth)
                return unauth;
            // When an identity is present but lacks full access, the kullaniciAdi sent in the
            // query is discarded and replaced by the name looked up for that identity's
            // KullaniciId. For example, a restricted caller sending another user's name still gets
            // data for their own name. When GetAuthIdentity returns null, the query value stays
            // unchanged. The lookup runs before the date check, so it also happens for requests
            // that are later rejected.
            if (httpContext.GetAuthIdentity() is { } identity && !identity.HasFullAccess())
                kullaniciAdi = await scope.GetKullaniciAdiAsync(identity.KullaniciId);
            // Tarih doğrulama
            if (bitis < baslangic)
                return Results.Json(Common.ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."), statusCode: 400);

            // Only a strictly earlier end date is rejected, so a range where both dates are equal
            // gets through.
            try
            {
                // kullaniciAdi may still be null here, and it is passed through to the service as
                // null.
                var data = await service.GetTahsilatRaporuAsync(baslangic, bitis, kullaniciAdi);
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                // This logs the name after any override, not necessarily the one the caller sent.
                logger.LogError(ex, "Tahsilat raporu alınamadı — kullaniciAdi: {KullaniciAdi}", kullaniciAdi);
                return Results.Json(Common.ErrorResponse.From("Rapor alınırken hata oluştu.", ex, env), statusCode: 500);
            }
        });
        // Produces only adds response-type metadata for a 200 JSON list and has no effect on what
        // the handler returns.
        g.Produces<IReadOnlyList<Contracts.Plasiyer.PlasiyerTahsilatRaporuDto>>();


        // plasiyerKodu is a non-nullable query parameter, so the framework handles a missing value
        // before the handler runs. The blank check below also rejects empty and whitespace-only
        // values.
        var g1 = app.MapGet("/plasiyer/tahsilat-raporu/satislar", async (DateTime baslangic, DateTime bitis,
            string plasiyerKodu, string? kullaniciAdi,
            HttpContext httpContext, IPlasiyerService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur") is { } unauth)
                return unauth;
            if (httpContext.GetAuthIdentity() is { } identity && !identity.HasFullAccess())
                kullaniciAdi = await scope.GetKullaniciAdiAsync(identity.KullaniciId);
            // Tarih doğrulama
            if (bitis < baslangic)
                return Results.Json(Common.ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."), statusCode: 400);

            // Parametre doğrulama
            if (string.IsNullOrWhiteSpace(plasiyerKodu))
                return Results.Json(Common.ErrorResponse.Of("plasiyerKodu gerekli."), statusCode: 400);

            try
            {
                var data = await service.GetSatisFaturalariAsync(baslangic, bitis, plasiyerKodu, kullaniciAdi);
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plasiyer satış faturaları alınamadı — plasiyer: {Plasiyer}", plasiyerKodu);
                return Results.Json(Common.ErrorResponse.From("Satış faturaları alınırken hata oluştu.", ex, env), statusCode: 500);
            }
        });
        g1.Produces<IReadOnlyList<Contracts.Plasiyer.PlasiyerSatisFaturaDto>>();

        // tur is optional, unlike plasiyerKodu.
        var g2 = app.MapGet("/plasiyer/tahsilat-raporu/tahsilatlar", async (DateTime baslangic, DateTime bitis,
            string plasiyerKodu, string? tur, string? kullaniciAdi,
            HttpContext httpContext, IPlasiyerService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur") is { } unauth)
                return unauth;
            if (httpContext.GetAuthIdentity() is { } identity && !identity.HasFullAccess())
                kullaniciAdi = await scope.GetKullaniciAdiAsync(identity.KullaniciId);
            // Tarih doğrulama
            if (bitis < baslangic)
                return Results.Json(Common.ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."), statusCode: 400);

            // Parametre doğrulama
            if (string.IsNullOrWhiteSpace(plasiyerKodu))
                return Results.Json(Common.ErrorResponse.Of("plasiyerKodu gerekli."), statusCode: 400);

            try
            {
                // A missing tur is sent to the service as an empty string, never as null.
                var data = await service.GetTahsilatMakbuzlariAsync(baslangic, bitis, plasiyerKodu, tur ?? "", kullaniciAdi);
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plasiyer tahsilat makbuzları alınamadı — plasiyer: {Plasiyer}, tur: {Tur}", plasiyerKodu, tur);
                return Results.Json(Common.ErrorResponse.From("Tahsilat makbuzları alınırken hata oluştu.", ex, env), statusCode: 500);
            }
        });
        g2.Produces<IReadOnlyList<Contracts.Plasiyer.PlasiyerTahsilatMakbuzDto>>();

        // ── Aylık Hedef kaydı (yalnızca yönetici) ──

        app.MapPost("/plasiyer/hedef", async (Contracts.Plasiyer.PlasiyerHedefUpsertRequest request,
            HttpContext httpContext, IPlasiyerService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // No user-name override applies here, because only the manager scope is accepted.
            if (httpContext.RequireScope("sales:yonetici") is { } unauth)
                return unauth;
            // Validasyon
            if (request.Ay is < 1 or > 12)
                return Results.Json(Common.ErrorResponse.Of("Ay 1-12 arasında olmalıdır."), statusCode: 400);

            // Both bounds are inclusive: 2000 and 2099 are accepted, while 1999 and 2100 are
            // rejected.
            if (request.Yil is < 2000 or > 2099)
                return Results.Json(Common.ErrorResponse.Of("Geçersiz yıl."), statusCode: 400);

            // Both a null list and an empty list are rejected, so the count in the success message
            // is always at least one.
            if (request.Hedefler == null || request.Hedefler.Count == 0)
                return Results.Json(Common.ErrorResponse.Of("En az bir plasiyer hedefi girilmelidir."), statusCode: 400);

            // One blank code rejects the whole request. Repeated codes are not checked here.
            if (request.Hedefler.Any(h => string.IsNullOrWhiteSpace(h.PlasiyerKodu)))
                return Results.Json(Common.ErrorResponse.Of("Plasiyer kodu boş olamaz."), statusCode: 400);

            try
            {
                await service.UpsertHedefAsync(request);
                // The count is the number of Hedefler entries in the request; for example, two
                // entries produce a message that starts with "2 plasiyer için".
                return Results.Json(new { success = true, message = $"{request.Hedefler.Count} plasiyer için {request.Ay}/{request.Yil} hedefleri kaydedildi." });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Plasiyer hedefi kaydedilemedi — {Ay}/{Yil}", request.Ay, request.Yil);
                return Results.Json(Common.ErrorResponse.From("Hedef kaydedilirken hata oluştu.", ex, env), statusCode: 500);
            }
        });
    }
}
