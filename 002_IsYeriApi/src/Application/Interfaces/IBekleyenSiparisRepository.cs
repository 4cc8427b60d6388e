/*
 * A single query filtered by temsilciKodu and a baslangic date; IBekleyenSiparisService declares
 * the identical signature.
 */
using IsYeriApi.Contracts.BekleyenSiparis;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Bekleyen siparişlerim raporu salt-okunur tüketim sınırı.</summary>
public interface IBekleyenSiparisRepository
{
    Task<IReadOnlyList<BekleyenSiparisDto>> GetBekleyenSiparislerAsync(
        string temsilciKodu,
        DateTime baslangic,
        CancellationToken ct = default);
}
