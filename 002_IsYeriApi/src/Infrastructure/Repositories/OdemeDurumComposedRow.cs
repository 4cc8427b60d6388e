/*
 * Immutable record of composed payment status fields; Tutar, Taksit and SonGuncelleme are value
 * types, so they can never be null.
 */
namespace IsYeriApi.Infrastructure.Repositories;

public sealed record OdemeDurumComposedRow(
    string OrderId,
    string? Durum,
    string? Durum3D,
    decimal Tutar,
    int Taksit,
    string? KartSon4,
    string? KartTipi,
    string? BankaAuthCode,
    string? BankaTransId,
    string? BankaProcReturnCode,
    string? BankaResponseMsg,
    DateTime SonGuncelleme);
