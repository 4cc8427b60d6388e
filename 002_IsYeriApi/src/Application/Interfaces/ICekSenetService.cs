/*
 * Declares the same five members and defaults as ICekSenetRepository, at the service layer.
 */
using IsYeriApi.Contracts.CekSenet;

namespace IsYeriApi.Application.Interfaces;

public interface ICekSenetService
{
    Task<IReadOnlyList<CekSenetDto>> GetPortfoyAsync(bool vadesiGecenlerDahil = false, CancellationToken ct = default);
    Task<IReadOnlyList<CekSenetDto>> GetCikislarAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CekSenetDto>> GetFirmaCekleriAsync(CancellationToken ct = default);
    Task<bool> CekVarMiAsync(Guid guid, CancellationToken ct = default);

    Task<CekSenetOzetDto> GetOzetAsync(CancellationToken ct = default);
}
