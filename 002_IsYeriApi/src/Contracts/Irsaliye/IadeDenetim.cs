/*
 * Defines init-only records that only carry iade denetimi data: one per line row, one summary that
 * nests rows in Eslesmeyenler, and one per list row. Callers fill them through object
 * initializers, and record equality compares every property by value.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>Bir iade denetimi satiri.</summary>
public record IadeDenetimSatirDto
{
    /// <summary>
    /// null! only silences nullability warnings, so this string, like each string here, stays null
    /// unless an initializer assigns it.
    /// </summary>
    public string Seri { get; init; } = null!;
    public int Sira { get; init; }
    /// <summary>
    /// Nullable, so a row may carry no date.
    /// </summary>
    public DateTime? Tarih { get; init; }
    public string CariKodu { get; init; } = null!;
    public string CariUnvan { get; init; } = null!;
    public string SrmrkKodu { get; init; } = null!;
    public string Plasiyer { get; init; } = null!;
    public int SatirNo { get; init; }
    public string StokKod { get; init; } = null!;
    public string StokIsim { get; init; } = null!;
    public decimal Miktar { get; init; }
    public string Birim { get; init; } = null!;
    public decimal BirimFiyat { get; init; }
    public decimal NetTutar { get; init; }
    public bool Kilitli { get; init; }
    public bool CarideHicSatisYok { get; init; }
}

/// <summary>Iade denetimi ozeti.</summary>
public record IadeDenetimDto
{
    public int BekleyenSatir { get; init; }
    public int BekleyenBelge { get; init; }
    public int KilitliSatir { get; init; }
    public int IslenenSatir { get; init; }
    public int KdvKuralinaUyan { get; init; }
    public int SiradakiBelge { get; init; }
    public DateTime? SonIslemUtc { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list reads as empty rather than null; record
    /// equality compares this list by reference, not by its contents.
    /// </summary>
    public IReadOnlyList<IadeDenetimSatirDto> Eslesmeyenler { get; init; } = Array.Empty<IadeDenetimSatirDto>();
}

/// <summary>Iade irsaliye listesi satiri.</summary>
public record IadeIrsaliyeListeDto
{
    public string Seri { get; init; } = null!;
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public string CariKodu { get; init; } = null!;
    public string CariUnvan { get; init; } = null!;
    public string SrmrkKodu { get; init; } = null!;
    public string Plasiyer { get; init; } = null!;
    public int SatirSayisi { get; init; }
    public decimal NetTutar { get; init; }
    public int SifirFiyatliSatir { get; init; }
}
