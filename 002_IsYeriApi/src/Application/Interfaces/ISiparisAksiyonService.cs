/*
 * Declares the request-level counterpart of ISiparisAksiyonRepository. Batch actions take a
 * SiparisAksiyonRequest instead of a list of line references and return SiparisAksiyonResponse,
 * and there is no PortalKapatAsync.
 */
using IsYeriApi.Contracts.SiparisAksiyon;

namespace IsYeriApi.Application.Interfaces;

public interface ISiparisAksiyonService
{
    Task<SiparisAksiyonResponse> OnaylaAsync(SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo);

    Task<SiparisAksiyonResponse> GeriCevirAsync(SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    Task<SiparisAksiyonResponse> KapatAsync(SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    Task<SiparisAksiyonResponse> GeriAcAsync(SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    /// <summary>
    /// Returns the same KismiKapatResponse type as the repository method, but takes a
    /// KismiKapatRequest and no separate uid.
    /// </summary>
    Task<KismiKapatResponse> KismiKapatAsync(KismiKapatRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo, CancellationToken ct = default);

    Task<IReadOnlyList<SiparisAksiyonLogDto>> GetAuditAsync(string? aksiyon, string? kullaniciAdiKismi,
        string? seri, int? sira, int limit);
}
