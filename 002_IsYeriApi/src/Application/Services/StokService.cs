/*
 * Serves stock data (metadata, quantities, movements, order status, prices, price lists, images
 * and VAT rates) by handing each call straight to the stock repository with its arguments
 * unchanged; the class holds no state and adds no checks, caching or transformation of its own.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Application.Services;

public class StokService(IStokRepository repository) : IStokService
{
    public Task<string?> GetMetadataVersionAsync() => repository.GetMetadataVersionAsync();
    public Task<IReadOnlyList<StokMetadataDto>> GetMetadataItemsAsync() => repository.GetMetadataItemsAsync();
    public Task<IReadOnlyList<StokMiktarDto>> GetMiktarlarAsync() => repository.GetMiktarlarAsync();
    /// <summary>
    /// A null limit, plasiyer code and the plasiyer-only flag reach the repository as given, so any
    /// filtering rules live there.
    /// </summary>
    public Task<IReadOnlyList<StokHareketDto>> GetHareketlerAsync(string kod, int? limit, string? plasiyerKodu, bool sadecePlasiyerli) =>
        repository.GetHareketlerAsync(kod, limit, plasiyerKodu, sadecePlasiyerli);
    /// <summary>
    /// This is the only method here that takes and forwards a cancellation token.
    /// </summary>
    public Task<StokSiparisDurumuDto> GetSiparisDurumuAsync(string stokKod, CancellationToken ct = default) => repository.GetSiparisDurumuAsync(stokKod, ct);
    public Task<StokFiyatDto> GetSatisFiyatAsync(string stokKod, string? cariKod) => repository.GetSatisFiyatAsync(stokKod, cariKod);
    public Task<IReadOnlyList<StokFiyatListeDto>> GetFiyatListeleriAsync(string stokKod, string? cariKod) => repository.GetFiyatListeleriAsync(stokKod, cariKod);
    public Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari) => repository.GetStokResimleriAsync(stokKodlari);
    public Task<IReadOnlyDictionary<string, decimal>> GetKdvOranlariAsync(IReadOnlyCollection<string> stokKodlari) => repository.GetKdvOranlariAsync(stokKodlari);
}
