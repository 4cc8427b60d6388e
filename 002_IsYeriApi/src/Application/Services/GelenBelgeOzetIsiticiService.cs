/*
 * Background service that waits 75 seconds after start, then warms the incoming-document summary
 * cache for each firm and sleeps 3 minutes between rounds. It skips a round whenever the MikroApi
 * options report that they are not configured. Each firm gets its own scope and
 * IGelenBelgeService, and the service logs only when new documents were found. A failed round is
 * logged as a warning, and the next round retries it.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

public sealed class GelenBelgeOzetIsiticiService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly IOptionsMonitor<MikroApiOptions> _options;
    private readonly ILogger<GelenBelgeOzetIsiticiService> _logger;

    private static readonly TimeSpan TurAraligi = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan BaslangicGecikmesi = TimeSpan.FromSeconds(75);

    public GelenBelgeOzetIsiticiService(IServiceProvider services, IOptionsMonitor<MikroApiOptions> options, ILogger<GelenBelgeOzetIsiticiService> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(BaslangicGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // The 3-minute pause follows the end of each round, so rounds never overlap and drift by
        // their own duration.
        while (!stoppingToken.IsCancellationRequested)
        {
            // CurrentValue is read each round, so a configuration change applies on the next round
            // without a restart.
            if (_options.CurrentValue.YapilandirilmisMi())
            {
                try
                {
                    await FirmaTuru.HerFirmadaAsync(_services, _logger, "Gelen belge özeti", async c =>
                    {
                        // A new scope for each firm means scoped services resolved here are
                        // disposed once that firm's warm-up finishes.
                        using var scope = _services.CreateScope();
                        var servis = scope.ServiceProvider.GetRequiredService<IGelenBelgeService>();
                        var yeni = await servis.OnbellegiIsitAsync(c);
                        if (yeni > 0)
                            _logger.LogInformation("Gelen belge özeti ısıtıldı: {Yeni} yeni belge.", yeni);
                    }, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
                catch (Exception hata)
                {
                    _logger.LogWarning(hata, "Gelen belge ısıtma turu başarısız — sonraki turda denenecek.");
                }
            }

            // Shutdown during the pause breaks the loop instead of starting another round.
            try { await Task.Delay(TurAraligi, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
