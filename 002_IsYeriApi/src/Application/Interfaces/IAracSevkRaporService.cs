/*
 * Mirrors IAracSevkRaporRepository member for member, with identical parameters and result types,
 * so callers see the same five vehicle report queries at the service layer.
 */
using IsYeriApi.Contracts.AracSevkRaporu;

namespace IsYeriApi.Application.Interfaces;

public interface IAracSevkRaporService
{
    Task<IReadOnlyList<PlakaListDto>> GetPlakalarAsync(DateTime baslangic);
    Task<IReadOnlyList<AracRaporSatirDto>> GetAracRaporAsync(string plaka, DateTime baslangic, DateTime bitis, string granularite, bool karDahil);
    Task<IReadOnlyList<FiloOzetDto>> GetFiloRaporAsync(DateTime baslangic, DateTime bitis, bool karDahil);
    Task<IReadOnlyList<AracIrsaliyeDto>> GetIrsaliyelerAsync(string plaka, DateTime baslangic, DateTime bitis, bool karDahil);

    Task<bool> IrsaliyePlakayaAitMiAsync(string plaka, string seri, int sira, CancellationToken ct = default);
}
