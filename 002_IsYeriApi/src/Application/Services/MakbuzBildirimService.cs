using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Makbuz bildirimi — Mikro'da düzenlenen makbuzlar için, makbuzun satıcı
/// koduna bağlı plasiyerlere push atar. Her makbuz/plasiyer çifti
/// <see cref="IPlasiyerBildirimRepository.MakbuzBildirimiIsaretleAsync"/> ile
/// işaretlenir; yalnız işaretleme true dönerse gönderim yapılır.
/// İlk koşuda (makbuz günlüğü boşken) bulunan makbuzlar bildirim atılmadan
/// damgalanır; gerçek bildirim yalnız sonraki belgelerden gider.
/// Plasiyere sadece kendi satıcı koduna ait makbuzlar bildirilir.
/// </summary>
public sealed class MakbuzBildirimService : BackgroundService
{
    /// <summary>Kaç dakikada bir Mikro taranır.</summary>
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(5);
    /// <summary>Servis açılışında ilk koşu için kısa bekleme.</summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(90);
    /// <summary>Bu aralıktan daha eski makbuzlar taranmaz.</summary>
    private static readonly TimeSpan Pencere = TimeSpan.FromHours(24);
    /// <summary>Push tipi — mobil tarafın makbuz bildirimini tanıması için.</summary>
    private const string PushTipi = "makbuz_kesildi";

    private IServiceProvider _services;
    private ILogger<MakbuzBildirimService> _logger;

    public MakbuzBildirimService(IServiceProvider services, ILogger<MakbuzBildirimService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Açılışta kısa gecikme.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(KosuAraligi);
        // The first run happens right after the startup delay, not one KosuAraligi later.
        // PeriodicTimer then ticks every 5 minutes, and a tick that fires during a long run is
        // coalesced rather than queued.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Makbuz bildirimi", KosAsync, stoppingToken);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "Makbuz bildirimi", KosAsync, stoppingToken);
            }
        }
        catch (OperationCanceledException) { /* host durduruluyor */ }
    }

    /// <summary>
    /// This runs once per firm through HerFirmadaAsync. Errors are caught here so one firm's
    /// failure does not stop the remaining firms or the timer.
    /// </summary>
    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _services.CreateScope();
            var repo   = scope.ServiceProvider.GetRequiredService<IPlasiyerBildirimRepository>();
            var push   = scope.ServiceProvider.GetRequiredService<KullaniciPushGonderici>();

            // İlk koşu tespiti: makbuz günlüğü boşsa bu koşudaki makbuzlar
            // bildirim atılmadan damgalanır.
            var sessizDamgala = await repo.MakbuzGunluguBosMuAsync(ct);

            // DateTime.Now is local time, unlike the UTC cutoff in the log retention service.
            // Receipts dated before now minus 24 hours are never considered.
            var esik     = DateTime.Now - Pencere;
            var makbuzlar = await repo.BildirilmemisMikroMakbuzlariAsync(esik, ct);
            if (makbuzlar.Count == 0) return;

            var plasiyerler = await repo.AktifPlasiyerlerAsync(ct);
            if (plasiyerler.Count == 0) return;

            int gonderim = 0;
            foreach (var m in makbuzlar)
            {
                // A receipt without a seller code cannot be matched to any salesperson, so it gets
                // no mark and no push.
                if (string.IsNullOrWhiteSpace(m.SaticiKodu)) continue;
                // Seller codes are compared ignoring case. A salesperson holding several matching
                // codes still appears once, because the match is made per salesperson.
                var alicilar = plasiyerler.Where(p =>
                        p.SaticiKodlari.Any(k => string.Equals(k, m.SaticiKodu, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                foreach (var alici in alicilar)
                {
                    // Önce işaretle; işaretleme true dönerse ve sessiz koşu değilse gönder.
                    bool gonder = await repo.MakbuzBildirimiIsaretleAsync(
                            m.ChaGuid, alici.KullaniciId, m.Seri, m.Sira, ct)
                        && !sessizDamgala;
                    if (!gonder) continue;
                    int sonuc = await push.GonderAsync(
                        alici.KullaniciId,
                        "Makbuz düzenlendi",
                        MakbuzBildirimMetni.Govde(m.Baslik, m.Tutar, m.TekCinsi, m.Seri, m.Sira),
                        PushTipi,
                        new Dictionary<string, string>
                        {
                            ["link"]    = BildirimDerinBaglantilari.MakbuzPdf(m.CariKod, 1, m.Sira, m.Seri),
                            ["cariKod"] = m.CariKod,
                            ["sira"]    = m.Sira.ToString(),
                            ["seri"]    = m.Seri ?? string.Empty
                        },
                        ct);
                    // Only pushes where GonderAsync returns more than zero are counted in the log
                    // message.
                    if (sonuc > 0) gonderim++;
                }
            }
            // On the silent run, the count is the number of receipts fetched, not the number of
            // pairs marked.
            if (sessizDamgala)
                _logger.LogInformation(
                    "Makbuz bildirimi ilk koşu: {Adet} belge bildirim ATILMADAN damgalandı.",
                    makbuzlar.Count);
            else if (gonderim > 0)
                _logger.LogInformation("Makbuz bildirimi: {Adet} gönderim yapıldı.", gonderim);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Makbuz bildirim koşusu başarısız.");
        }
    }
}
