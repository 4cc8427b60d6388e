/*
 * Background service that, after a startup delay, repeatedly runs a stock cost sync round through
 * FirmaTuru.HerFirmadaAsync, with each firm call delegated to the coordinator's ArkaPlanSyncAsync.
 * Settings are re-read from the coordinator on every loop, so changes to the enable flag and the
 * interval take effect while the service runs. While sync is disabled, the loop keeps waiting the
 * interval and checking again, and it logs the disabled state only once per stretch.
 */
using IsYeriApi.Common;
using Microsoft.Extensions.Hosting;

namespace IsYeriApi.Application.Services;

public sealed class StokMaliyetSyncService : BackgroundService
{
    /// <summary>
    /// Passed to each ArkaPlanSyncAsync call as the maximum number of movements per run.
    /// </summary>
    private const int MaxHareketPerKosu = 5000;

    private readonly MaliyetSyncKoordinator _koordinator;
    private readonly ILogger<StokMaliyetSyncService> _logger;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _yapilandirma;

    public StokMaliyetSyncService(
        MaliyetSyncKoordinator koordinator,
        Microsoft.Extensions.Configuration.IConfiguration yapilandirma,
        ILogger<StokMaliyetSyncService> logger)
    {
        _koordinator = koordinator;
        _yapilandirma = yapilandirma;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _koordinator.GuvenliAyar();
        // Prevents the disabled message from repeating every interval. It is cleared whenever sync
        // runs, so a later disable is logged again.
        var kapaliYazildi = false;

        if (!opts.Enabled)
        {
            _logger.LogInformation(
                "Stok maliyet senkronu KAPALI ({Neden}).",
                opts.KapaliNedeni ?? "StokMaliyet:Enabled=false");
            kapaliYazildi = true;
        }

        // App startup'tan sonra ayarlı süre kadar gecikme (startup'ı yavaşlatmasın)
        try
        {
            // A negative delay is clamped to zero. Shutdown during the delay exits before any
            // round runs.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, opts.SyncStartupDelayMinutes)), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Her turda yenile: çalışırken de ayar değişikliği alınsın
            opts = _koordinator.GuvenliAyar();

            if (!opts.Enabled)
            {
                if (!kapaliYazildi)
                    _logger.LogInformation("Stok maliyet senkronu KAPALI ({Neden}).",
                        opts.KapaliNedeni ?? "StokMaliyet:Enabled=false");
                kapaliYazildi = true;
            }
            else
            {
                kapaliYazildi = false;

                await TurAsync(stoppingToken);
                if (stoppingToken.IsCancellationRequested) break;
            }

            // The interval is at least one minute, so a zero or negative setting cannot cause a
            // busy loop.
            var aralik = TimeSpan.FromMinutes(Math.Max(1, opts.SyncIntervalMinutes));
            try
            {
                await Task.Delay(aralik, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Tüm firmalarda maliyet sync turu.
    /// </summary>
    private async Task TurAsync(CancellationToken stoppingToken)
    {
        try
        {
            await FirmaTuru.HerFirmadaAsync(
                _yapilandirma, _logger, "Stok maliyet senkronu",
                ct => _koordinator.ArkaPlanSyncAsync(MaxHareketPerKosu, ct),
                stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stok maliyet sync koşusu hata aldı");
        }
    }
}
