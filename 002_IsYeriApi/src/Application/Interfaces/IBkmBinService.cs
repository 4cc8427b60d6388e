/*
 * Exposes one async call, SenkronizeAsync, which returns a BkmBinSenkronSonuc.
 */
namespace IsYeriApi.Application.Interfaces;

public interface IBkmBinService
{
    Task<BkmBinSenkronSonuc> SenkronizeAsync(CancellationToken ct = default);
}
