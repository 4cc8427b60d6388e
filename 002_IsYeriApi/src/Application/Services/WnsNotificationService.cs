using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Notifications;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// WNS kanalına (Windows cihazı) toast bildirimi gönderir. Belirteç <c>Wns:TenantId</c> kiracısının
/// Microsoft kimlik platformu belirteç adresinden istemci kimliğiyle alınır ve süresi dolana dek
/// saklanır. Süresi geçmiş kanal (404/410) cihaz tablosundan silinir ve
/// <see cref="GecersizPushHedefiException"/> ile bildirilir; ayar eksikse gönderim yapılmaz, başarısız
/// yanıt döner.
/// </summary>
public sealed class WnsNotificationService
{
    private readonly WnsOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IDeviceTokenRepository _deviceTokenRepository;
    private readonly ILogger<WnsNotificationService> _logger;

    // Belirteç süreçte tek; süresinden bir dakika önce yenilenir.
    private static readonly SemaphoreSlim _belirtecKilidi = new(1, 1);
    private static string? _belirtec;
    private static DateTime _belirtecBitisUtc;

    public WnsNotificationService(
        IOptions<WnsOptions> options,
        IHttpClientFactory httpClientFactory,
        IDeviceTokenRepository deviceTokenRepository,
        ILogger<WnsNotificationService> logger)
    {
        _options = options.Value;
        _httpClientFactory = httpClientFactory;
        _deviceTokenRepository = deviceTokenRepository;
        _logger = logger;
    }

    public async Task<SendNotificationResponse> SendAsync(SendNotificationRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.Title))
            throw new ArgumentException("Bildirim başlığı gerekli.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Body))
            throw new ArgumentException("Bildirim mesajı gerekli.", nameof(request));

        // The token is checked before the configuration, so an invalid token throws even when WNS
        // is not configured.
        var kanal = WnsKanalUri.Coz(request.Token ?? string.Empty)
            ?? throw new ArgumentException("Token bir WNS kanal adresi değil.", nameof(request));
        var token = request.Token!.Trim();

        // Missing settings return a failure without throwing.
        if (!_options.Yapilandirildi)
        {
            _logger.LogWarning("WNS bildirimi gönderilmedi — Wns:TenantId / ClientId / ClientSecret eksik.");
            return new SendNotificationResponse(false, string.Empty, "wns");
        }

        var istemci = _httpClientFactory.CreateClient();
        var yanit = await GonderAsync(istemci, kanal, request, yenile: false, cancellationToken);
        // 401 belirtecin geçersizleştiği anlamına gelir: bir kez yeni belirteçle denenir.
        if (yanit.StatusCode == HttpStatusCode.Unauthorized)
        {
            yanit.Dispose();
            // The retry forces a new token. A second 401 falls through to the generic failure
            // below.
            yanit = await GonderAsync(istemci, kanal, request, yenile: true, cancellationToken);
        }
        // Disposes whichever response was kept last.
        using var _ = yanit;

        if (yanit.IsSuccessStatusCode)
        {
            var mesajId = yanit.Headers.TryGetValues("X-WNS-Msg-ID", out var degerler) ? degerler.FirstOrDefault() ?? string.Empty : string.Empty;
            _logger.LogInformation("WNS bildirimi gönderildi — başlık: {Title}, mesajId: {MessageId}", request.Title, mesajId);
            return new SendNotificationResponse(true, mesajId, "wns");
        }

        // Kanalın süresi dolmuş ya da uygulama kaldırılmış: token silinir, çağırana bildirilir.
        if (yanit.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            _logger.LogWarning("Geçersiz WNS kanalı — DB'den siliniyor. HTTP {Kod}", (int)yanit.StatusCode);
            try
            {
                // Deletes the trimmed token. A failed delete is only logged, and the exception
                // below is still thrown.
                await _deviceTokenRepository.DeleteAsync(token, cancellationToken);
            }
            catch (Exception deleteEx)
            {
                _logger.LogError(deleteEx, "Geçersiz WNS kanalı DB'den silinemedi");
            }
            throw new GecersizPushHedefiException($"WNS kanalı geçersiz (HTTP {(int)yanit.StatusCode}).");
        }

        _logger.LogWarning("WNS gönderimi başarısız — HTTP {Kod}, hata: {Hata}", (int)yanit.StatusCode,
            yanit.Headers.TryGetValues("X-WNS-Error-Description", out var hata) ? hata.FirstOrDefault() : null);
        return new SendNotificationResponse(false, string.Empty, "wns");
    }

    private async Task<HttpResponseMessage> GonderAsync(
        HttpClient istemci, Uri kanal, SendNotificationRequest request, bool yenile, CancellationToken ct)
    {
        var belirtec = await BelirtecAsync(istemci, yenile, ct);
        using var istek = new HttpRequestMessage(HttpMethod.Post, kanal)
        {
            Content = new StringContent(ToastXml(request), Encoding.UTF8, "text/xml"),
        };
        istek.Headers.Authorization = new AuthenticationHeaderValue("Bearer", belirtec);
        istek.Headers.Add("X-WNS-Type", "wns/toast");
        return await istemci.SendAsync(istek, ct);
    }

    private async Task<string> BelirtecAsync(HttpClient istemci, bool yenile, CancellationToken ct)
    {
        // Callers are serialized, so concurrent sends with a valid cached token do not each fetch
        // a new one.
        await _belirtecKilidi.WaitAsync(ct);
        try
        {
            // The cache is used only when no refresh is forced and the expiry has not passed. A
            // forced refresh always fetches.
            if (!yenile && _belirtec is not null && DateTime.UtcNow < _belirtecBitisUtc)
                return _belirtec;

            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _options.ClientId,
                ["client_secret"] = _options.ClientSecret,
                ["scope"] = "https://wns.windows.com/.default",
            });
            var adres = $"https://login.microsoftonline.com/{Uri.EscapeDataString(_options.TenantId.Trim())}/oauth2/v2.0/token";
            using var yanit = await istemci.PostAsync(adres, form, ct);
            // A token endpoint failure throws here and is not caught by SendAsync.
            yanit.EnsureSuccessStatusCode();
            using var json = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
            _belirtec = json.RootElement.GetProperty("access_token").GetString()
                ?? throw new InvalidOperationException("WNS belirteç yanıtında access_token yok.");
            // If expires_in is missing or not an int, 3600 seconds is assumed.
            var sure = json.RootElement.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var sn) ? sn : 3600;
            // 60 seconds of margin: 3600 gives 3540 seconds of caching. Values of 60 or less give
            // 0, so the next call fetches again.
            _belirtecBitisUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, sure - 60));
            return _belirtec;
        }
        finally
        {
            _belirtecKilidi.Release();
        }
    }

    /// <summary>
    /// Başlık ve gövdeli toast; FCM'deki veri anahtarları launch argümanına sorgu dizisi olarak
    /// taşınır ("type=message&amp;konusmaId=5").
    /// </summary>
    internal static string ToastXml(SendNotificationRequest request)
    {
        var veri = FirebaseNotificationService.BuildData(request);
        // Each key and value is percent-escaped first, so '&' and '=' inside data cannot split
        // pairs.
        var launch = string.Join("&", veri.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        // SecurityElement.Escape escapes < > & " and ', which keeps the attribute and the text
        // nodes well formed.
        return $"<toast launch=\"{SecurityElement.Escape(launch)}\"><visual><binding template=\"ToastGeneric\">"
            + $"<text>{SecurityElement.Escape(request.Title.Trim())}</text><text>{SecurityElement.Escape(request.Body.Trim())}</text>"
            + "</binding></visual></toast>";
    }
}
