using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>E-Fatura gönderiminin ERP (Mikro) tarafı.</summary>
public interface IFaturaGonderimRepository
{
    Task<FaturaGonderimDurumu?> DurumGetirAsync(string seri, int sira, CancellationToken ct = default);

    /// <summary>
    /// Three-valued: null is a separate case from false and must not be treated as "not e-invoice".
    /// </summary>
    Task<bool?> EfrMiAsync(string seri, int sira, CancellationToken ct = default);

    Task<string?> GibNoAsync(string seri, int sira, CancellationToken ct = default);

    Task<int> EfrDamgalaAsync(string seri, int sira, CancellationToken ct = default);

    Task<int> KilitleAsync(string seri, int sira, CancellationToken ct = default);

    /// <summary>
    /// Takes several series at once; gunPenceresi and enFazla bound the scan.
    /// </summary>
    Task<IReadOnlyList<FaturaBaglamaBekleyen>> BaglanmamislarAsync(
        IReadOnlyList<string> seriler, int gunPenceresi, int enFazla, CancellationToken ct = default);
}
