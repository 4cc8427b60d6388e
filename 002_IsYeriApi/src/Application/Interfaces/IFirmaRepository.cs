using IsYeriApi.Contracts.Firma;

namespace IsYeriApi.Application.Interfaces;

public interface IFirmaRepository
{
    /// <summary>
    /// Each method here takes the user id as an int.
    /// </summary>
    Task<IReadOnlyList<FirmaDto>> GetFirmalarAsync(int kullaniciId);
    Task<string?> GetKullaniciRolAsync(int kullaniciId);
    Task<IReadOnlyList<FirmaDto>> GetTumFirmalarAsync();
    /// <summary>
    /// hareketsizDahil defaults to false.
    /// </summary>
    Task<IReadOnlyList<SorumlulukMerkeziDto>> GetSorumlulukMerkezleriAsync(string cariKod, bool hareketsizDahil = false);
    /// <summary>
    /// srmrkKodu and limit may be null here, while the service signature requires srmrkKodu.
    /// </summary>
    Task<IReadOnlyList<SorumlulukMerkeziHareketDto>> GetSorumlulukMerkeziHareketleriAsync(string cariKod, string? srmrkKodu, int? limit);
}
