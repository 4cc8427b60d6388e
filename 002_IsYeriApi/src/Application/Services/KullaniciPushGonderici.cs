/*
 * Sends one push notification to each device token registered for a user and returns how many
 * sends succeeded. It loads the user's tokens from the token repository, builds a request per
 * token carrying that token's app id, and passes each request to the notification service in turn,
 * so a failure on one device does not stop the rest.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Notifications;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Belirli bir kullanıcının kayıtlı tüm cihaz token'larına push gönderir.
/// </summary>
public sealed class KullaniciPushGonderici
{
    private readonly IDeviceTokenRepository _deviceTokenRepo;
    private readonly INotificationService _notificationService;
    private readonly ILogger<KullaniciPushGonderici> _logger;

    public KullaniciPushGonderici(
        IDeviceTokenRepository deviceTokenRepo,
        INotificationService notificationService,
        ILogger<KullaniciPushGonderici> logger)
    {
        _deviceTokenRepo = deviceTokenRepo;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>Kullanıcının tüm token'larına push gönderir. Başarılı gönderim sayısını döner.</summary>
    public async Task<int> GonderAsync(
        int kullaniciId,
        string baslik,
        string govde,
        string tip,
        IReadOnlyDictionary<string, string>? veri = null,
        CancellationToken ct = default)
    {
        // Tokens are read once per call; an empty list returns 0 without calling the notification
        // service.
        var tokenlar = await _deviceTokenRepo.GetTokensByKullaniciAsync(kullaniciId, ct);
        if (tokenlar.Count == 0)
            return 0;

        var gonderilen = 0;
        foreach (var hedef in tokenlar)
        {
            try
            {
                // Each request gets its own copy of veri, so no two requests share the caller's
                // dictionary instance.
                var istek = new SendNotificationRequest(
                    Title: baslik,
                    Body: govde,
                    Topic: null,
                    Token: hedef.Token,
                    Type: tip,
                    Data: veri is null ? null : new Dictionary<string, string>(veri),
                    AppId: hedef.AppId);
                var sonuc = await _notificationService.SendAsync(istek, ct);
                // Only results with Success count: three tokens with one failed result and one
                // thrown exception return 1.
                if (sonuc.Success) gonderilen++;
            }
            catch (GecersizPushHedefiException)
            {
                // Geçersiz push hedefi; bu cihaza gönderim atlanır.
            }
            catch (Exception ex)
            {
                // Other exceptions are logged with the user id and type, and the loop continues
                // with the next token.
                _logger.LogWarning(ex, "Push hatası — kullaniciId: {K}, tip: {T}", kullaniciId, tip);
            }
        }

        return gonderilen;
    }
}
