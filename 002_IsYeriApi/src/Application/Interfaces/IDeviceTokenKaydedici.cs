namespace IsYeriApi.Application.Interfaces;

// Push gönderiminde kullanılan sade hedef (token + hangi projeye ait).
public sealed record CihazPushHedefi(string Token, string? AppId);

// Yönetim listesi satırı (hangi kullanıcı + hangi araç).
public sealed record DeviceTokenKaydi(
    int Id,
    int KullaniciId,
    string Token,
    string? Platform,
    string? AppId,
    string? CihazAdi,
    string? KullaniciAdi);
