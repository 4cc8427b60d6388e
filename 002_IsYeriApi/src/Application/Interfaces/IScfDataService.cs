/*
 * Immutable records describe stock-card accounting groups and a catalog usage profile. The profile
 * combines per-unit counts, per tax-and-group pair counts and an active card total. Every member
 * is required and init-only, so a complete value is built in one object initializer and never
 * changed afterwards.
 */
namespace IsYeriApi.Application.Interfaces;

/// <summary>Stok kartlarinin muhasebe grubu ve bagli muhasebe kodlari.</summary>
public sealed record StokMuhasebeGrubu
{
    /// <summary>
    /// The compiler rejects any initializer that leaves out one of these twenty-three strings, but
    /// an empty string still satisfies the requirement.
    /// </summary>
    public required string Kod { get; init; }
    public required string Ad { get; init; }
    public required string MuhKod { get; init; }
    public required string IadeMuhKod { get; init; }
    public required string YurtIciSatMuhKod { get; init; }
    public required string SatIadeMuhKod { get; init; }
    public required string SatIskMuhKod { get; init; }
    public required string DalrezaIskMuhKod { get; init; }
    public required string SatMalMuhKod { get; init; }
    public required string YurtDisiSatMuhKod { get; init; }
    public required string IlaveMasMuhKod { get; init; }
    public required string YatirimTesMuhKod { get; init; }
    public required string DepSatMuhKod { get; init; }
    public required string DepSatMalMuhKod { get; init; }
    public required string BagOrtSatMuhKod { get; init; }
    public required string BagOrtSatIadeMuhKod { get; init; }
    public required string BagOrtSatIskMuhKod { get; init; }
    public required string SatFiyFarkMuhKod { get; init; }
    public required string YurtDisiSatMalMuhKod { get; init; }
    public required string BagOrtSatMalMuhKod { get; init; }
    public required string SifirBedSatMalMuhKod { get; init; }
    public required string IhracKayitliSatMuhKod { get; init; }
    public required string IhracKayitliSatMalMuhKod { get; init; }
}

/// <summary>Stok katalogunun birim ve vergi grubu kullanim ozeti.</summary>
public sealed record StokKatalogProfili
{
    /// <summary>
    /// Record equality compares these list properties by reference, so two profiles with identical
    /// contents in different list instances are not equal.
    /// </summary>
    public required IReadOnlyList<StokBirimKullanimi> Birimler { get; init; }
    public required IReadOnlyList<StokVergiGrupKullanimi> VergiGruplari { get; init; }
    /// <summary>
    /// This is a separate total, not derived from the counts in the two lists.
    /// </summary>
    public required int AktifKartSayisi { get; init; }
}

/// <summary>Bir birimin kac stok kartinda kullanildigi.</summary>
public sealed record StokBirimKullanimi(string Birim, int Adet);

/// <summary>Bir vergi/muhasebe grubu ikilisinin kac stok kartinda kullanildigi.</summary>
public sealed record StokVergiGrupKullanimi(byte VergiPntr, string MuhGrupKodu, int Adet);
