/*
 * Reads cheque/note lists (portfolio, outgoings, company cheques), checks whether a cheque Guid
 * exists, and returns a summary; vadesiGecenlerDahil defaults to false.
 */
using IsYeriApi.Contracts.CekSenet;

namespace IsYeriApi.Application.Interfaces;

public interface ICekSenetRepository
{
    Task<IReadOnlyList<CekSenetDto>> GetPortfoyAsync(bool vadesiGecenlerDahil = false, CancellationToken ct = default);
    Task<IReadOnlyList<CekSenetDto>> GetCikislarAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CekSenetDto>> GetFirmaCekleriAsync(CancellationToken ct = default);
    Task<bool> CekVarMiAsync(Guid guid, CancellationToken ct = default);

    Task<CekSenetOzetDto> GetOzetAsync(CancellationToken ct = default);
}
