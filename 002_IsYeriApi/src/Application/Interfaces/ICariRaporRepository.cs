/*
 * Read queries behind the cari reports, mostly keyed by plasiyer. They return cari and GR
 * balances, vade average and calendar rows, a per-cari vade detail, and mutabakat lists.
 * GetPlasiyerlerAsync narrows by kullaniciId only when one is given.
 */
using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

public interface ICariRaporRepository
{
    Task<IReadOnlyList<string>> GetPlasiyerlerAsync(int? kullaniciId = null, CancellationToken ct = default);
    Task<IReadOnlyList<CariRaporHesapSatiri>> GetCariBakiyeAsync(string plasiyer, CancellationToken ct = default);
    Task<IReadOnlyList<CariRaporGrSatiri>> GetGrBakiyeAsync(string plasiyer, CancellationToken ct = default);
    Task<IReadOnlyList<VadeOrtalamaCariDto>> GetVadeOrtalamaCarilerAsync(string plasiyer, CancellationToken ct = default);
    Task<IReadOnlyList<VadeTakvimSatiriDto>> GetVadeTakvimiAsync(string plasiyer, CancellationToken ct = default);
    Task<CariVadeDetayDto> GetCariVadeDetayAsync(string cariKod, CancellationToken ct = default);
    Task<IReadOnlyList<MutabakatCariDto>> GetMutabakatCarilerAsync(string plasiyer, CancellationToken ct = default);
    /// <summary>
    /// esik defaults to 0m, so a caller that passes no threshold gets the query run with a zero
    /// amount.
    /// </summary>
    Task<IReadOnlyList<MutabakatBelge>> GetMutabakatBelgeleriAsync(string plasiyer, decimal esik = 0m, CancellationToken ct = default);
}
