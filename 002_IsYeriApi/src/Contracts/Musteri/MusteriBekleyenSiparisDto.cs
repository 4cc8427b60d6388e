/*
 * Defines an immutable shape for one open order line of a customer; every property is init-only,
 * so its values are fixed once the object is built.
 */
namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Müşterinin bekleyen (teslim edilmemiş) sipariş satırı.
/// </summary>
public record MusteriBekleyenSiparisDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public int SatirNo { get; init; }
    public Guid? Uid { get; init; }
    public DateTime? Tarih { get; init; }
    public string? BelgeNo { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? StokKodu { get; init; }
    public string? StokIsim { get; init; }
    public string? BirimAdi { get; init; }
    /// <summary>
    /// These quantity and amount fields are non-nullable decimals, so an unset value reads as zero
    /// rather than null.
    /// </summary>
    public decimal Miktar { get; init; }
    public decimal TeslimMiktar { get; init; }
    public decimal AcikMiktar { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal KdvOrani { get; init; }
    public decimal AcikTutar { get; init; }
}
