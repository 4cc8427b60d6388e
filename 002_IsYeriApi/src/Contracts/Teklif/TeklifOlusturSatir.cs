/*
 * Describes one input line: a StokKod, decimal Miktar and BirimFiyat, and optional discount rates,
 * text and SatirNo.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Teklif;

public record TeklifOlusturSatir
{
    public string StokKod { get; init; } = string.Empty;
    public decimal Miktar { get; init; }
    public decimal BirimFiyat { get; init; }
    /// <summary>
    /// Null when omitted; otherwise it can hold any number of decimal rates.
    /// </summary>
    public IReadOnlyList<decimal>? IskontoOranlari { get; init; }
    public string? Aciklama { get; init; }                          // Line Description
    public int? SatirNo { get; init; }
}
