/*
 * Runs the BKM BIN synchronisation once a day, at a configured Turkey-time hour, as a hosted
 * background loop. Options are checked once at start: if they are not configured, the service logs
 * and exits for good. Otherwise it waits the startup delay and for setup to finish. It then
 * alternates between one sync run in a fresh DI scope and a sleep until the next target hour. A
 * failed run is logged and never ends the loop; only cancellation does.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Her gün belirlenen saatte (Türkiye saati) BKM BIN senkronunu çalıştıran arka plan servisi.
/// Yapılandırma eksikse ya da kapalıysa hiç çalışmaz; ilk koşudan önce başlangıç gecikmesi
/// ve kurulumun bitmesi beklenir.
/// </summary>
public sealed class BkmBinFetcherService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly IOptionsMonitor<BkmBinOptions> _options;
    private readonly ILogger<BkmBinFetcherService> _logger;

    public BkmBinFetcherService(
        IServiceProvider services,
        IOptionsMonitor<BkmBinOptions> options,
        ILogger<BkmBinFetcherService> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opts = _options.CurrentValue;
        if (!opts.YapilandirilmisMi())
        {
            _logger.LogInformation(
                "BKM BIN senkronu kapalı (BkmBin.Aktif=false veya anahtarlar boş) — job çalışmayacak.");
            return;
        }

        try
        {
            // Math.Max stops a negative setting from reaching Task.Delay, which rejects negative
            // spans.
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, opts.StartupDelayMinutes)), stoppingToken);
            await FirmaTuru.KurulumBitinceyeKadarBekleAsync(_services, stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Options are re-read on every pass so a changed run hour applies from the next sleep.
            // The configured check is not repeated.
            opts = _options.CurrentValue;
            await KosAsync(stoppingToken);

            var bekleme = SonrakiKosuyaKalan(opts.DailyRunHourTr);
            try { await Task.Delay(bekleme, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        try
        {
            // A new scope per run gives the scoped sync service and its dependencies a fresh
            // lifetime each day.
            using var scope = _services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IBkmBinService>();
            var sonuc = await service.SenkronizeAsync(ct);
            if (sonuc.Durum == "HATA")
                _logger.LogError("BKM BIN günlük senkronu HATA verdi: {Mesaj}", sonuc.Mesaj);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BKM BIN günlük koşusu hata aldı");
        }
    }

    /// <summary>
    /// Example with target hour 3: at 02:30 the wait is 30 minutes. At exactly 03:00 the target is
    /// not in the future, so it moves to tomorrow and the wait is 24 hours. An hour of 30 is
    /// clamped to 23. The result is kept between 1 minute and 25 hours.
    /// </summary>
    internal static TimeSpan SonrakiKosuyaKalan(int hedefSaatTr)
    {
        var saat = Math.Clamp(hedefSaatTr, 0, 23);
        var bugunTrNow = GetTrNow();
        var hedef = new DateTime(bugunTrNow.Year, bugunTrNow.Month, bugunTrNow.Day, saat, 0, 0, DateTimeKind.Unspecified);
        if (hedef <= bugunTrNow) hedef = hedef.AddDays(1);
        var kalan = hedef - bugunTrNow;
        if (kalan < TimeSpan.FromMinutes(1)) kalan = TimeSpan.FromMinutes(1);
        if (kalan > TimeSpan.FromHours(25)) kalan = TimeSpan.FromHours(25);
        return kalan;
    }

    private static DateTime GetTrNow()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
        catch (TimeZoneNotFoundException)
        {
            // If the zone id cannot be found, a fixed UTC+3 offset is used instead.
            return DateTime.UtcNow.AddHours(3);
        }
    }
}
