/*
 * Applies a developer-account command from the panel. It checks the command id's format and waits
 * while the setup wizard is open. It then verifies the signature over user name, password hash and
 * time against a key list, applies the account through the repository and reports a result code
 * back through the license client. Every path past the id and wizard checks sends one report,
 * including signature failures and repository errors. The exception is caller cancellation, which
 * is rethrown. Paths that return null send no report.
 */
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Lisans;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Panelin geliştirici hesabı emrini imza doğrulamasından sonra uygulayan
/// motor. Emir imzalı <c>SifreHash</c> + <c>Emir</c> kimliğiyle gelir; burası
/// imzayı doğrular, geçerliyse hesabı depo üzerinden uygular ve sonucu
/// panele raporlar.
/// </summary>
public sealed class GelistiriciHesapEmri
{
    // Emir kimliği loga basılmadan önce biçimi sınırlanır.
    private static readonly Regex EmirDeseni =
        new("^[A-Za-z0-9-]{1,40}$", RegexOptions.Compiled);

    private readonly IGelistiriciHesabiRepository depo;
    private readonly LisansIstemcisi istemci;
    private readonly ILogger<GelistiriciHesapEmri> logger;
    private readonly KurulumService? kurulum;
    /// <summary>
    /// Keys used for signature verification; the public constructor takes them from
    /// GelistiriciHesabi.AcikAnahtarlar, while the internal one lets a different list be supplied.
    /// </summary>
    private readonly IReadOnlyList<string> anahtarlar;

    public GelistiriciHesapEmri(
        IGelistiriciHesabiRepository depo,
        LisansIstemcisi istemci,
        ILogger<GelistiriciHesapEmri> logger,
        KurulumService? kurulum = null)
        : this(depo, istemci, logger, kurulum, GelistiriciHesabi.AcikAnahtarlar)
    {
    }

    internal GelistiriciHesapEmri(
        IGelistiriciHesabiRepository depo,
        LisansIstemcisi istemci,
        ILogger<GelistiriciHesapEmri> logger,
        KurulumService? kurulum,
        IReadOnlyList<string> anahtarlar)
    {
        this.depo = depo;
        this.istemci = istemci;
        this.logger = logger;
        this.kurulum = kurulum;
        this.anahtarlar = anahtarlar;
    }

    /// <summary>
    /// Emri uygular ve sonuç kodunu döndürür. Emir kimliği yok ya da biçimsizse
    /// <c>null</c>. Uygulama hatası istisna yaymaz; sonuç "hata" olarak panele
    /// bildirilir.
    /// </summary>
    public async Task<string?> UygulaAsync(
        LisansGelistiriciEmri? emir, CancellationToken ct = default)
    {
        var emirKimligi = emir?.Emir;
        // A null command, a null id, or an id that is not 1 to 40 letters, digits and hyphens
        // yields null without a report; a warning is logged only when a command object was
        // present.
        if (emirKimligi is null || !EmirDeseni.IsMatch(emirKimligi))
        {
            if (emir is not null)
                logger.LogWarning("Geliştirici hesabı emri yok sayıldı: emir kimliği biçimsiz");
            return null;
        }

        // Kurulum sihirbazı bitmemişken emir uygulanmaz ve sonuç bildirilmez.
        if (kurulum?.SihirbazAcik() == true)
        {
            logger.LogInformation(
                "Geliştirici hesabı emri {Emir} bekletildi: kurulum sihirbazı henüz bitmedi",
                emirKimligi);
            return null;
        }

        string sonuc;

        // İmzalı emir özeti (kullanıcı adı + SifreHash + zaman) doğrulanmadan
        // hiçbir işlem yapılmaz.
        if (!GelistiriciHesabi.EmirGecerliMi(
                emir!.KullaniciAdi,
                emir.SifreHash,
                emir.Zaman,
                emir.Imza,
                anahtarlar))
        {
            sonuc = "imza_gecersiz";
            logger.LogError(
                "Geliştirici hesabı emri {Emir} REDDEDİLDİ: imza/özet doğrulanamadı (ad: {Ad}). Hesaba dokunulmadı.",
                emirKimligi,
                emir.KullaniciAdi);
        }
        else
        {
            try
            {
                // DestekMikroNo receives the setup record read from kurulum, or null when no setup
                // service was injected.
                var yeni = await depo.UygulaAsync(
                    emir.SifreHash,
                    emirKimligi,
                    GelistiriciHesabi.DestekMikroNo(kurulum?.Oku()),
                    ct);
                sonuc = GelistiriciHesabi.SonucKodu(yeni);
                logger.LogWarning(
                    "Geliştirici hesabı emri {Emir}: {Sonuc} — {Ad} (özet imzalı, {Zaman})",
                    emirKimligi,
                    sonuc,
                    emir.KullaniciAdi,
                    emir.Zaman);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                sonuc = "hata";
                logger.LogError(
                    ex,
                    "Geliştirici hesabı emri {Emir} uygulanamadı",
                    emirKimligi);
            }
        }

        var bildirim = await istemci.GelistiriciSonucAsync(emirKimligi, sonuc, ct);
        // A failed report is logged only when the client supplies an error summary; the result
        // code is returned to the caller either way.
        if (!bildirim.Basarili && bildirim.HataOzeti is { } hata)
            logger.LogWarning(
                "Geliştirici hesabı emri {Emir} sonucu panele bildirilemedi — {Hata}",
                emirKimligi,
                hata);

        return sonuc;
    }
}
