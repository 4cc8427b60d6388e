/*
 * Declares raw data reads for the chart module: expense class names as a string map, cari group
 * options, and monthly and movement raw data for a cari scope between a start and an end date.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Patron grafik modulunun veri erisimi.
/// </summary>
public interface IPatronGrafikRepository
{
    Task<IReadOnlyDictionary<string, string>> MasrafSinifAdlariAsync(CancellationToken ct = default);

    Task<IReadOnlyList<PatronCariSecenekDto>> CariGruplariAsync(CancellationToken ct = default);

    /// <summary>Cari grup aylik ham verisi.</summary>
    Task<PatronGrafikCariAyHam> CariGrupAylariAsync(PatronGrafikCariKapsami kapsam,
        DateTime baslangic, DateTime bitisDahil, CancellationToken ct = default);

    /// <summary>
    /// Narrows the scope further by a list of cari codes and takes an int sinir.
    /// </summary>
    Task<PatronGrafikCariHareketHam> CariGrupHareketleriAsync(PatronGrafikCariKapsami kapsam,
        IReadOnlyList<string> cariKodlari, DateTime baslangic, DateTime bitisDahil, int sinir,
        CancellationToken ct = default);
}
