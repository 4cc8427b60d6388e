using IsYeriApi.Contracts.Prim;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Prim hesaplama: özet/detay fatura satırlarının fiyat kriteri kıyası — READ-ONLY.
/// </summary>
public interface IPrimHesaplamaRepository
{
    /// <summary>
    /// plasiyer is nullable here but required by GetDetayAsync. ct has no default, so callers must
    /// pass one.
    /// </summary>
    Task<IReadOnlyList<PrimPlasiyerOzetDto>> GetOzetAsync(DateTime baslangic, DateTime bitis, string? plasiyer, CancellationToken ct);

    /// <summary>
    /// <para>plasiyer zorunludur.</para>
    /// </summary>
    Task<PrimDetayDto> GetDetayAsync(string plasiyer, DateTime baslangic, DateTime bitis, CancellationToken ct);
}
