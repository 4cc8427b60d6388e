/*
 * Sends push notifications through Firebase Cloud Messaging, either to one device token or to a
 * topic, with Android and APNs settings attached. The constructor and every SendAsync call go
 * through BildirimHazir, which sets up the default Firebase app. If that setup fails, the send
 * returns an unsuccessful response instead of throwing. Each send then picks a Firebase app: the
 * default one, or a named per-app one that UygulamaCoz creates lazily under the same static lock
 * used for the default app. For token sends, an Unregistered error deletes the token and is
 * rethrown as GecersizPushHedefiException; other token errors are logged and rethrown unchanged.
 */
using System.Text;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Notifications;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

public sealed class FirebaseNotificationService
{
    /// <summary>
    /// Android channel used whenever the request leaves AndroidChannelId blank.
    /// </summary>
    internal const string VarsayilanAndroidKanalId = "tekno_sales_default";
    private readonly FirebaseOptions _options;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<FirebaseNotificationService> _logger;
    private readonly IDeviceTokenRepository? _deviceTokenRepository;
    // Firebase hazır değilken (kimlik dosyası yok/bozuk/yolu yanlış) uyarı yalnız İLK seferde yazılır;
    // bildirim gönderilemese de çağıran işlem bozulmaz.
    private static int _kimlikUyarisiBasildi;

    public FirebaseNotificationService(
        IOptions<FirebaseOptions> options,
        IHostEnvironment environment,
        IDeviceTokenRepository deviceTokenRepository,
        ILogger<FirebaseNotificationService> logger)
    {
        _options = options.Value;
        _environment = environment;
        _deviceTokenRepository = deviceTokenRepository;
        _logger = logger;

        // Tries to initialize early. A failure here is only logged, and because the warning flag
        // is static, only the first failure in the process produces a warning.
        BildirimHazir();
    }

    /// <summary>
    /// Types listed here get an apns-collapse-id header, so a newer iOS notification of the same
    /// type replaces the older one. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> CollapseEdilenTipler =
        new(StringComparer.OrdinalIgnoreCase) { "fiyatlama_bekleyen" };

    /// <summary>
    /// Static and shared by EnsureFirebaseApp and UygulamaCoz, so creation of the default app and
    /// of named apps is serialized across all instances.
    /// </summary>
    private static readonly object _firebaseInitLock = new();

    /// <summary>
    /// After one success, EnsureFirebaseApp returns immediately because DefaultInstance exists.
    /// While setup keeps failing, every call retries reading the credentials.
    /// </summary>
    private bool BildirimHazir()
    {
        try
        {
            EnsureFirebaseApp();
            return true;
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _kimlikUyarisiBasildi, 1) == 0)
                _logger.LogWarning(
                    "Bildirim KAPALI — Firebase servis hesabı yok ya da okunamadı: {Hata}. Push gönderimi atlanacak, çağıran işlemler etkilenmeyecek. Anahtar için: Firebase:ServiceAccountJsonPath.",
                    ex.Message);
            return false;
        }
    }

    public async Task<SendNotificationResponse> SendAsync(SendNotificationRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
            throw new ArgumentException("Bildirim başlığı gerekli.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.Body))
            throw new ArgumentException("Bildirim mesajı gerekli.", nameof(request));

        // Strips an optional "/topics/" prefix, so "/topics/news" and "news" target the same
        // topic.
        var topic = NormalizeTopic(request.Topic);
        var token = request.Token?.Trim();

        // A message has exactly one target. When the request gives neither a token nor a topic,
        // the configured DefaultTopic is used.
        if (!string.IsNullOrWhiteSpace(topic) && !string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Aynı bildirimde topic ve token birlikte gönderilemez.", nameof(request));

        if (string.IsNullOrWhiteSpace(topic) && string.IsNullOrWhiteSpace(token))
            topic = NormalizeTopic(_options.DefaultTopic);

        // When Firebase is not ready, the response reports the intended target: the token if
        // present, otherwise the topic, otherwise an empty string.
        if (!BildirimHazir())
            return new SendNotificationResponse(false, string.Empty, token ?? topic ?? string.Empty);

        // Title and body go into the data payload as well as the visible notification.
        var data = BuildData(request);
        var message = new Message
        {
            Topic        = string.IsNullOrWhiteSpace(token) ? topic : null,
            Token        = string.IsNullOrWhiteSpace(token) ? null : token,
            Data         = data,
            Notification = new Notification
            {
                Title = request.Title.Trim(),
                Body  = request.Body.Trim()
            },
            Android      = new AndroidConfig
            {
                Priority = Priority.High,
                Notification = new AndroidNotification
                {
                    ChannelId = string.IsNullOrWhiteSpace(request.AndroidChannelId)
                        ? VarsayilanAndroidKanalId
                        : request.AndroidChannelId!.Trim(),
                    Sound = "default",
                    EventTimestamp = DateTime.UtcNow
                }
            },
            Apns = ApnsAyari(request.Type)
        };

        try
        {
            // UygulamaCoz can throw InvalidOperationException for an unconfigured app. That
            // exception is not caught below and reaches the caller unchanged.
            var firebaseMessaging = FirebaseMessaging.GetMessaging(UygulamaCoz(request.AppId));
            var messageId = await firebaseMessaging.SendAsync(message, cancellationToken);

            // The log and the response only say "token" rather than the token value; for topic
            // sends they carry "topic:name".
            var target = string.IsNullOrWhiteSpace(token) ? $"topic:{topic}" : "token";
            _logger.LogInformation("Bildirim gönderildi — hedef: {Target}, başlık: {Title}, mesajId: {MessageId}",
                target, request.Title, messageId);

            return new SendNotificationResponse(true, messageId, target);
        }
        // Geçersiz token → DB'den sil ve caller'a bildir
        catch (FirebaseMessagingException ex) when (!string.IsNullOrWhiteSpace(token) && TokenSilinmeli(ex.MessagingErrorCode))
        {
            _logger.LogWarning(ex, "Geçersiz FCM token — DB'den siliniyor. Hata kodu: {Code}", ex.MessagingErrorCode);

            // A failed delete is only logged, so the caller still receives
            // GecersizPushHedefiException below.
            try
            {
                await _deviceTokenRepository!.DeleteAsync(token!, cancellationToken);
            }
            catch (Exception deleteEx)
            {
                _logger.LogError(deleteEx, "Geçersiz token DB'den silinemedi");
            }

            throw new GecersizPushHedefiException(
                $"FCM token geçersiz ({ex.MessagingErrorCode}).", ex);
        }
        // Diğer hatalarda token silinmez; kod + açıklama loglanıp hata caller'a iletilir.
        catch (FirebaseMessagingException ex) when (!string.IsNullOrWhiteSpace(token))
        {
            var aciklama = ex.MessagingErrorCode switch
            {
                MessagingErrorCode.InvalidArgument => " Bozuk token YA DA bozuk yük (FCM ayırt etmiyor).",
                MessagingErrorCode.SenderIdMismatch => " Yanlış proje/anahtar (yapılandırma hatamız).",
                _ => ""
            };
            _logger.LogWarning(ex, "FCM gönderimi başarısız — token SİLİNMEDİ. Kod: {Code}.{Aciklama}",
                ex.MessagingErrorCode, aciklama);
            throw;
        }
    }

    /// <summary>Bu FCM hata kodu, hedef token'ın artık geçersiz olduğu anlamına geliyorsa
    /// (Unregistered) token DB'den silinmeli.</summary>
    internal static bool TokenSilinmeli(MessagingErrorCode? kod) => kod == MessagingErrorCode.Unregistered;

    /// <summary>
    /// Example: tip " fiyatlama_bekleyen " is trimmed to "fiyatlama_bekleyen" and becomes the
    /// thread-id and the collapse header. Tip "siparis" gets only the thread-id. A blank tip gets
    /// neither.
    /// </summary>
    internal static ApnsConfig ApnsAyari(string? tip)
    {
        var threadId = tip?.Trim();
        if (string.IsNullOrEmpty(threadId))
            threadId = null;

        var aps = new Aps { Sound = "default", Badge = 1, ThreadId = threadId };

        var collapseId = threadId is not null && CollapseEdilenTipler.Contains(threadId)
            ? threadId
            : null;

        // The header is left out when the value exceeds 64 UTF-8 bytes, which is the APNs limit
        // for apns-collapse-id.
        if (collapseId is null || Encoding.UTF8.GetByteCount(collapseId) > 64)
            return new ApnsConfig { Aps = aps };

        return new ApnsConfig
        {
            Aps = aps,
            Headers = new Dictionary<string, string> { ["apns-collapse-id"] = collapseId }
        };
    }

    /// <summary>
    /// Builds a new dictionary, so the caller's Data is not modified. The keys type, playStoreUrl,
    /// title and body overwrite any entries with the same names in request.Data.
    /// </summary>
    internal static Dictionary<string, string> BuildData(SendNotificationRequest request)
    {
        var data = request.Data is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(request.Data);

        if (!string.IsNullOrWhiteSpace(request.Type))
            data["type"] = request.Type.Trim();

        if (!string.IsNullOrWhiteSpace(request.PlayStoreUrl))
            data["playStoreUrl"] = request.PlayStoreUrl.Trim();

        data["title"] = request.Title.Trim();
        data["body"] = request.Body.Trim();
        return data;
    }

    private void EnsureFirebaseApp()
    {
        // Double-checked: a fast check without the lock, then a second check inside the lock so
        // concurrent callers create the default app only once.
        if (FirebaseApp.DefaultInstance is not null)
            return;

        lock (_firebaseInitLock)
        {
            if (FirebaseApp.DefaultInstance is not null)
                return;

            var options = new AppOptions();

            if (!string.IsNullOrWhiteSpace(_options.ServiceAccountJsonPath))
            {
                var path = _options.ServiceAccountJsonPath!;
                // A relative path such as "keys/fb.json" is resolved against the content root
                // rather than the working directory.
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(_environment.ContentRootPath, path);

                options.Credential = CredentialFactory.FromFile<ServiceAccountCredential>(path).ToGoogleCredential();
            }
            else
            {
                // With no file configured, the default app falls back to Google application
                // default credentials.
                options.Credential = GoogleCredential.GetApplicationDefault();
            }

            if (!string.IsNullOrWhiteSpace(_options.ProjectId))
                options.ProjectId = _options.ProjectId;

            FirebaseApp.Create(options);
        }
    }

    /// <summary>
    /// Hedef uygulamanın kendi Firebase uygulamasını çözer. Varsayılan projeye yalnız
    /// VarsayilanaDuser uygun olduğunda düşülür; aksi hâlde appsettings eksiğidir ve
    /// gönderim yanlış projeden (SenderIdMismatch) yapılmaz.
    /// </summary>
    private FirebaseApp UygulamaCoz(string? appId)
    {
        if (_options.VarsayilanaDuser(appId))
            return FirebaseApp.DefaultInstance!;

        var proje = _options.Bul(appId);
        if (proje is null)
        {
            _logger.LogError(
                "Bildirim gönderilmedi — '{AppId}' için Firebase projesi tanımlı değil. " +
                "appsettings > Firebase:Apps altına servis hesabı ekleyin; varsayılan projeye düşmek yanlış projeden gönderim (SenderIdMismatch) demek olurdu.",
                appId);
            throw new InvalidOperationException($"'{appId}' uygulaması için Firebase projesi tanımlı değil (Firebase:Apps).");
        }

        // The instance name is the trimmed, lowercased appId, so "Shop " and "shop" share one
        // named Firebase app.
        var ad = appId!.Trim().ToLowerInvariant();
        var mevcut = FirebaseApp.GetInstance(ad);
        if (mevcut is not null)
            return mevcut;

        lock (_firebaseInitLock)
        {
            // Rechecked under the lock so two concurrent first sends for the same app do not both
            // create it.
            var yeniden = FirebaseApp.GetInstance(ad);
            if (yeniden is not null)
                return yeniden;

            var opt = new AppOptions();
            if (!string.IsNullOrWhiteSpace(proje.ServiceAccountJsonPath))
            {
                var yol = proje.ServiceAccountJsonPath!;
                if (!Path.IsPathRooted(yol))
                    yol = Path.Combine(_environment.ContentRootPath, yol);
                opt.Credential = CredentialFactory.FromFile<ServiceAccountCredential>(yol).ToGoogleCredential();
            }
            else
            {
                // Unlike the default app, a named app has no fallback to application default
                // credentials; a missing key file path is an error.
                throw new InvalidOperationException($"'{appId}' için Firebase:Apps altında ServiceAccountJsonPath boş.");
            }

            if (!string.IsNullOrWhiteSpace(proje.ProjectId))
                opt.ProjectId = proje.ProjectId;

            // A ProjectId left blank in options is taken from the service account file, as the log
            // text below reflects.
            var uygulama = FirebaseApp.Create(opt, ad);
            _logger.LogInformation("Firebase app kuruldu — app_id: {AppId}, proje: {ProjectId}", appId, string.IsNullOrWhiteSpace(proje.ProjectId) ? "(servis hesabından)" : proje.ProjectId);
            return uygulama;
        }
    }

    private static string? NormalizeTopic(string? topic)
    {
        topic = topic?.Trim();
        if (string.IsNullOrWhiteSpace(topic))
            return null;

        // "/topics/" is 8 characters long, so the slice removes exactly that prefix, matched
        // case-insensitively.
        return topic.StartsWith("/topics/", StringComparison.OrdinalIgnoreCase)
            ? topic[8..]
            : topic;
    }
}
