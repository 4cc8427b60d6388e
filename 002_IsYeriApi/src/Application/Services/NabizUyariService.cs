/*
 * Runs a background watchdog that waits a startup delay, then repeatedly hands KosAsync to
 * FirmaTuru.HerFirmadaAsync inside a fresh DI scope for each round. Each KosAsync run reads signal
 * input, lets NabizUyariKarari pick the open alerts, and compares each one with the previously
 * recorded fingerprint to decide whether to notify, record quietly or only refresh. It then closes
 * codes that are no longer open. Previous state comes from the repository, or from an in-process
 * memory kept per company code when the table is missing or writes have failed. If the signal
 * query fails while a lock measurement shows blocking, a lock-only mode runs and closes nothing.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// Sistem Nabzı nöbetçisi: belli aralıklarla her firmada sinyalleri ölçer,
/// NabizUyariKarari ile açık uyarıları seçer, yeni ya da ağırlaşan uyarıları
/// bildirir, APP_NABIZ_UYARI'ya yazar ve artık açık olmayan uyarıları kapatır.
public sealed class NabizUyariService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<NabizUyariOptions> _ayar;
    private readonly ILogger<NabizUyariService> _logger;

    /// Süreç-içi hafıza firma başına tutulur: bir firmanın turu ötekinin uyarılarını kapatmaz.
    readonly Dictionary<string, Dictionary<string, string>> _bellekler = new(StringComparer.Ordinal);
    /// <summary>
    /// Reads the memory for the current CalismaFirmasiBaglami.Kod and creates an empty ordinal
    /// dictionary on first access; a null code uses the empty-string key. Keys are alert codes and
    /// values are fingerprints.
    /// </summary>
    Dictionary<string, string> _bellek => _bellekler.TryGetValue(CalismaFirmasiBaglami.Kod ?? "", out var b)
        ? b : _bellekler[CalismaFirmasiBaglami.Kod ?? ""] = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared across all companies, so the missing-table warning is logged once per process, not
    /// once per company or per round.
    /// </summary>
    bool _bellekModuBildirildi;

    /// APP_NABIZ_UYARI'ya yazılamadığı saptandıysa önceki durum süreç-içi hafızadan okunur.
    bool _yazilamiyor;

    public NabizUyariService(
        IServiceScopeFactory scopeFactory,
        IOptions<NabizUyariOptions> ayar,
        ILogger<NabizUyariService> logger)
    {
        _scopeFactory = scopeFactory;
        _ayar = ayar;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var o = _ayar.Value;
        if (!o.Aktif)
        {
            _logger.LogInformation("Sistem Nabzı nöbetçisi KAPALI (NabizUyari:Aktif=false).");
            return;
        }

        try
        {
            // Clamped to 1–60 minutes: a configured 0 still waits 1 minute, and 90 waits 60.
            await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(o.AcilisGecikmesiDakika, 1, 60)), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Clamped to 1–720 minutes, so a configured 1000 runs every 12 hours.
        var aralik = TimeSpan.FromMinutes(Math.Clamp(o.KosuAraligiDakika, 1, 720));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var kap = _scopeFactory.CreateScope();
                await FirmaTuru.HerFirmadaAsync(kap.ServiceProvider, _logger, "Sistem Nabzı nöbetçisi", KosAsync, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // A failed round is only logged; the loop still waits the interval and tries
                // again.
                _logger.LogError(e, "Sistem Nabzı nöbetçisi turu başarısız");
            }

            try
            {
                await Task.Delay(aralik, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async Task KosAsync(CancellationToken ct)
    {
        var o = _ayar.Value;
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<INabizUyariRepository>();
        var bildirici = scope.ServiceProvider.GetRequiredService<NabizUyariBildirici>();
        var kilitRepo = scope.ServiceProvider.GetService<IKilitOlcumRepository>();
        // Optional: with no IKilitOlcumRepository registered, kilit stays null and any
        // signal-query failure below is rethrown.
        KilitOlcumu? kilit = kilitRepo == null ? null : await kilitRepo.OlcAsync(ct);

        NabizUyariGirdisi girdi;
        try
        {
            girdi = await repo.GirdiGetirAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Lock mode is entered only when the measurement is valid and reports blocking; in
            // every other case the exception propagates to the round's handler.
            if (kilit is null || !kilit.Gecerli || !kilit.Bloklandi)
                throw;

            _logger.LogError(ex,
                "Nabız nöbetçisi: sinyal sorgusu SQL kilidinde düştü — tur KİLİT MODUNDA sürüyor: yalnız kilit uyarısı üretilir, başka uyarı açılmaz ve açık uyarılar KAPATILMAZ (okunamayan sinyal 'düzeldi' demek değildir).");
            await KilitModuAsync(repo, bildirici, kilit, o, ct);
            return;
        }

        // Attaches the lock measurement, then replaces the raw gap count with its persistent part
        // where that can be measured.
        girdi = await KaliciBoslukOlcAsync(scope.ServiceProvider, girdi with { Kilit = kilit }, ct);
        var acik = NabizUyariKarari.Sec(
            girdi, DateTime.UtcNow,
            o.SessizlikEsigiDakika, o.SunucuHatasiEsigi, o.ElleDuraklamaHatirlatmaSaat,
            o.FaturaDurgunlukSaat, o.FaturaKayitsizDakika);
        var onceki = await OncekiDurumAsync(repo, ct);

        foreach (var uyari in acik)
            await BildirAsync(repo, bildirici, uyari, onceki, ct);

        var acikKodlar = acik.Select(u => u.Kod).ToHashSet(StringComparer.Ordinal);
        // ToList snapshots the codes first, because onceki may be the same dictionary as _bellek,
        // which the loop changes through Remove.
        foreach (var kod in onceki.Keys.Where(k => !acikKodlar.Contains(k)).ToList())
        {
            await repo.KapatAsync(kod, ct);
            _bellek.Remove(kod);
            _logger.LogInformation("Nabız uyarısı kapandı: {Kod}", kod);
        }
    }

    private async Task KilitModuAsync(
        INabizUyariRepository repo, NabizUyariBildirici bildirici, KilitOlcumu kilit,
        NabizUyariOptions o, CancellationToken ct)
    {
        // Every signal is empty except the lock, and the Where keeps only sql_kilit. The fixed 3
        // and 10 sit where KosAsync passes the configured FaturaDurgunlukSaat and
        // FaturaKayitsizDakika. There is no closing step, so alerts that are already open stay
        // open.
        var bos = new NabizUyariGirdisi(
            false, false, false, null, null, null, 0, 0, null, 0, null,
            kilit, null, null, null, null);
        var uyarilar = NabizUyariKarari.Sec(
                bos, DateTime.UtcNow,
                o.SessizlikEsigiDakika, o.SunucuHatasiEsigi, o.ElleDuraklamaHatirlatmaSaat, 3, 10)
            .Where(u => u.Kod == "sql_kilit");
        var onceki = await OncekiDurumAsync(repo, ct);

        foreach (var uyari in uyarilar)
            await BildirAsync(repo, bildirici, uyari, onceki, ct);
    }

    private async Task<IReadOnlyDictionary<string, string>> OncekiDurumAsync(
        INabizUyariRepository repo, CancellationToken ct)
    {
        var durum = await repo.AcikDurumlarAsync(ct);
        // A null result means the repository has no table to read from.
        if (durum == null && !_bellekModuBildirildi)
        {
            _bellekModuBildirildi = true;
            _logger.LogWarning(
                "APP_NABIZ_UYARI tablosu yok — nöbetçi süreç-içi hafızayla çalışıyor. Yeniden başlatmada açık uyarılar bir kez daha bildirilir (kurulum: Sema\\Tablolar\\APP_NABIZ_UYARI.sql).");
        }

        // Repository state is used only when it exists and no write has failed; otherwise the
        // current company's memory is used.
        return durum != null && !_yazilamiyor ? durum : _bellek;
    }

    private async Task BildirAsync(
        INabizUyariRepository repo, NabizUyariBildirici bildirici, NabizUyarisi uyari,
        IReadOnlyDictionary<string, string> onceki, CancellationToken ct)
    {
        // Only a code that is already open can be silenced; a code seen for the first time always
        // goes on to notification.
        if (onceki.TryGetValue(uyari.Kod, out var eskiIz))
        {
            var degisim = NabizUyariKarari.IzDegisimi(uyari.Kod, eskiIz, uyari.ParmakIzi);
            // SessizKaydet stores the new fingerprint without notifying, and Sus only refreshes
            // the existing record. Any other outcome falls through to a new notification.
            if (degisim == NabizIzDegisimi.SessizKaydet)
            {
                await repo.IzGuncelleAsync(uyari, ct);
                _bellek[uyari.Kod] = uyari.ParmakIzi;
                _logger.LogInformation("Nabız uyarısı hafifledi, bildirilmedi: {Kod} {Eski} → {Yeni}",
                    uyari.Kod, eskiIz, uyari.ParmakIzi);
                return;
            }
            if (degisim == NabizIzDegisimi.Sus)
            {
                await repo.TazeleAsync(uyari.Kod, ct);
                return;
            }
        }

        // The notification is sent before the write, and memory is updated whether or not the
        // write succeeds, so the fallback state does not notify the same fingerprint again on the
        // next run.
        int cihaz = await bildirici.HaberVerAsync(uyari, ct);
        bool yazildi = await repo.BildirildiYazAsync(uyari, cihaz, ct);
        _bellek[uyari.Kod] = uyari.ParmakIzi;
        if (!yazildi && !_yazilamiyor)
        {
            _yazilamiyor = true;
            _logger.LogWarning(
                "APP_NABIZ_UYARI'ya YAZILAMIYOR (tablo yok ya da uygulama SQL girişinde INSERT/UPDATE GRANT'i yok) — nöbetçi süreç-içi hafızaya geçti. Yetki verilmezse mükerrer bildirim yalnız yeniden başlatmalarda olur, her koşuda değil.");
        }
    }

    private async Task<NabizUyariGirdisi> KaliciBoslukOlcAsync(
        IServiceProvider sp, NabizUyariGirdisi girdi, CancellationToken ct)
    {
        // Measures nothing unless settings exist, the raw gap is positive, a threshold is set and
        // the series is not blank; for example, Bosluk 0 returns the input unchanged.
        if (!girdi.AyarVar || girdi.Bosluk <= 0 || girdi.BoslukEsigi is not int esik
            || string.IsNullOrWhiteSpace(girdi.Seri))
            return girdi;

        var gonderimRepo = sp.GetService<IEIrsaliyeGonderimRepository>();
        if (gonderimRepo == null)
            return girdi;

        try
        {
            var numaralar = await gonderimRepo.SeriNumaralariAsync(girdi.Seri.Trim(), esik, ct);
            // NabizUyariKarari derives KaliciBosluk from the series numbers and the threshold; the
            // raw Bosluk value is kept alongside it.
            return girdi with { KaliciBosluk = NabizUyariKarari.KaliciBoslukSayisi(numaralar, esik) };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e,
                "Nabız nöbetçisi: boşluğun kalıcılığı ölçülemedi ({Seri}, eşik {Esik}) — ham sayı ({Ham}) kullanılıyor.",
                girdi.Seri, esik, girdi.Bosluk);
            // On failure the input is returned unchanged, so the decision step works from the raw
            // gap count.
            return girdi;
        }
    }
}
