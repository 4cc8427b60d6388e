/*
 * Runs a background queue that, after a startup delay and then once a minute, processes each firm.
 * For each firm it reads the settings and may roll the threshold series into the new year. It then
 * runs a write-back watch, and, unless sending is suspended or paused, a pre-binding pass, a
 * throttled gap watch and a send pass, before a final binding pass. Each send goes through the
 * Mikro API client and is checked against the ERP flag read back from the repository and, when
 * needed, the integrator's sent list. Anything that cannot be proven pauses the queue through the
 * repository and notifier, and later passes lift the pause once its cause clears. Per-firm
 * throttle times live in two concurrent dictionaries shared across runs, and KritikIsSayaci wraps
 * each mutating step.
 */
using System.Collections.Concurrent;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.EIrsaliye;
using IsYeriApi.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>e-İrsaliye gönderim kuyruğu. Arka planda her firma için periyodik olarak koşar: baraj seri+sıradan
/// itibaren bekleyen irsaliyeleri Mikro API üzerinden sıralı gönderir, seri boşluklarını kapatır, gönderilmiş
/// belgeleri entegratörün gönderilen listesindeki GİB numaralarına bağlar ve Mikro'nun yazmadığı
/// eir_gonderildi_fl bayraklarını geri yazar.
/// <para>Bir belge gönderilemezse, entegratörde doğrulanamazsa ya da sessizce düşmüşse kuyruk duraklatılır ve
/// haber verilir; duraklatma nedeni ortadan kalkınca kuyruk kendiliğinden devam eder.</para></summary>
public sealed class EIrsaliyeGonderimService : BackgroundService
{
    /// <summary>
    /// Root provider; each run creates its own scope from it, so scoped repository and client
    /// instances live for one run only.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<EIrsaliyeGonderimService> _logger;
    /// <summary>
    /// Shared counter: every number move, send and bind runs inside a Basla scope, and
    /// YeniIsAlinabilir is checked before new steps start so that shutdown stops work between steps
    /// rather than inside one.
    /// </summary>
    private readonly KritikIsSayaci _kritik;
    /// <summary>
    /// Wait between a successful send and its integrator check; a caller can pass TimeSpan.Zero to
    /// skip the delay while keeping the check.
    /// </summary>
    private readonly TimeSpan _partiTeyitBeklemesi;
    /// <summary>
    /// Cap passed to IrsaliyeBoslukNobeti.Sec on every gap watch.
    /// </summary>
    private const int NobetTavani = 3;

    /// <summary>
    /// Last time a "sending skipped" warning was logged, keyed by firm; read and written only by
    /// BekleyenUyariZamani.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _sonBekleyenUyariUtc = new();
    /// <summary>
    /// Last gap watch time per firm; a watch runs at most once per NobetAraligi for each firm key.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _sonNobetUtc = new();

    /// <summary>Koşular arası süre.</summary>
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(1);
    /// <summary>Aynı firmada sürüp giden kuyruk gözlemi için uyarı susturma penceresi.</summary>
    private static readonly TimeSpan BekleyenUyariAraligi = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Minimum spacing between two gap watches for the same firm.
    /// </summary>
    private static readonly TimeSpan NobetAraligi = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Delay before the first run after the host starts.
    /// </summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Default for _partiTeyitBeklemesi when the constructor gets null.
    /// </summary>
    private static readonly TimeSpan PartiTeyitBeklemesi = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Pause after each document that counts as sent before the next one starts.
    /// </summary>
    private static readonly TimeSpan GonderimArasi = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Settle margin handed to IrsaliyeBoslukNobeti.Sec.
    /// </summary>
    private static readonly TimeSpan YerlesmePayi = TimeSpan.FromMinutes(15);
    /// <summary>Gönderilmiş görünen belgenin entegratörün gönderilen listesinde görünmesi için tanınan pay.</summary>
    private static readonly TimeSpan ListedeGorunmePayi = TimeSpan.FromMinutes(60);
    /// <summary>
    /// A later document getting a GIB number only counts as a sequence slip if the earlier,
    /// unnumbered document was sent at least this long ago.
    /// </summary>
    private static readonly TimeSpan KaymaPayi = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The optional last argument overrides the 8-second confirmation wait; every other timing is
    /// fixed.
    /// </summary>
    public EIrsaliyeGonderimService(IServiceProvider services, ILogger<EIrsaliyeGonderimService> logger, KritikIsSayaci kritik, TimeSpan? partiTeyitBeklemesi = null)
    {
        _services = services;
        _logger = logger;
        _kritik = kritik;
        _partiTeyitBeklemesi = partiTeyitBeklemesi ?? PartiTeyitBeklemesi;
    }

    /// <summary>
    /// Returns true at most once per BekleyenUyariAraligi for a firm and records the time when it
    /// does. Example: a warning at minute 0 makes calls at minute 14 return false and a call at
    /// minute 15 return true.
    /// </summary>
    private bool BekleyenUyariZamani(string firmaAnahtari)
    {
        var simdi = DateTime.UtcNow;
        if (_sonBekleyenUyariUtc.TryGetValue(firmaAnahtari, out var son) && simdi - son < BekleyenUyariAraligi)
            return false;
        _sonBekleyenUyariUtc[firmaAnahtari] = simdi;
        return true;
    }

    /// <summary>
    /// Waits out the startup delay, runs one pass over all firms at once, then one pass per timer
    /// tick until stopped. Each pass is awaited, so runs never overlap.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A stop during the startup delay ends the service quietly, before any timer is
            // created.
            await Task.Delay(AcilisGecikmesi, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        using var timer = new PeriodicTimer(KosuAraligi);
        // First pass runs straight after the delay instead of waiting a full tick.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "e-İrsaliye kuyruğu", KosAsync, stoppingToken);
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException when stoppingToken fires, and
            // the empty catch below turns that into a normal exit.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "e-İrsaliye kuyruğu", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// One run for the firm currently in context. The write-back watch always runs. When the system
    /// is not suspended and the queue is not paused, pre-binding, the gap watch and sending follow.
    /// A final binding pass runs whenever sending was off or this run produced flagged documents. A
    /// possible auto-resume comes next, and a run note is stamped last.
    /// </summary>
    internal async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per run keeps this run's repository and client separate from the
            // previous run.
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IEIrsaliyeGonderimRepository>();
            var mikro = scope.ServiceProvider.GetRequiredService<IMikroApiClient>();
            var bildirici = scope.ServiceProvider.GetRequiredService<EIrsaliyeDuraklatmaBildirici>();
            // Only the Aski level counts as suspended; every other level is treated as normal
            // operation.
            var aski = await scope.ServiceProvider.GetRequiredService<SistemAskiSaglayici>().DurumAsync(ct);
            var askida = aski.Kademe == SistemAskiKademe.Aski;

            var ayar = await repo.AyarGetirAsync(ct);
            // With missing or inactive settings the run ends without a log or run stamp.
            if (ayar is null || !ayar.Aktif)
                return;
            // Both threshold series and threshold number are required; without them nothing is
            // sent or bound, and no run note is stamped.
            if (string.IsNullOrWhiteSpace(ayar.BarajSeri) || ayar.BarajSira is null)
            {
                _logger.LogWarning("e-İrsaliye gönderimi AÇIK ama baraj tanımsız (baraj_seri/baraj_sira) — hiçbir şey gönderilmedi.");
                return;
            }
            if (!mikro.Kullanilabilir)
            {
                _logger.LogWarning("e-İrsaliye gönderimi: Mikro API yapılandırılmamış, koşu atlandı.");
                return;
            }

            // The year rollover is attempted only while sending would actually run; it returns
            // either the same settings or a copy carrying the new series and number 1.
            if (!askida && !ayar.Duraklatildi)
                ayar = await BarajDevriAsync(repo, ayar, TrZaman.Simdi().Year, _logger, ct);

            // The null-forgiving operators rely on the threshold check above, and BarajDevriAsync
            // only ever replaces these with non-null values.
            var seri = ayar.BarajSeri!.Trim();
            var baraj = ayar.BarajSira!.Value;

            var gonderilen = 0;
            var boslukKapanan = 0;
            var erpYazilmayan = 0;
            string? gonderimHatasi = null;
            var baglanan = 0;
            string? baglamaHatasi = null;
            BaglamaSonucu? baglama = null;
            // A null firm code becomes the empty string, so every run without a code shares one
            // throttle slot in both dictionaries.
            var firmaAnahtari = CalismaFirmasiBaglami.Kod ?? string.Empty;

            var geriYazma = GeriYazmaSonucu.Yok;
            string? geriYazmaHatasi = null;
            // The write-back watch runs first and regardless of suspension or pause; its failure
            // is recorded for the run note but does not stop the run.
            try
            {
                geriYazma = await GeriYazmaNobetiAsync(repo, mikro, bildirici, ayar, seri, baraj, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                geriYazmaHatasi = KisaHata(ex);
                _logger.LogError(ex, "e-İrsaliye GERİ YAZMA nöbeti düştü ({Hata}).", geriYazmaHatasi);
            }
            // Mirrors a pause made by the watch into the local settings so the branches below skip
            // sending in this same run; if the repository did not record the reason, the previous
            // reason is kept.
            if (geriYazma.Duraklatti)
                ayar = ayar with { Duraklatildi = true, DuraklatmaNedeni = geriYazma.DuraklatmaNedeni ?? ayar.DuraklatmaNedeni };

            // Exactly one branch runs: suspended, paused, or normal sending.
            if (askida)
            {
                if (BekleyenUyariZamani(firmaAnahtari))
                    _logger.LogWarning("e-İrsaliye GÖNDERİMİ hizmet askısı nedeniyle atlandı, yalnız bağlama koşuyor.");
            }
            else if (ayar.Duraklatildi)
            {
                if (BekleyenUyariZamani(firmaAnahtari))
                    _logger.LogWarning("e-İrsaliye GÖNDERİMİ duraklatılmış, yalnız bağlama koşuyor. Neden: {Neden} (devam için: POST /gelistirici/eirsaliye/devam)",
                        ayar.DuraklatmaNedeni ?? "(yazılmamış)");
            }
            else
            {
                // Pre-binding is told the queue is not paused, so a silent drop or sequence slip
                // it detects pauses the queue and notifies.
                try
                {
                    baglama = await BaglamaGecisiAsync(repo, mikro, bildirici, seri, baraj, false, ct);
                    baglanan += baglama.Baglanan;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    baglamaHatasi = KisaHata(ex);
                    _logger.LogError(ex, "e-İrsaliye ÖN BAĞLAMA geçişi düştü ({Hata}) — gönderim hiza kapısına emanet.", baglamaHatasi);
                }

                // Sending happens only when pre-binding found no current reason; if pre-binding
                // threw, baglama stays null and sending still goes ahead.
                if (baglama?.GuncelNeden == null)
                {
                    try
                    {
                        var nobetZamani = DateTime.UtcNow;
                        // The gap watch timestamp is written only after the watch returns, so a
                        // watch that throws is retried on the next run instead of waiting 15
                        // minutes.
                        if (!_sonNobetUtc.TryGetValue(firmaAnahtari, out var sonNobet) || nobetZamani - sonNobet >= NobetAraligi)
                        {
                            boslukKapanan = await BoslukNobetiAsync(repo, seri, baraj, ct);
                            _sonNobetUtc[firmaAnahtari] = nobetZamani;
                        }
                        (gonderilen, erpYazilmayan) = await GonderimGecisiAsync(repo, mikro, bildirici, ayar, seri, baraj, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        gonderimHatasi = KisaHata(ex);
                        _logger.LogError(ex, "e-İrsaliye GÖNDERİM tarafı düştü ({Hata}) — bağlama yine de koşuyor.", gonderimHatasi);
                    }
                }
            }

            // Uses the local settings, which reflect a pause made by the write-back watch, but not
            // a pause made inside the send pass.
            var gonderimAcik = !askida && !ayar.Duraklatildi;
            // Final binding runs when sending was off, so binding still progresses while paused,
            // or when this run sent or flagged documents that now need numbers.
            if (!gonderimAcik || gonderilen > 0 || erpYazilmayan > 0)
            {
                try
                {
                    // Passes true when the queue is already paused or pre-binding already found a
                    // reason, so the same problem is not paused and reported twice.
                    var sonBaglama = await BaglamaGecisiAsync(repo, mikro, bildirici, seri, baraj,
                        ayar.Duraklatildi || baglama?.GuncelNeden != null, ct);
                    // The last binding result replaces the pre-binding one and is what auto-resume
                    // judges.
                    baglama = sonBaglama;
                    baglanan += sonBaglama.Baglanan;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    baglamaHatasi = KisaHata(ex);
                    _logger.LogError(ex, "e-İrsaliye BAĞLAMA geçişi düştü ({Hata}).", baglamaHatasi);
                }
            }

            var otomatikDevam = false;
            // Auto-resume needs the queue paused at the start of the run or by the write-back
            // watch, a completed binding pass, and EIrsaliyeOtomatikDevam.DevamEdilebilir
            // accepting the stored reason together with that pass's outcome. Sending then resumes
            // on the next run, not this one.
            if (ayar.Duraklatildi && baglama != null
                && EIrsaliyeOtomatikDevam.DevamEdilebilir(ayar.DuraklatmaNedeni, baglama.Dogrulandi, baglama.GuncelNeden))
            {
                try
                {
                    // DevamEtAsync returning false is treated as "nothing resumed" and logged
                    // nowhere.
                    otomatikDevam = await repo.DevamEtAsync(ct);
                    if (otomatikDevam)
                        _logger.LogWarning("e-İrsaliye kuyruğu KENDİLİĞİNDEN DEVAM ETTİ: gönderilmiş görünüp entegratör listesinde olmayan belge kalmadı (yanık belgeler yenilenmiş). Gönderim bir sonraki koşuda sürer. Kaldırılan duraklatma nedeni: {Neden}",
                            ayar.DuraklatmaNedeni);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "e-İrsaliye otomatik devam yazılamadı — kuyruk duraklamış kalıyor.");
                }
            }

            // The summary is logged only when at least one counter moved, so idle runs stay quiet.
            if (gonderilen > 0 || baglanan > 0 || boslukKapanan > 0 || erpYazilmayan > 0 || geriYazma.Iyilesen > 0)
                _logger.LogInformation("e-İrsaliye koşusu: {Gonderilen} gönderildi, {Baglanan} bağlandı, {Bosluk} boşluk kapandı, {Yazilmayan} belge ERP'ye yazılamadı, {Nobet} belgenin bayrağı geri yazma nöbetiyle yazıldı.",
                    gonderilen, baglanan, boslukKapanan, erpYazilmayan, geriYazma.Iyilesen);

            // Optional parts are appended only when set. Example: two sent, two bound and no
            // errors gives "gönderilen=2 bağlanan=2 boşluk=0".
            var kosuNotu = $"gönderilen={gonderilen} bağlanan={baglanan} boşluk={boslukKapanan}"
                + (erpYazilmayan > 0 ? $" ERPyazılmadı={erpYazilmayan}" : "")
                + (geriYazma.Iyilesen > 0 ? $" ERPnöbeti={geriYazma.Iyilesen}" : "")
                + (otomatikDevam ? " OTOMATİK DEVAM (sessiz düşme çözüldü)" : "")
                + (geriYazma.DevamEdildi ? " OTOMATİK DEVAM (ERP geri yazma çözüldü)" : "")
                + (gonderimHatasi == null ? "" : $" HATA: gönderim düştü ({gonderimHatasi})")
                + (baglamaHatasi == null ? "" : $" HATA: bağlama düştü ({baglamaHatasi})")
                + (geriYazmaHatasi == null ? "" : $" HATA: geri yazma nöbeti düştü ({geriYazmaHatasi})");
            // Stamped once per run that gets this far; the early returns at the top skip it.
            await repo.KosuDamgalaAsync(kosuNotu, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so one firm's run cannot end the
            // background loop.
            _logger.LogError(ex, "e-İrsaliye gönderim koşusu başarısız.");
        }
    }

    /// <summary>
    /// Shortens an exception to a tag for run notes. SqlException number -2 is the client timeout
    /// and gives "SQL zaman aşımı"; other SQL errors give e.g. "SQL 547"; anything else gives the
    /// exception type name.
    /// </summary>
    private static string KisaHata(Exception ex)
    {
        if (ex is SqlException sql)
            return sql.Number == -2 ? "SQL zaman aşımı" : $"SQL {sql.Number}";
        return ex.GetType().Name;
    }

    /// <summary>
    /// Notifies only when the repository reports that the pause was written, and returns that
    /// result so callers can tell whether their reason was stored.
    /// </summary>
    private static async Task<bool> DuraklatVeHaberVerAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeDuraklatmaBildirici bildirici, string neden, CancellationToken ct)
    {
        var durdu = await repo.DuraklatAsync(neden, ct);
        if (durdu)
            await bildirici.HaberVerAsync(neden, ct);
        return durdu;
    }

    /// <summary>
    /// Moves the threshold to a new series starting at number 1 when EIrsaliyeBarajDevri.YeniSeri
    /// yields a series for this year and Devredilir agrees, given the old series' pending list, its
    /// unbound count and the new series' pending count. Any measuring or writing failure keeps the
    /// old settings for this run.
    /// </summary>
    internal static async Task<EIrsaliyeAyarDto> BarajDevriAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeAyarDto ayar, int buYil, ILogger logger, CancellationToken ct)
    {
        // Without a threshold number there is nothing to roll over.
        if (ayar.BarajSira is not int eskiBaraj)
            return ayar;
        var yeniSeri = EIrsaliyeBarajDevri.YeniSeri(ayar.BarajSeri, buYil);
        if (yeniSeri == null)
            return ayar;

        var eskiSeri = ayar.BarajSeri!.Trim();
        try
        {
            var eskiBekleyen = await repo.BekleyenlerAsync(eskiSeri, ct);
            var eskiBagsiz = await repo.BaglanmamislarAsync(eskiSeri, eskiBaraj, ct);
            var yeniBekleyen = await repo.BekleyenlerAsync(yeniSeri, ct);
            // Both series are measured before the repository is asked to move anything.
            if (!EIrsaliyeBarajDevri.Devredilir(eskiBekleyen, eskiBaraj, eskiBagsiz.Count, yeniBekleyen.Count))
                return ayar;
            // A refused rollover keeps the old series without a log.
            if (!await repo.BarajDevretAsync(eskiSeri, yeniSeri, 1, ct))
                return ayar;

            logger.LogWarning("e-İrsaliye barajı yılbaşında devredildi: {EskiSeri} (baraj {EskiBaraj}) boşaldı, gönderim {YeniSeri} serisinde {YeniBaraj}. sıradan sürüyor ({YeniBekleyen} belge bekliyor).",
                eskiSeri, eskiBaraj, yeniSeri, 1, yeniBekleyen.Count);
            // Returns a copy so the rest of this run already works on the new series.
            return ayar with { BarajSeri = yeniSeri, BarajSira = 1 };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "e-İrsaliye baraj devri ölçülemedi ({EskiSeri} → {YeniSeri}) — koşu eski seriyle sürüyor.", eskiSeri, yeniSeri);
            return ayar;
        }
    }

    /// <summary>
    /// Collects the pending list, last GIB number and series numbers from the threshold up, and
    /// lets EIrsaliyeGonderimPlani.Sec choose the batch using the ripening hours, batch cap and a
    /// fixed UTC+3 "now".
    /// </summary>
    private static async Task<EIrsaliyeGonderimKarari> KararVerAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeAyarDto ayar, string seri, int baraj, CancellationToken ct)
    {
        var bekleyenler = await repo.BekleyenlerAsync(seri, ct);
        var sonGib = await repo.SonGibSiraAsync(seri, ct);
        var numaralar = await repo.SeriNumaralariAsync(seri, baraj, ct);
        var simdiYerel = DateTime.UtcNow.AddHours(3);
        return EIrsaliyeGonderimPlani.Sec(bekleyenler, baraj, ayar.OlgunlasmaSaat, ayar.PartiTavani, simdiYerel, sonGib, numaralar);
    }

    /// <summary>
    /// Closes the one gap the send plan requires before it can go on. An unusable plan pauses the
    /// queue; shutdown returns false without pausing; steps run in order inside one critical scope,
    /// and a failed step pauses with earlier moves left in place.
    /// </summary>
    private async Task<bool> BoslukKapatAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeDuraklatmaBildirici bildirici, string seri, int baraj, int bosluk, CancellationToken ct)
    {
        var numaralar = await repo.SeriNumaralariAsync(seri, baraj, ct);
        var plan = IrsaliyeBoslukPlani.Planla(bosluk, numaralar);
        if (!plan.Uygulanabilir)
        {
            var neden = $"BOŞLUK KAPATILAMADI: sıradaki GİB numarası {seri}-{bosluk} evrağını bekliyor ama "
                + $"o numara seride YOK. Kapatma planı uygulanamadı — {plan.Engel ?? "sebep yazılmadı"} "
                + "O numaraya yeni bir belge kesilip gönderilmeli, sonra kuyruk devam ettirilmeli.";
            _logger.LogError("e-İrsaliye gönderimi DURDURULDU: {Neden}", neden);
            await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
            return false;
        }

        // Shutdown returns false so the send pass stops; no pause is written.
        if (!_kritik.YeniIsAlinabilir)
        {
            _logger.LogWarning("e-İrsaliye boşluk kapatma ({Seri}-{Bosluk}) kapanış nedeniyle BAŞLATILMADI.", seri, bosluk);
            return false;
        }

        _logger.LogWarning("e-İrsaliye boşluk kapatma: {Seri}-{Bosluk} için {Adim} taşıma yapılacak.", seri, bosluk, plan.Adimlar.Count);
        using (_kritik.Basla($"e-irsaliye boşluk kapatma {seri}-{bosluk}"))
        {
            foreach (var adim in plan.Adimlar)
            {
                try
                {
                    await repo.NumaraTasiAsync(seri, adim.Kaynak, adim.Hedef, 0, ct);
                    _logger.LogWarning("İrsaliye numarası taşındı: {Seri}-{Kaynak} → {Seri}-{Hedef}", seri, adim.Kaynak, seri, adim.Hedef);
                }
                catch (InvalidOperationException ex)
                {
                    var neden = $"BOŞLUK KAPATMA DURDU: {seri}-{adim.Kaynak} → {seri}-{adim.Hedef} taşınamadı "
                        + $"({ex.Message}). Zincir yarıda kaldı; önceki taşımalar geri ALINMADI.";
                    _logger.LogError(ex, "e-İrsaliye gönderimi DURDURULDU: {Neden}", neden);
                    await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Closes gaps ahead of their turn. It starts above both the threshold and the last numbered
    /// document: with threshold 100 and last GIB 140 it works from 141, and with last GIB 50 it
    /// works from 100.
    /// </summary>
    private async Task<int> BoslukNobetiAsync(IEIrsaliyeGonderimRepository repo, string seri, int baraj, CancellationToken ct)
    {
        var belgeler = await repo.SeriNumaralariAsync(seri, baraj, ct);
        // With no documents in the series the last GIB number is not even queried.
        if (belgeler.Count == 0)
            return 0;

        var sonGib = await repo.SonGibSiraAsync(seri, ct);
        var alt = Math.Max(baraj, sonGib + 1);
        var kararlar = IrsaliyeBoslukNobeti.Sec(belgeler, alt, DateTime.UtcNow.AddHours(3), YerlesmePayi, NobetTavani);

        var kapanan = 0;
        foreach (var karar in kararlar)
        {
            // A decision without steps is only logged with its skip reason.
            if (karar.Adimlar.Count == 0)
            {
                _logger.LogInformation("e-İrsaliye boşluk nöbeti: {Seri}-{Bosluk} bu turda kapatılmadı — {Sebep}",
                    seri, karar.Bosluk, karar.Atlama ?? "(sebep yazılmadı)");
                continue;
            }

            // Shutdown ends the watch and reports what has closed so far.
            if (!_kritik.YeniIsAlinabilir)
            {
                _logger.LogWarning("e-İrsaliye boşluk nöbeti kapanış nedeniyle DURDU ({Seri}-{Bosluk} başlatılmadı).", seri, karar.Bosluk);
                return kapanan;
            }

            _logger.LogWarning("e-İrsaliye boşluk nöbeti: {Seri}-{Bosluk} için {Adet} taşıma — sırası GELMEDEN kapatılıyor.",
                seri, karar.Bosluk, karar.Adimlar.Count);
            using (_kritik.Basla($"e-irsaliye boşluk nöbeti {seri}-{karar.Bosluk}"))
            {
                foreach (var adim in karar.Adimlar)
                {
                    try
                    {
                        await repo.NumaraTasiAsync(seri, adim.Kaynak, adim.Hedef, 0, ct);
                        _logger.LogWarning("İrsaliye numarası taşındı (nöbet): {Seri}-{Kaynak} → {Seri}-{Hedef}", seri, adim.Kaynak, seri, adim.Hedef);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Unlike BoslukKapatAsync, a failed move here only warns and ends the
                        // watch; the queue is not paused.
                        _logger.LogWarning(ex, "e-İrsaliye boşluk nöbeti durdu: {Seri}-{Kaynak} → {Seri}-{Hedef} taşınamadı.", seri, adim.Kaynak, seri, adim.Hedef);
                        return kapanan;
                    }
                }
                // A decision's steps can all run without counting, because only decisions marked
                // Kapanir add to the total.
                if (karar.Kapanir)
                    kapanan++;
            }
        }
        return kapanan;
    }

    /// <summary>
    /// For each selected document whose recipient name is missing, writes a dash into the customer
    /// card's second title before sending. The first document that cannot be fixed pauses the queue
    /// and returns false, so later documents are not checked; true means every candidate is
    /// sendable on this point.
    /// </summary>
    private async Task<bool> AliciAdlariniOnarAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeDuraklatmaBildirici bildirici, string seri, IReadOnlyList<EIrsaliyeAday> adaylar, CancellationToken ct)
    {
        foreach (var aday in adaylar)
        {
            if (!EIrsaliyeGonderimPlani.AliciAdiEksik(aday))
                continue;

            string? damgaEksik = null;
            bool yazildi;
            try
            {
                // Only MikroDamgaEksikException is caught; its message replaces the default
                // permission hint in the pause reason.
                yazildi = await repo.AliciUnvan2TireYazAsync(aday.CariKod, ct);
            }
            catch (MikroDamgaEksikException ex)
            {
                yazildi = false;
                damgaEksik = ex.Message;
            }

            if (yazildi)
            {
                _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: alıcı {Cari} kartında cari_unvan2 BOŞTU, gönderimden önce tire (-) yazıldı.", seri, aday.Sira, aday.CariKod);
                continue;
            }

            var neden = $"ALICI ADI EKSİK: {seri}-{aday.Sira} evrağının alıcısı {aday.CariKod} için "
                + "cari kartındaki 2. ünvan (cari_unvan2) BOŞ ve otomatik doldurulamadı. Bu alan boşken Mikro belgeyi kabul ediyor gibi görünür ama entegratör şema hatasıyla düşürür ('Person' öğesi geçersiz 'FamilyName' alt öğesine sahip; beklenen: 'FirstName') — belge GİB'e HİÇ ulaşmaz. Cari kartının 2. ünvan alanına tire (-) yazılıp kuyruk devam ettirilmeli. "
                + (damgaEksik == null
                    ? "Otomatik düzeltme için uygulama SQL girişine CARI_HESAPLAR (cari_unvan2, cari_lastup_user, cari_lastup_date) UPDATE yetkisi gerekir."
                    : "Otomatik düzeltme yapılmadı: " + damgaEksik);
            _logger.LogError("e-İrsaliye gönderimi DURDURULDU: {Neden}", neden);
            await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same pattern as the recipient repair, for documents flagged as printed: each flag is
    /// removed, and the first one that cannot be removed pauses the queue.
    /// </summary>
    private async Task<bool> MatbuIsaretleriniKaldirAsync(IEIrsaliyeGonderimRepository repo, EIrsaliyeDuraklatmaBildirici bildirici, string seri, IReadOnlyList<EIrsaliyeAday> adaylar, CancellationToken ct)
    {
        foreach (var aday in adaylar)
        {
            if (!aday.MatbuMu)
                continue;

            string? damgaEksik = null;
            bool kaldirildi;
            try
            {
                kaldirildi = await repo.MatbuIsaretiniKaldirAsync(seri, aday.Sira, ct);
            }
            catch (MikroDamgaEksikException ex)
            {
                kaldirildi = false;
                damgaEksik = ex.Message;
            }

            if (kaldirildi)
            {
                _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: evrak MATBU işaretliydi (Mikro e-İrsaliye göndermez), gönderimden önce işaret kaldırıldı.", seri, aday.Sira);
                continue;
            }

            // The pause text comes from EIrsaliyeGonderimPlani.MatbuEngeli, including the stamp
            // message when there is one.
            var neden = EIrsaliyeGonderimPlani.MatbuEngeli(aday, damgaEksik);
            _logger.LogError("e-İrsaliye gönderimi DURDURULDU: {Neden}", neden);
            await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends the chosen batch in order. Each document counts as sent only when Mikro reports
    /// success and the ERP flag reads as set; a document proven on the integrator list while
    /// unflagged gets its flag written here. Other failures pause the queue or cut the batch.
    /// </summary>
    private async Task<(int Gonderilen, int ErpYazilmayan)> GonderimGecisiAsync(IEIrsaliyeGonderimRepository repo, IMikroApiClient mikro, EIrsaliyeDuraklatmaBildirici bildirici, EIrsaliyeAyarDto ayar, string seri, int baraj, CancellationToken ct)
    {
        var karar = await KararVerAsync(repo, ayar, seri, baraj, ct);

        // A required gap is closed first, then the plan is rebuilt because the moves change which
        // numbers are free.
        if (karar.DoldurulacakBosluk is int bosluk)
        {
            if (!await BoslukKapatAsync(repo, bildirici, seri, baraj, bosluk, ct))
                return (0, 0);

            karar = await KararVerAsync(repo, ayar, seri, baraj, ct);
            // A gap that is still open after a successful move means the moves did not have the
            // planned effect, so the queue pauses rather than sending on a wrong number.
            if (karar.DoldurulacakBosluk is int halaBos)
            {
                var neden = $"BOŞLUK KAPANMADI: {seri}-{bosluk} taşındıktan sonra sıradaki numara {halaBos} "
                    + "yine boş görünüyor. Taşıma beklenen sonucu vermedi; gönderim durdu.";
                _logger.LogError("e-İrsaliye gönderimi DURDURULDU: {Neden}", neden);
                await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
                return (0, 0);
            }
        }

        // Any blocker from the plan pauses the queue before any document is touched.
        if (karar.Engel != null)
        {
            _logger.LogError("e-İrsaliye gönderimi DURDURULDU: {Engel}", karar.Engel);
            await DuraklatVeHaberVerAsync(repo, bildirici, karar.Engel, ct);
            return (0, 0);
        }

        if (karar.Gonderilecekler.Count == 0)
            return (0, 0);

        // Informational only: the ready prefix still goes out and the rest waits for a younger
        // document to ripen.
        if (karar.BeklemedeKalanOlgun is int bekleyen)
            _logger.LogWarning("e-İrsaliye: {Bekleyen} olgun evrak SIRA nedeniyle bekliyor — araya daha genç günde kesilmiş bir evrak girmiş. Önek gönderiliyor, gerisi o evrak olgunlaşınca kendiliğinden akacak (duraklatma yok).", bekleyen);

        if (karar.TavanaTakildi)
            _logger.LogInformation("e-İrsaliye: parti tavanı {Tavan}, bu koşuda {Secilen} gönderilecek.", ayar.PartiTavani, karar.Gonderilecekler.Count);

        // Both repairs run over the whole batch before the first send, so a blocker pauses the
        // queue without leaving a half-sent batch.
        if (!await AliciAdlariniOnarAsync(repo, bildirici, seri, karar.Gonderilecekler, ct))
            return (0, 0);
        if (!await MatbuIsaretleriniKaldirAsync(repo, bildirici, seri, karar.Gonderilecekler, ct))
            return (0, 0);

        var sayac = 0;
        var yazilmayanSayac = 0;
        var islenen = 0;
        var toplamAday = karar.Gonderilecekler.Count;
        foreach (var aday in karar.Gonderilecekler)
        {
            // Cancellation is checked between documents; one that has started is finished.
            ct.ThrowIfCancellationRequested();
            islenen++;
            // Shutdown stops before a document starts, never between its send and its bookkeeping.
            if (!_kritik.YeniIsAlinabilir)
            {
                _logger.LogWarning("e-İrsaliye gönderimi kapanış nedeniyle DURDU: {Seri}-{Sira} başlatılmadı, bu koşuda {Gonderilen} belge gitti.", seri, aday.Sira, sayac);
                break;
            }

            using (_kritik.Basla($"e-irsaliye gönderimi {seri}-{aday.Sira}"))
            {
                var sonuc = await mikro.EIrsaliyeGonderAsync(seri, aday.Sira, 1, ct);
                var durum = await repo.DurumGetirAsync(seri, aday.Sira, ct);
                // The ERP flag is the second witness; a missing status row counts as not sent.
                var gercektenGitti = durum?.GonderildiFl ?? false;

                if (sonuc.Basarili && gercektenGitti)
                {
                    sayac++;
                    // A non-null flag was just read from durum, so durum is non-null here.
                    await repo.KuyrukYazAsync(seri, aday.Sira, durum!.EirGuid, aday.CariKod, aday.KesimYerel, "GONDERILDI", null, null, null, null, ct);
                    // Only documents followed by others are checked on the integrator list. With 3
                    // documents, the first two wait and are checked and the third is not, since no
                    // later number depends on it in this batch.
                    if (islenen < toplamAday)
                    {
                        if (_partiTeyitBeklemesi > TimeSpan.Zero)
                            await Task.Delay(_partiTeyitBeklemesi, ct);
                        var teyit = await EntegratordeAraAsync(mikro, seri, aday, sonuc, ct);
                        // An unconfirmed send cuts the batch without pausing; the document itself
                        // stays recorded as sent, and binding or the write-back watch handle it
                        // later.
                        if (!teyit.Kanit)
                        {
                            _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: gönderildi göründü ama entegratörde HENÜZ doğrulanamadı ({Not}). Parti KESİLDİ — sıradaki belgeye numara tükettirmiyoruz; kalan {Kalan} belge sonraki turda gidecek.",
                                seri, aday.Sira, teyit.Not ?? "sebep yok", toplamAday - islenen);
                            break;
                        }
                    }
                    await Task.Delay(GonderimArasi, ct);
                    continue;
                }

                // When the flag is set but Mikro reported failure, the integrator is not asked and
                // the witness carries no proof, so the case falls through to the pause below.
                var tanik = gercektenGitti
                    ? EntegratorTanikligi.Sorulmadi
                    : await EntegratordeAraAsync(mikro, seri, aday, sonuc, ct);

                // The short-circuit means the flag is written only when the integrator list shows
                // the document with a readable GIB number.
                var bayrakYazildi = tanik.Kanit && await repo.GonderildiIsaretleAsync(seri, aday.Sira, 0, ct);
                if (bayrakYazildi)
                {
                    // Counted apart from normal sends; the caller uses it to force a binding pass.
                    yazilmayanSayac++;
                    var not = $"Belge GİB'e GİTMİŞ (entegratör: {tanik.GibSeri}-{tanik.GibSira}) ama Mikro "
                        + "eir_gonderildi_fl'i geri YAZMAMIŞTI; bayrağı biz yazdık, bağlama tamamlayacak.";
                    _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: {Not} Kuyruk sıradaki belgeye geçiyor.", seri, aday.Sira, not);
                    if (durum != null)
                        await repo.KuyrukYazAsync(seri, aday.Sira, durum.EirGuid, aday.CariKod, aday.KesimYerel, "GONDERILDI", "ERP_YAZILMADI", not, tanik.GibSeri, tanik.GibSira, ct);
                    await Task.Delay(GonderimArasi, ct);
                    continue;
                }

                // A return document that Mikro accepted but that is not yet on the list only cuts
                // the batch; the write-back watch later decides between healing it and pausing
                // after 60 minutes.
                if (sonuc.Basarili && aday.IadeMi && !tanik.Kanit)
                {
                    const string bekleyis = "İADE İRSALİYESİ — Mikro gönderdi ama eir_gonderildi_fl'i YAZMADI (API yolundaki bilinen arızası) ve belge entegratörün gönderilen listesinde HENÜZ görünmüyor. Kuyruk DURDURULMADI: parti kesildi, hüküm geri yazma nöbetine bırakıldı (yayınlama payı 60 dk).";
                    if (durum != null)
                        await repo.KuyrukYazAsync(seri, aday.Sira, durum.EirGuid, aday.CariKod, aday.KesimYerel, "HATA", null, bekleyis, null, null, ct);
                    _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: {Bekleyis} Kalan {Kalan} belge sonraki turda gidecek.", seri, aday.Sira, bekleyis, toplamAday - islenen);
                    break;
                }

                // Every remaining case pauses: Mikro failed and nothing was proven, Mikro failed
                // but the flag is set, Mikro succeeded on a non-return document left unflagged and
                // unlisted, or the list proves the send but the flag write failed.
                var neden = $"{seri}-{aday.Sira} gönderilemedi (mikro={sonuc.Basarili}, db={gercektenGitti}). "
                    + $"Mikro: {sonuc.HamMikroHatasi ?? sonuc.HataMesaji ?? "(mesaj yok)"}"
                    + (tanik.Not == null ? "" : " Entegratör: " + tanik.Not)
                    + (tanik.Kanit ? " Belge entegratörde GÖRÜNÜYOR ama eir_gonderildi_fl YAZILAMADI (kolon GRANT'ı geri alınmış olabilir); bayraksız devam etmek belgeyi her koşuda yeniden göndermek demek olurdu." : "");
                _logger.LogError("e-İrsaliye kuyruğu DURDU — {Neden}", neden);
                // The queue row is written only when the status row exists; Reddedildi marks the
                // document so the write-back watch skips it later.
                if (durum != null)
                    await repo.KuyrukYazAsync(seri, aday.Sira, durum.EirGuid, aday.CariKod, aday.KesimYerel, "HATA",
                        sonuc.Reddedildi ? "MIKRO_REDDETTI" : null, sonuc.HamMikroHatasi ?? sonuc.HataMesaji, null, null, ct);
                await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
                break;
            }
        }
        return (sayac, yazilmayanSayac);
    }

    /// <summary>
    /// Finds documents Mikro sent without setting the ERP flag, skipping ones Mikro rejected. It
    /// fetches the sent list once, writes the flag for every document found on it, and may resume a
    /// pause this heals. If nothing healed and a document is overdue, it pauses instead.
    /// </summary>
    private async Task<GeriYazmaSonucu> GeriYazmaNobetiAsync(IEIrsaliyeGonderimRepository repo, IMikroApiClient mikro, EIrsaliyeDuraklatmaBildirici bildirici, EIrsaliyeAyarDto ayar, string seri, int baraj, CancellationToken ct)
    {
        var geriYazilmayanlar = await repo.GeriYazilmayanlarAsync(seri, baraj, ct);
        var adaylar = geriYazilmayanlar.Where(a => !a.MikroReddetti).ToList();
        if (adaylar.Count == 0)
            return GeriYazmaSonucu.Yok;

        // Example: the earliest cut on day D gives a window from midnight of D−2 to the midnight
        // after today, in fixed UTC+3.
        var baslangic = adaylar.Min(a => a.KesimYerel).Date.AddDays(-2);
        var bitis = DateTime.UtcNow.AddHours(3).Date.AddDays(1);
        var liste = await mikro.GonderilenIrsaliyeListesiAsync(baslangic, bitis, ct);
        // A failed list fetch changes nothing; the same documents are asked about again next run.
        if (!liste.Basarili)
        {
            _logger.LogWarning("e-İrsaliye geri yazma nöbeti: gönderilen listesi alınamadı — {Mesaj}. {Adet} bayraksız belge bir sonraki koşuda yeniden sorulacak.",
                liste.HataMesaji, adaylar.Count);
            return GeriYazmaSonucu.Yok;
        }

        // UUID to GIB number, case-insensitive; entries without a number are dropped and a later
        // duplicate UUID overwrites an earlier one.
        var harita = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kayit in liste.Belgeler)
        {
            if (kayit.GibBelgeNo != null)
                harita[kayit.Uuid] = kayit.GibBelgeNo;
        }

        var simdiYerel = DateTime.UtcNow.AddHours(3);
        var iyilesen = 0;
        var devamEdildi = false;
        string? gecikenNeden = null;
        foreach (var aday in adaylar)
        {
            ct.ThrowIfCancellationRequested();
            // A document absent from the list, or listed with an unreadable number, cannot be
            // flagged yet.
            if (!harita.TryGetValue(aday.Uuid, out var gibNo) || !EIrsaliyeBelgeNo.Coz(gibNo, out var gibSeri, out var gibSira))
            {
                // Only the first overdue document's reason is kept, and only when its first
                // attempt is known and more than 60 minutes old. Example: first tried 70 minutes
                // ago, the text says "70 dakikadır".
                if (gecikenNeden == null && aday.IlkDenemeYerel is DateTime ilkDeneme && simdiYerel - ilkDeneme > ListedeGorunmePayi)
                {
                    gecikenNeden = EIrsaliyeOtomatikDevam.GeriYazilmadiImzasi(seri, aday.Sira)
                        + ". Mikro gönderdi ama ERP bayrağı yazılmadı ve belge "
                        + $"{(int)(simdiYerel - ilkDeneme).TotalMinutes} dakikadır entegratörün gönderilen "
                        + "listesinde de GÖRÜNMEDİ. Belgenin GİB'e gidip gitmediği Mikro ekranından doğrulanmalı: gittiyse bayrak yazılıp kuyruk açılır, gitmediyse evrak yeniden kesilmelidir.";
                }
                continue;
            }

            // A refused flag write is only warned about and not counted as healed.
            if (!await repo.GonderildiIsaretleAsync(seri, aday.Sira, 0, ct))
            {
                _logger.LogWarning("e-İrsaliye geri yazma nöbeti: {Seri}-{Sira} entegratörde GÖRÜNÜYOR ({GibSeri}-{GibSira}) ama eir_gonderildi_fl YAZILAMADI (kolon GRANT'ı geri alınmış ya da belge iptal edilmiş olabilir).",
                    seri, aday.Sira, gibSeri, gibSira);
                continue;
            }

            // Counted only after the flag is actually written.
            iyilesen++;
            var not = $"Belge GİB'e GİTMİŞ (entegratör: {gibSeri}-{gibSira}) ama Mikro "
                + "eir_gonderildi_fl'i geri YAZMAMIŞTI; bayrağı geri yazma nöbeti yazdı"
                + (aday.IadeMi ? " (iade irsaliyesi — Mikro'nun API yolundaki bilinen arızası)" : "")
                + ", bağlama tamamlayacak.";
            await repo.KuyrukYazAsync(seri, aday.Sira, aday.EirGuid, aday.CariKod, aday.KesimYerel, "GONDERILDI", "ERP_YAZILMADI", not, gibSeri, gibSira, ct);
            _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: {Not}", seri, aday.Sira, not);

            // Resumes at most once per watch, and only when the stored reason matches this exact
            // document according to GeriYazmaIcinDevamEdilebilir.
            if (ayar.Duraklatildi && !devamEdildi
                && EIrsaliyeOtomatikDevam.GeriYazmaIcinDevamEdilebilir(ayar.DuraklatmaNedeni, seri, aday.Sira))
            {
                devamEdildi = await repo.DevamEtAsync(ct);
                if (devamEdildi)
                    _logger.LogWarning("e-İrsaliye kuyruğu KENDİLİĞİNDEN DEVAM ETTİ: {Seri}-{Sira} entegratörde {GibSeri}-{GibSira} ile GÖRÜNDÜ, ERP bayrağı yazıldı. Gönderim bir sonraki koşuda sürer. Kaldırılan duraklatma nedeni: {Neden}",
                        seri, aday.Sira, gibSeri, gibSira, ayar.DuraklatmaNedeni);
            }
        }

        var nobetDuraklatti = false;
        string? yazilanNeden = null;
        // Pauses only when nothing healed in this watch, an overdue document exists and the queue
        // is not already paused. Duraklatti is set even if the repository did not store the
        // reason, in which case the reason stays null and the caller keeps its old one.
        if (iyilesen == 0 && gecikenNeden != null && !ayar.Duraklatildi)
        {
            nobetDuraklatti = true;
            if (await DuraklatVeHaberVerAsync(repo, bildirici, gecikenNeden, ct))
                yazilanNeden = gecikenNeden;
        }
        return new GeriYazmaSonucu(iyilesen, devamEdildi, nobetDuraklatti, yazilanNeden);
    }

    /// <summary>
    /// Looks for one document on the integrator's sent list and returns its GIB series and number
    /// as proof, or a note explaining why no proof exists.
    /// </summary>
    private async Task<EntegratorTanikligi> EntegratordeAraAsync(IMikroApiClient mikro, string seri, EIrsaliyeAday aday, MikroEIrsaliyeGonderSonuc sonuc, CancellationToken ct)
    {
        // The UUID from Mikro's reply is preferred; the document's own UUID is the fallback.
        var uuid = string.IsNullOrWhiteSpace(sonuc.Uuid) ? aday.Uuid : sonuc.Uuid;
        if (string.IsNullOrWhiteSpace(uuid))
            return new EntegratorTanikligi(null, 0, "belgenin UUID'i yok, listede aranamadı.");

        // Same window rule as the write-back watch, starting from this document's cut day.
        var baslangic = aday.KesimYerel.Date.AddDays(-2);
        var bitis = DateTime.UtcNow.AddHours(3).Date.AddDays(1);
        var liste = await mikro.GonderilenIrsaliyeListesiAsync(baslangic, bitis, ct);
        if (!liste.Basarili)
        {
            _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: bayrak yazılmamış ve gönderilen listesi alınamadı — {Mesaj}", seri, aday.Sira, liste.HataMesaji);
            return new EntegratorTanikligi(null, 0, "gönderilen listesi ALINAMADI (" + (liste.HataMesaji ?? "sebep yok") + "), doğrulanamadı.");
        }

        // The first case-insensitive UUID match wins.
        var kayit = liste.Belgeler.FirstOrDefault(b => string.Equals(b.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
        if (kayit is null)
            return new EntegratorTanikligi(null, 0, "gönderilen listesinde de YOK (liste dakikalar gecikebilir, bu tek başına kayıp kanıtı değildir).");

        // A listed document with an unreadable number is not proof, since the number it consumed
        // stays unknown.
        if (!EIrsaliyeBelgeNo.Coz(kayit.GibBelgeNo, out var gibSeri, out var gibSira))
            return new EntegratorTanikligi(null, 0, "gönderilen listesinde VAR ama GİB numarası çözülemedi ('" + kayit.GibBelgeNo + "') — tükettiği numara bilinmeden kuyruk ilerletilemez.");

        return new EntegratorTanikligi(gibSeri, gibSira, null);
    }

    /// <summary>
    /// Binds each unbound document to the GIB number it received on the integrator list, locks it
    /// and records it as sent. It also detects silent drops and sequence slips; the first reason
    /// found is returned and pauses the queue unless the caller says it is already paused.
    /// </summary>
    private async Task<BaglamaSonucu> BaglamaGecisiAsync(IEIrsaliyeGonderimRepository repo, IMikroApiClient mikro, EIrsaliyeDuraklatmaBildirici bildirici, string seri, int baraj, bool zatenDuraklatildi, CancellationToken ct)
    {
        var bagsizlar = await repo.BaglanmamislarAsync(seri, baraj, ct);
        // An empty list is reported as verified with no reason, which is the clean state
        // auto-resume looks for.
        if (bagsizlar.Count == 0)
            return new BaglamaSonucu(0, true, null);

        var ilkDurum = await repo.DurumGetirAsync(seri, bagsizlar[0].Sira, ct);
        // The window starts two days before the first unbound document's creation date. With no
        // status row it falls back to now minus 7 days, so the window starts 9 days back.
        var baslangic = (ilkDurum?.CreateDate ?? DateTime.UtcNow.AddHours(3).AddDays(-7)).Date.AddDays(-2);
        var bitis = DateTime.UtcNow.AddHours(3).Date.AddDays(1);
        var liste = await mikro.GonderilenIrsaliyeListesiAsync(baslangic, bitis, ct);
        if (!liste.Basarili)
        {
            _logger.LogWarning("e-İrsaliye bağlama: gönderilen listesi alınamadı — {Mesaj}", liste.HataMesaji);
            // Dogrulandi false means the list could not be checked, which blocks auto-resume.
            return new BaglamaSonucu(0, false, null);
        }

        var harita = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kayit in liste.Belgeler)
        {
            if (kayit.GibBelgeNo != null)
                harita[kayit.Uuid] = kayit.GibBelgeNo;
        }

        var simdiYerel = DateTime.UtcNow.AddHours(3);
        string? neden = null;
        EIrsaliyeBagsiz? ilkEksik = null;
        var baglanan = 0;
        foreach (var bagsiz in bagsizlar)
        {
            ct.ThrowIfCancellationRequested();
            var sira = bagsiz.Sira;
            if (!harita.TryGetValue(bagsiz.Uuid, out var gibNo))
            {
                // The first missing document is remembered so that a later document that is
                // numbered can reveal a sequence slip.
                ilkEksik ??= bagsiz;
                var sessizNeden = SessizDusmeNedeni(seri, bagsiz, simdiYerel);
                // Only the first reason in the loop is kept, but every document dropped long
                // enough is marked burned.
                neden ??= sessizNeden;
                if (sessizNeden != null)
                    await YanikIsaretleAsync(repo, seri, bagsiz, ct);
                continue;
            }

            // An unreadable number leaves the document unbound for a later pass without raising a
            // reason.
            if (!EIrsaliyeBelgeNo.Coz(gibNo, out var gibSeri, out var gibSira))
            {
                _logger.LogWarning("e-İrsaliye {Seri}-{Sira}: GİB numarası çözülemedi '{No}'", seri, sira, gibNo);
                continue;
            }

            using (_kritik.Basla($"e-irsaliye bağlama {seri}-{sira}"))
            {
                // A refused bind skips locking and bookkeeping for this document and is not
                // counted.
                if (!await repo.BaglaAsync(seri, sira, gibSeri, gibSira, 0, ct))
                    continue;
                baglanan++;

                // Locking is best effort; the bind stands even if the lock fails.
                if (!await repo.KilitleAsync(seri, sira, ct))
                    _logger.LogWarning("e-İrsaliye {Seri}-{Sira} bağlandı ama KİLİTLENEMEDİ (sth_kilitli GRANT'ı yok olabilir).", seri, sira);

                // Once an earlier document is missing, any later numbered one may reveal a slip;
                // without a missing one, a different number is only an offset. Example: local 120
                // bound to GIB 118 logs fark −2.
                if (ilkEksik != null)
                    neden ??= SiraKaymasiNedeni(seri, ilkEksik, sira, simdiYerel);
                else if (gibSira != sira)
                    _logger.LogInformation("e-İrsaliye {Seri}-{Sira} → GİB {GibSeri}-{GibSira} (fark {Fark}). Hiza farkı silinmiş evrak numaralarından gelir; kayma DEĞİLDİR.",
                        seri, sira, gibSeri, gibSira, gibSira - sira);

                // The queue row is filled from the status row so the recorded cut time and
                // customer match the ERP.
                var durum = await repo.DurumGetirAsync(seri, sira, ct);
                if (durum != null)
                    await repo.KuyrukYazAsync(seri, sira, durum.EirGuid, durum.CariKod, durum.CreateDate, "GONDERILDI", null, null, gibSeri, gibSira, ct);
            }
        }

        // The reason is returned even when no pause is written, so the caller can still skip
        // sending.
        if (neden != null && !zatenDuraklatildi)
        {
            _logger.LogError("e-İrsaliye GÖNDERİMİ DURDURULDU — {Neden}", neden);
            await DuraklatVeHaberVerAsync(repo, bildirici, neden, ct);
        }
        return new BaglamaSonucu(baglanan, true, neden);
    }

    /// <summary>
    /// Marks a dropped document as burned in the repository; a missing status row means nothing is
    /// written, and failures only warn so binding continues.
    /// </summary>
    private async Task YanikIsaretleAsync(IEIrsaliyeGonderimRepository repo, string seri, EIrsaliyeBagsiz eksik, CancellationToken ct)
    {
        try
        {
            var durum = await repo.DurumGetirAsync(seri, eksik.Sira, ct);
            if (durum is null)
                return;
            if (await repo.YanikIsaretleAsync(seri, eksik.Sira, durum.EirGuid, durum.CariKod, durum.CreateDate, eksik.GonderimYerel, ct))
                _logger.LogWarning("e-İrsaliye {Seri}-{Sira} YANIK olarak işaretlendi (ETTN {Uuid}): silinip aynen yeniden kaydedilince yeni kayıt orijinal kesim zamanını miras alacak.",
                    seri, eksik.Sira, eksik.Uuid);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "e-İrsaliye {Seri}-{Sira} yanık işareti yazılamadı.", seri, eksik.Sira);
        }
    }

    /// <summary>
    /// Null while the send time is unknown or less than 60 minutes old. Example: sent 90 minutes
    /// ago, the text says "1.5 saattir".
    /// </summary>
    private static string? SessizDusmeNedeni(string seri, EIrsaliyeBagsiz eksik, DateTime simdiYerel)
    {
        if (eksik.GonderimYerel is not DateTime gonderim)
            return null;
        var gecen = simdiYerel - gonderim;
        if (gecen < ListedeGorunmePayi)
            return null;
        return $"SESSİZ DÜŞME: {seri}-{eksik.Sira} ERP'de GÖNDERİLDİ görünüyor ama {gecen.TotalHours:F1} saattir entegratörün gönderilen listesinde YOK — GİB numarası "
            + "TÜKETMEDEN düştü, ETTN'i yandı. AYNI belgeyi yeniden göndermek İŞE YARAMAZ. Çözüm: "
            + $"{seri}-{eksik.Sira} Mikro'da SİLİNİP aynı numarayla AYNEN yeniden kaydedilmeli "
            + "(gönderilmiş görünüp numarasız kalan başka belge varsa o da). Hepsi yenilenince kuyruk KENDİLİĞİNDEN devam eder.";
    }

    /// <summary>
    /// Null while the skipped document's send time is unknown or less than 15 minutes old. Example:
    /// sent 20 minutes ago, the text says "20 dakikadır".
    /// </summary>
    private static string? SiraKaymasiNedeni(string seri, EIrsaliyeBagsiz atlanan, int baglanan, DateTime simdiYerel)
    {
        if (atlanan.GonderimYerel is not DateTime gonderim)
            return null;
        var gecen = simdiYerel - gonderim;
        if (gecen < KaymaPayi)
            return null;
        return $"SIRA KAYMASI: {seri}-{atlanan.Sira} ERP'de GÖNDERİLDİ görünüyor ama {gecen.TotalMinutes:F0} dakikadır GİB numarası almadı; buna rağmen daha "
            + $"sonraki {seri}-{baglanan} numarasını ALDI. Küçük sıralı belge GİB numarası "
            + "TÜKETMEDEN düşmüş demektir; devam edilirse sonraki her belge bir eksik numara "
            + $"alır. {seri}-{atlanan.Sira} Mikro masaüstünden elle gönderilmeli, sonra kuyruk "
            + "devam ettirilmeli.";
    }

    /// <summary>
    /// Outcome of the write-back watch: documents healed, whether it resumed the queue, whether it
    /// paused it, and the stored reason, which stays null if the repository did not record the
    /// pause.
    /// </summary>
    private readonly record struct GeriYazmaSonucu(int Iyilesen, bool DevamEdildi, bool Duraklatti = false, string? DuraklatmaNedeni = null)
    {
        public static GeriYazmaSonucu Yok => new(0, false, false, null);
    }

    /// <summary>
    /// Integrator witness: proof exists exactly when GibSeri is set; GibSira is 0 otherwise, and
    /// Not explains a missing proof.
    /// </summary>
    private readonly record struct EntegratorTanikligi(string? GibSeri, int GibSira, string? Not)
    {
        public bool Kanit => GibSeri != null;

        /// <summary>
        /// No proof and no note; used when the integrator was deliberately not asked.
        /// </summary>
        public static EntegratorTanikligi Sorulmadi => new(null, 0, null);
    }

    /// <summary>
    /// Result of a binding pass; Dogrulandi is false only when the sent list could not be fetched,
    /// and GuncelNeden carries the first silent drop or slip found.
    /// </summary>
    private sealed record BaglamaSonucu(int Baglanan, bool Dogrulandi, string? GuncelNeden);
}
