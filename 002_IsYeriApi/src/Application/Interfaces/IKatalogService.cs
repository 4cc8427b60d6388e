/*
 * Lists catalogs, builds a preview for one catalog by string id and reads catalog stamps; only the
 * list call takes no CancellationToken.
 */
using IsYeriApi.Contracts.Katalog;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Katalog = yazdirma sablonu kombinasyonlari.
/// </summary>
public interface IKatalogService
{
    Task<IReadOnlyList<KatalogDto>> GetKataloglarAsync();
    Task<KatalogOnizlemeDto> GetOnizlemeAsync(string id, CancellationToken ct = default);
    /// <summary>Katalog damgalari.</summary>
    Task<IReadOnlyList<KatalogDamgasi>> GetDamgalarAsync(CancellationToken ct = default);
}
