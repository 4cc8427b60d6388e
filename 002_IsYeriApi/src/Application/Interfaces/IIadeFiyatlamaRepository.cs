using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Satış iadesi irsaliyelerinin fiyatlaması: bekleyen liste, LIFO eşleştirmeyle fiyatlama, denetim,
/// süpürücünün belge listesi ve iade talimatı belgesi.
/// </summary>
public interface IIadeFiyatlamaRepository
{
    Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetBekleyenlerAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic);

    Task<IadeFiyatlamaSonucDto> FiyatlaAsync(IadeFiyatlaRequest req, bool yaz, short? mikroKulNo, int kullaniciId,
        string? kullaniciAdi, bool tamErisim, string? temsilciKodu);

    Task<IadeDenetimDto> GetDenetimAsync(int limit, CancellationToken ct = default);

    Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetSupurulecekBelgelerAsync(int beklemePayiDakika, int pencereGun,
        int maksBelge, CancellationToken ct = default);

    Task<IadeTalimatDto?> GetTalimatBelgesiAsync(string cariKod, string? srmrkSuzgec, CancellationToken ct = default);
}
