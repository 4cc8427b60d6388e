namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>Faturaya bağlı irsaliye (kağıdın altbilgisi).</summary>
public record KagitIrsaliyeDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
}
