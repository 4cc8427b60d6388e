namespace IsYeriApi.Application.Interfaces;

// ── Chat DTO'ları ─────────────────────────────────────────────────────────────

/// <summary>Mesaj atılabilir kullanıcı kaydı.</summary>
public sealed record MesajlasilabilirKullaniciDto(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    bool Online,
    DateTime? SonGorulme);
