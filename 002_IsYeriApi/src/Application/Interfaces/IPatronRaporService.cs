/*
 * Declares the report module calls: bank movements, monthly credit, the cari matrix and its
 * per-merkez breakdown, stock movement breakdowns, and the Insaat report with its breakdown and
 * item movements. Every call takes a firma string, and dates and the month are passed as strings
 * rather than DateTime values.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Patron rapor modulu uygulama sozlesmesi.
/// </summary>
public interface IPatronRaporService
{
    /// <summary>
    /// Takes an anahtar along with the firma and banka strings, and has no yenile flag.
    /// </summary>
    Task<PatronBankaHareketleriDto> BankaHareketleriAsync(string anahtar, string firma, string banka,
        string baslangic, string bitis, CancellationToken ct = default);

    Task<PatronKrediAyiDto> KrediAyiAsync(string firma, string ay, string merkez, bool yenile,
        CancellationToken ct = default);

    /// <summary>
    /// merkezDetay is optional and defaults to false; gecikmis and yenile must always be given.
    /// </summary>
    Task<PatronCariMatrisDto> CariMatrisAsync(string firma, string grup, string merkez, bool gecikmis,
        bool yenile, bool merkezDetay = false, CancellationToken ct = default);

    /// <summary>Cari hesabin merkezlere gore dokumu.</summary>
    Task<PatronCariMerkezDokumuDto> CariMerkezDokumuAsync(string firma, string anahtar, bool yenile,
        CancellationToken ct = default);

    /// <summary>Stok hareketleri kirilimi.</summary>
    Task<PatronStokHareketleriDto> StokHareketleriAsync(string firma, string baslangic, string bitis,
        string kirilim, string kod, string grup, string yon, CancellationToken ct = default);

    /// <summary>
    /// tumu and yenile are required; of the two variants below, both take a nullable merkez, but
    /// olcut is nullable only in InsaatHareketleriAsync.
    /// </summary>
    Task<PatronInsaatDto> InsaatAsync(string firma, string baslangic, string bitis, bool tumu, bool yenile,
        CancellationToken ct = default);

    /// <summary>Insaat rapor kirilimi.</summary>
    Task<PatronInsaatKirilimiDto> InsaatKirilimiAsync(string firma, string baslangic, string bitis, bool tumu,
        string olcut, string? merkez, bool yenile, CancellationToken ct = default);

    /// <summary>Insaat urun detayi hareketleri.</summary>
    Task<PatronInsaatHareketleriDto> InsaatHareketleriAsync(string firma, string baslangic, string bitis,
        bool tumu, string? olcut, string? merkez, string kod, bool yenile, CancellationToken ct = default);
}
