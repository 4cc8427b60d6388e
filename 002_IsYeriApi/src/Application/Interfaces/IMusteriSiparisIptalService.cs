/*
 * Declares cancellation of customer order lines: it takes the line references together with the
 * acting user's id and name, and returns one reply for the whole batch.
 */
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.SiparisAksiyon;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Musteri siparis iptalinin uygulama katmani.</summary>
public interface IMusteriSiparisIptalService
{
    Task<MusteriSiparisIptalYanitDto> IptalEtAsync(
        IReadOnlyList<SiparisSatirReferans> satirlar, int kullaniciId, string kullaniciAdi,
        CancellationToken ct = default);
}
