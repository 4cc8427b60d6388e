namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Müşterinin carilerine gelen, henüz taslak e-fatura; hangi cariye geldiği CariKod'dadır.
/// </summary>
public record MusteriTaslakFaturaDto
{
    public string Uuid { get; init; } = string.Empty;
    public string CariKod { get; init; } = string.Empty;
    public string? BelgeNo { get; init; }
    public string? BelgeTarihi { get; init; }
    public string? FaturaTuru { get; init; }
    public decimal? Tutar { get; init; }
    public string? DovizKodu { get; init; }
}
