/*
 * Passes firm and responsibility-centre queries straight to the repository. Only the all-firms
 * listing adds a role check first.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Firma;

namespace IsYeriApi.Application.Services;

public class FirmaService : IFirmaService
{
    private readonly IFirmaRepository _repository;

    public FirmaService(IFirmaRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Unlike GetTumFirmalarAsync, this does no role lookup; the user id goes straight to the
    /// repository.
    /// </summary>
    public Task<IReadOnlyList<FirmaDto>> GetFirmalarAsync(int kullaniciId)
    {
        return _repository.GetFirmalarAsync(kullaniciId);
    }

    public async Task<IReadOnlyList<FirmaDto>> GetTumFirmalarAsync(int kullaniciId)
    {
        var rol = await _repository.GetKullaniciRolAsync(kullaniciId);
        // Allowed when Roller.YoneticiDuzeyi accepts the role or the role equals "depocu" in any
        // letter case; anyone else gets UnauthorizedAccessException before the repository is
        // queried.
        if (!Roller.YoneticiDuzeyi(rol) && !string.Equals(rol, "depocu", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Bu işlem için yönetici yetkisi gereklidir.");
        return await _repository.GetTumFirmalarAsync();
    }

    /// <summary>
    /// hareketsizDahil defaults to false and is forwarded unchanged.
    /// </summary>
    public Task<IReadOnlyList<SorumlulukMerkeziDto>> GetSorumlulukMerkezleriAsync(string cariKod, bool hareketsizDahil = false) =>
        _repository.GetSorumlulukMerkezleriAsync(cariKod, hareketsizDahil);

    public Task<IReadOnlyList<SorumlulukMerkeziHareketDto>> GetSorumlulukMerkeziHareketleriAsync(string cariKod, string srmrkKodu, int? limit) =>
        _repository.GetSorumlulukMerkeziHareketleriAsync(cariKod, srmrkKodu, limit);
}
