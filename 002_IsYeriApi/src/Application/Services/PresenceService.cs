using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Presence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Canlı varlık servisi.
///
/// (1) Heartbeat ile kullanıcının son aktiflik zamanı güncellenir;
/// (2) OfflineYap ile kullanıcı offline işaretlenir.
/// Okuma tarafı online penceresi olarak <see cref="OnlineTtlSaniye"/> kullanır.
///
/// Throttle: aynı kullanıcı için 30s'de en fazla bir DB yazımı. Son yazım
/// zamanları bellekte tutulur; servis yeniden başlayınca dictionary boşalır ve
/// ilk ping koşulsuz yazılır.
/// </summary>
public sealed class PresenceService : IPresenceService
{
    /// <summary>Bir kullanıcı için DB'ye iki yazım arası minimum süre (saniye).</summary>
    private const int ThrottleSaniye = 30;

    /// <summary>Online TTL — bu süre (saniye) içinde ping alınmayan kullanıcı
    /// offline sayılır.</summary>
    private const int OnlineTtlSaniye = 90;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PresenceService> _logger;

    /// <summary>
    /// Kullanıcı başına son yazım zamanı (UTC) — ping throttle'ı.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DateTime> _sonYazimUtc =
        new();

    public PresenceService(
        IServiceScopeFactory scopeFactory,
        ILogger<PresenceService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task HeartbeatAsync(int kullaniciId, CancellationToken ct = default)
    {
        if (kullaniciId <= 0) return;

        // Throttle: son yazımdan 30s geçmeden gelen ping için DB yazımı atlanır.
        // Kaydı olmayan kullanıcının ilk ping'i koşulsuz yazılır.
        var simdi = DateTime.UtcNow;
        // The check and the write are not atomic, so two pings that arrive together can both reach
        // the database; the throttle limits writes but does not guarantee exactly one.
        if (_sonYazimUtc.TryGetValue(kullaniciId, out var onceki) &&
            (simdi - onceki).TotalSeconds < ThrottleSaniye)
        {
            return;
        }
        // The time is recorded before the write so that pings arriving during the write are
        // throttled; it is removed again on failure.
        _sonYazimUtc[kullaniciId] = simdi;

        try
        {
            // A new scope is made for each call so that the scoped repository is not held by this
            // long-lived instance.
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IPresenceRepository>();
            await repo.SonAktifligiGuncelleAsync(kullaniciId, ct);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a heartbeat never fails its caller.
            _logger.LogWarning(ex,
                "Presence heartbeat güncellenemedi — kullaniciId: {Id}", kullaniciId);
            // Başarısız yazımı sayma — bir sonraki ping yeni deneme yapsın.
            _sonYazimUtc.TryRemove(kullaniciId, out _);
        }
    }

    public async Task OfflineYapAsync(int kullaniciId, CancellationToken ct = default)
    {
        if (kullaniciId <= 0) return;

        // Throttle dictionary'sini temizle — offline geçişi başarılı olsa da
        // olmasa da bir sonraki heartbeat koşulsuz yazılır.
        _sonYazimUtc.TryRemove(kullaniciId, out _);

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IPresenceRepository>();
            await repo.OfflineYapAsync(kullaniciId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Presence offline işareti yazılamadı — kullaniciId: {Id}", kullaniciId);
        }
    }

    public async Task<IReadOnlyList<PresenceDto>> PresenceGetirAsync(
        IReadOnlyList<int> kullaniciIdleri,
        CancellationToken ct = default)
    {
        // Online TTL çağırandan alınmaz; servisin ortak penceresi (90s) kullanılır.
        using var scope = _scopeFactory.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IPresenceRepository>();
        // The 90 s window is three throttle periods, so a user stays online even though only every
        // third 10 s ping, or each 30 s ping, is written.
        return await repo.ToplamaPresenceGetirAsync(kullaniciIdleri, OnlineTtlSaniye, ct);
    }
}
