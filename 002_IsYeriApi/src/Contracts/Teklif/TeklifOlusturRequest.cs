/*
 * Input record with a required-style CariKod, optional texts, and a list of TeklifOlusturSatir
 * lines that defaults to empty.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Teklif;

public record TeklifOlusturRequest
{
    public string CariKod { get; init; } = string.Empty;
    public string? SrmrkKodu { get; init; }
    public string? Aciklama { get; init; }
    public string? EvrakNotu { get; init; }
    public IReadOnlyList<TeklifOlusturSatir> Satirlar { get; init; } = new List<TeklifOlusturSatir>();

    /// <summary>
    /// Unlike Satirlar, this has no default and is null when omitted.
    /// </summary>
    public IReadOnlyList<int>? GorunenSatirNolar { get; init; }
}
