/*
 * Declares storage for health-monitor alerts: reading input, reading open states as a string-keyed
 * map, marking an alert as notified with an int cihaz value, and refreshing, updating and closing
 * alerts by code.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Nabiz saglik monitoru uyari kayitlarinin veri erisimi.
/// </summary>
public interface INabizUyariRepository
{
    Task<NabizUyariGirdisi> GirdiGetirAsync(CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, string>> AcikDurumlarAsync(CancellationToken ct = default);
    Task<bool> BildirildiYazAsync(NabizUyarisi uyari, int cihaz, CancellationToken ct = default);
    Task TazeleAsync(string kod, CancellationToken ct = default);
    Task IzGuncelleAsync(NabizUyarisi uyari, CancellationToken ct = default);
    Task KapatAsync(string kod, CancellationToken ct = default);
}
