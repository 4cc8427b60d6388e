namespace IsYeriApi.Contracts.Belge;

/// <summary>
/// Taşıma önizlemesi: belge, mevcut ve hedef cari, engel ya da uyarılar ve etkilenecek kayıtlar.
/// </summary>
public sealed record BelgeCariTasimaOnizleme
{
    public string Tur { get; init; } = string.Empty;
    public int EvrakTip { get; init; }
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public decimal Tutar { get; init; }
    /// <summary>
    /// The current and target account fields are nullable, so a preview can be built before either
    /// card is resolved.
    /// </summary>
    public string? MevcutCariKod { get; init; }
    public string? MevcutCariUnvan { get; init; }
    public string? HedefCariKod { get; init; }
    public string? HedefCariUnvan { get; init; }
    public string? OrtakMuhKod { get; init; }
    /// <summary>
    /// When Tasinabilir is false, EngelNedeni carries the reason to show. Uyarilar are listed next
    /// to it.
    /// </summary>
    public bool Tasinabilir { get; init; }
    public string? EngelNedeni { get; init; }
    /// <summary>
    /// This defaults to an empty list, so a preview with no warnings serialises as an empty array.
    /// </summary>
    public IReadOnlyList<string> Uyarilar { get; init; } = [];
    public BelgeCariTasimaEtki Etki { get; init; } = new();
}

/// <summary>
/// Yapılan taşıma; LogId geri alma kaydının numarasıdır.
/// </summary>
public sealed record BelgeCariTasimaSonuc
{
    public string Tur { get; init; } = string.Empty;
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    /// <summary>
    /// These are non-nullable and default to empty strings, unlike the preview's optional account
    /// codes.
    /// </summary>
    public string EskiCariKod { get; init; } = string.Empty;
    public string YeniCariKod { get; init; } = string.Empty;
    public string? YeniCariUnvan { get; init; }
    public BelgeCariTasimaEtki Etki { get; init; } = new();
    public long LogId { get; init; }
}
