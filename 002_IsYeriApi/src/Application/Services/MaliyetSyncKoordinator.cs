using System.Threading;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Maliyet senkron orkestratörü (Faz 1.1): reconcile → incremental sync
/// hattını singleton SemaphoreSlim ile tek-koşuculu serileştirir. Hem talep üzerine
/// (debounce'lı) hem arka plan hizmeti aynı kapıyı kullanır (fail-open).
/// </summary>
public sealed class MaliyetSyncKoordinator : IDisposable
{
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TalepGateBekleme = TimeSpan.FromSeconds(3);

    // Talepte sınırlı iş: gate uzun sürerse atlanır, rapor mevcut veriyle döner.
    private const int TalepMaxHareket = 2000;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IServiceProvider _services;
    private readonly IOptionsMonitor<StokMaliyetOptions> _options;
    private readonly ILogger<MaliyetSyncKoordinator> _logger;

    private long _sonSyncTick; // UTC Ticks; Volatile ile

    public MaliyetSyncKoordinator(
        IServiceProvider services,
        IOptionsMonitor<StokMaliyetOptions> options,
        ILogger<MaliyetSyncKoordinator> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    public bool Acik => GuvenliAyar().Enabled;

    /// <summary>
    /// Ayar okunmasında hata olsa bile senkron fail-open (kapalı) kalsın diye
    /// güvenli okuma.
    /// </summary>
    internal StokMaliyetOptions GuvenliAyar()
    {
        try
        {
            var o = _options.CurrentValue;
            if (o.KapaliNedeni != null)
            {
                IsYeriApi.Common.AyarEksikligi.Uyar(_logger, "StokMaliyet:Enabled", o.KapaliNedeni);
            }
            return o;
        }
        catch (Exception ex)
        {
            var neden = $"StokMaliyet ayarları okunamadı ({ex.Message}). Senkron KAPALI sayılıyor.";
            IsYeriApi.Common.AyarEksikligi.Uyar(_logger, "StokMaliyet", neden);
            return new StokMaliyetOptions { Enabled = false, KapaliNedeni = neden };
        }
    }

    /// <summary>Rapor talebi sırasında çağrılır — son sync DebounceWindow içindeyse atlar.</summary>
    public async Task TalepUzerineSyncAsync(CancellationToken ct)
    {
        // Disabled sync is a no-op, so the report is served from whatever data is already stored.
        if (!Acik) return;
        // This first debounce check avoids waiting on the gate at all when a run finished less
        // than 15 seconds ago.
        if (DebounceIcinde()) return;

        bool alindi = false;
        try
        {
            // The wait is bounded to 3 seconds, so a report request never queues behind a long
            // background run. A timeout returns false, and the run is skipped.
            alindi = await _gate.WaitAsync(TalepGateBekleme, ct);
            if (!alindi) return;
            // This is re-checked inside the gate because another run may have finished and set the
            // tick while this caller was waiting.
            if (DebounceIcinde()) return; // gate beklerken başka sync bitmiş olabilir
            await KosInternalAsync(TalepMaxHareket, arkaPlan: false, ct);
        }
        catch (OperationCanceledException)
        {
            /* istemci iptali — fail-open */
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Talep üzerine maliyet sync atlandı (rapor mevcut veriyle dönecek)");
        }
        finally
        {
            // The gate is released only when it was acquired. Releasing after a timeout or a
            // cancelled wait would push the count above its maximum of 1.
            if (alindi) _gate.Release();
        }
    }

    /// <summary>Arka plan sync turu — gate'i sırayla alır.</summary>
    public async Task<int> ArkaPlanSyncAsync(int maxHareket, CancellationToken ct)
    {
        if (!Acik) return 0;
        // There is no timeout here: the background run waits its turn, and only cancellation ends
        // the wait.
        await _gate.WaitAsync(ct);
        try
        {
            return await KosInternalAsync(maxHareket, arkaPlan: true, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This must only be called while holding _gate. A fresh scope gives each run its own scoped
    /// IStokMaliyetService.
    /// </summary>
    private async Task<int> KosInternalAsync(int maxHareket, bool arkaPlan, CancellationToken ct)
    {
        using var scope = _services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IStokMaliyetService>();

        try
        {
            await service.ReconcileSatisLoglariAsync(arkaPlan, ct);
        }
        catch (Exception ex)
        {
            // fail-open: reconcile başarısızlığı incremental sync'i durdurmaz.
            _logger.LogWarning(ex, "Reconcile adımı atlandı — sync devam ediyor");
        }

        // Tek koşuda sınırlı sayıda hareket işlenir; kalanı sonraki koşuya bırakılır.
        int toplam = 0, kalan = maxHareket;
        while (kalan > 0 && !ct.IsCancellationRequested)
        {
            // Batches are capped at 1000. For example, maxHareket 2000 gives batches of 1000 and
            // 1000, and maxHareket 2500 gives 1000, 1000 and 500.
            var n = await service.IncrementalSyncAsync(Math.Min(kalan, 1000), ct);
            // A zero-sized batch means nothing is pending, so the loop stops early instead of
            // spinning.
            if (n == 0) break;
            toplam += n;
            kalan -= n;
        }

        // The tick is stamped even when cancellation or an empty batch ended the loop, so the next
        // on-request call within 15 seconds is debounced.
        Volatile.Write(ref _sonSyncTick, DateTime.UtcNow.Ticks);
        return toplam;
    }

    private bool DebounceIcinde()
    {
        var son = Volatile.Read(ref _sonSyncTick);
        // Zero means no run has happened yet in this instance, so the first request is never
        // debounced.
        if (son == 0) return false;
        return DateTime.UtcNow - new DateTime(son, DateTimeKind.Utc) < DebounceWindow;
    }

    public void Dispose() => _gate.Dispose();
}
