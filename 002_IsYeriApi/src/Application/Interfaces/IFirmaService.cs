using IsYeriApi.Contracts.Firma;

namespace IsYeriApi.Application.Interfaces;

public interface IFirmaService
{
    Task<IReadOnlyList<FirmaDto>> GetFirmalarAsync(int kullaniciId);
    /// <summary>
    /// Takes kullaniciId, unlike the repository method, which has no parameters.
    /// </summary>
    Task<IReadOnlyList<FirmaDto>> GetTumFirmalarAsync(int kullaniciId);
    Task<IReadOnlyList<SorumlulukMerkeziDto>> GetSorumlulukMerkezleriAsync(string cariKod, bool hareketsizDahil = false);
    Task<IReadOnlyList<SorumlulukMerkeziHareketDto>> GetSorumlulukMerkeziHareketleriAsync(string cariKod, string srmrkKodu, int? limit);
}
