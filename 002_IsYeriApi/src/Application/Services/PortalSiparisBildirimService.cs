/*
 * Sends a new customer order push to the staff whose seller codes match the seller code of the
 * order document identified by series and sequence number. BildirAsync wraps GonderAsync, so no
 * exception or cancellation reaches the caller. GonderAsync reads the document summary and filters
 * recipients. It then builds the body from the summary plus the grand total supplied by the
 * caller, attaches a deep link when one can be built, and sends once per recipient.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Portal sipariş akışından çıkan "yeni müşteri siparişi" bildirimi:
/// evrağın satıcı koduna eşleşen personelin cihazlarına push gönderir.
/// </summary>
public sealed class PortalSiparisBildirimService : IPortalSiparisBildirimi
{
    private readonly ITeklifRepository _teklifRepository;
    private readonly IPortalBildirimAliciRepository _aliciRepository;
    /// <summary>
    /// Lazy, so the push sender is created only when at least one matching recipient is reached in
    /// the send loop.
    /// </summary>
    private readonly Lazy<KullaniciPushGonderici> _push;
    private readonly ILogger<PortalSiparisBildirimService> _logger;

    public PortalSiparisBildirimService(
        ITeklifRepository teklifRepository,
        IPortalBildirimAliciRepository aliciRepository,
        Lazy<KullaniciPushGonderici> push,
        ILogger<PortalSiparisBildirimService> logger)
    {
        _teklifRepository = teklifRepository;
        _aliciRepository = aliciRepository;
        _push = push;
        _logger = logger;
    }

    public async Task BildirAsync(
        string seri, int sira, decimal genelToplam, CancellationToken ct = default)
    {
        try
        {
            await GonderAsync(seri, sira, genelToplam, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // İptal olağan son: hata sayılmaz.
            _logger.LogInformation(
                "Portal sipariş bildirimi iptal edildi (istek/servis sonlandı) — {Seri}-{Sira}",
                seri, sira);
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, so the caller carries on as if the notification
            // had gone out.
            _logger.LogError(ex,
                "Portal siparişi BİLDİRİLEMEDİ — {Seri}-{Sira}. Evrak yazıldı, personel haberdar DEĞİL.",
                seri, sira);
        }
    }

    private async Task GonderAsync(string seri, int sira, decimal genelToplam, CancellationToken ct)
    {
        var ozet = await _teklifRepository.PortalSiparisOzetiAsync(seri, sira, ct);
        // Unlike the card payment notification, a missing summary is logged here as a warning.
        if (ozet is null)
        {
            _logger.LogWarning(
                "Portal sipariş bildirimi: evrak özeti okunamadı — {Seri}-{Sira}",
                seri, sira);
            return;
        }

        if (string.IsNullOrWhiteSpace(ozet.SaticiKodu))
        {
            _logger.LogWarning(
                "Portal siparişi bildirilemedi — evrağın satıcı kodu YOK ({Seri}-{Sira}, cari={Cari}).",
                seri, sira, ozet.CariKod);
            return;
        }

        var alicilar = await _aliciRepository.AlicilarAsync(ct);
        // Ordinal, case-insensitive match against any of a recipient's seller codes; "ab12" on the
        // document matches "AB12" on the recipient.
        var hedefler = alicilar
            .Where(a => a.SaticiKodlari.Any(k =>
                string.Equals(k, ozet.SaticiKodu, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // genelToplam comes from the caller rather than the summary, so the body shows the total
        // the caller computed.
        var govde = PortalSiparisBildirimMetni.Govde(
            ozet.Baslik, ozet.KalemSayisi, ozet.StokAdi,
            ozet.Miktar, ozet.BirimAdi, genelToplam, ozet.BelgeNo,
            seri, sira);

        // Numeric values are converted with ToString() because the payload dictionary only holds
        // strings.
        var veri = new Dictionary<string, string>
        {
            ["seri"] = seri,
            ["sira"] = sira.ToString(),
            ["cariKod"] = ozet.CariKod,
            ["kalemSayisi"] = ozet.KalemSayisi.ToString(),
        };
        var link = BildirimDerinBaglantilari.Teklif(seri, sira);
        // Teklif may return null; in that case the payload simply has no link key.
        if (link is not null)
            veri["link"] = link;

        var toplamCihaz = 0;
        foreach (var alici in hedefler)
        {
            toplamCihaz += await _push.Value.GonderAsync(
                alici.KullaniciId,
                "Müşteri sipariş verdi",
                govde,
                "portal_siparis_olusturuldu",
                veri, ct);
        }

        // A zero total means either no matching staff or no device reached; the warning includes
        // the match count to tell these apart.
        if (toplamCihaz == 0)
        {
            _logger.LogWarning(
                "Portal siparişi: {Seri}-{Sira} için hiçbir cihaza bildirim gitmedi (satıcı kodu: '{Satici}', eşleşen personel: {Adet}). Müşteri: {Cari}",
                seri, sira, ozet.SaticiKodu, hedefler.Count, ozet.Baslik);
        }
        else
        {
            _logger.LogInformation(
                "Portal siparişi bildirildi — {Seri}-{Sira} personel={Adet} cihaz={Cihaz}",
                seri, sira, hedefler.Count, toplamCihaz);
        }

    }
}
