using System.Collections.Generic;

namespace IsYeriApi.Contracts.Notifications;

/// <summary>
/// Tek bir istemcinin platform (ApplicationId'si) bazlı FCM SDK değerleri.
/// iOS: ApiKey → GOOGLE_API_KEY, GcmSenderId → GCM_SENDER_ID, ApplicationId → GOOGLE_APP_ID.
/// Android: ApiKey → current_key, ApplicationId → mobilesdk_app_id.
/// </summary>
public sealed record FirebaseIstemciAyariYaniti(
    bool     Etkin,
    string?  Sebep          = null,
    string?  ProjectId      = null,
    string?  GcmSenderId    = null,
    string?  ApplicationId  = null,
    string?  ApiKey         = null);

/// <summary>
/// İstemci uygulamalarının platform ayarları eşleşme map'i. Key: ApplicationId
/// (Android: mobilesdk_app_id, iOS: GOOGLE_APP_ID).
/// </summary>
public sealed record FcmRoleIstemciYaniti(
    string? ProjectId,
    string? GcmSenderId,
    Dictionary<string, FcmRoleUygulama> Uygulamalar);

/// <summary>
/// One entry of the Uygulamalar map in FcmRoleIstemciYaniti. The ApplicationId is repeated here
/// beside the map key, and ApiKey is the per-platform key listed in the FirebaseIstemciAyariYaniti
/// summary.
/// </summary>
public sealed record FcmRoleUygulama(
    string? ApplicationId,
    string? ApiKey);

/// <summary>Bildirim gönderme isteği.</summary>
public sealed record FcmRoleMesaj(
    string?                    Token,
    string?                    Baslik,
    string?                    Govde,
    Dictionary<string, string>? Veri,
    string?                    AndroidKanalId,
    string?                    ApnsThreadId,
    string?                    ApnsCollapseId);

/// <summary>
/// Reply to an FcmRoleMesaj send. Every field is nullable, so callers must handle any of them being
/// absent.
/// </summary>
public sealed record FcmRoleGonderYaniti(string? Sonuc, string? MesajId, string? FcmKodu, string? Mesaj);

/// <summary>
/// Error reply body. Both fields are nullable.
/// </summary>
public sealed record FcmRoleHataYaniti(string? Hata, string? Mesaj);
