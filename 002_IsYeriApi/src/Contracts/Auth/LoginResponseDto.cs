namespace IsYeriApi.Contracts.Auth;

public record LoginResponseDto
{
    public bool Basarili { get; init; }
    public int? Id { get; init; }
    public string? KullaniciAdi { get; init; }
    public string? AdSoyad { get; init; }
    public string? TemsilciKodu { get; init; }
    public string? Rol { get; init; }
    public string? CariKod { get; init; }
    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check when nothing is
    /// blocked.
    /// </summary>
    public IReadOnlyList<string> EngellenenIslemler { get; init; } = Array.Empty<string>();
    public string? Token { get; init; }
    /// <summary>
    /// Nullable like the identity fields; only Basarili and the flags always hold a value.
    /// </summary>
    public DateTime? TokenSonKullanma { get; init; }

    /// <summary>
    /// Kullanıcının şifresi sıfırlanmış veya süresi dolmuş; girişe izin verilmeden
    /// önce yeni şifre belirlemesi zorunludur.
    /// </summary>
    public bool SifreDegistirmeli { get; init; }

    public bool BeyazKagitSadeceKendi { get; init; }

    public bool LogoVar { get; set; }
}
