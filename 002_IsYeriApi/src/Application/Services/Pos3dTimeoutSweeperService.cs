/*
 * Sweeps 3D-Secure POS sessions left waiting too long, in the background. After a 45-second start
 * delay it runs a pass at once, then one every 5 minutes, each time passing KosAsync to
 * FirmaTuru.HerFirmadaAsync. Each pass asks the repository to time out waiting sessions using the
 * 5-minute grace span, and logs how many it changed.
 */
using Microsoft.Extensions.DependencyInjection;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

public sealed class Pos3dTimeoutSweeperService : BackgroundService
{
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(45);
    /// <summary>
    /// This span is handed to Timeout3dBekleyenleriAsync unchanged; the repository decides what it
    /// is measured against.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromMinutes(5);
    private readonly IServiceProvider _services;
    private readonly ILogger<Pos3dTimeoutSweeperService> _logger;

    public Pos3dTimeoutSweeperService(IServiceProvider services, ILogger<Pos3dTimeoutSweeperService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during the start delay, the method returns before any pass runs.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(KosuAraligi);
        // The first pass runs here because PeriodicTimer only completes its first wait after a
        // full 5-minute interval.
        await FirmaTuru.HerFirmadaAsync(_services, _logger, "POS 3D zaman aşımı süpürücü", KosAsync, stoppingToken);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(_services, _logger, "POS 3D zaman aşımı süpürücü", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException) { }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // Each pass gets its own DI scope, so the scoped repository is created fresh and
            // disposed when the pass ends.
            using var scope = _services.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<IPosRepository>();
            var adet = await repository.Timeout3dBekleyenleriAsync(Grace, ct);
            if (adet > 0)
                _logger.LogInformation("3D timeout sweeper: {Adet} bekleyen oturum zaman aşımına çekildi.", adet);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so one failed pass does not end the periodic loop;
            // cancellation caused by shutdown is dropped silently by the catch above.
            _logger.LogError(ex, "3D timeout sweeper koşusu başarısız.");
        }
    }
}
