
namespace IsYeriApi.Application.Interfaces
{
/// <summary>
/// Refund amount travels as decimal so the requested sum keeps exact cents; the order is identified
/// by OrderId together with its merchant credentials.
/// </summary>
public record NestPayRefundIstek(NestPayKimlik Kimlik, string OrderId, decimal Tutar);

public record NestPayDurumIstek(NestPayKimlik Kimlik, string OrderId);

/// <summary>
/// Fields are nullable because a failed call or missing record leaves codes and captured amount
/// unset; RawResponse is always present.
/// </summary>
public record NestPayDurumCevap(
    // Ağ / HTTP katmanı
    bool IletisimBasarili,

    // "Bu siparişin VPOS'ta kaydı var mı?"
    bool KayitVarMi,

    // Kayıt varsa işlem onaylanmış mı?
    bool OnaylandiMi,

    // Sipariş geri alınmış (Refunded) mı?
    bool GeriAlinmisMi,

    string? AuthCode,
    string? TransId,
    string? HostRefNum,
    string? ProcReturnCode,
    decimal? CaptureTutarHam,
    string? Mesaj,
    string RawResponse);

public record NestPayCevap(bool BasariliMi, string? AuthCode, string? TransId, string? HostRefNum,
                           string? ProcReturnCode, string? ErrMsg, string RawResponse);
}
