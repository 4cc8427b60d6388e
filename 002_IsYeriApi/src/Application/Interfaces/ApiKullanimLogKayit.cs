namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Bir API isteğinin kimlik/telemetri kaydı.
/// </summary>
public sealed record ApiKullanimLogKayit(
    DateTime TarihSaatUtc,
    int? KullaniciId,
    string? KullaniciAdi,
    string? Scope,
    string? AppId,
    string Method,
    string Route,
    string Path,
    string? QueryString,
    int StatusCode,
    int SureMs,
    string? Ip,
    string? AppVersion,
    string? Platform,
    string? UserAgent);
