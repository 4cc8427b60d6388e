namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>Aynı cari + stok için geçmiş bir satış satırı (yeniden eskiye).</summary>
public record OncekiFiyatDto
{
    public DateTime? Tarih { get; init; }
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public decimal Miktar { get; init; }
    public string? Birim { get; init; }
    public decimal BirimFiyat { get; init; }
    /// <summary>İskontolar düşülmüş birim fiyat (2 hane).</summary>
    public decimal NetBirimFiyat { get; init; }
    /// <summary>Toplam iskontonun brüte oranı (yüzde).</summary>
    public decimal IskontoYuzde { get; init; }
    /// <summary>Sıfır olmayan kademeli iskonto oranları, sırasıyla.</summary>
    public IReadOnlyList<decimal> IskontoOranlari { get; init; } = [];
}
