/*
 * Declares stock reads, mostly keyed by stock code: metadata with its version string, quantities,
 * movements, order status, prices and images.
 */
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Application.Interfaces;

public interface IStokRepository
{
    Task<string> GetMetadataVersionAsync();
    Task<IReadOnlyList<StokMetadataDto>> GetMetadataItemsAsync();
    Task<IReadOnlyList<StokMiktarDto>> GetMiktarlarAsync();
    /// <summary>
    /// limit and plasiyerKodu may be null; sadecePlasiyerli is a separate flag passed alongside
    /// them.
    /// </summary>
    Task<IReadOnlyList<StokHareketDto>> GetHareketlerAsync(
        string kod,
        int? limit,
        string? plasiyerKodu,
        bool sadecePlasiyerli);
    Task<StokSiparisDurumuDto> GetSiparisDurumuAsync(string stokKod, CancellationToken ct = default);
    Task<StokFiyatDto> GetSatisFiyatAsync(string stokKod, string cariKod);
    Task<IReadOnlyList<StokFiyatListeDto>> GetFiyatListeleriAsync(string stokKod, string cariKod);
    /// <summary>
    /// The batch image and VAT lookups return dictionaries keyed by stock code, while the
    /// single-code image and its damga may come back null.
    /// </summary>
    Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari);
    Task<IReadOnlyDictionary<string, decimal>> GetKdvOranlariAsync(IReadOnlyCollection<string> stokKodlari);
    Task<string?> GetStokResimDamgasiAsync(string stokKod, CancellationToken ct = default);
    Task<byte[]?> GetStokResmiAsync(string stokKod, CancellationToken ct = default);
}
