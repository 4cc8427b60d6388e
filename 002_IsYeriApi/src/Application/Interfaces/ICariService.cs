/*
 * Service facade over ICariRepository with mostly the same calls. AraAsync drops bakiyeHesapla,
 * GrSrmAraAsync appears here as PosCariAraAsync, and GetOzetTrendAsync takes no taslakEtkileri.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;

namespace IsYeriApi.Application.Interfaces;

public interface ICariService
{
    Task<IReadOnlyList<CariSummaryDto>> GetCarilerAsync(string temsilciKodu, bool bekleyenIrsaliyeleriEkle = false, bool kod320Ekle = false);
    Task<CariSummaryDto?> GetCariByKodAsync(string kod);
    Task<CariIletisimDto?> GetCariIletisimAsync(string kod, CancellationToken ct = default);
    Task<IReadOnlyList<CariHareketDto>> GetHareketlerAsync(string kod, int? limit, bool bekleyenIrsaliyeleriEkle, string? srmrkKodu);
    Task<IReadOnlyList<CariHareketKalemDto>> GetHareketKalemleriAsync(string kod, string seri, int sira);
    Task<IReadOnlyList<CariHareketKalemDto>> GetHareketDetayAsync(string kod, int evrakTip, int sira, string seri, string? srmrkKodu);
    /// <summary>
    /// There is no bakiyeHesapla flag here, so callers of the service cannot choose it.
    /// </summary>
    Task<IReadOnlyList<CariSummaryDto>> AraAsync(string metin, int limit, string temsilciKodu, bool kod320Ekle = false);
    Task<IReadOnlyList<IsYeriApi.Contracts.Pos.PosCariAramaDto>> PosCariAraAsync(string metin, int limit, string temsilciKodu);
    Task<CariTrendDto> GetOzetTrendAsync(string temsilciKodu, int gun, CariGrupSuzgeci? grupSuzgeci = null, CancellationToken ct = default);
}
