using IsYeriApi.Contracts.Stok;

namespace IsYeriApi.Application.Interfaces;

public interface IStokResimService
{
    /// <summary>
    /// May return null rather than a StokResimDto for the given stock code.
    /// </summary>
    Task<StokResimDto?> GetKucukResimAsync(string stokKod, CancellationToken ct = default);
}
