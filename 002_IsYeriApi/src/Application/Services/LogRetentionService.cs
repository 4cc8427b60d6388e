/*
 * Runs a background loop that waits a startup delay and then for setup to finish, then repeatedly
 * deletes old API usage and event log rows and purges expired auth tokens. Options are reread from
 * the monitor on every cycle, so changes to Days, ChunkSize or IntervalHours take effect on the
 * next pass, while StartupDelayMinutes is read only once. Each cleanup resolves its repositories
 * from a fresh DI scope and catches its own errors, so a failing pass does not end the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Log Retention: API log + firma event log tablolarını belirli aralıklarla,
/// ChunkSize'lık partiler hâlinde temizler.
///
/// Açılışta StartupDelayMinutes dakika bekler, kurulumun bitmesini bekler, sonra
/// her IntervalHours saatte bir koşar. Silme işi repository'ler üzerinden yapılır.
/// Süresi dolmuş token'ların temizliği Days &lt;= 0 olsa bile koşar.
/// </summary>
public sealed class LogRetentionService : BackgroundService
{
    /// <summary>
    /// The provider is stored instead of repositories because repositories are resolved inside a
    /// new scope on each pass.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IOptionsMonitor<LogRetentionOptions> _options;
    private readonly ILogger<LogRetentionService> _logger;

    public LogRetentionService(
        IServiceProvider services,
        IOptionsMonitor<LogRetentionOptions> options,
        ILogger<LogRetentionService> logger)
    {
        _services = services;
        _options  = options;
        _logger   = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This snapshot is used only for the startup delay and the Days notice.
        var opts = _options.CurrentValue;
        if (opts.Days <= 0)
        {
            _logger.LogInformation("Log retention devre dışı (Days <= 0); token temizliği koşmaya devam eder.");
        }

        // Açılış gecikmesi, ardından kurulumun tamamlanması beklenir.
        try
        {
            // Clamping to zero avoids the exception Task.Delay throws for a negative span.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, opts.StartupDelayMinutes)), stoppingToken);
            // Kurulum sihirbazı tamamlanmadan önce per-firma tablolar olmayabilir.
            await FirmaTuru.KurulumBitinceyeKadarBekleAsync(_services, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the delay or the setup wait ends the service without running any
            // cleanup.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            opts = _options.CurrentValue;
            if (opts.Days > 0)
            {
                await TemizleAsync(opts, stoppingToken);
            }

            // Token temizliği her zaman koşar (Days<=0 olsa bile).
            await TokenTemizleAsync(stoppingToken);

            // At least one hour: IntervalHours of 0 or less gives hourly passes, while 6 gives
            // six-hour passes.
            var d = TimeSpan.FromHours(Math.Max(1, opts.IntervalHours));
            try
            {
                await Task.Delay(d, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TemizleAsync(LogRetentionOptions opts, CancellationToken ct)
    {
        // Cutoff in UTC, e.g. Days = 30 targets rows older than thirty days before now.
        var oncesi = DateTime.UtcNow.AddDays(-opts.Days);
        try
        {
            using var scope = _services.CreateScope();
            var logRepo      = scope.ServiceProvider.GetRequiredService<IApiKullanimLogRepository>();
            var eventLogRepo = scope.ServiceProvider.GetRequiredService<IEventLogRepository>();

            // Each table gets one repository call per pass with ChunkSize, so how many rows go per
            // pass depends on the repository.
            var apiSilinen = await logRepo.DeleteOlderThanAsync(oncesi, opts.ChunkSize, ct);
            var eventSilinen = await eventLogRepo.DeleteOlderThanAsync(oncesi, opts.ChunkSize, ct);

            if (apiSilinen > 0 || eventSilinen > 0)
            {
                _logger.LogInformation(
                    "Log retention koştu: API log {ApiSilinen} satır, event log {EventSilinen} satır silindi (≥ {Gun} gün eski).",
                    apiSilinen, eventSilinen, opts.Days);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Sessiz çık
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed; the loop still runs token cleanup and waits for the
            // next interval.
            _logger.LogError(ex, "Log retention koşusu hata aldı");
        }
    }

    /// <summary>
    /// Süresi dolmuş API token'larını siler.
    /// </summary>
    private async Task TokenTemizleAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _services.CreateScope();
            var authTokenRepo = scope.ServiceProvider.GetRequiredService<IAuthTokenRepository>();
            // The returned count is logged only when it is above zero.
            var silinen = await authTokenRepo.PurgeExpiredAsync(ct);
            if (silinen > 0)
            {
                _logger.LogInformation(
                    "Token temizliği koştu: {Silinen} süresi dolmuş token silindi.", silinen);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Sessiz çık
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Token temizliği koşusu hata aldı");
        }
    }
}
