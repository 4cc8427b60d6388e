/*
 * Reads the current SistemAskiDurumu and sets a new kademe together with a message, a reason and
 * who changed it.
 */
using IsYeriApi.Common;
using SistemAskiKademesi = IsYeriApi.Common.SistemAskiKademe;

namespace IsYeriApi.Application.Interfaces;

public interface ISistemAskiRepository
{
    Task<SistemAskiDurumu> DurumGetirAsync(CancellationToken ct = default);

    Task AyarlaAsync(
        SistemAskiKademesi kademe,
        string mesaj,
        string neden,
        string degistiren,
        CancellationToken ct = default);
}
