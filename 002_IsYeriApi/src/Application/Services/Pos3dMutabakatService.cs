/*
 * Runs in the background to settle card payment attempts whose bank callback never arrived. After
 * a start delay, and then every ten minutes, it hands KosAsync to FirmaTuru.HerFirmadaAsync. Each
 * run opens its own DI scope, logs a summary of rows that need manual work, fetches a bounded
 * batch of candidates and passes each one to AdayIsleAsync. That method asks the bank for the
 * order's status and records BELIRSIZ, DESTEKLENMIYOR, YOK or TUTARSIZ. Otherwise it marks the
 * attempt approved, then creates the receipt, then sends the portal card payment notification, in
 * that order.
 */
using System.Threading;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// POS 3D callback mutabakatı — KAYIP TAHSİLAT garantisi.
///
/// Callback'i ulaşmamış bekleyen denemeler bankanın durum sorgusuyla
/// sorgulanır. Banka ONAY derse deneme onaylıya çekilir, makbuz kesilir
/// ve portal kart ödemesi bildirilir; bankada kayıt yoksa ya da işlem
/// geri alınmışsa sonuç YOK olarak kaydedilir. Tutar uyuşmazsa ya da
/// sonuç okunamazsa otomatik düzeltme yapılmaz, elle bakılır.
/// </summary>
public sealed class Pos3dMutabakatService : BackgroundService
{
    /// <summary>
    /// The root provider; scoped services are resolved only through the scope that KosAsync creates
    /// for each run.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ILogger<Pos3dMutabakatService> _logger;

    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(10);
    /// <summary>
    /// İlk koşu açılışla birlikte değil, uygulamanın kendi açılış işleri
    /// bittikten sonra başlar.
    /// </summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(90);

    // Bu yaştan küçük kayıtların callback'i henüz yolda olabilir.
    private static readonly TimeSpan EnAzYas = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Also passed to the attention summary, whose warning text states the window as 7 days in
    /// fixed wording, so the two must change together.
    /// </summary>
    private static readonly TimeSpan EnFazlaYas = TimeSpan.FromDays(7);
    /// <summary>
    /// The attempt cap, shared by the candidate filter, the attention summary and the attempt count
    /// in the communication failure log.
    /// </summary>
    private const int MaxDeneme = 6;
    /// <summary>
    /// Passed to the candidate filter; the repository applies the spacing between attempts.
    /// </summary>
    private static readonly TimeSpan BackoffAdimi = TimeSpan.FromMinutes(15);
    private const int PartiBoyut = 25;
    private static readonly decimal TutarTolerans = 0.01m;

    /// <summary>
    /// Accepts the bank amount either as-is or in minor units. For an expected 125.50, a raw 125.50
    /// or 125.505 passes directly, and a raw 12550 passes because 12550 / 100 = 125.50. A raw 126
    /// fails both tests.
    /// </summary>
    public static bool TutarEsitMi(decimal bankaHam, decimal beklenen) =>
        Math.Abs(bankaHam - beklenen) <= TutarTolerans
        || Math.Abs(bankaHam / 100m - beklenen) <= TutarTolerans;

    public Pos3dMutabakatService(IServiceProvider services, ILogger<Pos3dMutabakatService> logger)
    {
        _services = services;
        _logger = logger;
    }


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A cancellation during the start delay ends the service without any run.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // The first run starts right after the delay instead of waiting a full interval. Later
        // runs come from the timer, and because each wait begins only after the previous run
        // returns, runs never overlap.
        using var timer = new PeriodicTimer(KosuAraligi);
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "POS mutabakatı", KosAsync, stoppingToken);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "POS mutabakatı", KosAsync, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per run, disposed at the end of the run, so the repository and bank
            // clients are not reused across runs.
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IPosRepository>();
            var nestPay = scope.ServiceProvider.GetRequiredService<INestPayClient>();
            var qnb = scope.ServiceProvider.GetRequiredService<IQnbVposClient>();
            var akbank = scope.ServiceProvider.GetRequiredService<IAkbankPosClient>();
            var encryption = scope.ServiceProvider.GetRequiredService<CardEncryptionService>();
            var portalKart = scope.ServiceProvider.GetRequiredService<IPortalKartOdemeBildirimi>();

            // The attention summary is logged before candidates are listed, even when there are
            // none; its own failures do not stop the run.
            await DikkatUyarisiVerAsync(repo, ct);

            // The repository receives the age window of 3 minutes to 7 days, the cap of 6
            // attempts, the 15-minute backoff step and a batch size of 25; an empty list ends the
            // run here.
            var adaylar = await repo.ListMutabakatAdaylariAsync(new MutabakatTaramaFiltre(
                EnAzYas, EnFazlaYas, MaxDeneme, BackoffAdimi, PartiBoyut), ct);
            if (adaylar.Count == 0) return;

            _logger.LogInformation(
                "POS mutabakatı: {Adet} kayıt bankaya sorulacak.", adaylar.Count);

            foreach (var aday in adaylar)
            {
                // Cancellation is checked between candidates, so a shutdown stops the batch before
                // another bank query starts.
                ct.ThrowIfCancellationRequested();
                try
                {
                    await AdayIsleAsync(
                        repo, nestPay, qnb, akbank, encryption, portalKart, aday, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A shutdown cancellation leaves the loop and is absorbed by the outer catch;
                    // any other exception only skips this candidate.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "POS mutabakatı: order={OrderId} işlenemedi.", aday.OrderId);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // En olası sebep: sql/pos_mutabakat.sql hiç çalıştırılmamış
            // olması (olmayan kolon) — worker yine de kapanmaz, sonraki
            // turda tekrar dener; log'da netçe görünsün diye ayrı mesaj.
            _logger.LogError(ex,
                "POS mutabakat koşusu başarısız. Kolonlar eksikse (Invalid column name " +
                "'mutabakat_*') sql/pos_mutabakat.sql SSMS'te çalıştırılmamış demektir.");
        }
    }

    /// <summary>
    /// Elle müdahale gereken mutabakat satırlarını (durum sorgusu olmayan
    /// banka, deneme tükenmiş, pencere dışı) her koşuda uyarı olarak log'a
    /// yazar. Hesap başarısız olursa koşu sürer; bir sonraki koşu tekrar dener.
    /// </summary>
    private async Task DikkatUyarisiVerAsync(IPosRepository repo, CancellationToken ct)
    {
        try
        {
            var ozet = await repo.MutabakatDikkatOzetiAsync(MaxDeneme, EnFazlaYas, ct);
            if (ozet.ToplamAdet == 0) return;

            _logger.LogWarning(
                "POS mutabakatı — ELLE MÜDAHALE GEREKEN {Adet} kayıp-callback satırı ({Tutar:F2} TL): " +
                "durum-sorgu adapter'ı yok={Des} ({DesT:F2} TL), deneme tükendi={Tuk} ({TukT:F2} TL), " +
                "7 gün penceresi dışı={Pen} ({PenT:F2} TL). Bu tahsilatlarda banka panelinden " +
                "ELLE mutabakat + elle makbuz gerekebilir (para çekilmiş olabilir, makbuz kesilmedi).",
                ozet.ToplamAdet, ozet.ToplamTutar,
                ozet.DesteklenmiyorAdet, ozet.DesteklenmiyorTutar,
                ozet.TukenmisAdet, ozet.TukenmisTutar,
                ozet.PencereDisiAdet, ozet.PencereDisiTutar);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "POS mutabakatı: dikkat özeti hesaplanamadı.");
        }
    }

    private async Task AdayIsleAsync(
        IPosRepository repo,
        INestPayClient nestPay,
        IQnbVposClient qnb,
        IAkbankPosClient akbank,
        CardEncryptionService encryption,
        IPortalKartOdemeBildirimi portalKart,
        MutabakatAdayRow aday,
        CancellationToken ct)
    {
        // With no bank settings the row is recorded as BELIRSIZ, with no raw response.
        var banka = await repo.GetBankaAyarAsync(aday.BankaPosAyarId, ct);
        if (banka is null)
        {
            _logger.LogWarning(
                "POS mutabakatı: order={OrderId} için banka ayarı yok (id={Id}).",
                aday.OrderId, aday.BankaPosAyarId);
            await repo.MutabakatSonucKaydetAsync(aday.OrderId, "BELIRSIZ", null, ct);
            return;
        }

        // A null answer means there is no status query for this bank's infrastructure, and the row
        // is recorded as DESTEKLENMIYOR.
        var cevap = await PosDurumSorgu.SorgulaAsync(
            banka, encryption, nestPay, qnb, akbank, aday.OrderId, ct);

        if (cevap is null)
        {
            _logger.LogWarning(
                "POS mutabakatı: {Altyapi} için durum sorgusu YOK — order={OrderId} banka={Banka} " +
                "tutar={Tutar} tarih={Tarih:u}. Banka üye işyeri panelinden ELLE doğrulanmalı.",
                banka.Altyapi, aday.OrderId, aday.BankaKodu, aday.Tutar, aday.IstekZamani);
            await repo.MutabakatSonucKaydetAsync(
                aday.OrderId, "DESTEKLENMIYOR", null, ct);
            return;
        }

        // The bank's raw response is kept even on a communication failure. The log shows Deneme +
        // 1 against MaxDeneme, so Deneme 2 logs as 3/6.
        if (!cevap.IletisimBasarili)
        {
            _logger.LogWarning(
                "POS mutabakatı: order={OrderId} bankaya sorulamadı ({Mesaj}) — deneme {Deneme}/{Max}.",
                aday.OrderId, cevap.Mesaj, aday.Deneme + 1, MaxDeneme);
            await repo.MutabakatSonucKaydetAsync(
                aday.OrderId, "BELIRSIZ", cevap.RawResponse, ct);
            return;
        }

        if (!cevap.KayitVarMi)
        {
            _logger.LogInformation(
                "POS mutabakatı: order={OrderId} bankada kayıtlı değil — para hareketi yok.",
                aday.OrderId);
            await repo.MutabakatSonucKaydetAsync(
                aday.OrderId, "YOK", cevap.RawResponse, ct);
            return;
        }

        if (!cevap.OnaylandiMi)
        {
            // An unapproved answer is split in two. A reversal, or a non-null ProcReturnCode other
            // than "00", counts as no payment and is recorded as YOK. A null or "00" code without
            // approval cannot be read either way, so it goes to BELIRSIZ for a manual decision.
            var iptal = cevap.GeriAlinmisMi
                        || (cevap.ProcReturnCode is not null && cevap.ProcReturnCode != "00");
            if (iptal)
            {
                _logger.LogInformation(
                    "POS mutabakatı: order={OrderId} bankada {Neden} (proc={Proc}, mesaj={Mesaj}).",
                    aday.OrderId,
                    cevap.GeriAlinmisMi ? "işlem geri alınmış (iptal/iade)" : "işlem yok/reddedilmiş",
                    cevap.ProcReturnCode, cevap.Mesaj);
                await repo.MutabakatSonucKaydetAsync(
                    aday.OrderId, "YOK", cevap.RawResponse, ct);
            }
            else
            {
                _logger.LogError(
                    "POS mutabakatı: order={OrderId} banka kaydı VAR ve proc={Proc} ama onay okunamadı " +
                    "(mesaj={Mesaj}) — tutar={Tutar}. Para çekilmiş OLABİLİR: banka_raw_response'a bakıp " +
                    "ELLE karar verin.",
                    aday.OrderId, cevap.ProcReturnCode, cevap.Mesaj, aday.Tutar);
                await repo.MutabakatSonucKaydetAsync(
                    aday.OrderId, "BELIRSIZ", cevap.RawResponse, ct);
            }
            return;
        }

        // The amount check runs only when the bank returned a capture amount; without one, an
        // approved answer goes straight to the status update.
        if (cevap.CaptureTutarHam is { } bankaTutar
            && !TutarEsitMi(bankaTutar, aday.Tutar))
        {
            _logger.LogError(
                "POS mutabakatı: order={OrderId} banka ONAYLI diyor ama tutar uyuşmuyor " +
                "(banka ham={BankaTutar} bizde={BizdekiTutar}) — OTOMATİK DÜZELTİLMEDİ, elle bakın.",
                aday.OrderId, bankaTutar, aday.Tutar);
            await repo.MutabakatSonucKaydetAsync(
                aday.OrderId, "TUTARSIZ", cevap.RawResponse, ct);
            return;
        }

        // A false result is treated as the row having been closed by its own callback in the
        // meantime. Returning at that point keeps the receipt and the notification from being
        // produced a second time.
        var guncellendi = await repo.MutabakatOnayliyaCekAsync(new MutabakatOnayRow(
            aday.OrderId,
            cevap.AuthCode,
            cevap.TransId,
            cevap.HostRefNum,
            cevap.ProcReturnCode,
            "Tahsilat onaylandı (banka mutabakatı — callback ulaşmamıştı)",
            cevap.RawResponse), ct);

        if (!guncellendi)
        {
            _logger.LogInformation(
                "POS mutabakatı: order={OrderId} bu sırada callback ile kapanmış — dokunulmadı.",
                aday.OrderId);
            return;
        }

        _logger.LogWarning(
            "KAYIP TAHSİLAT KURTARILDI — order={OrderId} banka={Banka} tutar={Tutar} tarih={Tarih:u}: " +
            "callback ulaşmamıştı, banka sorgusu işlemi ONAYLI gösterdi (auth={Auth}). " +
            "Kayıt BASARILI'ya çekildi, makbuz kesiliyor.",
            aday.OrderId, aday.BankaKodu, aday.Tutar, aday.IstekZamani, cevap.AuthCode);

        // Receipt creation runs after the status is already approved and has its own catch. A
        // receipt failure therefore leaves the approved status in place, and the notification
        // below is still sent.
        try
        {
            var makbuz = await repo.CreateMikroTahsilatMakbuzuAsync(
                aday.OrderId, aday.IstekZamani, ct);
            if (makbuz is not null)
            {
                _logger.LogWarning(
                    "Mutabakat makbuzu kesildi: order={OrderId} seri=TS no={No}",
                    aday.OrderId, makbuz);
            }
            else
            {
                _logger.LogWarning(
                    "Mutabakat: makbuz atlandı (zaten kesilmiş ya da banka mikro_kasa_hizkod eşlemesi yok): order={OrderId}",
                    aday.OrderId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Mutabakat makbuzu KESİLEMEDİ (tahsilat BAŞARILI'ya çekildi, mikro_aktarildi=0 kaldı, elle aktarım gerekir): order={OrderId}",
                aday.OrderId);
        }

        await portalKart.BildirAsync(aday.OrderId, ct);
    }
}
