namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Stok paneli ham verisi; maliyet kuru decimal tutulur.
/// </summary>
public sealed record PatronStokPaneliHam(
    IReadOnlyList<IsYeriApi.Common.PatronStokHam> Stoklar,
    IReadOnlyList<IsYeriApi.Common.PatronStokSatisAyiHam> AylikSatis,
    decimal? MaliyetKuru,
    DateTime? MaliyetKuruTarihi);
