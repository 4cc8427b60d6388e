/*
 * Registers a rate-limited admin POST endpoint that sends a notification, either for the request
 * as given or once per device token stored for a user. The handler checks the caller's scope first
 * and stops there on failure. With a user id it loads that user's tokens and sends one copy per
 * device, collecting every response into a list. Argument errors become 400 responses and any
 * other exception is logged and becomes a 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Notifications;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Bildirim endpoint'leri — MapPost extension metodu olarak tanımlanır.
/// </summary>
public static class NotificationEndpoints
{
    /// <summary>
    /// Bildirim endpoint'lerini uygulamaya kaydeder.
    /// </summary>
    public static IEndpointRouteBuilder MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        // POST /admin/notifications/send → sadece geliştirici scope'una açık
        app.MapPost("/admin/notifications/send", async (
            SendNotificationRequest request,
            HttpContext httpContext,
            INotificationService service,
            IDeviceTokenRepository tokenRepo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken cancellationToken) =>
        {
            // Yetki kontrolü
            var authErr = httpContext.RequireScope("sales:gelistirici");
            // A non-null result means the scope check failed, and that result is returned
            // unchanged.
            if (authErr != null) return authErr;

            try
            {
                // KullaniciId verilmişse ilgili kullanıcının tüm cihazlarına gönder
                if (request.KullaniciId.HasValue)
                {
                    var hedefler = await tokenRepo.GetTokensByKullaniciAsync(request.KullaniciId.Value, cancellationToken);
                    // No registered device gives 400 with no send attempted, and the body
                    // carries ok = false.
                    if (hedefler.Count == 0)
                        return Results.BadRequest(new { ok = false, error = "Kullanıcıya ait kayıtlı cihaz yok." });

                    var sonuclar = new List<SendNotificationResponse>();

                    foreach (var hedef in hedefler)
                    {
                        // The copy swaps in this device's Token and AppId and clears KullaniciId,
                        // so each send targets one device. Example: a user with three tokens gives
                        // three sends and a JSON array of three responses.
                        var cihazRequest = request with
                        {
                            Token = hedef.Token,
                            KullaniciId = null,
                            AppId = hedef.AppId
                        };
                        // Sends run one after another; an exception on any device skips the rest
                        // and discards the collected responses.
                        sonuclar.Add(await service.SendAsync(cihazRequest, cancellationToken));
                    }

                    return Results.Json(sonuclar);
                }

                var response = await service.SendAsync(request, cancellationToken);
                return Results.Json(response);
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(ErrorResponse.Of(ex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bildirim gönderilemedi");
                return Results.Json(
                    ErrorResponse.From("Bildirim gönderilemedi.", ex, env),
                    statusCode: 500);
            }
        })
        .RequireRateLimiting("notifications");

        // Returning the builder lets callers chain further mappings.
        return app;
    }
}
