/*
 * Sends a push notification about a card payment made on the portal to the staff whose seller
 * codes match the seller code on the payment's summary. BildirAsync is the public entry point and
 * wraps GonderAsync, so neither a failure nor a cancellation reaches the caller. GonderAsync loads
 * the summary by order id, selects recipients, builds the body text and a data payload, sends once
 * per recipient and logs the summed result.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Portalda kartla yapılan ödemenin bildirimini üretir: carinin temsilci
/// koduna eşleşen personelin cihazlarına push gönderir.
/// </summary>
public sealed class PortalKartOdemeBildirimService : IPortalKartOdemeBildirimi
{
    private readonly IPosRepository _posRepository;
    private readonly IPortalBildirimAliciRepository _aliciRepository;
    /// <summary>
    /// Lazy, so the push sender is only constructed when the send loop reaches its first recipient;
    /// with no matching staff, Value is never read.
    /// </summary>
    private readonly Lazy<KullaniciPushGonderici> _push;
    private readonly ILogger<PortalKartOdemeBildirimService> _logger;

    public PortalKartOdemeBildirimService(
        IPosRepository posRepository,
        IPortalBildirimAliciRepository aliciRepository,
        Lazy<KullaniciPushGonderici> push,
        ILogger<PortalKartOdemeBildirimService> logger)
    {
        _posRepository = posRepository;
        _aliciRepository = aliciRepository;
        _push = push;
        _logger = logger;
    }

    public async Task BildirAsync(string orderId, CancellationToken ct = default)
    {
        try
        {
            await GonderAsync(orderId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Logged as information only when the caller's own token was cancelled; a cancellation
            // from any other source falls to the general catch below.
            _logger.LogInformation(
                "Portal kart ödemesi bildirimi iptal edildi (istek/servis sonlandı) — order={OrderId}",
                orderId);
        }
        catch (Exception ex)
        {
            // Every other exception stops here, so the caller never sees a failure from this
            // notification.
            _logger.LogError(ex,
                "Portal kart ödemesi BİLDİRİLEMEDİ — order={OrderId}. Tahsilat etkilenmedi, plasiyer haberdar DEĞİL.",
                orderId);
        }
    }

    private async Task GonderAsync(string orderId, CancellationToken ct)
    {
        var ozet = await _posRepository.PortalKartOdemeOzetiAsync(orderId, ct);
        // A missing summary ends quietly with no log entry, unlike the missing seller code case
        // below.
        if (ozet is null)
            return;

        if (string.IsNullOrWhiteSpace(ozet.SaticiKodu))
        {
            _logger.LogWarning(
                "Portal kart ödemesi bildirilemedi — carinin temsilci kodu YOK (order={OrderId}, cari={Cari}).",
                orderId, ozet.CariKod);
            return;
        }

        var alicilar = await _aliciRepository.AlicilarAsync(ct);
        // The comparison is ordinal and ignores case, so a payment code "ab12" matches a recipient
        // holding "AB12"; a recipient with several matching codes is still selected once.
        var hedefler = alicilar
            .Where(a => a.SaticiKodlari.Any(k =>
                string.Equals(k, ozet.SaticiKodu, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var govde = PortalKartBildirimMetni.Govde(
            ozet.Baslik, ozet.Tutar,
            ozet.Taksit, ozet.MakbuzSeri, ozet.MakbuzSira);

        var veri = new Dictionary<string, string>
        {
            ["cariKod"] = ozet.CariKod,
            ["orderId"] = orderId,
        };
        // The receipt link and numbers are added only when the summary has a receipt sequence
        // number; the series falls back to an empty string because payload values must be strings.
        if (ozet.MakbuzSira is { } mSira)
        {
            veri["link"] = BildirimDerinBaglantilari.MakbuzPdf(
                ozet.CariKod, 1, mSira, ozet.MakbuzSeri);
            veri["sira"] = mSira.ToString();
            veri["seri"] = ozet.MakbuzSeri ?? string.Empty;
        }

        var toplamCihaz = 0;
        foreach (var alici in hedefler)
        {
            toplamCihaz += await _push.Value.GonderAsync(
                alici.KullaniciId,
                "Müşteri kart geçti",
                govde,
                "portal_kart_odemesi",
                veri, ct);
        }
        // Zero covers both cases: no matching staff, and matching staff whose devices were not
        // reached; the warning logs the match count so the two can be told apart.
        if (toplamCihaz == 0)
        {
            _logger.LogWarning(
                "Portal kart ödemesi: order={OrderId} için hiçbir cihaza bildirim gitmedi (satıcı kodu: '{Satici}', eşleşen personel: {Adet}). Müşteri: {Cari}",
                orderId, ozet.SaticiKodu, hedefler.Count, ozet.Baslik);
        }
        else
        {
            _logger.LogInformation(
                "Portal kart ödemesi bildirildi — order={OrderId} personel={Adet} cihaz={Cihaz}",
                orderId, hedefler.Count, toplamCihaz);
        }
    }
}
