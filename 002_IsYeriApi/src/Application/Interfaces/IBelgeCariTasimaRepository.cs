using IsYeriApi.Contracts.Belge;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Cari Belge Taşıma — kaynak carinin belgelerini hedef cariye taşır.
/// </summary>
public interface IBelgeCariTasimaRepository
{
    /// <summary>
    /// Lists the carts a source cari's documents can be moved to.
    /// </summary>
    Task<IReadOnlyList<BelgeCariTasimaHedef>> HedeflerAsync(string cariKod, CancellationToken ct = default);
    Task<BelgeCariTasimaOnizleme> OnizleAsync(BelgeCariTasimaIstek istek, CancellationToken ct = default);
    /// <summary>
    /// Takes the user id and name, so the move is written together with who made it.
    /// </summary>
    Task<BelgeCariTasimaSonuc> TasiAsync(BelgeCariTasimaIstek istek, int kullaniciId, string kullaniciAdi, CancellationToken ct = default);
}
