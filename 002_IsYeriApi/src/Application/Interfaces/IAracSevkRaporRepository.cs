/*
 * Read-only queries for the vehicle reports. They return the plates active from a start date, one
 * plate's rows at a chosen granularite, a fleet summary, and a plate's irsaliye list over a date
 * range. A final check reports whether a seri/sira irsaliye belongs to a plate.
 */
using IsYeriApi.Contracts.AracSevkRaporu;

namespace IsYeriApi.Application.Interfaces;

public interface IAracSevkRaporRepository
{
    Task<IReadOnlyList<PlakaListDto>> GetPlakalarAsync(DateTime baslangic);
    Task<IReadOnlyList<AracRaporSatirDto>> GetAracRaporAsync(string plaka, DateTime baslangic, DateTime bitis, string granularite, bool karDahil);
    Task<IReadOnlyList<FiloOzetDto>> GetFiloRaporAsync(DateTime baslangic, DateTime bitis, bool karDahil);
    Task<IReadOnlyList<AracIrsaliyeDto>> GetIrsaliyelerAsync(string plaka, DateTime baslangic, DateTime bitis, bool karDahil);

    Task<bool> IrsaliyePlakayaAitMiAsync(string plaka, string seri, int sira, CancellationToken ct = default);
}
