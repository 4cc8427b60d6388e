/*
 * Declares three chart shapes: a coded, named item with a total and per-firm values, a coded slice
 * with an amount and count, and a per-firm group of slices with its own Toplam that nothing here
 * checks against the slice sum.
 */
namespace IsYeriApi.Contracts.Patron;

public sealed class PatronGrafikKalemDto
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public decimal Toplam { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
}

public sealed class PatronGrafikDilimDto
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
}

public sealed class PatronGrafikFirmaDilimleriDto
{
    public string FirmaKod { get; set; } = "";
    public decimal Toplam { get; set; }
    public IReadOnlyList<PatronGrafikDilimDto> Dilimler { get; set; } = Array.Empty<PatronGrafikDilimDto>();
}
