using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

// KDV takibi — yil bazinda ham veri.
public interface IKdvTakipRepository
{
    /// <summary>
    /// Returns the raw data for a single year.
    /// </summary>
    Task<KdvYilHam> GetYilAsync(int yil, CancellationToken ct);
}
