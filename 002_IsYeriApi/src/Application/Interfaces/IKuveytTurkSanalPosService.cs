/*
 * Immutable records carry data for a two-step card payment: shared credentials, a start request
 * with card details and return URLs, its result with HTML or an error, response fields including
 * Md, and a second request that repeats order data plus Md.
 */
namespace IsYeriApi.Application.Interfaces;

public record KuveytTurkKimlik(string GatewayUrl, string MerchantId, string CustomerId, string UserName, string Password);

/// <summary>
/// Başlangıç noktası oluşturma (ilk adım).
/// </summary>
public record KuveytTurk3dIstek(
    KuveytTurkKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    int Taksit,
    string Pan,
    string Expiry,
    string Cvv2,
    string KartSahibi,
    string OkUrl,
    string FailUrl,
    string IstemciIp);

/// <summary>
/// ProcReturnCode defaults to null, so callers can omit it.
/// </summary>
public record KuveytTurk3dBaslatSonuc(bool BasariliMi, string AcsHtml, string HataMesaji, string? ProcReturnCode = null);

public record KuveytTurkAuthCevap(
    string ResponseCode,
    string ResponseMessage,
    string MerchantOrderId,
    string BankaOrderId,
    string Md,
    string HashData);

/// <summary>
/// Holds no card fields; the same Kimlik credentials and an Md value stand in for them.
/// </summary>
public record KuveytTurkProvizyonIstek(
    KuveytTurkKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    int Taksit,
    string Md);
