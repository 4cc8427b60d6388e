/*
 * Background service that waits 70 seconds after start, runs a pricing-pending notification pass
 * for each firm, then repeats every 10 minutes. A pass does nothing from 21:00 until 07:00 by the
 * hour of TrZaman.Simdi. Otherwise it loads active salespeople, sums the pending counts for their
 * seller codes from a 90-day window, and asks FiyatlamaBildirimKurali for a decision using the
 * user's stored stamp. It sends a push when the decision calls for one, then writes back any stamp
 * the decision returns. Errors inside a pass are logged so that later ticks still run.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

public sealed class FiyatlamaBekleyenBildirimService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<FiyatlamaBekleyenBildirimService> _logger;

    /// <summary>
    /// Pass interval; PeriodicTimer buffers at most one tick, so a pass longer than 10 minutes does
    /// not queue up several runs.
    /// </summary>
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(70);
    private static readonly TimeSpan Pencere = TimeSpan.FromDays(90);

    private const string PushTipi = "fiyatlama_bekleyen";

    public FiyatlamaBekleyenBildirimService(IServiceProvider services, ILogger<FiyatlamaBekleyenBildirimService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Shutdown during the startup delay returns before any pass runs.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(KosuAraligi);
        // The first pass runs straight away instead of waiting one full interval for the timer's
        // first tick.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Fiyatlama bildirimi", KosAsync, stoppingToken);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "Fiyatlama bildirimi", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException) { }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            var trSimdi = TrZaman.Simdi();
            // Gece sessizliği — sabah açıldığında biriken fatura kendiliğinden görünür.
            if (trSimdi.Hour >= 21 || trSimdi.Hour < 7)
                return;

            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IPlasiyerBildirimRepository>();
            var push = scope.ServiceProvider.GetRequiredService<KullaniciPushGonderici>();

            var plasiyerler = await repo.AktifPlasiyerlerAsync(ct);
            if (plasiyerler.Count == 0) return;

            // The window start comes from DateTime.Today, not from the TrZaman clock used for the
            // quiet hours.
            var sayilar = await repo.SaticiBazliBekleyenSayilariAsync(DateTime.Today - Pencere, ct);
            var damgalar = await repo.FiyatlamaDamgalariAsync(ct);

            int gonderim = 0;
            foreach (var p in plasiyerler)
            {
                // Seller codes missing from the counts add 0; codes with 3 and with no entry total
                // 3.
                var bekleyen = p.SaticiKodlari.Sum(k => sayilar.TryGetValue(k, out var n) ? n : 0);
                // With no stored stamp, damga stays at its default and the rule decides from that.
                damgalar.TryGetValue(p.KullaniciId, out var damga);
                var karar = FiyatlamaBildirimKurali.Ver(bekleyen, damga, trSimdi, p.KullaniciId);

                // A push is sent only when the rule chose a notification type and also produced a
                // body.
                if (karar.Tur != FiyatlamaBildirimTuru.Yok && karar.Govde is { } govde)
                {
                    var gonderilen = await push.GonderAsync(
                        p.KullaniciId, "Fatura fiyatlandırma", govde, PushTipi,
                        new Dictionary<string, string>
                        {
                            ["link"] = "minedor://ekran/fatura-fiyatlandir",
                            ["bekleyen"] = bekleyen.ToString(),
                        }, ct);
                    // Counts salespeople with at least one delivered push, not individual pushes.
                    if (gonderilen > 0) gonderim++;
                }

                // The stamp is written even when nothing was sent, so the rule can track state;
                // gonderimYapildi records whether an action was taken.
                if (karar.YazilacakDamga is { } yazilacak)
                    await repo.FiyatlamaDamgasiYazAsync(yazilacak, gonderimYapildi: karar.Tur != FiyatlamaBildirimTuru.Yok, ct);
            }

            if (gonderim > 0)
                _logger.LogInformation("Fiyatlama bekleyen bildirimi: {Adet} plasiyere gönderildi.", gonderim);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception hata)
        {
            _logger.LogError(hata, "Fiyatlama bekleyen bildirim koşusu başarısız.");
        }
    }
}
