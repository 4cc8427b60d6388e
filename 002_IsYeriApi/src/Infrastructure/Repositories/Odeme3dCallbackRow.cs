/*
 * Immutable positional record for a 3D callback row; OrderId is its only non-nullable field, and
 * equality compares all thirteen fields.
 */
namespace IsYeriApi.Infrastructure.Repositories;

public sealed record Odeme3dCallbackRow(
    string OrderId,
    string? Durum,
    string? Durum3D,
    string? BankaAuthCode,
    string? BankaTransId,
    string? BankaHostRefNum,
    string? BankaProcReturnCode,
    string? BankaResponseMsg,
    string? BankaRawResponse,
    string? KartSon4,
    string? KartBin,
    string? KartTipi,
    string? SessionId);
