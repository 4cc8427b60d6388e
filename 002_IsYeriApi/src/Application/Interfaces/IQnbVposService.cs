namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// VOID (iptal) isteği için gerekli kimlik bilgileri.
/// </summary>
public record QnbVposVoidIstek(
    QnbVposKimlik Kimlik,
    string OrgOrderId);

/// <summary>
/// QNB ApiHost 3D Host ödeme isteği.
/// </summary>
public record QnbVpos3dHostIstek(
    QnbVpos3dKimlik Kimlik,
    string  OrderId,
    decimal Tutar,
    int     Taksit,
    string  OkUrl,
    string  FailUrl,
    string  CariUnvan,
    string  IstemciIp);
