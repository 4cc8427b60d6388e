/*
 * Presence storage contract. It updates or clears presence per kullaniciId and reads PresenceDto
 * rows for many users, using a ttlSaniye the caller supplies.
 */
using IsYeriApi.Contracts.Presence;

namespace IsYeriApi.Application.Interfaces;

public interface IPresenceRepository
{
    Task SonAktifligiGuncelleAsync(int kullaniciId, CancellationToken ct = default);
    Task OfflineYapAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<PresenceDto>> ToplamaPresenceGetirAsync(IReadOnlyList<int> kullaniciIdleri, int ttlSaniye, CancellationToken ct = default);
}
