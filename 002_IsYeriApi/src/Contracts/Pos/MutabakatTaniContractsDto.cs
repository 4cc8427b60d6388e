/*
 * Shapes of a reconciliation diagnostic report, in which MutabakatTaniRaporDto pairs one summary
 * covering a time window with per-order rows. Required members must be set in the object
 * initializer, while the nullable row members hold bank response fields that may be absent.
 */
namespace IsYeriApi.Contracts.Pos;

public sealed class MutabakatTaniRaporDto
{
  public required MutabakatTaniOzetDto Ozet { get; init; }
  public required IReadOnlyList<MutabakatTaniSatirDto> Kayitlar { get; init; }
}

public sealed class MutabakatTaniOzetDto
{
  /// <summary>
  /// The names mark these as UTC, but the type does not check DateTime.Kind, so callers must supply
  /// UTC values.
  /// </summary>
  public required DateTime BaslangicUtc { get; init; }
  public required DateTime BitisUtc { get; init; }
  public required int ToplamKayit { get; init; }
  public required int OnayliAdet { get; init; }
  public required decimal OnayliTutar { get; init; }
  public required int YokAdet { get; init; }
  public required int BelirsizAdet { get; init; }
  public required int DesteklenmiyorAdet { get; init; }
}

public sealed class MutabakatTaniSatirDto
{
  public required string OrderId { get; init; }
  public required DateTime IstekZamaniUtc { get; init; }
  public required decimal Tutar { get; init; }
  public required string CariKod { get; init; }
  public string? CariUnvan { get; init; }
  public required string BankaKodu { get; init; }
  public required string Altyapi { get; init; }
  public required string Durum { get; init; }
  public required string Sonuc { get; init; }
  public string? AuthCode { get; init; }
  public string? TransId { get; init; }
  public string? HostRefNum { get; init; }
  public string? ProcReturnCode { get; init; }
  public decimal? CaptureTutarHam { get; init; }
  /// <summary>
  /// Nullable bool, so it can hold true, false or no value at all.
  /// </summary>
  public bool? TutarUyusuyorMu { get; init; }
  public string? BankaMesaji { get; init; }
  public string? HamCevap { get; init; }
}
