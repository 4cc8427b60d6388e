/*
 * Exposes the same two bank queries as IBankaRepository, and its by-kod lookup also returns a
 * list.
 */
using IsYeriApi.Contracts.Banka;

namespace IsYeriApi.Application.Interfaces;

public interface IBankaService
{
    Task<IReadOnlyList<BankaDto>> GetBankalarAsync();
    Task<IReadOnlyList<BankaDto>> GetBankaByKodAsync(string kod);
}
