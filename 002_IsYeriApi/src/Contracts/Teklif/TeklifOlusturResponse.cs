/*
 * Result record holding a Seri/Sira pair, a SatirSayisi count and a decimal GenelToplam. Seri
 * defaults to empty.
 */
namespace IsYeriApi.Contracts.Teklif;

public record TeklifOlusturResponse
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public int SatirSayisi { get; init; }
    public decimal GenelToplam { get; init; }
}
