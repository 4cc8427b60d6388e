/*
 * Holds a collection receipt summary as a record whose init-only properties are fixed after
 * construction and compared by value.
 */
using System;

namespace IsYeriApi.Contracts.Plasiyer;

/// <summary>Plasiyerin girdiği tahsilat makbuzu özeti.</summary>
public record PlasiyerTahsilatMakbuzDto
{
    /// <summary>
    /// String properties have no default, so any left unset stay null.
    /// </summary>
    public string CariKodu { get; init; }
    public string CariUnvan { get; init; }
    public int EvrakTip { get; init; }
    public string Seri { get; init; }
    public int Sira { get; init; }
    public string BelgeNo { get; init; }
    public string Aciklama { get; init; }
    public DateTime? Tarih { get; init; }
    public int Cinsi { get; init; }
    public decimal Tutar { get; init; }
    public bool PdfDesteklenir { get; init; }
}
