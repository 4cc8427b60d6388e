/*
 * Holds one current-account movement line as a record: all properties are init-only, and equality
 * compares every property value.
 */
namespace IsYeriApi.Contracts.Cari;

public record CariHareketKalemDto
{
    public string? Guid { get; init; }
    /// <summary>
    /// Tarih, EvrakTip, Sira, Cinsi and Tip are typed object, so they accept any runtime type and
    /// need a type check before use.
    /// </summary>
    public object? Tarih { get; init; }
    public object? EvrakTip { get; init; }
    public string? Seri { get; init; }
    public object? Sira { get; init; }
    public string? BelgeNo { get; init; }
    public DateTime? BelgeTarihi { get; init; }
    public string? Aciklama { get; init; }
    public object? Cinsi { get; init; }
    public string? RefNo { get; init; }
    public string? SaticiKodu { get; init; }
    public string? KarsiHesapAdi { get; init; }
    public int Vade { get; init; }
    public string? CekSenetBorclu { get; init; }
    public string? CekSenetBanka { get; init; }
    public string? CekSenetSube { get; init; }
    public string? CekSenetNo { get; init; }
    public DateTime? CekSenetVade { get; init; }
    public int DovizCinsi { get; init; }
    public decimal DovizKuru { get; init; }
    /// <summary>
    /// Unset amounts, like Vade, DovizCinsi and DovizKuru, read as 0, not null.
    /// </summary>
    public decimal Borc { get; init; }
    public decimal Alacak { get; init; }
    public decimal Bakiye { get; init; }
    public object? Tip { get; init; }
}
