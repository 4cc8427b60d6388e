/*
 * Same single query as IBekleyenSiparisRepository, taking a temsilciKodu, a baslangic date and an
 * optional cancellation token.
 */
using IsYeriApi.Contracts.BekleyenSiparis;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Bekleyen siparişlerim raporu.</summary>
public interface IBekleyenSiparisService
{
    Task<IReadOnlyList<BekleyenSiparisDto>> GetBekleyenSiparislerAsync(
        string temsilciKodu,
        DateTime baslangic,
        CancellationToken ct = default);
}
