namespace IsYeriApi.Contracts.Fatura;

/// <summary>Faturanın taşınacağı şube.</summary>
public record SubeDegistirRequest(int YeniSubeNo);

/// <summary>Satış faturasının şubesi ve değiştirilebilir olup olmadığı.</summary>
public record FaturaSubeDurumDto
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    /// <summary>
    /// This is the branch number the invoice is currently on. Subeler lists the branches it may be
    /// moved to.
    /// </summary>
    public int MevcutSube { get; init; }
    public string? MevcutSubeAdi { get; init; }
    public bool Kilitli { get; init; }
    public bool Resmilesti { get; init; }
    /// <summary>
    /// When Degistirilebilir is false, EngelNedeni gives the reason to show. Kilitli and Resmilesti
    /// report the invoice's state.
    /// </summary>
    public bool Degistirilebilir { get; init; }
    public string? EngelNedeni { get; init; }
    public IReadOnlyList<SubeDto> Subeler { get; init; } = Array.Empty<SubeDto>();
}
