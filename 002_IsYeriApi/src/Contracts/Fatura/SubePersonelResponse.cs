/*
 * Immutable init-only records for the branch-change response, with old and new branch number and
 * name pairs and per-area row counts, plus a small branch number and name pair.
 */
namespace IsYeriApi.Contracts.Fatura;

/// <summary>
/// Şube Değiştir response DTO'ları
/// </summary>

public record SubeDegistirResponse
{
    /// <summary>
    /// Fields not set by an initializer keep their defaults: false, zero, or an empty string rather
    /// than null.
    /// </summary>
    public bool    Hata          { get; init; }
    public string  Seri          { get; init; } = string.Empty;
    public int     Sira          { get; init; }
    public int     EskiSube      { get; init; }
    public string  EskiSubeAdi   { get; init; } = string.Empty;
    public int     YeniSube      { get; init; }
    public string  YeniSubeAdi   { get; init; } = string.Empty;
    public int     CariSatir     { get; init; }
    public int     StokSatir     { get; init; }
    public int     MuhasebeSatir { get; init; }
}

public record SubeDto
{
    /// <summary>
    /// Pairs a branch number with its display name.
    /// </summary>
    public int    No { get; init; }
    public string Ad { get; init; } = string.Empty;
}
