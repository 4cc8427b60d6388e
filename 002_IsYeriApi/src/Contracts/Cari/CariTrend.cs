namespace IsYeriApi.Contracts.Cari;

/// <summary>
/// Dashboard grafiği için cari trend verisi — günlük noktalar dizisi.
/// </summary>
public record CariTrendDto
{
    /// <summary>
    /// Günlere göre trend noktaları.
    /// </summary>
    public IReadOnlyList<CariTrendNoktasiDto> Noktalar { get; init; } = Array.Empty<CariTrendNoktasiDto>();
}

/// <summary>
/// Trend grafiğinin tek bir noktası.
/// </summary>
public record CariTrendNoktasiDto
{
    /// <summary>Gün.</summary>
    public DateTime Gun { get; init; }

    /// <summary>O gün itibariyle cari sayısı.</summary>
    public int CariSayisi { get; init; }

    /// <summary>O gün itibariyle toplam borç.</summary>
    public decimal ToplamBorc { get; init; }

    /// <summary>O gün itibariyle toplam alacak.</summary>
    public decimal ToplamAlacak { get; init; }
}
