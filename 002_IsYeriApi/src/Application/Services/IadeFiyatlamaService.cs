/*
 * Exposes the return-pricing operations as a thin service in which each method forwards its
 * arguments unchanged to the injected repository and returns that repository's task, so all
 * querying and writing happen in the repository layer.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;

namespace IsYeriApi.Application.Services;

/// <summary>
/// İade irsaliyelerini fiyatlama servisi — işi depo katmanına devreder.
/// </summary>
public class IadeFiyatlamaService : IIadeFiyatlamaService
{
    private readonly IIadeFiyatlamaRepository _repo;

    public IadeFiyatlamaService(IIadeFiyatlamaRepository repo) => _repo = repo;

    public Task<IReadOnlyList<IadeIrsaliyeListeDto>> GetBekleyenlerAsync(bool tamErisim, string? temsilciKodu, DateTime baslangic)
        => _repo.GetBekleyenlerAsync(tamErisim, temsilciKodu, baslangic);

    /// <summary>
    /// The yaz flag, the user identity and the access scope are passed straight through, and no
    /// check is added here, so any permission rule must live in the repository or in the caller.
    /// </summary>
    public Task<IadeFiyatlamaSonucDto> FiyatlaAsync(IadeFiyatlaRequest req, bool yaz, short? mikroKulNo,
        int kullaniciId, string kullaniciAdi, bool tamErisim, string? temsilciKodu)
        => _repo.FiyatlaAsync(req, yaz, mikroKulNo, kullaniciId, kullaniciAdi, tamErisim, temsilciKodu);

    public Task<IadeDenetimDto> GetDenetimAsync(int limit, CancellationToken ct = default)
        => _repo.GetDenetimAsync(limit, ct);

    public Task<IadeTalimatDto> GetTalimatBelgesiAsync(string? cariKod, string? srmrkSuzgec, CancellationToken ct = default)
        => _repo.GetTalimatBelgesiAsync(cariKod, srmrkSuzgec, ct);
}
