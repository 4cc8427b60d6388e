/*
 * Collects API usage records from request code in a bounded in-memory channel and writes them to
 * storage from one background consumer. Enqueue only calls TryWrite, so while 4096 records are
 * waiting any new ones are discarded. ExecuteAsync inserts records one at a time, each in its own
 * service scope, and logs and skips failed inserts, with one informational note while setup has
 * not finished. On stop, the writer is completed and the remaining records are drained within a
 * five-second budget.
 */
using System.Threading.Channels;
using IsYeriApi.Application.Interfaces;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// API kullanım logu yazıcısı. Orta katman kaydı bu kanala bırakır (TryWrite, async yok);
/// arka plandaki tüketici kendi scope'unda repo'yla SQL'e INSERT eder.
/// Kanal sınırlıdır; dolunca kayıt DÜŞÜRÜLÜR (DropWrite) — istek yolu asla kanal için
/// beklemez. Bu log kayıp olamaz bir denetim tablosu değildir, iz/diagnostik amaçlıdır.
/// </summary>
public sealed class ApiKullanimLogWriter : BackgroundService
{
    /// <summary>
    /// Maximum number of records waiting; when this is reached, DropWrite discards incoming records
    /// instead of blocking.
    /// </summary>
    private const int Capacity = 4096;

    private readonly IServiceProvider _services;
    private readonly ILogger<ApiKullanimLogWriter> _logger;
    /// <summary>
    /// SingleReader matches the one consumer, because StopAsync reads only after ExecuteAsync has
    /// ended; SingleWriter is false because Enqueue may be called from concurrent requests.
    /// </summary>
    private readonly Channel<ApiKullanimLogKayit> _channel = Channel.CreateBounded<ApiKullanimLogKayit>(
        new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true,
            SingleWriter = false,
        });

    public ApiKullanimLogWriter(IServiceProvider services, ILogger<ApiKullanimLogWriter> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>İstek yolundan çağrılır; asla bloklamaz, asla fırlatmaz.</summary>
    public void Enqueue(ApiKullanimLogKayit kayit)
    {
        // The TryWrite result is ignored, so a dropped record leaves no trace; after StopAsync
        // completes the writer, calls fail silently.
        _channel.Writer.TryWrite(kayit);
    }

    // Kurulum sihirbazı bitene kadar (veritabanı henüz yok) yazılamayan log için tek seferlik not.
    private bool _kurulumBekliyorYazildi;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A new scope per record resolves a fresh repository and disposes it after that insert.
        await foreach (var kayit in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                using var scope = _services.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IApiKullanimLogRepository>();
                await repo.InsertAsync(kayit, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // A stop request ends the consumer, and records still queued are left for
                // StopAsync.
                return;
            }
            catch (Exception ex) when (IsYeriApi.Common.VeritabaniErisilemezException.KurulumBekliyorMu(ex))
            {
                // The setup-pending note is logged once per service lifetime; later failures of
                // this kind are skipped without logging.
                if (!_kurulumBekliyorYazildi)
                {
                    _kurulumBekliyorYazildi = true;
                    _logger.LogInformation("API kullanım logu kurulum sihirbazı bitene kadar yazılamıyor (veritabanı henüz ayarlanmadı).");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "API kullanım logu yazılamadı");
            }
        }
    }

    // Kapanışta kuyrukta kalan kayıtlar 5 saniyelik bütçeyle yazılır.
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels the consumer and waits for it before the drain; completing the
        // writer afterwards makes later Enqueue calls fail.
        await base.StopAsync(cancellationToken);
        _channel.Writer.TryComplete();

        // The five-second budget ignores the host's cancellationToken.
        using var butce = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
        butce.CancelAfter(TimeSpan.FromSeconds(5));
        var yazilan = 0;
        try
        {
            while (_channel.Reader.TryRead(out var kayit))
            {
                // Checked between records; once the budget expires, the exception lands in the
                // general catch, which reports how many records were written.
                butce.Token.ThrowIfCancellationRequested();

                using var scope = _services.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<IApiKullanimLogRepository>();
                await repo.InsertAsync(kayit, butce.Token);
                yazilan++;
            }
        }
        catch (Exception ex) when (IsYeriApi.Common.VeritabaniErisilemezException.KurulumBekliyorMu(ex))
        {
            // A setup-pending failure ends the drain at the first such record.
            _logger.LogInformation("Kapanışta API kullanım logu yazılmadı: kurulum sihirbazı bitmemiş");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kapanışta API kullanım logu boşaltma yarıda kaldı ({Yazilan} yazıldı)", yazilan);
        }

        if (yazilan > 0)
        {
            _logger.LogInformation("Kapanışta {Sayi} API kullanım logu yazıldı", yazilan);
        }
    }
}
