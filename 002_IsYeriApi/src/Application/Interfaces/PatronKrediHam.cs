namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kredi ham verisi: sözleşmeler ve taksitler.
/// </summary>
public sealed record PatronKrediHam(
    IReadOnlyList<IsYeriApi.Common.PatronKrediSozlesmesiHam> Sozlesmeler,
    IReadOnlyList<IsYeriApi.Common.PatronKrediTaksitiHam> Taksitler);
