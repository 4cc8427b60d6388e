/*
 * Immutable records for starting a 3D card payment: QnbVpos3dPayIstek bundles QnbVpos3dPayKimlik
 * credentials with order, card and return-URL data, and Qnb3dPayBaslatSonuc carries ACS HTML or an
 * error.
 */
namespace IsYeriApi.Application.Interfaces;

public record QnbVpos3dPayKimlik(
    string GatewayDefaultUrl,
    string MerchantId,
    string UserCode,
    string UserPass,
    string MerchantPass);

public record QnbVpos3dPayIstek(
    QnbVpos3dPayKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    int    Taksit,
    string Pan,
    string Expiry,
    string Cvv2,
    string OkUrl,
    string FailUrl,
    string CariUnvan,
    string IstemciIp);

/// <summary>
/// ProcReturnCode defaults to null, so it can be left out when building a result.
/// </summary>
public record Qnb3dPayBaslatSonuc(
    bool   BasariliMi,
    string? AcsHtml,
    string? HataMesaji,
    string? ProcReturnCode = null);
