namespace IsYeriApi.Contracts.Fatura;

/// <summary>
/// Faturanın (ya da irsaliyenin) satırları, toplamları ve belge düzeyi bilgileri. OrijinalVar:
/// belgenin ERP'deki orijinal çıktısı alınabilir; KendiPdfVar: belge bu API'nin PDF'iyle basılır.
/// </summary>
public record FaturaSatirResponseDto
{
    public int SatirSayisi { get; init; }
    public decimal ToplamTutar { get; init; }
    public decimal ToplamKdv { get; init; }
    public decimal GenelToplam { get; init; }
    public IReadOnlyList<FaturaSatirDto> Satirlar { get; init; } = [];
    public bool OrijinalVar { get; init; }
    public bool KendiPdfVar { get; init; }
    public string? BelgeNo { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
}
