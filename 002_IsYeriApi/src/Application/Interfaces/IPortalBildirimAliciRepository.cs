namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kart ödemesi (online tahsilat) bildirim alıcı havuzu.
/// </summary>
public interface IPortalBildirimAliciRepository
{
    /// <summary>
    /// Returns the whole recipient pool and takes no filter or key.
    /// </summary>
    Task<IReadOnlyList<PortalBildirimAlicisi>> AlicilarAsync(CancellationToken ct = default);
}
