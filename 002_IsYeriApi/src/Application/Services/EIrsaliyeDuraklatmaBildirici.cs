/*
 * Sends a push notification to every user in the yonetici and mudur roles when the e-waybill queue
 * is paused. It loads recipients from the repository and builds the message body from the reason.
 * It sends one push per recipient and adds up the device deliveries reported back, then logs the
 * outcome. One recipient's failure does not stop the others. Caller cancellation and any other
 * failure both return 0 instead of throwing.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// e-İrsaliye kuyruğu duraklatıldığında yönetici ve müdürlere push bildirimi gönderir.
/// </summary>
public sealed class EIrsaliyeDuraklatmaBildirici(
    ISistemUyariAliciRepository aliciRepo,
    // Lazy — push göndericisi ilk kullanımda çözülür.
    System.Lazy<KullaniciPushGonderici> push,
    ILogger<EIrsaliyeDuraklatmaBildirici> logger)
{
    /// <summary>
    /// These roles are passed to the repository query and joined as "yonetici/mudur" in the
    /// no-recipient log.
    /// </summary>
    internal static readonly string[] HedefRoller = ["yonetici", "mudur"];

    /// <summary>Bildirim gönderir; başarılı cihaz teslimat sayısını döndürür (0 = hiç ulaşmadı).</summary>
    public async Task<int> HaberVerAsync(string neden, CancellationToken ct = default)
    {
        try
        {
            var alicilar = await aliciRepo.AlicilarAsync(HedefRoller, ct);
            // When no one is found, the method returns before push.Value is read, so the sender is
            // never resolved.
            if (alicilar.Count == 0)
            {
                // Alıcı yoksa durum loglanır.
                logger.LogWarning(
                    "e-İrsaliye kuyruğu duraklatıldı ama BİLDİRİLECEK KİMSE YOK (rol: {Roller}). Neden: {Neden}",
                    string.Join('/', HedefRoller), neden);
                return 0;
            }

            // The body and data are built once and reused for every recipient.
            var govde = EIrsaliyeDuraklatmaMetni.Govde(neden);
            var veri = new Dictionary<string, string> { ["neden"] = neden };

            var cihaz = 0;
            foreach (var alici in alicilar)
            {
                try
                {
                    // The first read of push.Value resolves the sender, and each call adds its
                    // delivered device count. For example, recipients with 2 and 1 devices give
                    // cihaz = 3.
                    cihaz += await push.Value.GonderAsync(alici.KullaniciId, "e-İrsaliye kuyruğu durdu", govde,
                        "eirsaliye_duraklatma", veri, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Bir kullanıcı başarısızsa diğerlerini engelleme.
                    logger.LogWarning(ex, "e-İrsaliye duraklatma bildirimi gönderilemedi — kullanici: {Kullanici} ({Rol})",
                        alici.Ad, alici.Rol);
                }
            }

            logger.LogWarning("e-İrsaliye duraklatma bildirimi: {Alici} kullanıcı, {Cihaz} cihaz. Neden: {Neden}",
                alicilar.Count, cihaz, neden);
            return cihaz;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception ex)
        {
            // Bildirim en iyi çaba ile gönderilir; hata çağırana yansıtılmaz.
            logger.LogError(ex, "e-İrsaliye duraklatma bildirimi başarısız. Neden: {Neden}", neden);
            return 0;
        }
    }
}
