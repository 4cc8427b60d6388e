/*
 * Access checks and per-user lookups built around a caller's TokenValidationResult. Four boolean
 * checks decide whether that identity may reach a cari, its screen, a GR firm or a plasiyer. The
 * remaining members look data up by kullaniciId: representative codes, a customer's srmrk, a
 * resolved MusteriMerkezSonucu, the BeyazKagit code, the user name, and the team member ids under
 * a mudurId.
 */
namespace IsYeriApi.Application.Interfaces;

public interface IAuthScopeService
{
    Task<bool> CanAccessCariAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default);
    Task<bool> CanAccessCariEkraniAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default);
    Task<bool> CanAccessGRFirmaAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default);
    Task<bool> CanAccessPlasiyerAsync(string plasiyer, TokenValidationResult identity, CancellationToken ct = default);
    Task<string> GetTemsilciKodlariAsync(int kullaniciId, CancellationToken ct = default);
    Task<string> GetMusteriSrmrkAsync(int kullaniciId, string cariKod, CancellationToken ct = default);
    /// <summary>
    /// istemciSecimi is nullable, so the center can be resolved without any choice from the client.
    /// </summary>
    Task<MusteriMerkezSonucu> MerkezCozAsync(int kullaniciId, string cariKod, string? istemciSecimi, CancellationToken ct = default);
    Task<string> GetBeyazKagitKendiKoduAsync(int kullaniciId, CancellationToken ct = default);
    Task<string> GetKullaniciAdiAsync(int kullaniciId, CancellationToken ct = default);
    Task<IReadOnlyList<int>> GetEkipKullaniciIdleriAsync(int mudurId, CancellationToken ct = default);
    /// <summary>
    /// Takes both ids, which lets a single membership test run without loading the whole list from
    /// GetEkipKullaniciIdleriAsync.
    /// </summary>
    Task<bool> IsEkipUyesiAsync(int mudurId, int hedefKullaniciId, CancellationToken ct = default);
}
