using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Fabrika sipariş önerisi ve öneriden gizlenen ürün grupları.</summary>
public interface IFabrikaSiparisRepository
{
    /// <summary>
    /// hedefAy is the target month, passed as an int.
    /// </summary>
    Task<IReadOnlyList<FabrikaSiparisSatirDto>> GetOneriListesiAsync(int hedefAy, CancellationToken ct = default);
    /// <summary>
    /// grupAnahtari is the only key shared by blocking and unblocking; grupAd and engelleyenKul are
    /// optional.
    /// </summary>
    Task EngelleAsync(string grupAnahtari, string? grupAd, int? engelleyenKul, CancellationToken ct = default);
    Task<bool> EngelKaldirAsync(string grupAnahtari, CancellationToken ct = default);
    Task<IReadOnlyList<FabrikaEngelDto>> GetEngellilerAsync(CancellationToken ct = default);
}
