/*
 * One entry in a firm's GR account list, holding two codes, a display name and decimal debit,
 * credit and balance amounts.
 */
namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Firmaya ait GR hesabı listesi elemanı.
/// </summary>
public record MusteriGrHesapDto
{
    public string GrCariKod { get; init; } = string.Empty;
    public string SrmrkKodu { get; init; } = string.Empty;
    public string GosterimAdi { get; init; } = string.Empty;
    public decimal Borc { get; init; }
    public decimal Alacak { get; init; }
    public decimal Bakiye { get; init; }
}
