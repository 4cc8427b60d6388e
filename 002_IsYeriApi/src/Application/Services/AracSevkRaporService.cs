/*
 * Exposes vehicle dispatch report queries as a thin pass-through layer: each method forwards its
 * arguments unchanged to the repository and returns the repository's task as is.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.AracSevkRaporu;

namespace IsYeriApi.Application.Services;

public class AracSevkRaporService : IAracSevkRaporService
{
    private readonly IAracSevkRaporRepository _repository;

    public AracSevkRaporService(IAracSevkRaporRepository repository)
    {
        // No null check is made, so a null repository fails only when a method is first called.
        _repository = repository;
    }

    public Task<IReadOnlyList<PlakaListDto>> GetPlakalarAsync(DateTime baslangic)
        => _repository.GetPlakalarAsync(baslangic);

    /// <summary>
    /// The granularity string and profit flag reach the repository unvalidated, so any checking
    /// happens there.
    /// </summary>
    public Task<IReadOnlyList<AracRaporSatirDto>> GetAracRaporAsync(
        string plaka, DateTime baslangic, DateTime bitis, string granularite, bool karDahil)
        => _repository.GetAracRaporAsync(plaka, baslangic, bitis, granularite, karDahil);

    public Task<IReadOnlyList<FiloOzetDto>> GetFiloRaporAsync(DateTime baslangic, DateTime bitis, bool karDahil)
        => _repository.GetFiloRaporAsync(baslangic, bitis, karDahil);

    public Task<IReadOnlyList<AracIrsaliyeDto>> GetIrsaliyelerAsync(
        string plaka, DateTime baslangic, DateTime bitis, bool karDahil)
        => _repository.GetIrsaliyelerAsync(plaka, baslangic, bitis, karDahil);

    /// <summary>
    /// This is the only method that takes a cancellation token; the other queries cannot be
    /// cancelled through this service.
    /// </summary>
    public Task<bool> IrsaliyePlakayaAitMiAsync(string plaka, string seri, int sira, CancellationToken ct = default)
        => _repository.IrsaliyePlakayaAitMiAsync(plaka, seri, sira, ct);
}
