using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Her gün belirlenen saatte (Türkiye saati) TCMB kurlarını çeken arka plan servisi: eksik günler
/// BootstrapStartDate'ten (GBP kolonları hazırsa GBP'li en yeni tarihten) dünü de kapsayarak
/// doldurulur, sonra bugünün kuru yazılır. İlk koşudan önce başlangıç gecikmesi ve kurulumun
/// bitmesi beklenir.
/// </summary>
public sealed class TcmbKurFetcherService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly IOptionsMonitor<TcmbKurOptions> _options;
    private readonly ILogger<TcmbKurFetcherService> _logger;

    public TcmbKurFetcherService(
        IServiceProvider services,
        IOptionsMonitor<TcmbKurOptions> options,
        ILogger<TcmbKurFetcherService> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, _options.CurrentValue.StartupDelayMinutes)), stoppingToken);
            await FirmaTuru.KurulumBitinceyeKadarBekleAsync(_services, stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // İlk koşu başlangıç beklemesinden hemen sonradır, sonrakiler günlük saatte.
            await KosAsync(stoppingToken);

            var bekleme = BkmBinFetcherService.SonrakiKosuyaKalan(_options.CurrentValue.DailyRunHourTr);
            try { await Task.Delay(bekleme, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task KosAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ITcmbKurService>();
            var bugun = DateOnly.FromDateTime(TrZaman.Simdi());
            var (gbpHazir, gbpTarih) = await service.GetGbpDurumuAsync(ct);
            var baslangic = gbpHazir && gbpTarih is { } t
                ? t.AddDays(1)
                : DateOnly.ParseExact(_options.CurrentValue.BootstrapStartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (baslangic < bugun)
                await service.BootstrapRangeAsync(baslangic, bugun.AddDays(-1), ct);
            await service.UpsertBugunAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TCMB kur günlük koşusu hata aldı");
        }
    }
}
