/*
 * Declares immutable records that carry filter criteria, a card summary, a 3D callback result and
 * two credential sets; they hold no logic beyond record value equality.
 */
using System;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Every parameter defaults to null, so callers can name only the criteria they set.
/// </summary>
public record OdemeListeleFiltre(
    string? CariKod = null,
    string? PlasiyerKod = null,
    DateTime? Baslangic = null,
    DateTime? Bitis = null,
    string? Durum = null,
    bool? SadeceMikroBekleyenler = null);

public sealed record PortalKartOdemeOzeti(
    string CariKod,
    string Baslik,
    decimal Tutar,
    int Taksit,
    string? SaticiKodu,
    string? MakbuzSeri,
    int? MakbuzSira);

public sealed record Process3dCallbackResult(string RedirectUrl, bool BasariliMi, string OrderId);

public record QnbVposKimlik(
    string GatewayXmlUrl,
    string MerchantId,
    string UserCode,
    string UserPass,
    string MerchantPass);

/// <summary>
/// Unlike QnbVposKimlik, this carries a host URL instead of an XML URL and has no UserPass.
/// </summary>
public record QnbVpos3dKimlik(
    string GatewayHostUrl,
    string MerchantId,
    string UserCode,
    string MerchantPass);
