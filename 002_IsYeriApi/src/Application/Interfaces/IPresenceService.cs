/*
 * Presence contract offering a heartbeat, an offline call and a batch lookup. Unlike the
 * repository lookup, PresenceGetirAsync takes no ttlSaniye.
 */
using IsYeriApi.Contracts.Presence;

namespace IsYeriApi.Application.Interfaces;

public interface IPresenceService
{
    Task HeartbeatAsync(int kullaniciId, CancellationToken ct = default);
    Task OfflineYapAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PresenceDto>> PresenceGetirAsync(IReadOnlyList<int> kullaniciIdleri, CancellationToken ct = default);
}
