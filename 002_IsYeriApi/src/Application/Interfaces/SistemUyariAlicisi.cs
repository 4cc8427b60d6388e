namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Bildirim alici kaydi.
/// </summary>
public sealed record SistemUyariAlicisi (
    int KullaniciId,
    string Ad,
    string Rol);
