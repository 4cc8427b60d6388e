/*
 * Immutable positional records that carry payment data, each identified by an OrderId string, with
 * value-based equality from the record type.
 */
namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// 3D Secure / Non-3D ödeme hazırlık satırı — odeme_3d_hazirlik / odeme_non3d_hazirlik
/// insert parametreleri.
/// </summary>
public sealed record Odeme3dHazirlikRow(
    string OrderId,
    int BankaPosAyarId,
    string CariKod,
    string CariUnvan,
    string PlasiyerKod,
    int KullaniciId,
    decimal Tutar,
    int Taksit,
    DateTime ExpiresAt,
    string IstekIp,
    string? KartSahibi = null,
    string? SrmrkKodu = null,
    bool KomisyonDahil = false,
    decimal? KomisyonOran = null,
    decimal? TabanTutar = null);

/// <summary>
/// Unlike the 3D row, it has no expiry, installment or commission fields, and its nullable card
/// fields have no defaults, so every argument must be passed.
/// </summary>
public sealed record Non3dHazirlikRow(
    string OrderId,
    int BankaPosAyarId,
    string CariKod,
    string CariUnvan,
    string PlasiyerKod,
    int KullaniciId,
    decimal Tutar,
    string? KartSon4,
    string? KartBin,
    string? KartTipi,
    string? KartSahibi,
    string? SrmrkKodu,
    string IstekIp);

/// <summary>
/// Only OrderId and Durum are required; every bank field is nullable, so an update can set a status
/// without any bank response values.
/// </summary>
public sealed record OdemeSonucGuncellemeRow(
    string OrderId,
    string Durum,
    string? BankaAuthCode,
    string? BankaTransId,
    string? BankaHostRefNum,
    string? BankaProcReturnCode,
    string? BankaResponseMsg,
    string? BankaRawResponse);
