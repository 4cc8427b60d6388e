/*
 * Serves four per-user notification routes: three GET lists and a POST that marks notifications as
 * read. Every handler follows the same order: check the allowed scopes, require an identity, and,
 * for the two role-filtered lists, turn the caller's scope into a BildirimFiltreScope. The work is
 * then passed to IBildirimService with the request's abort token. A cancellation caused by the
 * client's own disconnect returns 499. Any other exception is logged with the user id and returns
 * 500 with an ErrorResponse. The service only ever receives the user id from the authenticated
 * identity, never from request input.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Bildirim;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Kullanıcıya özel bildirim uçları: onay, tahsilat çek/senet ve kağıt bitirme listeleri ile
/// bildirimlerin okundu olarak işaretlenmesi. Liste kapsamı kullanıcının rolüne göre belirlenir.
/// </summary>
public static class BildirimEndpoints
{
    public static IEndpointRouteBuilder MapBildirimEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/bildirimler/onaylar", async (HttpContext httpContext, IBildirimService service,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            // Four scopes may read approval notifications.
            var authError = httpContext.RequireScope(
                "sales:yonetici",
                "sales:plasiyer",
                "sales:mudur",
                "sales:depocu");
            if (authError is not null) return authError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: StatusCodes.Status401Unauthorized);

            // The filter comes from the caller's own scope. Yonetici, gelistirici, muhasebeci and
            // depocu get Tumu, mudur gets Mudur, and plasiyer or any unlisted value falls back to
            // Kendi. For example, a sales:depocu caller gets Tumu and a sales:plasiyer caller gets
            // Kendi.
            var scope = identity.Scope switch
            {
                "sales:yonetici" => BildirimFiltreScope.Tumu,
                "sales:gelistirici" => BildirimFiltreScope.Tumu,
                "sales:muhasebeci" => BildirimFiltreScope.Tumu,
                "sales:depocu" => BildirimFiltreScope.Tumu,
                "sales:mudur" => BildirimFiltreScope.Mudur,
                "sales:plasiyer" => BildirimFiltreScope.Kendi,
                _ => BildirimFiltreScope.Kendi
            };

            try
            {
                // Passing RequestAborted lets the service stop its work when the client
                // disconnects.
                var sonuc = await service.GetOnaylariAsync(scope, identity.KullaniciId, httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                // The when filter limits this to cancellations triggered by the client's abort. An
                // OperationCanceledException from any other source goes to the generic branch and
                // is logged as a 500.
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                // The resolved filter is logged next to the user id, so a failure can be tied to
                // the scope it ran under.
                logger.LogError(ex, "Onay bildirim listesi alınamadı — kullanıcı: {Kid}, scope: {Scope}", identity.KullaniciId, scope);
                return Results.Json(ErrorResponse.From("Onay bildirim listesi alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        app.MapGet("/bildirimler/tahsilat-cek-senet", async (HttpContext httpContext, IBildirimService service,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            // Only yonetici and mudur may read the cheque/bond collection list.
            var authError = httpContext.RequireScope(
                "sales:yonetici",
                "sales:mudur");
            if (authError is not null) return authError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: StatusCodes.Status401Unauthorized);

            // Unlike the approvals list, the fallback here is Mudur rather than Kendi. So any
            // scope not listed, including one that got past the check above, is filtered as Mudur.
            var scope = identity.Scope switch
            {
                "sales:yonetici" => BildirimFiltreScope.Tumu,
                "sales:gelistirici" => BildirimFiltreScope.Tumu,
                "sales:muhasebeci" => BildirimFiltreScope.Tumu,
                "sales:mudur" => BildirimFiltreScope.Mudur,
                _ => BildirimFiltreScope.Mudur
            };

            try
            {
                var sonuc = await service.GetTahsilatCekSenetAsync(scope, identity.KullaniciId, httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Tahsilat çek/senet bildirim listesi alınamadı — kullanıcı: {Kid}, scope: {Scope}", identity.KullaniciId, scope);
                return Results.Json(ErrorResponse.From("Tahsilat çek/senet bildirim listesi alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        app.MapGet("/bildirimler/kagit-bitti", async (HttpContext httpContext, IBildirimService service,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            // This list is limited to the gelistirici scope. It takes no scope filter, and the
            // service receives only the user id.
            var authError = httpContext.RequireScope("sales:gelistirici");
            if (authError is not null) return authError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: StatusCodes.Status401Unauthorized);

            try
            {
                var sonuc = await service.GetKagitBittiAsync(identity.KullaniciId, httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kağıt bitirme bildirim listesi alınamadı — kullanıcı: {Kid}", identity.KullaniciId);
                return Results.Json(ErrorResponse.From("Kağıt bitirme bildirim listesi alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        app.MapPost("/bildirimler/okundu", async (BildirimOkunduRequest request, HttpContext httpContext,
            IBildirimService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var authError = httpContext.RequireScope(
                "sales:yonetici",
                "sales:plasiyer",
                "sales:mudur",
                "sales:depocu");
            if (authError is not null) return authError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(ErrorResponse.Of("Bu işlem için kullanıcı oturumu gerekiyor."), statusCode: StatusCodes.Status401Unauthorized);

            // The null-conditional covers a missing body as well as a missing Tipi. Either way the
            // type defaults to "siparis_onay", so a body of {} marks that type.
            var tipi = request?.Tipi ?? "siparis_onay";
            try
            {
                // Only notifications of the given type for the caller's own user id are marked.
                await service.MarkOkunduAsync(identity.KullaniciId, tipi, httpContext.RequestAborted);
                // The response echoes the type actually used, so the caller can see when the
                // default was applied.
                return Results.Ok(new { ok = true, tipi });
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bildirim okundu işaretlenemedi — kullanıcı: {Kid}, tipi: {Tipi}", identity.KullaniciId, tipi);
                return Results.Json(ErrorResponse.From("Bildirim okundu işaretlenemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        return app;
    }
}
