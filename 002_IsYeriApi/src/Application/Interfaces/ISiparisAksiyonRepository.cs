/*
 * Declares the persistence operations behind order-line actions. Each takes the acting user's id
 * and name, and all but GetAuditAsync and PortalKapatAsync also take a temsilciKodu.
 */
using IsYeriApi.Contracts.SiparisAksiyon;

namespace IsYeriApi.Application.Interfaces;

public interface ISiparisAksiyonRepository
{
    /// <summary>
    /// Unlike GeriCevirAsync, KapatAsync and GeriAcAsync, this batch action also receives
    /// mikroKullaniciNo.
    /// </summary>
    Task<int> OnaylaAsync(IReadOnlyList<SiparisSatirReferans> satirlar, string temsilciKodu,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo);

    Task<GeriCevirResult> GeriCevirAsync(IReadOnlyList<SiparisSatirReferans> satirlar, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    Task<int> KapatAsync(IReadOnlyList<SiparisSatirReferans> satirlar, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    Task<int> GeriAcAsync(IReadOnlyList<SiparisSatirReferans> satirlar, string temsilciKodu,
        int kullaniciId, string kullaniciAdi);

    /// <summary>
    /// Acts on a single line addressed by seri, sira and satirNo with a decimal miktar; uid is
    /// optional and defaults to null.
    /// </summary>
    Task<KismiKapatResponse> KismiKapatAsync(string seri, int sira, int satirNo, decimal miktar,
        string temsilciKodu, int kullaniciId, string kullaniciAdi, short mikroKullaniciNo,
        Guid? uid = default, CancellationToken ct = default);

    Task<IReadOnlyList<PortalKapatilanSatir>> PortalKapatAsync(IReadOnlyList<SiparisSatirReferans> satirlar,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo, CancellationToken ct = default);

    Task<IReadOnlyList<SiparisAksiyonLogDto>> GetAuditAsync(string? aksiyon, string? kullaniciAdiKismi,
        string? seri, int? sira, int limit);
}
