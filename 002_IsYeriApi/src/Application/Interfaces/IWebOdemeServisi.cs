/*
 * Records carrying Akbank virtual POS data: merchant credentials, a hosted 3D request without card
 * data, a 3D pay request with card number, expiry and CVV, and a transaction result. Taksit
 * defaults to 1 and Lang to "TR", while Ulasildi defaults to true.
 */
namespace IsYeriApi.Application.Interfaces;

public record AkbankPosKimlik(
    string Gateway3D,
    string MerchantSafeId,
    string TerminalSafeId,
    string SecretKey);

public record AkbankPos3dIstek(
    AkbankPosKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    string OkUrl,
    string FailUrl,
    string? Email = null,
    int Taksit = 1,
    string Lang = "TR",
    string PaymentModel = "3D_PAY_HOSTING");

public record AkbankPos3dPayIstek(
    AkbankPosKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    string Pan,
    string Expiry,
    string Cvv,
    string OkUrl,
    string FailUrl,
    int Taksit = 1,
    string Lang = "TR");

public record AkbankPosIslemSonuc(
    bool BasariliMi,
    string? ResponseCode,
    string? Mesaj,
    string? RawResponse,
    string? AuthCode = null,
    string? Rrn = null,
    bool Ulasildi = true);
