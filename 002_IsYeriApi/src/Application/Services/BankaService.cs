/*
 * Serves bank list queries by handing each call directly to IBankaRepository, with no filtering or
 * caching of its own.
 */
using IsYeriApi.Contracts.Banka;
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Application.Services;

public class BankaService : IBankaService
{
    private readonly IBankaRepository _repository;

    public BankaService(IBankaRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<BankaDto>> GetBankalarAsync()
    {
        return _repository.GetBankalarAsync();
    }

    /// <summary>
    /// A lookup by code still returns a list; how an unknown code behaves depends on the
    /// repository.
    /// </summary>
    public Task<IReadOnlyList<BankaDto>> GetBankaByKodAsync(string kod)
    {
        return _repository.GetBankaByKodAsync(kod);
    }
}
