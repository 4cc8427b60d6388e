/*
 * Runs the invoice queue as a background worker. After a startup delay it does a recovery pass
 * over rows left in GONDERILIYOR. It then runs KosAsync once straight away and again on every
 * 30-second timer tick, each time through FirmaTuru.HerFirmadaAsync. Each round reads the queue
 * settings and rows, measures whether the Mikro API holds an open transaction, closes rows that
 * the ERP shows as sent, requeues eligible failed rows once, and then sends SIRADA rows up to
 * TurTavani. Per-company state is kept in collections keyed by CalismaFirmasiBaglami.Kod, so every
 * read and write applies to the company whose context is current.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Fatura kuyruğunun arka plan çalışanı. Her firmada sıradaki faturaları tur tavanı kadar
/// gönderir. ERP'ye bakarak gönderilmiş, belirsiz ve hatalı satırları onarır. Mikro API açık
/// transaction tutuyorsa ya da SQL kilidi varsa turu erteler.
/// </summary>
public sealed class FaturaKuyrukService : BackgroundService
{
    /// <summary>
    /// Root provider. Each recovery pass and each round creates its own scope and resolves its
    /// repositories from it.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<FaturaKuyrukService> _logger;
    /// <summary>
    /// Checked through YeniIsAlinabilir before a round starts, and each individual send runs inside
    /// the disposable returned by Basla.
    /// </summary>
    private readonly KritikIsSayaci _kritik;
    /// <summary>
    /// Optional. When absent, Karar receives false for the number-approval argument.
    /// </summary>
    private readonly FaturaGibNoOnaylari? _numaraOnaylari;

    /// <summary>
    /// Passed as the row limit to both ListeAsync and OnarilacakSatirlarAsync.
    /// </summary>
    private const int TaranacakEnFazla = 200;

    /// <summary>
    /// Bu süreden kısa açık transaction tek ölçümle sızıntı sayılmaz. Gerekirse
    /// SizintiTekrarBeklemesi sonra yeniden ölçülür. Aynı transaction hâlâ açıksa sızıntıdır.
    /// </summary>
    private const int SizintiKesinSn = 10;

    /// <summary>
    /// PeriodicTimer interval. The first round does not wait for this interval, because it is
    /// started before the loop.
    /// </summary>
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wait before the first recovery pass.
    /// </summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Transaction ids already warned about, so a leak that persists across rounds is logged once.
    /// The set is cleared wholesale once it holds more than 64 ids, after which a still-open leak
    /// may be logged again.
    /// </summary>
    private readonly HashSet<long> _bildirilenSizintilar;
    /// <summary>
    /// Set once and never reset, so the "could not measure" warning appears at most once per
    /// process.
    /// </summary>
    private bool _sizintiOlculemediBildirildi;

    /// <summary>
    /// Firma başına sızıntı/ısınma durumu. Anahtar, çalışma firmasının kodudur.
    /// </summary>
    private readonly Dictionary<string, SizintiGecisi> _sizintiGecisleri;

    /// <summary>
    /// Companies whose recovery pass did not finish. Each round retries recovery for them
    /// before anything is sent.
    /// </summary>
    private readonly HashSet<string> _kurtarmaBekleyenler = new(StringComparer.Ordinal);

    /// <summary>
    /// numaraOnaylari defaults to null when no instance is supplied.
    /// </summary>
    public FaturaKuyrukService(
        IServiceProvider services,
        ILogger<FaturaKuyrukService> logger,
        KritikIsSayaci kritik,
        FaturaGibNoOnaylari? numaraOnaylari = null)
    {
        _services = services;
        _logger = logger;
        _kritik = kritik;
        _numaraOnaylari = numaraOnaylari;
        // Two-second default for the re-measure wait. The internal setter allows it to be
        // replaced.
        SizintiTekrarBeklemesi = TimeSpan.FromSeconds(2);
        _bildirilenSizintilar = new HashSet<long>();
        // Ordinal comparer, so company codes that differ only in case get separate entries.
        _sizintiGecisleri = new Dictionary<string, SizintiGecisi>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Kısa süredir açık transaction'ı ikinci kez ölçmeden önceki bekleme (varsayılan 2 sn).
    /// </summary>
    internal TimeSpan SizintiTekrarBeklemesi { get; set; }

    /// <summary>
    /// Çalışma firmasının geçiş durumu. Yoksa oluşturulur.
    /// </summary>
    private SizintiGecisi Gecis()
    {
        // A null company code maps to the empty-string key, so all calls without a company share
        // one entry.
        var firma = CalismaFirmasiBaglami.Kod ?? string.Empty;
        if (!_sizintiGecisleri.TryGetValue(firma, out var g))
            _sizintiGecisleri[firma] = g = new SizintiGecisi();
        return g;
    }

    /// <summary>
    /// Turns a recorded leak into a pending warm-up. It does nothing unless a leak was previously
    /// marked, so one leak closing triggers at most one warm-up.
    /// </summary>
    private void SizintiKapandi()
    {
        var g = Gecis();
        if (!g.SizintiVardi) return;
        g.SizintiVardi = false;
        g.IsinmaBekliyor = true;
    }

    /// <summary>
    /// Order matters here: the recovery pass runs for every company before the first send round.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup delay ends the worker without running recovery.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }
        // Recovery runs before the first send round, and again before each round for a company
        // whose recovery failed, so rows left in GONDERILIYOR by a crash are settled or paused
        // before anything new is sent.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Fatura kuyruğu kurtarma", KurtarAsync, stoppingToken);

        // The timer is created before the first immediate round, so its first tick is measured
        // from this line.
        using var timer = new PeriodicTimer(KosuAraligi);
        // Hiçbir turun düşüşü süreci öldürmemeli — zıpla ve sonrakine devam.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Fatura kuyruğu", KosAsync, stoppingToken);
        try
        {
            // The loop ends when the token is cancelled; the resulting OperationCanceledException
            // is swallowed.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "Fatura kuyruğu", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// GONDERILIYOR'da kalmış satırlara bakar. Belge gittiyse satır kapatılır.
    /// Gitmediyse satıra BELIRSIZ yazılır ve kuyruk duraklatılır.
    /// </summary>
    internal async Task KurtarAsync(CancellationToken ct)
    {
        // On failure the company is added to _kurtarmaBekleyenler, and KosAsync then retries
        // recovery before sending anything.
        try
        {
            using var scope = _services.CreateScope();
            var kuyruk = scope.ServiceProvider.GetRequiredService<IFaturaKuyrukRepository>();
            var repo = scope.ServiceProvider.GetRequiredService<IFaturaGonderimRepository>();

            var liste = await kuyruk.ListeAsync(true, TaranacakEnFazla, ct);
            // GONDERILIYOR rows are filtered in memory from at most TaranacakEnFazla listed rows.
            var gonderiliyor = liste.Where(s => s.Durum == "GONDERILIYOR").ToList();
            // Nothing is stuck, so any earlier pending-recovery mark for this company is cleared.
            if (gonderiliyor.Count == 0) { _kurtarmaBekleyenler.Remove(CalismaFirmasiBaglami.Kod ?? string.Empty); return; }

            foreach (var s in gonderiliyor)
            {
                // Only an explicit true counts as sent. A false or null answer both lead to the
                // BELIRSIZ branch, so an unknown ERP state is treated as uncertain.
                if (await repo.EfrMiAsync(s.Seri, s.Sira, ct) is true)
                {
                    var gibNo = await repo.GibNoAsync(s.Seri, s.Sira, ct);
                    await kuyruk.DurumYazAsync(s.Id, "GONDERILDI", gibNo, null, ct);
                    _logger.LogWarning(
                        "Kuyruk kurtarma: {Seri}-{Sira} yarım kalmıştı, belge GİTMİŞ → {GibNo}",
                        s.Seri, s.Sira, gibNo ?? "numara yok");
                }
                else
                {
                    // Süreç gönderimin ortasında çöktüyse GİB belgeyi almış olabilir.
                    // Sessizce "yeniden dene"ye düşseydi bu çift fatura demek olurdu.
                    // Bu yüzden yalnız belgeyi değil, KUYRUĞU da durduruyoruz.
                    await kuyruk.DurumYazAsync(s.Id, "BELIRSIZ", null,
                        "Gönderim çağrısı ortasında süreç kapandı; belgenin gittiği doğrulanamadı.", ct);
                    // Pauses the whole queue, not just this row, so the send phase of later rounds
                    // reads no SIRADA rows until the pause is lifted.
                    await kuyruk.DuraklatAsync(
                        $"{s.Seri}-{s.Sira} gönderimi yarım kaldı ve sonucu BELİRSİZ. " +
                        "Mikro'dan belgenin durumuna bakılmadan devam edilmemeli.", ct);
                    _logger.LogError(
                        "Kuyruk kurtarma: {Seri}-{Sira} BELİRSİZ — kuyruk duraklatıldı.",
                        s.Seri, s.Sira);
                }
            }
            // Cleared only after every stuck row has been handled. An exception partway through
            // leaves the company marked by the catch below.
            _kurtarmaBekleyenler.Remove(CalismaFirmasiBaglami.Kod ?? string.Empty);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Marks the current company as still needing recovery.
            _kurtarmaBekleyenler.Add(CalismaFirmasiBaglami.Kod ?? string.Empty);
            _logger.LogError(ex, "Fatura kuyruğu kurtarma turu düştü.");
        }
    }

    /// <summary>
    /// Onarılacak satırlardan ERP'de gönderilmiş görünenleri GONDERILDI olarak kapatır.
    /// Okuma düşerse tur burada bırakılır.
    /// </summary>
    internal async Task GonderilmisleriKapatAsync(
        IFaturaKuyrukRepository kuyruk,
        IFaturaGonderimRepository repo,
        IReadOnlyList<FaturaKuyrukSatiri> adaylar,
        bool duraklatildi,
        CancellationToken ct)
    {
        // Closes only rows for which EfrMiAsync returns exactly true; false or null rows are left
        // as they are. duraklatildi is only logged, and a queue pause is not lifted here.
        foreach (var s in adaylar)
        {
            // Cancellation between rows propagates to KosAsync, which returns 0.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await repo.EfrMiAsync(s.Seri, s.Sira, ct) is not true) continue;

                var gibNo = await repo.GibNoAsync(s.Seri, s.Sira, ct);
                await kuyruk.DurumYazAsync(s.Id, "GONDERILDI", gibNo, null, ct);
                // The message depends on the row's previous state: BELIRSIZ rows get one log text,
                // other repaired rows get another.
                if (s.Durum == "BELIRSIZ")
                {
                    _logger.LogWarning(
                        "Kuyruk ONARIMI: {Seri}-{Sira} 'belirsiz' yazıyordu — ERP belgenin GÖNDERİLDİĞİNİ doğruladı → {GibNo}. " +
                        "Satır kapatıldı, belge yeniden gönderilmedi. Kuyruk duraklatılmış: {Duraklatildi}.",
                        s.Seri, s.Sira, gibNo ?? "numara henüz yok", duraklatildi);
                    continue;
                }
                _logger.LogWarning(
                    "Kuyruk ONARIMI: {Seri}-{Sira} 'gönderilemedi' yazıyordu ama belge GİB'DE → {GibNo}. Satır kapatıldı.",
                    s.Seri, s.Sira, gibNo ?? "numara henüz yok");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kuyruk onarımı okunamadı — {Seri}-{Sira}. Sonraki turda bakılacak.", s.Seri, s.Sira);
                // The first read failure ends the repair phase for this round. The remaining
                // candidates are retried on a later round.
                return;
            }
        }
    }

    /// <summary>
    /// Zamanı gelen hatalı satırları, ERP belgeyi gönderilmemiş gösteriyor ve plan gönderime
    /// izin veriyorsa tek seferlik otomatik olarak yeniden sıraya alır.
    /// </summary>
    internal async Task OtomatikTekrarAsync(
        IFaturaKuyrukRepository kuyruk,
        IFaturaGonderimRepository repo,
        IReadOnlyList<FaturaKuyrukSatiri> adaylar,
        FaturaSeriKapsami seriler,
        CancellationToken ct)
    {
        // One timestamp is shared by all rows, so every row is judged against the same moment.
        var simdi = DateTime.UtcNow;
        foreach (var s in adaylar)
        {
            ct.ThrowIfCancellationRequested();
            // Rows whose retry time has not come are skipped without any ERP call.
            if (!FaturaOtomatikTekrar.ZamaniGeldi(s, simdi, null)) continue;

            try
            {
                // Proceeds only on an explicit false. A null (unknown) answer is skipped, so a row
                // is never requeued while the ERP cannot confirm that the document was not sent.
                if (await repo.EfrMiAsync(s.Seri, s.Sira, ct) is not false) continue;

                var durum = await repo.DurumGetirAsync(s.Seri, s.Sira, ct);
                // The same plan used by the send loop decides eligibility. Any step other than
                // Gonder leaves the row untouched.
                var karar = FaturaKuyrukPlani.Karar(durum, null,
                    _numaraOnaylari?.Gecerli(durum) ?? false, seriler);
                if (karar.Adim != FaturaKuyrukAdimi.Gonder) continue;

                var aciklama =
                    $"Hata sonrası otomatik yeniden sıraya alındı ({FaturaOtomatikTekrar.Gecikme.TotalMinutes:F0} dk " +
                    "sonra, tek otomatik deneme).";
                // When the repository reports false, the row was not requeued and nothing is
                // logged.
                if (!await kuyruk.OtomatikSirayaAlAsync(s.Id, aciklama, ct)) continue;

                _logger.LogWarning(
                    "Kuyruk: {Seri}-{Sira} OTOMATİK yeniden sıraya alındı — hatadan {Dakika} dk sonra, bu satırın TEK otomatik denemesi. " +
                    "ERP belgeyi gönderilmemiş gösteriyor. Son hata: {Hata}",
                    s.Seri, s.Sira, FaturaOtomatikTekrar.Gecikme.TotalMinutes.ToString("F0"), s.SonHata ?? "-");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Otomatik yeniden sıraya alma okunamadı — {Seri}-{Sira}. Sonraki turda bakılacak.", s.Seri, s.Sira);
                // Like the repair phase, the first read failure stops automatic requeuing for this
                // round.
                return;
            }
        }
    }

    /// <summary>
    /// Returns the number of invoices sent in this round. Every early exit, cancellation or failure
    /// returns 0.
    /// </summary>
    internal async Task<int> KosAsync(CancellationToken ct)
    {
        try
        {
            var firma = CalismaFirmasiBaglami.Kod ?? string.Empty;
            // A company with a failed recovery retries it first. If recovery is still pending, or
            // the token was cancelled, the round does nothing else.
            if (_kurtarmaBekleyenler.Contains(firma))
            {
                await KurtarAsync(ct);
                if (_kurtarmaBekleyenler.Contains(firma) || ct.IsCancellationRequested) return 0;
            }

            using var scope = _services.CreateScope();
            var kuyruk = scope.ServiceProvider.GetRequiredService<IFaturaKuyrukRepository>();

            var ayar = await kuyruk.AyarGetirAsync(ct);
            // An inactive queue does no repair and no sending.
            if (!ayar.Aktif) return 0;
            if (!_kritik.YeniIsAlinabilir) return 0;

            // Repair candidates are read even when the queue is paused. SIRADA rows are read only
            // when it is not paused, so a paused queue still closes confirmed-sent rows but
            // neither requeues nor sends.
            var onarilacaklar = await kuyruk.OnarilacakSatirlarAsync(TaranacakEnFazla, ct);
            var siradakiler = new List<FaturaKuyrukSatiri>();
            if (!ayar.Duraklatildi)
                siradakiler.AddRange((await kuyruk.ListeAsync(true, TaranacakEnFazla, ct))
                    .Where(s => s.Durum == "SIRADA"));
            // With nothing to repair and nothing to send, the round returns before any leak
            // measurement.
            if (onarilacaklar.Count == 0 && siradakiler.Count == 0) return 0;

            var repo = scope.ServiceProvider.GetRequiredService<IFaturaGonderimRepository>();
            // Series scope read from configuration and passed to every Karar call in this round.
            var seriler = FaturaGonderimOptions.Oku(scope.ServiceProvider.GetService<IConfiguration>());

            // Mikro API açık transaction tutuyorsa bu tur ne onarım ne gönderim yapar.
            var sizinti = await SizintiAsync(scope, gencseTekrarBak: false, ct);
            if (sizinti is not null)
            {
                // The deferral stamp is written only when there were rows waiting to be sent.
                if (siradakiler.Count > 0)
                    await kuyruk.KosuDamgalaAsync(SizintiDamgasi(sizinti), ct);
                return 0;
            }

            await GonderilmisleriKapatAsync(kuyruk, repo, onarilacaklar, ayar.Duraklatildi, ct);
            if (!ayar.Duraklatildi)
                await OtomatikTekrarAsync(kuyruk, repo, onarilacaklar, seriler, ct);

            // After the repair phases, an empty send list ends the round with 0.
            if (siradakiler.Count == 0) return 0;

            var gonderim = scope.ServiceProvider.GetRequiredService<IFaturaGonderimService>();
            // opsiyonel: kayıtlı değilse fiş yenileme yapılmaz
            var fisYenileyici = scope.ServiceProvider.GetService<IFaturaFisYenileyici>();
            var gonderilen = 0;
            // SQL lock state is measured lazily, at most once per round, and only when a row
            // actually reaches the send step.
            bool? kilitli = null;
            // Series that already had a row sent, failed, waiting or blocked this round. The
            // remaining rows of that series are skipped, so each series sends at most one invoice
            // per round and keeps its order.
            var kapananSeriler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var s in siradakiler)
            {
                ct.ThrowIfCancellationRequested();
                // The cap counts only successful sends.
                if (gonderilen >= ayar.TurTavani) break;
                if (kapananSeriler.Contains(s.Seri)) continue;

                // A row that reached AzamiDeneme becomes HATA with its last error appended, and
                // its series is skipped for the rest of the round.
                if (s.DenemeSayisi >= ayar.AzamiDeneme)
                {
                    await kuyruk.DurumYazAsync(s.Id, "HATA", null,
                        $"Azami deneme ({ayar.AzamiDeneme}) aşıldı. " +
                        $"Son hata: {s.SonHata ?? "-"}", ct);
                    kapananSeriler.Add(s.Seri);
                    continue;
                }

                // When registered, the voucher refresh runs before the status read below.
                if (fisYenileyici is not null)
                    await fisYenileyici.DeneAsync(s.Seri, s.Sira, null, null, 0, "kuyruk", ct);

                var durum = await repo.DurumGetirAsync(s.Seri, s.Sira, ct);
                var karar = FaturaKuyrukPlani.Karar(durum, null,
                    _numaraOnaylari?.Gecerli(durum) ?? false, seriler);

                // Rows fall through to sending for Gonder or for any step not listed here.
                // ZatenGonderildi and IptalEdilmis do not close the series, so the next row of the
                // same series can still be handled this round.
                switch (karar.Adim)
                {
                    case FaturaKuyrukAdimi.Bekle:
                        await kuyruk.BeklemeYazAsync(s.Id, karar.Gerekce, ct);
                        kapananSeriler.Add(s.Seri);
                        continue;

                    case FaturaKuyrukAdimi.ZatenGonderildi:
                        await kuyruk.DurumYazAsync(s.Id, "GONDERILDI",
                            await repo.GibNoAsync(s.Seri, s.Sira, ct), null, ct);
                        _logger.LogInformation("Kuyruk: {Seri}-{Sira} zaten gönderilmiş (biz göndermedik) — satır kapandı.", s.Seri, s.Sira);
                        continue;

                    case FaturaKuyrukAdimi.IptalEdilmis:
                        await kuyruk.DurumYazAsync(s.Id, "IPTAL", null, karar.Gerekce, ct);
                        continue;

                    case FaturaKuyrukAdimi.Engelli:
                        await kuyruk.DurumYazAsync(s.Id, "HATA", null, karar.Gerekce, ct);
                        _logger.LogWarning("Kuyruk: {Seri}-{Sira} gönderilemez — {Gerekce}", s.Seri, s.Sira, karar.Gerekce);
                        kapananSeriler.Add(s.Seri);
                        continue;
                }

                // Runs a warm-up left pending from an earlier round before the leak check.
                await KillSonrasiIsinmaAsync(scope, ct);
                // Here a young transaction is re-measured after SizintiTekrarBeklemesi. If that
                // check finds the leak closed, the warm-up below runs right away.
                var sizintiCanli = await SizintiAsync(scope, gencseTekrarBak: true, ct);
                if (sizintiCanli is not null)
                {
                    await kuyruk.KosuDamgalaAsync(SizintiDamgasi(sizintiCanli), ct);
                    // Stops the send loop. Invoices already sent this round are still counted and
                    // stamped after the loop.
                    break;
                }

                // Runs the warm-up only if the leak check just above recorded a closed leak.
                await KillSonrasiIsinmaAsync(scope, ct);
                kilitli ??= await KilitVarMiAsync(scope, ct);
                if (kilitli == true)
                {
                    // Stamp uses local time, like the other run stamps.
                    await kuyruk.KosuDamgalaAsync($"SQL kilidi var — gönderim ertelendi ({DateTime.Now:dd.MM.yyyy HH:mm}).", ct);
                    break;
                }

                // Disposed at the end of this loop iteration, whether the send succeeds or fails.
                using var kritik = _kritik.Basla($"kuyruktan fatura gönderimi {s.Seri}-{s.Sira}");
                // The attempt is recorded before the call, so a crash during the send leaves a row
                // that recovery will find.
                await kuyruk.DenemeBasladiAsync(s.Id, ct);
                var tamam = await GonderAsync(kuyruk, gonderim, s, ct);
                // The series is closed whatever the outcome, so one series never gets a second
                // send in the same round.
                kapananSeriler.Add(s.Seri);
                // A failed or uncertain send ends the round rather than moving on to the next row.
                if (tamam) gonderilen++;
                else break; // kuyruğu tıkama — bir sonraki turda yenisiyle bakılır
            }

            if (gonderilen > 0)
                await kuyruk.KosuDamgalaAsync($"{gonderilen} fatura gönderildi ({DateTime.Now:dd.MM.yyyy HH:mm}).", ct);
            return gonderilen;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return 0; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fatura kuyruğu turu düştü.");
            return 0;
        }
    }

    /// <summary>
    /// Maps the send outcome to a row state. It returns true only when the service reports
    /// Gonderildi. If a status write inside a catch block throws, that exception propagates to
    /// KosAsync's handler.
    /// </summary>
    private async Task<bool> GonderAsync(
        IFaturaKuyrukRepository kuyruk,
        IFaturaGonderimService gonderim,
        FaturaKuyrukSatiri s,
        CancellationToken ct)
    {
        // Display key used in log messages and in the pause reason.
        var no = $"{s.Seri}-{s.Sira}";
        try
        {
            var sonuc = await gonderim.GonderAsync(s.Seri, s.Sira, s.SiraAlanAd, ct);
            if (sonuc.Gonderildi)
            {
                await kuyruk.DurumYazAsync(s.Id, "GONDERILDI", sonuc.GibNo, null, ct);
                _logger.LogWarning("Kuyruk: {No} GÖNDERİLDİ → {GibNo} (sıraya alan: {Kim})",
                    no, sonuc.GibNo ?? "numara bekleniyor", s.SiraAlanAd ?? "?");
                return true;
            }
            // An uncertain result pauses the whole queue, as recovery does for stuck rows.
            if (sonuc.Belirsiz)
            {
                await kuyruk.DurumYazAsync(s.Id, "BELIRSIZ", null, sonuc.Mesaj, ct);
                await kuyruk.DuraklatAsync(
                    no + " gönderiminin sonucu BELİRSİZ — belge gitmiş olabilir. Mikro'dan kontrol edilmeden kuyruk devam etmemeli.", ct);
                _logger.LogError("Kuyruk DURAKLATILDI — {No} sonucu BELİRSİZ: {Mesaj}", no, sonuc.Mesaj);
                return false;
            }
            // Neither sent nor uncertain, so the row is recorded as an ordinary error.
            await kuyruk.DurumYazAsync(s.Id, "HATA", null, sonuc.Mesaj, ct);
            _logger.LogError("Kuyruk: {No} gönderilemedi — {Mesaj}", no, sonuc.Mesaj);
            return false;
        }
        catch (FaturaGonderilemezException ex)
        {
            // This exception leaves the row waiting rather than marking it HATA.
            await kuyruk.BeklemeYazAsync(s.Id, ex.Message, ct);
            _logger.LogInformation("Kuyruk: {No} bu turda gönderilemedi — {Mesaj}", no, ex.Message);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException is treated as Mikro being unavailable, and the row is
            // left waiting.
            await kuyruk.BeklemeYazAsync(s.Id, ex.Message, ct);
            _logger.LogWarning("Kuyruk: Mikro kullanılamıyor — {Mesaj}", ex.Message);
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Any other failure marks the row HATA with the exception message.
            await kuyruk.DurumYazAsync(s.Id, "HATA", null, ex.Message, ct);
            _logger.LogError(ex, "Kuyruk: {No} gönderiminde beklenmeyen hata.", no);
            return false;
        }
    }

    /// <summary>
    /// Mikro API'nin açık transaction tutup tutmadığını ölçer. Sızıntı varsa ölçümü döndürür.
    /// Yoksa ya da ölçülemiyorsa null döner. SizintiKesinSn'den kısa açık transaction yalnız
    /// gencseTekrarBak ile yeniden ölçülür. Aynı transaction hâlâ açıksa sızıntı sayılır.
    /// </summary>
    private async Task<AcikTransactionOlcumu?> SizintiAsync(IServiceScope scope, bool gencseTekrarBak, CancellationToken ct)
    {
        // Without a measurement repository, no leak check happens and the round proceeds.
        var olcumRepo = scope.ServiceProvider.GetService<IKilitOlcumRepository>();
        if (olcumRepo is null) return null;

        var olcum = await olcumRepo.MikroApiAcikTransactionAsync(ct);
        // An invalid measurement returns null, so the round continues as if there were no leak.
        if (!olcum.Gecerli)
        {
            if (!_sizintiOlculemediBildirildi)
            {
                _sizintiOlculemediBildirildi = true;
                _logger.LogWarning("Mikro API açık transaction ölçümü YAPILAMADI (VIEW SERVER STATE yok ya da sorgu düştü) — gönderimden önceki sızıntı kontrolü çalışmıyor.");
            }
            return null;
        }
        // A valid measurement with no open transaction counts as a leak closure.
        if (!olcum.AcikVar)
        {
            SizintiKapandi();
            return null;
        }

        // Example: a transaction open 4 s (under 10) returns null in the repair phase. In the send
        // loop the code waits 2 s and measures again; if the same TransactionId is still open it
        // is a leak, reported using the second measurement.
        if (olcum.AcikSn < SizintiKesinSn)
        {
            if (!gencseTekrarBak) return null;
            await Task.Delay(SizintiTekrarBeklemesi, ct);
            var tekrar = await olcumRepo.MikroApiAcikTransactionAsync(ct);
            if (!(tekrar.AcikVar && tekrar.TransactionId == olcum.TransactionId))
            {
                // Only a valid reading with nothing open counts as a closure. A different
                // transaction being open returns null without changing state.
                if (tekrar.Gecerli && !tekrar.AcikVar) SizintiKapandi();
                return null;
            }
            olcum = tekrar;
        }

        // Recorded so that the next closure of this leak schedules a warm-up.
        Gecis().SizintiVardi = true;
        if (_bildirilenSizintilar.Count > 64) _bildirilenSizintilar.Clear();
        // The warning is written only the first time this TransactionId is seen.
        if (_bildirilenSizintilar.Add(olcum.TransactionId!.Value))
            _logger.LogWarning(
                "Fatura kuyruğu BEKLİYOR — Mikro API açık transaction tutuyor: SPID {Spid} ({Program}, {Veritabani}), {AcikSn} sn'dir açık, {BostaSn} sn'dir boşta. " +
                "Kapanana kadar kuyruk ERP'ye dokunmuyor: gönderim bu transaction'ın içine düşer, okumalar kilitlenir. " +
                "Kendiliğinden kapanmazsa KILL gerekir — rollback belgenin ERP'deki 'gönderildi' kaydını geri alabilir, belge GİB'de kalır.",
                olcum.Spid, olcum.Program ?? "?", olcum.Veritabani ?? "?", olcum.AcikSn, olcum.BostaSn);

        return olcum;
    }

    /// <summary>
    /// Deferral stamp written to the queue. It carries the SPID and how long the transaction has
    /// been open, in local time.
    /// </summary>
    private static string SizintiDamgasi(AcikTransactionOlcumu s) =>
        $"Mikro API açık transaction tutuyor (SPID {s.Spid}, {s.AcikSn} sn) — gönderim ertelendi " +
        $"({DateTime.Now:dd.MM.yyyy HH:mm}).";

    /// <summary>
    /// Sızıntı kapandıktan sonraki ilk gönderimden önce Mikro API'ye bir kez okuma isteği
    /// gönderir ve süresini kaydeder. Bu istekteki hatalar yutulur.
    /// </summary>
    private async Task KillSonrasiIsinmaAsync(IServiceScope scope, CancellationToken ct)
    {
        // The flag is cleared before the request, so the warm-up runs once per closure even when
        // the client is missing or the request fails.
        var g = Gecis();
        if (!g.IsinmaBekliyor) return;
        g.IsinmaBekliyor = false;

        var mikro = scope.ServiceProvider.GetService<IMikroApiClient>();
        if (mikro is null || !mikro.Kullanilabilir) return;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Today's local date is used as both ends of the list range.
            var d = DateTime.Today;
            var liste = await mikro.GelenFaturaListesiAsync(d, d, null, ct);
            _logger.LogWarning("KILL sonrası ısınma: Mikro API'ye okuma isteği {Saniye:F1} sn sürdü ({Sonuc}). " +
                "Sızıntı kapanmıştı; takılma varsa gönderim yerine bu istekte yaşandı. Gönderime devam ediliyor.",
                sw.Elapsed.TotalSeconds, liste.Basarili ? "yanıt geldi" : (liste.HataMesaji ?? "yanıt yok"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Ölçüm süreci durduramaz — fatura beklemesin
            _logger.LogWarning(ex, "KILL sonrası ısınma: Mikro API'ye okuma isteği {Saniye:F1} sn sonra düştü (yutuldu). " +
                "Gönderime devam ediliyor.", sw.Elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Fatura tablolarında bloklanmış kilit olup olmadığını ölçer. Kilit varsa bunu loglar
    /// ve true döner. Ölçülemiyorsa false döner.
    /// </summary>
    private async Task<bool> KilitVarMiAsync(IServiceScope scope, CancellationToken ct)
    {
        // Without a measurement repository no lock is assumed, and sending proceeds.
        var olcumRepo = scope.ServiceProvider.GetService<IKilitOlcumRepository>();
        if (olcumRepo is null) return false;
        var olcum = await olcumRepo.OlcAsync(ct);
        // An invalid measurement and one with no blocking both return false, so only a confirmed
        // block defers sending.
        if (!olcum.Gecerli || !olcum.Bloklandi) return false;
        _logger.LogWarning("Kuyruk ERTELENDİ — {Tablo} kilitli (bloklayan: {Kim}). Bu turda fatura gönderilmedi.",
            olcum.Tablo ?? "?", olcum.Bloklayan ?? "?");
        return true;
    }

    /// <summary>
    /// Leak state for one company. SizintiAsync sets SizintiVardi when a leak is found;
    /// SizintiKapandi turns it into IsinmaBekliyor, which KillSonrasiIsinmaAsync consumes.
    /// </summary>
    private sealed class SizintiGecisi
    {
        public bool SizintiVardi;
        public bool IsinmaBekliyor;
    }
}
