/*
 * Runs a lock resolver periodically in every firm and repairs invoices when it has killed a
 * blocking session. After a startup delay, `ExecuteAsync` runs one round straight away and then
 * one per timer tick, each through `FirmaTuru.HerFirmadaAsync` with `KosAsync` as the per-firm
 * work. `KosAsync` opens a DI scope, asks the repository to resolve, and logs by decision. Only a
 * kill with an unhandled decision leads to `MutabakatAsync`, which runs in the same scope.
 * `MutabakatAsync` walks recent queue rows that carry a uUID and repairs those the ERP still shows
 * as unsent.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Her firmada periyodik olarak kilit çözücüyü koşturan arka plan servisi. Çözücü bloklayan bir oturumu
/// öldürdüyse, GİB'e gitmiş ama ERP'de gönderilmemiş görünen faturalar mutabakatla onarılır.
/// </summary>
public sealed class KilitCozucuService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<KilitCozucuService> _logger;
    /// <summary>
    /// Shared counter. `Basla` wraps each invoice repair and is disposed at the end of that
    /// iteration by its `using`.
    /// </summary>
    private readonly KritikIsSayaci _kritik;

    /// <summary>Turlar arası süre. Tur gövdesi try/catch içinde; bir turdaki hata servisi durdurmaz.</summary>
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(1);

    /// <summary>Açılışta hemen koşma: host toparlansın.</summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(90);

    /// <summary>Mutabakatta geriye bakılacak gün sayısı.</summary>
    private const int MutabakatGunPenceresi = 7;

    /// <summary>Bir turda onarılacak en çok belge.</summary>
    private const int MutabakatEnFazla = 200;

    /// <summary>
    /// Written on every `KosAsync` call before the decision is examined, so it also keeps
    /// `KURULU_DEGIL`, `HATA` and other early-return outcomes. With several firms it holds
    /// whichever ran last.
    /// </summary>
    internal KilitCozumu? SonSonuc { get; private set; }

    /// <summary>Çözücü kurulu değilse bu bir kez loglanır, sonraki turlarda susulur.</summary>
    private bool _kuruluDegilBildirildi;

    public KilitCozucuService(IServiceProvider services, ILogger<KilitCozucuService> logger, KritikIsSayaci kritik)
    {
        _services = services;
        _logger = logger;
        _kritik = kritik;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If cancelled during the startup wait, the method returns before any round runs.
            await Task.Delay(AcilisGecikmesi, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        using var timer = new PeriodicTimer(KosuAraligi);
        // The first round runs right after the delay rather than waiting one interval. If a round
        // outlasts the interval, the next tick is already due and the loop continues at once.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Kilit çözücü", KosAsync, stoppingToken);
        try
        {
            // Stopping cancels `WaitForNextTickAsync`. The resulting `OperationCanceledException`
            // is swallowed below and ends the service quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "Kilit çözücü", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // The scope lives for the whole call, so reconciliation at 361 reuses the same
            // repository instances.
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IKilitCozucuRepository>();
            var sonuc = await repo.CozAsync(kur: true, ct);
            SonSonuc = sonuc;

            // Every recognised decision returns here. Reconciliation is therefore reached only
            // when the decision string matches none of these cases.
            switch (sonuc.Karar)
            {
                case "KURULU_DEGIL":
                    // The flag is an instance field and is never reset. After the first
                    // not-installed result, later ones from any firm are silent.
                    if (!_kuruluDegilBildirildi)
                    {
                        _kuruluDegilBildirildi = true;
                        _logger.LogInformation("Kilit çözücü KURULU DEĞİL — {Sonuc}", sonuc.Ozet);
                    }
                    return;
                case "HEDEF_YOK":
                case "KAPALI":
                    return;
                case "TAVAN":
                    _logger.LogError("Kilit çözücü GÜNLÜK TAVANDA — {Sonuc}. Kilit tekrarlıyorsa sebep Mikro tarafındadır, tavanı yükseltmek çözüm değildir.", sonuc.Ozet);
                    return;
                case "HATA":
                    _logger.LogError("Kilit çözücü düştü — {Sonuc}", sonuc.Ozet);
                    return;
                case "VAZGECILDI":
                    _logger.LogWarning("Kilit çözücü VAZGEÇTİ — {Sonuc}", sonuc.Ozet);
                    return;
            }

            if (sonuc.Oldurdu)
            {
                // The last argument tests `TranLogKayit == 0`. A null log count is not 0, so it
                // reports that a rolled-back write may exist. The `?.ToString() ?? "?"` arguments
                // print `?` for missing values.
                _logger.LogError("KİLİT ÇÖZÜLDÜ [{Sinif}] — SPID {Spid} ({Program}) öldürüldü: {Bosta} sn boştaydı, transaction {TranSn} sn açıktı ({LogKayit} log kaydı), {Adet} istek bekliyordu (en uzun {Bekleme} sn), kilitli tablolar: {Tablolar}, bloklananlar: {Loginler}. {GeriAlma} Mutabakat başlıyor.",
                    sonuc.Sinif ?? "?", sonuc.HedefSpid, sonuc.HedefProgram ?? "?", sonuc.BostaSn,
                    sonuc.TranAcikSn?.ToString() ?? "?", sonuc.TranLogKayit?.ToString() ?? "?",
                    sonuc.BloklananAdet, sonuc.EnUzunBeklemeSn, sonuc.KilitliTablolar ?? "?", sonuc.BloklananLoginler ?? "?",
                    sonuc.TranLogKayit == 0 ? "Transaction BOŞTU: geri alınan yazma YOK." : "ERP tarafında geri alınan yazma OLABİLİR.");

                await MutabakatAsync(scope, ct);
                return;
            }

            // Hiçbir kol eşleşmedi (beklenmeyen karar dizgisi) ve öldürme de yok.
            _logger.LogWarning("Kilit çözücü bilinmeyen karar döndürdü — {Karar}: {Sonuc}. Mutabakat koşmadı.", sonuc.Karar, sonuc.Ozet);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Uygulama kapanıyor.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kilit çözücü turu düştü.");
        }
    }

    /// <summary>
    /// GİB'e ulaşmış (uUID taşıyan) ama ERP'de gönderilmemiş görünen belgeleri onarır: EFR damgasını yazar,
    /// GİB numarasını bağlar ve kuyruk satırını GONDERILDI yapar. Belge yeniden gönderilmez.
    /// </summary>
    internal async Task<int> MutabakatAsync(IServiceScope scope, CancellationToken ct)
    {
        var kuyruk = scope.ServiceProvider.GetRequiredService<IFaturaKuyrukRepository>();
        var repo = scope.ServiceProvider.GetRequiredService<IFaturaGonderimRepository>();
        var mikro = scope.ServiceProvider.GetRequiredService<IMikroApiClient>();

        // Candidates are limited to the last 7 days and to at most 200 rows per round.
        var adaylar = await kuyruk.UuidliSatirlarAsync(MutabakatGunPenceresi, MutabakatEnFazla, ct);
        if (adaylar.Count == 0)
        {
            _logger.LogInformation("Mutabakat: uUID kanıtı taşıyan satır yok — onarılacak bir şey bulunamadı. (Kolon henüz yoksa sql/fatura_kuyruk_gib_uuid.sql koşmamış demektir.)");
            return 0;
        }

        var onarilan = 0;
        foreach (var aday in adaylar)
        {
            // Cancellation between candidates is rethrown by the `when` filter below instead of
            // being logged as a per-row failure.
            ct.ThrowIfCancellationRequested();
            try
            {
                // `EfrMiAsync` returns a nullable bool. Only an explicit `false` goes on to
                // repair; both `true` and `null` skip the row.
                if (await repo.EfrMiAsync(aday.Seri, aday.Sira, ct) != false) continue;
                using var krit = _kritik.Basla($"kilit mutabakatı {aday.Seri}-{aday.Sira}");

                _logger.LogError("MUTABAKAT — {Seri}-{Sira} GİB'DE (uUID {Uuid}) ama ERP'de gönderilmemiş görünüyor. Rollback onarılıyor; belge YENİDEN GÖNDERİLMEYECEK.",
                    aday.Seri, aday.Sira, aday.Uuid);

                // `damga` is logged as a row count of the stamp.
                var damga = await repo.EfrDamgalaAsync(aday.Seri, aday.Sira, ct);

                // Durum, EFR damgasından sonra okunur.
                var durum = await repo.DurumGetirAsync(aday.Seri, aday.Sira, ct);

                // The call's result appears only in the partial-repair log. Success is decided by
                // whether a GİB number can be read afterwards at 414.
                var sonuc = await mikro.FaturaToEFaturaAsync(aday.Seri, aday.Sira, islemTipi: 2, durum.SubeNo, ct);

                var gibNo = await repo.GibNoAsync(aday.Seri, aday.Sira, ct);
                if (gibNo is not null)
                {
                    // `onarilan` counts only rows whose GİB number was bound and whose queue row
                    // became `GONDERILDI`.
                    await kuyruk.DurumYazAsync(aday.Id, "GONDERILDI", gibNo, hata: null, ct: ct);
                    onarilan++;
                    _logger.LogWarning("MUTABAKAT TAMAM — {Seri}-{Sira} → {GibNo} (EFR damgası {Damga} satır).", aday.Seri, aday.Sira, gibNo, damga);
                }
                else
                {
                    _logger.LogError("MUTABAKAT YARIM — {Seri}-{Sira}: EFR damgası {Damga} satır yazıldı ama GİB numarası bağlanamadı (Mikro kabul: {Kabul}, mesaj: {Mesaj}). Bağlama turu devralacak — belge GİB'de, yeniden gönderilmeyecek.",
                        aday.Seri, aday.Sira, damga, sonuc.ApiKabulEtti, sonuc.HataMesaji ?? "-");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failure on one candidate is logged and the loop moves on to the next.
                _logger.LogError(ex, "Mutabakat düştü — {Seri}-{Sira}. Bir sonraki turda yeniden denenecek.", aday.Seri, aday.Sira);
            }
        }

        if (onarilan > 0)
            _logger.LogWarning("Mutabakat bitti — {Adet} belge onarıldı.", onarilan);
        // Returns the number fully repaired, which is 0 when there were no candidates.
        return onarilan;
    }
}
