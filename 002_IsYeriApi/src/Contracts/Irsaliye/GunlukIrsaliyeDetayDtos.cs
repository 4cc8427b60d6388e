/*
 * Declares two immutable records that only carry data and hold no logic: one describes a line item
 * with Yeni values beside nullable Orij counterparts, and the other pairs a Plasiyer name with a
 * count.
 */
namespace IsYeriApi.Contracts.Irsaliye;

public record GunlukFiyatDegisimSatirDto
{
    public Guid? SthGuid { get; init; }
    public int SatirNo { get; init; }
    public string? StokKod { get; init; }
    public string? StokIsim { get; init; }
    public string? BirimAdi { get; init; }
    public decimal Miktar { get; init; }
    public decimal YeniBirimFiyat { get; init; }
    public decimal YeniIsk1 { get; init; }
    public decimal YeniIsk2 { get; init; }
    public decimal YeniIsk3 { get; init; }
    /// <summary>
    /// The Orij values are nullable while the matching Yeni values are not, so a row can carry Yeni
    /// values with no Orij values set, and readers must handle null.
    /// </summary>
    public decimal? OrijBirimFiyat { get; init; }
    public decimal? OrijIsk1 { get; init; }
    public decimal? OrijIsk2 { get; init; }
    public decimal? OrijIsk3 { get; init; }
    public decimal NetTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal KdvOrani { get; init; }
    public decimal TevkifatTutar { get; init; }
    public decimal BirimMaliyet { get; init; }
    /// <summary>
    /// Degisti is a stored flag; nothing here derives it from or checks it against the Yeni/Orij
    /// pairs, so whoever builds the row must set it.
    /// </summary>
    public bool Degisti { get; init; }
    public decimal? OrijMiktar { get; init; }
    public string? MikroDegistirenAdi { get; init; }
    public bool Siparisten { get; init; }
    public string? TeklifSeri { get; init; }
    public int? TeklifSira { get; init; }
    public string? FiyatListeAdi { get; init; }
    public string? EskiFiyatListeAdi { get; init; }
}

public record GunlukPlasiyerDto
{
    /// <summary>
    /// Defaults to an empty string, so an instance built without setting Plasiyer holds "" rather
    /// than null.
    /// </summary>
    public string Plasiyer { get; init; } = "";
    public int FaturaSayisi { get; init; }
}
