/*
 * Repository for cari data: summaries by temsilci with optional extras, a single cari by kod,
 * contact data, movements and their line items, text search, GR/SRM search for POS, and a trend
 * summary.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;

namespace IsYeriApi.Application.Interfaces;

public interface ICariRepository
{
    Task<IReadOnlyList<CariSummaryDto>> GetCarilerAsync(string temsilciKodu, bool bekleyenIrsaliyeleriEkle = false, bool kod320Ekle = false);
    Task<CariSummaryDto?> GetCariByKodAsync(string kod);
    Task<CariIletisimDto?> GetCariIletisimAsync(string kod, CancellationToken ct = default);
    Task<IReadOnlyList<CariHareketDto>> GetHareketlerAsync(string kod, int? limit, bool bekleyenIrsaliyeleriEkle, string? srmrkKodu);
    Task<IReadOnlyList<CariHareketKalemDto>> GetHareketKalemleriAsync(string kod, string seri, int sira);

    /// <summary>
    /// Unlike GetHareketKalemleriAsync, this call also takes evrakTip and an optional srmrkKodu to
    /// pick the document.
    /// </summary>
    Task<IReadOnlyList<CariHareketKalemDto>> GetHareketDetayAsync(string kod, int evrakTip, int sira, string seri, string? srmrkKodu);
    Task<IReadOnlyList<CariSummaryDto>> AraAsync(string metin, int limit, string temsilciKodu, bool bakiyeHesapla = false, bool kod320Ekle = false);
    Task<IReadOnlyList<IsYeriApi.Contracts.Pos.PosCariAramaDto>> GrSrmAraAsync(string metin, int limit, string temsilciKodu);

    /// <summary>
    /// The caller must supply taslakEtkileri; ICariService's version has no such parameter, so the
    /// service has to provide the list itself.
    /// </summary>
    Task<CariTrendDto> GetOzetTrendAsync(string temsilciKodu, int gun, IReadOnlyList<TaslakBakiyeEtkisi> taslakEtkileri, CariGrupSuzgeci? grupSuzgeci = null, CancellationToken ct = default);
}
