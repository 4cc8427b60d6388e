namespace IsYeriApi.Contracts.Tcmb;

/// <summary>
/// Bir iş günü için TCMB kur satırı. UsdSatis zorunlu; diğerleri TCMB
/// publish etmezse null. GBP opsiyonel — eski satırlarda null.
/// </summary>
public sealed record TcmbKurKayit(
    DateOnly Tarih,
    decimal  UsdSatis,
    decimal? UsdDalreza,
    decimal? EurSatis,
    decimal? EurDalreza,
    string   Kaynak,
    decimal? GbpSatis = null,
    decimal? GbpDalreza  = null);
