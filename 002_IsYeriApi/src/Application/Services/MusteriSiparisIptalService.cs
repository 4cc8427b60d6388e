/*
 * Closes a portal customer's chosen order lines through the repository, then notifies staff.
 * IptalEtAsync passes the lines, the user id, an audit name and the configured user number to
 * PortalKapatAsync. Only when some lines were closed does BildirAsync run, and any exception from
 * it is logged without undoing the close. BildirAsync loads the recipients once, then sends one
 * push per order to staff whose seller codes match the order's, logging when no device was
 * reached. The response carries only the count of closed lines.
 */
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.SiparisAksiyon;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Portal müşterisinin "siparişi iptal et" hizmeti. Seçilen sipariş satırları portalın Mikro kullanıcı
/// numarasıyla (Portal:MikroKullaniciNo) kapatılır. Kapatılan satır varsa ilgili satıcı koduna bağlı
/// personele bildirim gider. Bildirim hatası kapatmayı geri almaz, yalnız günlüğe yazılır.
/// </summary>
public sealed class MusteriSiparisIptalService : IMusteriSiparisIptalService
{
    private readonly ISiparisAksiyonRepository _aksiyonRepository;
    private readonly IPortalBildirimAliciRepository _bildirimRepository;
    /// <summary>
    /// Lazy, so the push sender is created only when a notification is actually sent.
    /// </summary>
    private readonly Lazy<KullaniciPushGonderici> _push;
    private readonly IOptions<PortalDavetOptions> _portalOptions;
    private readonly ILogger<MusteriSiparisIptalService> _logger;

    public MusteriSiparisIptalService(
        ISiparisAksiyonRepository aksiyonRepository,
        IPortalBildirimAliciRepository bildirimRepository,
        Lazy<KullaniciPushGonderici> push,
        IOptions<PortalDavetOptions> portalOptions,
        ILogger<MusteriSiparisIptalService> logger)
    {
        _aksiyonRepository = aksiyonRepository;
        _bildirimRepository = bildirimRepository;
        _push = push;
        _portalOptions = portalOptions;
        _logger = logger;
    }

    public async Task<MusteriSiparisIptalYanitDto> IptalEtAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar,
        int kullaniciId,
        string? kullaniciAdi,
        CancellationToken ct = default)
    {
        var kapatilan = await _aksiyonRepository.PortalKapatAsync(
            satirlar, kullaniciId, PortalIptalBildirimMetni.AuditAdi(kullaniciAdi),
            _portalOptions.Value.MikroKullaniciNo, ct);

        // With no closed lines no recipients are loaded and the response count is zero.
        if (kapatilan.Count > 0)
        {
            try
            {
                await BildirAsync(kapatilan, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Portal sipariş iptali BİLDİRİLEMEDİ — kullaniciId: {Kid}, satırlar: {Satirlar}. Kapatma yapıldı; personel haberdar DEĞİL.",
                    kullaniciId, Ozet(kapatilan));
            }
        }

        return new MusteriSiparisIptalYanitDto(kapatilan.Count);
    }

    /// <summary>
    /// Sipariş başına tek bildirim: çok kalemli siparişte her kalem için ayrı bildirim çıkmaz.
    /// Bildirim, siparişin satıcı koduyla eşleşen personelin cihazlarına gider.
    /// </summary>
    private async Task BildirAsync(IReadOnlyList<PortalKapatilanSatir> kapatilan, CancellationToken ct)
    {
        var alicilar = await _bildirimRepository.AlicilarAsync(ct);
        if (alicilar.Count == 0)
        {
            _logger.LogError("Portal sipariş iptali: bildirim alıcısı YOK (temsilci kodu tanımlı aktif plasiyer/yönetici bulunamadı). Satırlar: {Satirlar}",
                Ozet(kapatilan));
            return;
        }

        // Lines are grouped by series (null treated as empty) and sequence number, giving one
        // notification per order. The first line supplies the customer, item and document fields.
        // Example: three closed lines of order A-15 produce one message with kalemSayisi "3".
        foreach (var siparis in kapatilan.GroupBy(s => (s.Seri ?? string.Empty, s.Sira)))
        {
            var ilk = siparis.First();
            var govde = PortalIptalBildirimMetni.Govde(
                ilk.CariUnvan, siparis.Count(), ilk.StokAdi, ilk.AcikMiktar, ilk.BirimAdi, ilk.BelgeNo, ilk.Seri, ilk.Sira);
            var veri = new Dictionary<string, string>
            {
                ["seri"] = ilk.Seri ?? string.Empty,
                ["sira"] = ilk.Sira.ToString(),
                ["kalemSayisi"] = siparis.Count().ToString(),
            };
            var link = BildirimDerinBaglantilari.Teklif(ilk.Seri, ilk.Sira);
            // The link key is added only when the helper returns a link for this order.
            if (link != null) veri["link"] = link;

            // An order without a seller code matches nobody, so cihaz stays 0 and the error below
            // is logged. Seller codes are compared case-insensitively.
            IEnumerable<PortalBildirimAlicisi> hedefler = string.IsNullOrWhiteSpace(ilk.SaticiKodu)
                ? Enumerable.Empty<PortalBildirimAlicisi>()
                : alicilar.Where(a => a.SaticiKodlari.Any(k => string.Equals(k, ilk.SaticiKodu, StringComparison.OrdinalIgnoreCase)));
            var cihaz = 0;
            // Each GonderAsync result is summed, giving the device count across all matching
            // staff.
            foreach (var hedef in hedefler) cihaz += await _push.Value.GonderAsync(
                hedef.KullaniciId, "Müşteri sipariş iptal etti", govde, "portal_siparis_iptal", veri, ct);

            if (cihaz == 0) _logger.LogError(
                "Portal sipariş iptali: {Seri}-{Sira} için HİÇBİR cihaza bildirim gitmedi (satıcı kodu: '{Satici}', eşleşen personel: {Adet}). Müşteri: {Cari}",
                ilk.Seri, ilk.Sira, ilk.SaticiKodu, hedefler.Count(), ilk.CariUnvan);
        }
    }

    /// <summary>
    /// Formats each line as series-sequence/line number followed by its stock code, for the log
    /// messages above.
    /// </summary>
    private static string Ozet(IReadOnlyList<PortalKapatilanSatir> satirlar) =>
        string.Join(", ", satirlar.Select(s => $"{s.Seri}-{s.Sira}/{s.SatirNo} {s.StokKodu}"));
}
