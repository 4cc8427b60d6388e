/*
 * Declares raw data reads for the report module: credit centers, a cari matrix built from two
 * hesap code panels and a merkez, cari balances by merkez for chosen or all cari cards, stock
 * movements, and InsaatSatirlariAsync rows for a date range.
 */
using IsYeriApi.Common;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Patron rapor modulunun veri erisimi.
/// </summary>
public interface IPatronRaporRepository
{
    /// <summary>Kredi merkezleri.</summary>
    Task<IReadOnlyList<PatronKrediMerkezSatiri>> KrediMerkezleriAsync(CancellationToken ct = default);

    /// <summary>Cari matris ham verisi.</summary>
    Task<PatronCariMatrisHam> CariMatrisAsync(PatronHesapKodlari.Panel grupIci, PatronHesapKodlari.Panel ortaklar,
        string merkez, CancellationToken ct = default);

    /// <summary>
    /// Takes a list of cari codes, while CariMerkezBakiyeleriTopluAsync takes none and returns a
    /// different row type.
    /// </summary>
    Task<IReadOnlyList<PatronCariMerkezBakiyesi>> CariMerkezBakiyeleriAsync(
        IReadOnlyList<string> cariKodlari, CancellationToken ct = default);

    /// <summary>Tum cari kartlarin merkeze gore bakiyeleri.</summary>
    Task<IReadOnlyList<PatronCariKartMerkezBakiyesi>> CariMerkezBakiyeleriTopluAsync(CancellationToken ct = default);

    /// <summary>
    /// The grouping column arrives as the kirilimKolon string; stokKod, grupKod, the sadeceSatis
    /// flag and the int sinir are passed along with the date range.
    /// </summary>
    Task<IReadOnlyList<PatronStokHareketHam>> StokHareketleriAsync(string kirilimKolon, string stokKod,
        string grupKod, DateTime baslangic, DateTime bitisDahil, bool sadeceSatis, int sinir,
        CancellationToken ct = default);

    Task<IReadOnlyList<PatronInsaatHam>> InsaatSatirlariAsync(DateTime baslangic, DateTime bitisDahil,
        CancellationToken ct = default);
}
