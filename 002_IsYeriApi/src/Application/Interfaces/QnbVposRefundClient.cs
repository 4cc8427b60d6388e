/*
 * Immutable records pair a refund request, holding an order id and decimal amount, with its reply
 * fields.
 */
namespace IsYeriApi.Application.Interfaces;

public record QnbVposRefundIstek (
    QnbVposKimlik Kimlik,
    string OrgOrderId,
    decimal Tutar);

public record QnbVposCevap (
    bool BasariliMi,
    string? AuthCode,
    string? TransId,
    string? HostRefNum,
    string? ProcReturnCode,
    string? ErrMsg,
    string? RawResponse);
