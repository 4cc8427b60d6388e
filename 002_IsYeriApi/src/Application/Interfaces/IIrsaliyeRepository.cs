/*
 * Declares storage for irsaliye documents: a filtered list, lines and ownership read by sira, and
 * create, edit and cancel writes that record the acting user.
 */
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

public interface IIrsaliyeRepository
{
    Task<IReadOnlyList<IrsaliyeDto>> GetListeAsync(string? temsilciKodu, DateTime baslangic, string durum);
    Task<IrsaliyeKalemlerResponseDto> GetKalemlerAsync(int sira);
    Task<IrsaliyeSahiplikDto?> GetSahiplikAsync(int sira);
    Task<IrsaliyeOlusturResponse> OlusturAsync(IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId);
    /// <summary>
    /// Unlike OlusturAsync, edit and cancel also take tamErisim and temsilciKodlari, so the
    /// caller's access scope reaches these writes.
    /// </summary>
    Task<IrsaliyeOlusturResponse> DuzenleAsync(int sira, IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId, bool tamErisim, string? temsilciKodlari);
    Task IptalAsync(int sira, short mikroKulNo, int kullaniciId, bool tamErisim, string? temsilciKodlari);
}
