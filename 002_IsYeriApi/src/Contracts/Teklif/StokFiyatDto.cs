namespace IsYeriApi.Contracts.Teklif;

/// <summary>
/// Stokun bir cari için satış fiyatı: fiyat listesi (ya da satış bağlantı şartı) brüt fiyatı,
/// kademeli altı iskonto oranı, KDV işaretçisi ve ek birimlerin ana birime çarpanları.
/// FiyatBulundu false ise BirimFiyat 0'dır.
/// </summary>
public record StokFiyatDto
{
    public string StokKod { get; init; } = "";
    public string? StokIsim { get; init; }
    public string? BirimAdi { get; init; }
    public bool FiyatBulundu { get; init; }
    public decimal BirimFiyat { get; init; }
    public int FiyatListeNo { get; init; }
    public string? IskontoKodu { get; init; }
    public decimal[] IskontoOranlari { get; init; } = [];
    public int VergiPntr { get; init; }
    public decimal KdvOrani { get; init; }
    public int DovizCinsi { get; init; }
    public decimal BirimMaliyet { get; init; }
    public string? Birim2Ad { get; init; }
    public decimal Birim2Carpan { get; init; }
    public string? Birim3Ad { get; init; }
    public decimal Birim3Carpan { get; init; }
}
