/*
 * Declares the row record for the vehicle plate report grid. Every member is init-only, so each
 * row is set once when it is built.
 */
namespace IsYeriApi.Contracts.AracSevkRaporu;

/// <summary>
/// Araç plaka raporu grid satırı — <c>Gun</c>/<c>Maliyet</c>/<c>Kar</c>/<c>KarYuzde</c>
/// seviyeye göre (Yil/Ay/Gun) dolar.
/// </summary>
public record AracRaporSatirDto
{
    public int Yil { get; init; }
    public int Ay { get; init; }
    /// <summary>
    /// Yil and Ay are plain ints that always hold a value, while Gun is a nullable DateTime.
    /// </summary>
    public DateTime? Gun { get; init; }
    public int IrsaliyeSayisi { get; init; }
    public int GunSayisi { get; init; }
    public int SatirSayisi { get; init; }
    public decimal NetTutar { get; init; }
    public decimal Kdv { get; init; }
    public decimal GenelToplam { get; init; }
    public decimal ToplamMiktar { get; init; }
    public decimal? Maliyet { get; init; }
    public decimal? Kar { get; init; }
    public decimal? KarYuzde { get; init; }
}
