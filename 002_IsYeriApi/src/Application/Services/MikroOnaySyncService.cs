/*
 * Runs a background loop that waits 30 seconds at startup, passes KosAsync to
 * FirmaTuru.HerFirmadaAsync once immediately, and then does so again on every 60-second timer tick
 * until the host stops. Each run opens its own DI scope and asks the bildirim repository to sync
 * Mikro approvals from the last seven days, measured in UTC, logging the count when any are added.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mikro'da verilen onayları düzenli aralıklarla (60 sn) her firmada okuyup son 7 günün yeni
/// onaylarını audit kaydı olarak ekler.
/// </summary>
public sealed class MikroOnaySyncService : BackgroundService
{
    private readonly System.IServiceProvider _services;
    private readonly ILogger<MikroOnaySyncService> _logger;
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PencereSuresi = TimeSpan.FromDays(7);

    public MikroOnaySyncService(System.IServiceProvider services, ILogger<MikroOnaySyncService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // If cancellation arrives during the start delay, the service ends before the timer is
            // created.
            await Task.Delay(AcilisGecikmesi, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        using var timer = new PeriodicTimer(KosuAraligi);
        // This first run starts the work right away instead of waiting a further 60-second tick.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "Mikro onay senkronu", KosAsync, stoppingToken);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "Mikro onay senkronu", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per run means scoped services resolved here are disposed at the end of
            // each pass.
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IBildirimRepository>();
            var yeni = await repo.SyncMikroOnaylariAsync(DateTime.UtcNow - PencereSuresi, ct);
            if (yeni > 0)
                _logger.LogInformation("Mikro onay sync: {Adet} yeni audit kaydı eklendi.", yeni);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed, so one failed run does not end the timer
            // loop.
            _logger.LogError(ex, "Mikro onay sync koşusu başarısız.");
        }
    }
}
