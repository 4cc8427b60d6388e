namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Proje ham verisi. Faturalar verilmezse null kalır.
/// </summary>
public sealed record PatronProjeHam(
    IReadOnlyList<IsYeriApi.Common.PatronProjeTanimiHam> Tanimlar,
    IReadOnlyList<IsYeriApi.Common.PatronProjeFisiHam> Fisler,
    IReadOnlyList<IsYeriApi.Common.PatronProjeCariHam> CariHareketler,
    IReadOnlyList<IsYeriApi.Common.PatronProjeStokHam> StokHareketler,
    IReadOnlyList<IsYeriApi.Common.PatronProjeFaturaHam>? Faturalar = null);
