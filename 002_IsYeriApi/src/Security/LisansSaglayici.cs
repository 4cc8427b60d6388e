using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Security;

/// <summary>
/// Sunucunun lisans bilgisini DB'den okuyup kısa süre önbelleğe alan paylaşımlı kaynak.
/// İlk okunamayış (DB hazır değil / tablo yok) VARSAYILAN (Yok) + uyarı logu; sonraki
/// okunamayışlarda önbellekteki son değer kullanılır.
/// </summary>
public sealed class LisansSaglayici(
    IServiceScopeFactory scopeFactory,
    ILogger<LisansSaglayici> logger) : IDisposable
{
    /// <summary>
    /// Licence changes made in the database can take up to 30 seconds to show unless Bosalt is
    /// called.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly ILogger<LisansSaglayici> _logger = logger;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private LisansDurumu? _sonDurum;
    private DateTime _sonOkumaUtc = DateTime.MinValue;

    public async Task<LisansDurumu> DurumAsync(CancellationToken ct = default)
    {
        var onbellek = _sonDurum;
        // Fast path with no lock; a null _sonDurum (never read yet) always forces a database read.
        if (onbellek is not null && DateTime.UtcNow - _sonOkumaUtc < Ttl) return onbellek;

        await _kilit.WaitAsync(ct);
        try
        {
            // kilit beklerken önbellek yenilenmiş olabilir — yinele
            onbellek = _sonDurum;
            // A second check under the lock, so callers queued behind one refresh reuse its result
            // instead of each hitting the database.
            if (onbellek is not null && DateTime.UtcNow - _sonOkumaUtc < Ttl) return onbellek;

            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ILisansRepository>();
            var okunan = await repo.DurumGetirAsync(ct);
            _sonDurum = okunan;
            _sonOkumaUtc = DateTime.UtcNow;
            return okunan;
        }
        catch (Exception ex)
        {
            // A cancelled wait or read also lands here, because every exception is caught,
            // including cancellation.
            _logger.LogWarning(ex,
                "Lisans durumu okunamadı — {Kaynak} kullanılıyor",
                _sonDurum is null ? "varsayılan (LİSANS YOK / NORMAL)" : "önbellekteki son değer");
            // With no earlier value, the fallback is LisansDurumu.Yok, the no-licence state.
            return _sonDurum ?? LisansDurumu.Yok;
        }
        finally
        {
            // Release runs after the catch too; if WaitAsync itself throws, the semaphore is
            // released without having been taken.
            _kilit.Release();
        }
    }

    /// <summary>
    /// Bir sonraki okuma DB'ye gider.
    /// </summary>
    public void Bosalt() => _sonOkumaUtc = DateTime.MinValue;

    public void Dispose() => _kilit.Dispose();
}
