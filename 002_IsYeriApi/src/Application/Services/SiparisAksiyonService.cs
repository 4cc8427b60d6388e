/*
 * Maps order-line actions (approve, reject, close, reopen, partial close) and audit queries onto
 * the injected repository. Approve, reject, close and reopen pass request.Satirlar and the
 * caller's rep code and identity to the same-named repository method, then wrap the result in a
 * SiparisAksiyonResponse. The class keeps no state besides the repository and does no validation.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.SiparisAksiyon;

namespace IsYeriApi.Application.Services;

public class SiparisAksiyonService : ISiparisAksiyonService
{
    /// <summary>
    /// Shared by every method.
    /// </summary>
    private readonly ISiparisAksiyonRepository _repository;

    public SiparisAksiyonService(ISiparisAksiyonRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Only approve and partial close also forward mikroKullaniciNo.
    /// </summary>
    public async Task<SiparisAksiyonResponse> OnaylaAsync(
        SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo)
    {
        var etkilenen = await _repository.OnaylaAsync(
            request.Satirlar, temsilciKodu, kullaniciId, kullaniciAdi, mikroKullaniciNo);

        return new SiparisAksiyonResponse { EtkilenenSatir = etkilenen };
    }

    /// <summary>
    /// The repository returns a pair; EngelliEvrak is copied into EngellenenEvrak, so only this
    /// action reports blocked documents.
    /// </summary>
    public async Task<SiparisAksiyonResponse> GeriCevirAsync(
        SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi)
    {
        var sonuc = await _repository.GeriCevirAsync(
            request.Satirlar, temsilciKodu, kullaniciId, kullaniciAdi);

        return new SiparisAksiyonResponse
        {
            EtkilenenSatir = sonuc.EtkilenenSatir,
            EngellenenEvrak = sonuc.EngelliEvrak
        };
    }

    public async Task<SiparisAksiyonResponse> KapatAsync(
        SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi)
    {
        var etkilenen = await _repository.KapatAsync(
            request.Satirlar, temsilciKodu, kullaniciId, kullaniciAdi);

        return new SiparisAksiyonResponse { EtkilenenSatir = etkilenen };
    }

    public async Task<SiparisAksiyonResponse> GeriAcAsync(
        SiparisAksiyonRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi)
    {
        var etkilenen = await _repository.GeriAcAsync(
            request.Satirlar, temsilciKodu, kullaniciId, kullaniciAdi);

        return new SiparisAksiyonResponse { EtkilenenSatir = etkilenen };
    }

    /// <summary>
    /// Works on one line (Seri, Sira, SatirNo) with a quantity and request.Uid. It returns the
    /// repository's task without awaiting it, so the result and any exception reach the caller
    /// unchanged.
    /// </summary>
    public Task<KismiKapatResponse> KismiKapatAsync(
        KismiKapatRequest request, string temsilciKodu,
        int kullaniciId, string kullaniciAdi, short mikroKullaniciNo,
        CancellationToken ct = default)
        => _repository.KismiKapatAsync(
            request.Seri, request.Sira, request.SatirNo, request.Miktar,
            temsilciKodu, kullaniciId, kullaniciAdi, mikroKullaniciNo,
            request.Uid, ct);

    /// <summary>
    /// Null filters and limit are passed through unchanged.
    /// </summary>
    public Task<IReadOnlyList<SiparisAksiyonLogDto>> GetAuditAsync(
        string? aksiyon, string? kullaniciAdiKismi,
        string? seri, int? sira, int limit)
        => _repository.GetAuditAsync(aksiyon, kullaniciAdiKismi, seri, sira, limit);
}
