using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.Teklif;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Service layer over the stock repository with the same read methods.
/// </summary>
public interface IStokService
{
    /// <summary>
    /// Version string clients can compare against their cached metadata.
    /// </summary>
    Task<string> GetMetadataVersionAsync();
    Task<IReadOnlyList<StokMetadataDto>> GetMetadataItemsAsync();
    Task<IReadOnlyList<StokMiktarDto>> GetMiktarlarAsync();
    /// <summary>
    /// Limit may be null; the representative arguments narrow the movements returned.
    /// </summary>
    Task<IReadOnlyList<StokHareketDto>> GetHareketlerAsync(
        string kod,
        int? limit,
        string? plasiyerKodu,
        bool sadecePlasiyerli);
    /// <summary>
    /// Order status for a single stock code.
    /// </summary>
    Task<StokSiparisDurumuDto> GetSiparisDurumuAsync(string stokKod, CancellationToken ct = default);

    /// <summary>Cari için geçerli satış fiyatı.</summary>
    Task<StokFiyatDto> GetSatisFiyatAsync(string stokKod, string cariKod);

    /// <summary>Stok için cari'ye uygulanan fiyat listeleri.</summary>
    Task<IReadOnlyList<StokFiyatListeDto>> GetFiyatListeleriAsync(string stokKod, string cariKod);

    /// <summary>
    /// Stok kodu → resim baytları.
    /// Yok/boşsa sözlükte bulunmaz.
    /// </summary>
    Task<IReadOnlyDictionary<string, byte[]>> GetStokResimleriAsync(IReadOnlyCollection<string> stokKodlari);

    /// <summary>Stok kodu → KdvOrani. Kayıtsızsa sözlükte bulunmaz.</summary>
    Task<IReadOnlyDictionary<string, decimal>> GetKdvOranlariAsync(IReadOnlyCollection<string> stokKodlari);
}
