using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Security;

/// <summary>
/// Sistemin askı durumunu DB'den okuyup kısa süre önbelleğe alan paylaşımlı kaynak
/// (istek başına DB yok). İlk okunamayış (DB hazır değil / tablo yok) VARSAYILAN (NORMAL)
/// + uyarı logu; sonraki okunamayışlarda önbellekteki son değer kullanılır.
/// </summary>
public sealed class SistemAskiSaglayici(
    IServiceScopeFactory scopeFactory,
    ILogger<SistemAskiSaglayici> logger) : IDisposable
{
    /// <summary>
    /// Suspension changes can take up to 30 seconds to apply unless Bosalt is called.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
    private readonly ILogger<SistemAskiSaglayici> _logger = logger;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private SistemAskiDurumu? _sonDurum;
    private DateTime _sonOkumaUtc = DateTime.MinValue;

    public async Task<SistemAskiDurumu> DurumAsync(CancellationToken ct = default)
    {
        var onbellek = _sonDurum;
        // Fast path with no lock while the cached value is under 30 seconds old.
        if (onbellek is not null && DateTime.UtcNow - _sonOkumaUtc < Ttl) return onbellek;

        await _kilit.WaitAsync(ct);
        try
        {
            // kilit beklerken önbellek yenilenmiş olabilir — yinele
            onbellek = _sonDurum;
            // Checked again under the lock so only one waiter reads the database per expiry.
            if (onbellek is not null && DateTime.UtcNow - _sonOkumaUtc < Ttl) return onbellek;

            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ISistemAskiRepository>();
            var okunan = await repo.DurumGetirAsync(ct);
            _sonDurum = okunan;
            _sonOkumaUtc = DateTime.UtcNow;
            return okunan;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Sistem askı durumu okunamadı — {Kaynak} kullanılıyor",
                _sonDurum is null ? "varsayılan (NORMAL)" : "önbellekteki son değer");
            // If the first read fails, the system stays NORMAL, so a database outage does not
            // suspend the API.
            return _sonDurum ?? SistemAskiDurumu.Normal;
        }
        finally
        {
            // Released in finally so a failed read cannot block later callers for good.
            _kilit.Release();
        }
    }

    /// <summary>
    /// Bir sonraki okuma DB'ye gider.
    /// </summary>
    public void Bosalt() => _sonOkumaUtc = DateTime.MinValue;

    public void Dispose() => _kilit.Dispose();
}
