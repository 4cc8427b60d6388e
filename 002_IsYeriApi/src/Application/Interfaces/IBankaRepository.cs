/*
 * Reads every bank row or the rows matching a kod; the by-kod lookup returns a list, not a single
 * item.
 */
using IsYeriApi.Contracts.Banka;

namespace IsYeriApi.Application.Interfaces;

public interface IBankaRepository
{
    Task<IReadOnlyList<BankaDto>> GetBankalarAsync();
    Task<IReadOnlyList<BankaDto>> GetBankaByKodAsync(string kod);
}
