/*
 * Implements IIrsaliyeService as a pass-through layer over IIrsaliyeRepository. Each method hands
 * its arguments unchanged to the repository and returns the repository's task without awaiting it,
 * so results, ordering and exceptions are exactly what the repository produces.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Services;

public class IrsaliyeService : IIrsaliyeService
{
    /// <summary>
    /// The only state in the service, assigned once in the constructor and shared by every call.
    /// </summary>
    private readonly IIrsaliyeRepository _repository;

    public IrsaliyeService(IIrsaliyeRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<IrsaliyeDto>> GetListeAsync(
        string? temsilciKodu, DateTime baslangic, string? durum)
    {
        return _repository.GetListeAsync(temsilciKodu, baslangic, durum);
    }

    public Task<IrsaliyeKalemlerResponseDto> GetKalemlerAsync(int sira)
    {
        return _repository.GetKalemlerAsync(sira);
    }

    public Task<IrsaliyeSahiplikDto> GetSahiplikAsync(int sira)
    {
        return _repository.GetSahiplikAsync(sira);
    }

    public Task<IrsaliyeOlusturResponse> OlusturAsync(
        IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId)
    {
        return _repository.OlusturAsync(req, mikroKulNo, kullaniciAdi, kullaniciId);
    }

    /// <summary>
    /// tamErisim and temsilciKodlari are passed straight through; this method does no access
    /// filtering of its own.
    /// </summary>
    public Task<IrsaliyeOlusturResponse> DuzenleAsync(int sira, IrsaliyeOlusturRequest req, short mikroKulNo, string kullaniciAdi, int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        return _repository.DuzenleAsync(sira, req, mikroKulNo, kullaniciAdi, kullaniciId, tamErisim, temsilciKodlari);
    }

    public Task IptalAsync(int sira, short mikroKulNo, int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        return _repository.IptalAsync(sira, mikroKulNo, kullaniciId, tamErisim, temsilciKodlari);
    }
}
