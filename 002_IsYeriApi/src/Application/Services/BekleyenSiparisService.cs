/*
 * Forwards pending-order queries for a representative code and start date straight to the injected
 * repository, returning its task with no added logic or state.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.BekleyenSiparis;

namespace IsYeriApi.Application.Services;

public class BekleyenSiparisService : IBekleyenSiparisService
{
    private readonly IBekleyenSiparisRepository _repository;

    public BekleyenSiparisService(IBekleyenSiparisRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<BekleyenSiparisDto>> GetBekleyenSiparislerAsync(
        string temsilciKodu, DateTime baslangic, CancellationToken ct = default)
        => _repository.GetBekleyenSiparislerAsync(temsilciKodu, baslangic, ct);
}
