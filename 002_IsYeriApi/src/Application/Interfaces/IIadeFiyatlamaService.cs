using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Interfaces;

/// <summary>İade irsaliyesi fiyatlama uçlarının servisi; işi IIadeFiyatlamaRepository yapar.</summary>
public interface IIadeFiyatlamaService
{
    Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetBekleyenlerAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic);

    /// <summary>
    /// kullaniciAdi is non-nullable here.
    /// </summary>
    Task<IadeFiyatlamaSonucDto> FiyatlaAsync(IadeFiyatlaRequest req, bool yaz, short? mikroKulNo,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodu);

    Task<IadeDenetimDto> GetDenetimAsync(int limit, CancellationToken ct = default);

    /// <summary>
    /// cariKod is nullable, but the result is not, so this layer decides what a missing document
    /// returns.
    /// </summary>
    Task<IadeTalimatDto> GetTalimatBelgesiAsync(string? cariKod, string? srmrkSuzgec, CancellationToken ct = default);
}
