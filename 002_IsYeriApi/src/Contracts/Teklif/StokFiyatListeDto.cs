namespace IsYeriApi.Contracts.Teklif;

/// <summary>
/// Stokun bir fiyat listesindeki en güncel fiyat satırı; iskonto oranları kademeli altı yüzde.
/// </summary>
public record StokFiyatListeDto
{
    public int ListeNo { get; init; }
    public string? ListeAdi { get; init; }
    public decimal BrutFiyat { get; init; }
    public string? IskontoKodu { get; init; }
    public decimal[] IskontoOranlari { get; init; } = [];
    public int DovizCinsi { get; init; }
    public DateTime? GuncellemeTarihi { get; init; }
}
