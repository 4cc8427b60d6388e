/*
 * Declares the chart module calls: cash and bank balances and movements, cheques, cari summaries
 * and movements, and expenses with their items. Every call takes a firma string, and dates are
 * passed as strings in the yyyy-MM-dd form stated on the interface. Every call except
 * KasaHareketleriAsync takes a yenile flag.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Patron grafik modulu uygulama sozlesmesi.
/// Tarihler yyyy-MM-dd.
/// </summary>
public interface IPatronGrafikService
{
    Task<PatronGrafikKasaBankaDto> KasaBankaAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronBankaHareketleriDto> KasaHareketleriAsync(string firma, string baslangic, string bitis,
        CancellationToken ct = default);
    Task<PatronGrafikCekDto> CekAsync(string firma, bool yenile, CancellationToken ct = default);
    Task<PatronGrafikCariDto> CariAsync(string firma, string tur, string grup, string baslangic, string bitis,
        bool yenile, CancellationToken ct = default);
    Task<PatronGrafikCariHareketleriDto> CariHareketleriAsync(string firma, string tur, string grup, string anahtar,
        string baslangic, string bitis, bool yenile, CancellationToken ct = default);
    Task<PatronGrafikGiderDto> GiderAsync(string firma, string baslangic, string bitis, bool tumu, string merkez,
        string grup, bool yenile, CancellationToken ct = default);
    /// <summary>
    /// Takes the same filters as GiderAsync, plus a sinif string.
    /// </summary>
    Task<PatronGrafikGiderKalemleriDto> GiderKalemleriAsync(string firma, string baslangic, string bitis,
        bool tumu, string sinif, string merkez, string grup, bool yenile, CancellationToken ct = default);
}
