namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Filtre dropdown'ı için plasiyer listesi yanıtı.</summary>
public record CariRaporPlasiyerDto
{
    public string Ad { get; init; } = "";
}

/// <summary>
/// Cari için tek hesap özet satırı.
/// </summary>
public record CariRaporHesapSatiri
{
    public string Kod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public string GrupKodu { get; init; } = "";
    public decimal Borc { get; init; }
    public decimal Alacak { get; init; }
    /// <summary>
    /// Computed on every read, not stored. Borc 150 and Alacak 200 give Net -50, BorcBakiye 0,
    /// AlacakBakiye 50.
    /// </summary>
    public decimal Net => Borc - Alacak;
    /// <summary>
    /// At most one balance is non-zero, and both are zero when Net is zero.
    /// </summary>
    public decimal BorcBakiye => Net > 0 ? Net : 0;
    public decimal AlacakBakiye => Net < 0 ? -Net : 0;
}

/// <summary>
/// Grup özet satırı.
/// </summary>
public record CariRaporGrSatiri
{
    public string Ad { get; init; } = "";
    public decimal Borc { get; init; }
    public decimal Alacak { get; init; }
    public decimal Net => Borc - Alacak;
    public decimal BorcBakiye => Net > 0 ? Net : 0;
    public decimal AlacakBakiye => Net < 0 ? -Net : 0;
}
