/*
 * Holds a flat summary of one cari record as an immutable record with init-only, all-nullable
 * properties, so any field may be missing and instances compare by value.
 */
namespace IsYeriApi.Contracts.Cari;

/// <summary>
/// Dashboard sayfasının KPI kartları ve liste preview kısımları için kullandığı özet DTO.
/// <see cref="CariDto"/> yerine dashboard'ın ihtiyacı olan alt kümeyi taşır.
/// </summary>
public record CariSummaryDto
{
    public string? Guid { get; init; }
    public string? Kod { get; init; }
    public string? Unvan { get; init; }
    public string? Unvan2 { get; init; }
    public string? Email { get; init; }
    public string? CepTel { get; init; }
    public string? VergiNo { get; init; }
    public string? VergiDairesi { get; init; }
    public string? VergiDaireNo { get; init; }
    public string? SicilNo { get; init; }
    public string? WebAdresi { get; init; }
    public string? Adres { get; init; }
    public string? Ilce { get; init; }
    public string? Il { get; init; }
    public string? GrupKodu { get; init; }
    public string? BolgeKodu { get; init; }
    public string? SektorKodu { get; init; }
    public string? Plasiyer { get; init; }
    public DateTime? KayitTarihi { get; init; }
    /// <summary>
    /// Null here means no balance was supplied, which is not the same as a zero balance.
    /// </summary>
    public decimal? Bakiye { get; init; }
    public string? CariDetay { get; init; }

    // Döviz ve kur farkı bilgileri.
    public int?      DovizCinsi      { get; init; }
    public string?   DovizKodu       { get; init; }
    public decimal?  DovizBakiye     { get; init; }
    public decimal?  DovizKuru       { get; init; }
    public DateTime? DovizKurTarihi  { get; init; }
    /// <summary>
    /// Nothing in this record derives one currency field from another, so whoever builds it must
    /// keep the amount, rate and converted values consistent.
    /// </summary>
    public decimal?  DovizTlKarsilik { get; init; }
    public decimal?  GuncelKurFarki  { get; init; }
}
