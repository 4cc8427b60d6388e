/*
 * Sends one notification to one device token through an HTTP relay and always reports the outcome
 * as a SendNotificationResponse, except for argument errors, caller cancellation and a dead token.
 * SendAsync runs its checks in order: request validation, the topic short-circuit, credentials,
 * then the circuit breaker; only after these does it build and POST the request. YanitiIsleAsync
 * maps the reply to a result. FcmRoleDurumu is the shared state that holds the breaker, the
 * per-key log throttle and the once-per-process warnings. Systemic failures pass through Sistemik,
 * which opens the breaker for every later call in the process.
 */
namespace IsYeriApi.Infrastructure.Messaging;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Notifications;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Bildirimleri lisans sunucusundaki FCM rölesi üzerinden tek bir cihaz token'ına gönderir.
/// Kimlik olarak <c>Lisans:Kod</c> ve <c>Lisans:ApiAnahtari</c> kullanılır; topic gönderimi
/// desteklenmez.
/// <para>
/// Sistemik hatalarda (ağ, zaman aşımı, çözülemeyen gövde, eşlenmemiş HTTP hatası, tanınmayan
/// kimlik) <see cref="FcmRoleDurumu"/> devre kesicisi açılır. Geçersiz token cihaz tablosundan
/// silinir; reddedilen ya da geçici sonuçlarda token silinmez. Loglar tekilleştirilir.
/// </para>
/// </summary>
public sealed class FcmRoleIstemcisi(
    IHttpClientFactory httpClientFactory,
    IOptionsMonitor<LisansOptions> lisansOptions,
    IOptions<FirebaseOptions> firebaseOptions,
    IDeviceTokenRepository deviceTokenRepository,
    FcmRoleDurumu durum,
    ILogger<FcmRoleIstemcisi> logger)
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient, so any handler or settings registered under
    /// this name apply to every relay call.
    /// </summary>
    public const string HttpClientAdi = "caltavex-fcm-role";

    // Lisans:BaseUrl boşsa kullanılan röle kökü.
    internal const string VarsayilanTaban = "https://lisans.caltavex.example";

    /// <summary>
    /// The configured seconds are clamped to 3–30. For example, 0 gives 3 s, 45 gives 30 s and 10
    /// stays 10 s.
    /// </summary>
    internal static TimeSpan ZamanAsimi(FirebaseOptions ayar) =>
        TimeSpan.FromSeconds(Math.Clamp(ayar.RoleZamanAsimiSaniye, 3, 30));

    internal static string RoleAdresi(LisansOptions lisans, string yol)
    {
        var taban = string.IsNullOrWhiteSpace(lisans.BaseUrl) ? VarsayilanTaban : lisans.BaseUrl.Trim();
        return taban.TrimEnd('/') + "/" + yol;
    }

    /// <summary>
    /// Both values must be present and non-blank, and whitespace-only counts as missing. IstekKur
    /// relies on this check having passed before it calls Trim on them.
    /// </summary>
    internal static bool KimlikVar(LisansOptions lisans) =>
        !string.IsNullOrWhiteSpace(lisans.Kod) && !string.IsNullOrWhiteSpace(lisans.ApiAnahtari);

    /// <summary>Bildirimi röle üzerinden token'a gönderir; gönderilemezse <c>Sent=false</c> döner.</summary>
    public async Task<SendNotificationResponse> SendAsync(SendNotificationRequest request, CancellationToken ct = default)
    {
        // Missing title or body is a caller error, so it throws instead of returning a not-sent
        // response.
        if (string.IsNullOrWhiteSpace(request.Title))
        {
            throw new ArgumentException("Bildirim başlığı gerekli.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Body))
        {
            throw new ArgumentException("Bildirim mesajı gerekli.", nameof(request));
        }

        // NormalizeTopic strips any "/topics/" prefix and turns blanks into null, so only real
        // values take part in the either-or check.
        var topic = NormalizeTopic(request.Topic);
        var token = request.Token?.Trim();

        if (!string.IsNullOrWhiteSpace(topic) && !string.IsNullOrWhiteSpace(token))
        {
            throw new ArgumentException("Aynı bildirimde topic ve token birlikte gönderilemez.", nameof(request));
        }

        // With no token the method never calls the relay. The target falls back to DefaultTopic.
        // If both are null, the target string becomes just "topic:", because concatenation with
        // null yields the prefix alone.
        if (string.IsNullOrWhiteSpace(token))
        {
            // Röle topic desteklemiyor; topic bildirimi gönderilmeden döner.
            topic ??= NormalizeTopic(firebaseOptions.Value.DefaultTopic);
            // IlkKezMi makes this warning appear once per process, however many topic sends
            // follow.
            if (durum.IlkKezMi("topic"))
            {
                logger.LogWarning(
                    "Topic bildirimi gönderilmedi — FCM rölesi (etkin kanal: role) topic desteklemiyor. Hedef: {Topic}. Cihazlara tek tek gönderin.",
                    topic);
            }

            return new SendNotificationResponse(Success: false, string.Empty, Target: "topic:" + topic);
        }

        // CurrentValue is read on every call, so a change to the Lisans options takes effect
        // without a restart.
        var lisans = lisansOptions.CurrentValue;
        if (!KimlikVar(lisans))
        {
            if (durum.IlkKezMi("lisans_yok"))
            {
                logger.LogWarning(
                    "Bildirim KAPALI — FCM kanalı 'role' (ayar ya da lisans paneli) ama Lisans:Kod / Lisans:ApiAnahtari boş (ürün kurulumunda appsettings.Kurulum.json). Push gönderimi atlanacak, çağıran işlemler etkilenmeyecek.");
            }

            // Missing credentials return without opening the breaker, so the check repeats cheaply
            // on each call.
            return Gonderilmedi;
        }

        // While the breaker is open the call returns at once, with no request and no log.
        if (durum.DevreAcik())
        {
            return Gonderilmedi;
        }

        var istek = IstekKur(request, token, lisans);
        var adres = RoleAdresi(lisans, "fcm/gonder");
        var sure = ZamanAsimi(firebaseOptions.Value);

        // Zaman aşımı bu taraftaki bağlı iptal kaynağıyla uygulanır; çağıranın iptali yeniden fırlatılır.
        using var zamanAsimi = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels when either the caller cancels or the timeout elapses. The
        // catch filters below rely on ct to tell these two cases apart.
        zamanAsimi.CancelAfter(sure);

        try
        {
            var istemci = httpClientFactory.CreateClient(HttpClientAdi);
            using var yanit = await istemci.PostAsJsonAsync(adres, istek, LisansIstemcisi.JsonAyarlari, zamanAsimi.Token);
            // The timeout token limits body reading. The caller's token is passed separately so
            // that deleting a dead token is not cut short by the relay timeout.
            return await YanitiIsleAsync(yanit, request, token, zamanAsimi.Token, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This filter must come before the bare OperationCanceledException catch, so that a
            // caller's cancellation is rethrown and not turned into a timeout.
            throw;
        }
        catch (GecersizPushHedefiException)
        {
            // Rethrown explicitly so that the catch-all below does not turn a dead-token signal
            // into a systemic failure.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Çağıran iptal etmediyse zaman aşımıdır.
            return Sistemik("ZAMAN_ASIMI", $"{sure.TotalSeconds:0} sn içinde yanıt gelmedi");
        }
        catch (HttpRequestException ex)
        {
            // Network failures open the breaker through Sistemik.
            return Sistemik("AG_HATASI", ex.Message);
        }
        catch (JsonException ex)
        {
            // Covers malformed JSON in a 200 body, which Deserialize throws on in YanitiIsleAsync.
            return Sistemik("GOVDE_COZULEMEDI", ex.Message);
        }
        catch (Exception ex)
        {
            // Beklenmeyen hata da ana işlemi bozmaz.
            return Sistemik("BEKLENMEYEN", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The collapse id is taken from the APNs headers that ApnsAyari builds for request.Type. The
    /// Android channel defaults to "tekno_sales_default" when blank, and title, body and
    /// credentials are sent trimmed.
    /// </summary>
    internal static FcmRoleGonderIstegi IstekKur(SendNotificationRequest request, string token, LisansOptions lisans)
    {
        var apns = FirebaseNotificationService.ApnsAyari(request.Type);
        string? collapseId = null;
        if (apns.Headers is { } basliklar && basliklar.TryGetValue("apns-collapse-id", out var collapse))
        {
            collapseId = collapse;
        }

        var mesaj = new FcmRoleMesaj(
            token,
            request.Title.Trim(),
            request.Body.Trim(),
            FirebaseNotificationService.BuildData(request),
            string.IsNullOrWhiteSpace(request.AndroidChannelId) ? "tekno_sales_default" : request.AndroidChannelId.Trim(),
            apns.Aps?.ThreadId,
            collapseId);

        return new FcmRoleGonderIstegi(lisans.Kod.Trim(), lisans.ApiAnahtari.Trim(), mesaj);
    }

    private async Task<SendNotificationResponse> YanitiIsleAsync(
        HttpResponseMessage yanit, SendNotificationRequest request, string token, CancellationToken okumaCt, CancellationToken cagiranCt)
    {
        // The body is read once as a string, so both the success parse and HataOku work from the
        // same text.
        var govde = await yanit.Content.ReadAsStringAsync(okumaCt);

        if (yanit.StatusCode == HttpStatusCode.OK)
        {
            var tamam = JsonSerializer.Deserialize<FcmRoleGonderYaniti>(govde, LisansIstemcisi.JsonAyarlari);
            // A body of the JSON literal null deserializes to null without throwing, and is
            // treated as an unreadable body.
            if (tamam is null)
            {
                return Sistemik("GOVDE_COZULEMEDI", "boş yanıt gövdesi");
            }

            switch (tamam.Sonuc)
            {
                case "gonderildi":
                    logger.LogInformation(
                        "Bildirim gönderildi (röle) — hedef: token, başlık: {Title}, mesajId: {MessageId}",
                        request.Title,
                        tamam.MesajId);
                    return new SendNotificationResponse(Success: true, tamam.MesajId ?? string.Empty, Target: "token");
                // "olu" means the token is dead. Deletion is attempted with the caller's token,
                // and a failure is only logged; the exception below is still thrown, so the caller
                // always learns that the target is invalid.
                case "olu":
                    logger.LogWarning("Geçersiz FCM token (UNREGISTERED, röle) — DB'den siliniyor.");
                    try
                    {
                        await deviceTokenRepository.DeleteAsync(token, cagiranCt);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Geçersiz token DB'den silinemedi (röle)");
                    }

                    throw new GecersizPushHedefiException(
                        "FCM token geçersiz (UNREGISTERED, röle).",
                        innerException: null);
                // Rejected or temporary results are not systemic, so the breaker stays closed.
                // Logging is throttled per FcmKodu for LogAraligi.
                case "reddedildi":
                case "gecici":
                {
                    if (durum.LogYazilsinMi($"sonuc:{tamam.FcmKodu}", LogAraligi))
                    {
                        logger.LogWarning(
                            "Bildirim gönderilmedi (röle) — sonuç: {Sonuc}, FCM kodu: {FcmKodu}, mesaj: {Mesaj}. Token SİLİNMEDİ. (Aynı kod 10 dk içinde tekrar yazılmaz.)",
                            tamam.Sonuc,
                            Temizle(tamam.FcmKodu),
                            Temizle(tamam.Mesaj));
                    }

                    return Gonderilmedi;
                }
                default:
                    // Any unrecognised Sonuc, including a missing one, is treated as systemic and
                    // opens the breaker.
                    return Sistemik("GOVDE_COZULEMEDI", "tanınmayan sonuç: " + (tamam.Sonuc ?? "(yok)"));
            }
        }

        // HataOku never throws; an empty or non-JSON body simply yields null error details.
        var hata = HataOku(govde);
        switch ((int)yanit.StatusCode)
        {
            // 400 and 413 are not systemic: the breaker stays closed and the log is throttled per
            // status code.
            case 400: // istek reddi — cihaz değil, gönderici hatası; token silinmez
            case 413:
                if (durum.LogYazilsinMi("http:" + (int)yanit.StatusCode, LogAraligi))
                {
                    logger.LogWarning(
                        "Bildirim gönderilmedi — FCM rölesi isteği reddetti: HTTP {Durum} {Hata}: {Mesaj}. Başlık: {Title}. (Aynı kod 10 dk içinde tekrar yazılmaz.)",
                        (int)yanit.StatusCode,
                        Temizle(hata?.Hata),
                        Temizle(hata?.Mesaj),
                        request.Title);
                }

                return Gonderilmedi;
            // Only a 404 whose hata is "taninmadi" lands here. Any other 404 falls through to the
            // systemic default.
            case 404 when string.Equals(hata?.Hata, "taninmadi", StringComparison.Ordinal):
                if (durum.IlkKezMi("taninmadi"))
                {
                    logger.LogError(
                        "Bildirim KAPALI — Lisans:Kod/ApiAnahtari Worker'da tanınmadı (FCM rölesi 404 taninmadi). appsettings.Kurulum.json'daki Lisans değerlerini panelle karşılaştırın.");
                }

                // Kimlik Worker'da tanınmadı — devre açılır, her istekte yeniden denenmez.
                durum.DevreyiAc();
                return Gonderilmedi;
            default:
                // Diğer tüm HTTP hataları sistemik sayılır.
                var cs = hata?.Hata;
                // Example: status 503 with hata "x" gives the key "HTTP_503:x", and without hata
                // it gives "HTTP_503". Each distinct key gets its own log throttle.
                var anahtar = cs is { Length: > 0 } ? $"HTTP_{(int)yanit.StatusCode}:{cs}" : $"HTTP_{(int)yanit.StatusCode}";
                return Sistemik(anahtar, hata?.Mesaj ?? string.Empty);
        }
    }

    // Sistemik hata: devreyi açar, sebep başına aralıklı loglar.
    private SendNotificationResponse Sistemik(string anahtar, string detay)
    {
        // Opens the breaker on every call, even when the log is suppressed, so each new failure
        // restarts the 60-second window.
        durum.DevreyiAc();
        if (durum.LogYazilsinMi("sistemik:" + anahtar, LogAraligi))
        {
            logger.LogWarning(
                "Bildirim gönderilmedi — FCM rölesi kullanılamadı ({Sebep}: {Detay}). Röle {Sure} sn susturuldu (devre kesici); token SİLİNMEDİ, ana işlem etkilenmedi.",
                Temizle(anahtar),
                Temizle(detay),
                (int)FcmRoleDurumu.DevreSuresi.TotalSeconds);
        }

        return Gonderilmedi;
    }

    /// <summary>
    /// Returns null for blank or invalid JSON, so the error path can read fields with ?. without
    /// try blocks.
    /// </summary>
    private static FcmRoleHataYaniti? HataOku(string metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        try
        {
            return JsonSerializer.Deserialize<FcmRoleHataYaniti>(metin, LisansIstemcisi.JsonAyarlari);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Loga yazılacak metni 200 karakterle keser ve kontrol karakterlerini boşlukla değiştirir.
    /// </summary>
    internal static string Temizle(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        // Example: a 250-character text keeps its first 200 characters, and "a\nb" becomes "a b".
        // string.Create fills the result in place without an extra copy.
        var kesilmis = metin.Length > 200 ? metin[..200] : metin;
        return string.Create(kesilmis.Length, kesilmis, (hedef, kaynak) =>
        {
            for (var i = 0; i < kaynak.Length; i++)
            {
                hedef[i] = char.IsControl(kaynak[i]) ? ' ' : kaynak[i];
            }
        });
    }

    private static string? NormalizeTopic(string? topic)
    {
        topic = topic?.Trim();
        if (string.IsNullOrWhiteSpace(topic)) return null;
        // The 8 is the length of "/topics/", matched case-insensitively, so "/Topics/news" becomes
        // "news". "/topics/" alone returns an empty string, which the IsNullOrWhiteSpace checks in
        // SendAsync treat as no topic.
        return topic.StartsWith("/topics/", StringComparison.OrdinalIgnoreCase)
            ? topic[8..]
            : topic;
    }

    /// <summary>
    /// The 10-minute window that the "(10 dk)" note in the log messages refers to.
    /// </summary>
    internal static readonly TimeSpan LogAraligi = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A single shared not-sent result with target "token", returned by every path that skips or
    /// fails a token send without throwing.
    /// </summary>
    private static readonly SendNotificationResponse Gonderilmedi = new(Success: false, string.Empty, Target: "token");
}
