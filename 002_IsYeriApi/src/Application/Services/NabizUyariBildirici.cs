/*
 * Sends a pulse alert as a push notification to each user the recipient repository returns for the
 * target roles, and returns how many devices were reached. HaberVerAsync fetches the recipients
 * once, builds one shared data payload, then sends to each recipient in turn. A recipient's
 * failure, other than cancellation, is logged and the loop goes on. Cancellation requested through
 * the token, or any other failure, returns 0 rather than throwing.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// Sistem Nabzı bir uyarı açtığında sisteme yetkiyle bakan kişilere push
/// bildirimi gönderen katman.
///
/// Kapsam bilerek dar: yalnız rol=gelistirici kullanıcılar.
/// Bir alıcıya gönderim hatası log'lanır, öbür alıcılara gönderim sürer.
public sealed class NabizUyariBildirici
{
    /// Uyarının bildirildiği roller.
    internal static readonly string[] HedefRoller = ["gelistirici"];

    private readonly ISistemUyariAliciRepository _alicilar;
    /// <summary>
    /// Lazy, so the push sender is only resolved when at least one recipient exists; the
    /// zero-recipient path returns before touching Value.
    /// </summary>
    private readonly Lazy<KullaniciPushGonderici> _push;
    private readonly ILogger<NabizUyariBildirici> _logger;

    public NabizUyariBildirici(
        ISistemUyariAliciRepository aliciRepo,
        Lazy<KullaniciPushGonderici> push,
        ILogger<NabizUyariBildirici> logger)
    {
        _alicilar = aliciRepo;
        _push = push;
        _logger = logger;
    }

    /// Bildirimin gittiği cihaz sayısı (ölçüm/log için; çağıran buna göre karar vermez).
    public async Task<int> HaberVerAsync(NabizUyarisi uyari, CancellationToken ct = default)
    {
        try
        {
            var alicilar = await _alicilar.AlicilarAsync(HedefRoller, ct);
            if (alicilar.Count == 0)
            {
                // Kimse bilgilendirilmedi — Warning.
                _logger.LogWarning(
                    "Nabız uyarısı '{Kod}' açıldı ama BİLDİRİLECEK KİMSE YOK (rol: {Roller}). Detay: {Detay}",
                    uyari.Kod, string.Join('/', HedefRoller), uyari.Detay);
                // Zero here means nobody was eligible, which is logged as a warning; it is the
                // same value the failure paths return.
                return 0;
            }

            // Built once and passed unchanged to every recipient's send.
            var veri = new Dictionary<string, string>
            {
                ["kod"] = uyari.Kod,
                ["detay"] = uyari.Detay,
                ["parmakIzi"] = uyari.ParmakIzi,
            };

            int cihaz = 0;
            foreach (var alici in alicilar)
            {
                try
                {
                    // Adds whatever GonderAsync returns, so the total is a sum over recipients:
                    // for example 2, then a throw, then 1 gives 3, because a throwing send adds
                    // nothing.
                    cihaz += await _push.Value.GonderAsync(
                        alici.KullaniciId, uyari.Baslik, uyari.Detay, "nabiz_uyari", veri, ct);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Bir alıcının kendi hatası öbürlerinin bildirimini durdurmasın.
                    _logger.LogWarning(e, "Nabız uyarısı bildirimi gönderilemedi — kullanici: {Kullanici} ({Rol})",
                        alici.Ad, alici.Rol);
                }
            }
            _logger.LogWarning("Nabız uyarısı bildirildi: {Kod} — {Alici} kullanıcı, {Cihaz} cihaz. {Detay}",
                uyari.Kod, alicilar.Count, cihaz, uyari.Detay);
            return cihaz;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token returns silently; an OperationCanceledException
            // while the token is not cancelled falls through to the general handler and is logged
            // as an error.
            return 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Nabız uyarısı bildirimi başarısız. Kod: {Kod}", uyari.Kod);
            return 0;
        }
    }
}
