namespace IsYeriApi.Contracts.DeviceTokens;

/// <summary>
/// Push token kayıt isteği.
/// </summary>
public sealed record RegisterDeviceTokenRequest(
    /// <summary>Token sahibi kullanıcı.</summary>
    int KullaniciId,
    /// <summary>Bildirim token'ı.</summary>
    string Token,
    /// <summary>Platform açıklayıcı (örn. 'android'/'ios').</summary>
    string? Platform = null,
    /// <summary>Cihaz adı.</summary>
    string? CihazAdi = null,
    /// <summary>OS sürüm etiketi.</summary>
    string? OsSurum = null);

/// <summary>
/// Carries only a success flag, so callers get no token or record identifier back.
/// </summary>
public sealed record RegisterDeviceTokenResponse(
    /// <summary>Kayıt başarılı mı.</summary>
    bool Basarili);

/// <summary>
/// Removal is keyed by the token string alone, with no user id.
/// </summary>
public sealed record DeleteDeviceTokenRequest(
    string Token);
