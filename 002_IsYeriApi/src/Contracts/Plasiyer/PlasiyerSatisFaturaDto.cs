/*
 * Holds a sales invoice summary as a record, set only through object initializers and compared by
 * value across all properties.
 */
using System;

namespace IsYeriApi.Contracts.Plasiyer;

/// <summary>Plasiyerin kestiği satış faturası özeti.</summary>
public record PlasiyerSatisFaturaDto
{
    public string FaturaGuid { get; init; }
    public string Seri { get; init; }
    public int Sira { get; init; }
    public string BelgeNo { get; init; }
    public string CariKodu { get; init; }
    public string CariUnvan { get; init; }
    /// <summary>
    /// Null when no date is supplied.
    /// </summary>
    public DateTime? Tarih { get; init; }
    public int EvrakTip { get; init; }
    public bool Iade { get; init; }
    public decimal NetTutar { get; init; }
}
