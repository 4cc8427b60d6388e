namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Fiyatlama detayının kalemi. Stok kaleminde SthGuid stok hareketinin, masraf kaleminde cari
/// hareketinin kimliğidir; masraf kalemi kilitlidir.
/// </summary>
public record FiyatlamaSatirDto
{
    public string? SthGuid { get; init; }
    public int SatirNo { get; init; }
    public string? StokKodu { get; init; }
    public string? StokIsim { get; init; }
    public string? BirimAdi { get; init; }
    public decimal Miktar { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal Isk1Yuzde { get; init; }
    public decimal Isk2Yuzde { get; init; }
    public decimal Isk3Yuzde { get; init; }
    public decimal KdvOrani { get; init; }
    public decimal NetTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal SatirToplam { get; init; }
    public decimal BirimMaliyet { get; init; }
    public bool Kilitli { get; init; }
    public bool Masraf { get; init; }
    public bool Siparisten { get; init; }
    public string? TeklifSeri { get; init; }
    public int? TeklifSira { get; init; }
    /// <summary>Kalemi Mikro'da en son değiştiren (uygulamanın kendi yazımı değilse).</summary>
    public string? MikroDegistirenAdi { get; init; }
}
