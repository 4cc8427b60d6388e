namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// POS cari arama önerisi. Tip "RESMI" ise cari hesabın kendisidir; "GR" ise müşteri bakiyesi GR
/// hesabı ile bir sorumluluk merkezidir (SrmrkKodu dolu). Bakiye null ise bakiye verilmedi.
/// </summary>
public record PosCariAramaDto
{
    public string Tip { get; init; } = "";
    public string CariKod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public string? SrmrkKodu { get; init; }
    public string? SrmrkAdi { get; init; }
    /// <summary>Sorumluluk merkezinin GR hesaplarında hiç hareketi yoksa true.</summary>
    public bool Hareketsiz { get; init; }
    public string? GrupKodu { get; init; }
    public string? CariDetay { get; init; }
    public decimal? Bakiye { get; init; }
}
