/*
 * Carries a text with an optional expected text, a reply giving success, status and message, and a
 * list of time-stamped user actions.
 */
namespace IsYeriApi.Contracts.Cari;

public sealed record CariBaglantiSartiIstekDto(string Metin, string? BeklenenMetin = null);

public sealed class CariBaglantiSartiYanitDto
{
    public bool Basarili { get; set; }
    public string? Metin { get; set; }
    /// <summary>
    /// Status and message start as empty strings, not null.
    /// </summary>
    public string Durum { get; set; } = "";
    public string Mesaj { get; set; } = "";
}

public sealed class CariBaglantiSartiEkleyenDto
{
    public List<CariBaglantiSartiKayitDto> Kayitlar { get; set; } = new();
}

public sealed record CariBaglantiSartiKayitDto(
    DateTime Zaman,
    int KullaniciId,
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    string Islem);
