/*
 * Declares the card-payment client contract. Two methods turn request objects into 3D form markup
 * returned as strings, and Verify3dCallbackHash checks a posted form dictionary against a secret
 * key. Four async calls each take an AkbankPosKimlik credential, an apiUrl and an orderId: cancel,
 * refund with a tutar, non-3D sale with raw pan, expiry and cvv plus an optional istemciIp, and a
 * status query returning NestPayDurumCevap.
 */
namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Akbank Sanal POS istemcisi (NestPay).
/// </summary>
public interface IAkbankPosClient
{
    string Build3dHostingForm(AkbankPos3dIstek istek);

    string Build3dPayForm(AkbankPos3dPayIstek istek);

    /// <summary>
    /// NestPay callback formundaki HASH alanını doğrular.
    /// </summary>
    bool Verify3dCallbackHash(IReadOnlyDictionary<string, string> formData, string secretKey);

    Task<AkbankPosIslemSonuc> IptalAsync(
        AkbankPosKimlik kimlik, string apiUrl, string orderId, CancellationToken ct = default);

    Task<AkbankPosIslemSonuc> IadeAsync(
        AkbankPosKimlik kimlik, string apiUrl, string orderId, decimal tutar, CancellationToken ct = default);

    Task<AkbankPosIslemSonuc> SatisNonSecureAsync(
        AkbankPosKimlik kimlik, string apiUrl, string orderId, decimal tutar,
        string pan, string expiry, string cvv,
        string? istemciIp = null, CancellationToken ct = default);

    Task<NestPayDurumCevap> OrderStatusAsync(
        AkbankPosKimlik kimlik, string apiUrl, string orderId, CancellationToken ct = default);
}
