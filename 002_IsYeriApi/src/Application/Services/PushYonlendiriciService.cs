/*
 * Sends a push notification through the channel that fits its token, and sends one notification to
 * every device registered for an app. A single send goes to WNS when the token is a WNS channel
 * URI; otherwise it goes to the HTTP v1 FCM client or the legacy FCM client, depending on
 * `_fcmKanal.RoleMu`. The constructor builds the FCM client that configuration selects right away
 * and leaves the other one lazy. The bulk send checks its input, loads the app's tokens and calls
 * the single send for each device. It records each outcome and returns totals, and one device
 * failing does not stop the loop.
 */
using Microsoft.Extensions.Logging;

using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Contracts.Notifications;
using IsYeriApi.Infrastructure.Messaging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Push token'ına göre gönderim yolunu seçer:
/// <list type="bullet">
///   <item><term>WNS</term><description>token bir WNS kanal URI'siyse. Önce denenir.</description></item>
///   <item><term>FCM (legacy)</term><description>Role anahtarı yoksa.</description></item>
///   <item><term>FCM (HTTP v1)</term><description>Role anahtarı varsa.</description></item>
/// </list>
/// Seçim çalışma anı yapılandırmasına göre yapılır.
/// </summary>
public sealed class PushYonlendiriciService : INotificationService
{
    /// <summary>
    /// Both FCM clients stay behind `Lazy` so that the one not selected is built only if something
    /// reads its `Value`.
    /// </summary>
    private readonly Lazy<FirebaseNotificationService> _firebase;
    private readonly Lazy<FcmRoleIstemcisi> _role;
    private readonly WnsNotificationService _wns;
    private readonly IDeviceTokenRepository _deviceTokenRepository;
    private readonly FcmKanalSaglayici _fcmKanal;
    private readonly ILogger<PushYonlendiriciService> _logger;

    public PushYonlendiriciService(
        Lazy<FirebaseNotificationService> firebase,
        Lazy<FcmRoleIstemcisi> role,
        WnsNotificationService wns,
        IDeviceTokenRepository deviceTokenRepository,
        FcmKanalSaglayici fcmKanal,
        ILogger<PushYonlendiriciService> logger)
    {
        _wns = wns;
        _deviceTokenRepository = deviceTokenRepository;
        _fcmKanal = fcmKanal;
        _logger = logger;
        // Kullanılacak taraf hemen kurulur; kullanılmayan taraf ilk erişime kadar bekler.
        _firebase = SimdiKur(firebase, simdi: !fcmKanal.RoleMu);
        _role = SimdiKur(role, simdi: fcmKanal.RoleMu);
    }

    /// <summary><paramref name="simdi"/> doğruysa Lazy değerini hemen üretir; kurulum hatası burada yutulur,
    /// değer istendiğinde yeniden fırlatılır.</summary>
    private static Lazy<T> SimdiKur<T>(Lazy<T> kol, bool simdi)
    {
        // When `simdi` is false the `Lazy` is returned untouched, so construction waits until
        // `SendAsync` reads it.
        if (simdi)
        {
            try { _ = kol.Value; }
            catch (Exception) { /* yapılandırma yoksa hata değer istendiğinde ortaya çıkar, burada değil */ }
        }
        return kol;
    }

    public Task<SendNotificationResponse> SendAsync(SendNotificationRequest request, CancellationToken cancellationToken = default)
    {
        // The WNS check comes before the FCM choice, so a WNS channel URI goes to WNS even when
        // the role key is configured.
        if (WnsKanalUri.Gecerli(request.Token))
            return _wns.SendAsync(request, cancellationToken);

        // `RoleMu` is read again on every send, so the chosen FCM client follows its current value
        // rather than the value seen in the constructor.
        return _fcmKanal.RoleMu
            ? _role.Value.SendAsync(request, cancellationToken)
            : _firebase.Value.SendAsync(request, cancellationToken);
    }

    public async Task<TopluBildirimSonucu> SendToAppAsync(TopluBildirimIstegi istek, string appId, IReadOnlyDictionary<string, string>? ekVeri = null, CancellationToken cancellationToken = default)
    {
        // Validation runs before the repository call, so a blank title or message never loads
        // tokens.
        if (string.IsNullOrWhiteSpace(istek.Baslik))
            throw new ArgumentException("Bildirim başlığı gerekli.", nameof(istek));
        if (string.IsNullOrWhiteSpace(istek.Mesaj))
            throw new ArgumentException("Bildirim mesajı gerekli.", nameof(istek));

        var cihazlar = await _deviceTokenRepository.GetTokensByAppAsync(appId, cancellationToken);
        var sonuclar = new List<TopluBildirimCihazSonucu>(cihazlar.Count);
        var basarili = 0;
        var temizlenen = 0;

        foreach (var cihaz in cihazlar)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // `ekVeri` is copied into a new dictionary for each device, so one sender's changes to
            // `Data` cannot reach the next device; null stays null.
            var gonderim = new SendNotificationRequest(
                istek.Baslik,
                istek.Mesaj,
                null,
                cihaz.Token,
                Type: istek.Tip,
                PlayStoreUrl: istek.PlayStoreUrl,
                Data: ekVeri is null ? null : new Dictionary<string, string>(ekVeri),
                AndroidChannelId: istek.KanalId,
                AppId: cihaz.AppId);

            try
            {
                var sonuc = await SendAsync(gonderim, cancellationToken);
                // A false `Success` gets a generic message, and the details stay in the server
                // log.
                if (sonuc.Success)
                {
                    basarili++;
                    sonuclar.Add(CihazSonucu(cihaz, basarili: true, hata: null));
                }
                else
                {
                    sonuclar.Add(CihazSonucu(cihaz, basarili: false, hata: "Gönderilmedi (bildirim kanalı; ayrıntı sunucu günlüğünde)."));
                }
            }
            catch (GecersizPushHedefiException ex)
            {
                // An invalid target is counted in `temizlenen` and also in the failure total,
                // because failures are computed as the count minus `basarili`.
                temizlenen++;
                sonuclar.Add(CihazSonucu(cihaz, basarili: false, hata: $"Geçersiz hedef (silindi): {ex.Message}"));
            }
            catch (Exception ex)
            {
                // Only the record id, user id and platform are logged, not the token itself.
                _logger.LogError(ex, "Toplu bildirim — cihaza gönderilemedi. tokenId: {TokenId}, kullaniciId: {KullaniciId}, platform: {Platform}",
                    cihaz.Id, cihaz.KullaniciId, cihaz.Platform);
                sonuclar.Add(CihazSonucu(cihaz, basarili: false, hata: ex.Message));
            }
        }

        // With 10 devices, 7 successes, 2 invalid targets and 1 other error, this logs 3 failed
        // and 2 cleaned.
        _logger.LogInformation("Toplu bildirim gönderildi — hedef: {Hedef}, cihaz: {Toplam}, başarılı: {Basarili}, başarısız: {Basarisiz}, temizlenen hedef: {Temizlenen}, başlık: {Baslik}",
            istek.HedefUygulama, cihazlar.Count, basarili, cihazlar.Count - basarili, temizlenen, istek.Baslik);

        return new TopluBildirimSonucu(
            istek.HedefUygulama,
            cihazlar.Count,
            basarili,
            cihazlar.Count - basarili,
            temizlenen,
            sonuclar);
    }

    /// <summary>
    /// Copies the device record's identifying fields into the result, so each entry can be traced
    /// to its user and device.
    /// </summary>
    private static TopluBildirimCihazSonucu CihazSonucu(DeviceTokenKaydi cihaz, bool basarili, string? hata)
        => new(cihaz.Id, cihaz.KullaniciId, cihaz.KullaniciAdi, cihaz.CihazAdi, cihaz.Platform, cihaz.AppId, basarili, hata);
}
