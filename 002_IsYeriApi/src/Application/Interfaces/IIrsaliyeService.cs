/*
 * Mirrors IIrsaliyeRepository member for member with the same signatures, so callers reach
 * listing, line reading, ownership lookup and create, edit and cancel through this layer instead.
 */
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

public interface IIrsaliyeService
{
    Task<IReadOnlyList<IrsaliyeDto>> GetListeAsync(string? temsilciKodu, DateTime baslangic, string durum);
    Task<IrsaliyeKalemlerResponseDto> GetKalemlerAsync(int sira);
    /// <summary>
    /// The nullable result means a caller must handle a sira that yields no ownership data.
    /// </summary>
    Task<IrsaliyeSahiplikDto?> GetSahiplikAsync(int sira);
    /// <summary>
    /// Yeni irsaliye.
    /// </summary>
    Task<IrsaliyeOlusturResponse> OlusturAsync(IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId);
    Task<IrsaliyeOlusturResponse> DuzenleAsync(int sira, IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId, bool tamErisim, string? temsilciKodlari);
    Task IptalAsync(int sira, short mikroKulNo, int kullaniciId, bool tamErisim, string? temsilciKodlari);
}
