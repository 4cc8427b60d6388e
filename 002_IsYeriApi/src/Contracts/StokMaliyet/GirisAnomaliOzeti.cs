/*
 * Immutable record carrying two integer counts and a read-only string list, compared by value.
 */
namespace IsYeriApi.Contracts.StokMaliyet;

public sealed record GirisAnomaliOzeti(
    int DegerDegisen,
    int OluKilit,
    IReadOnlyList<string> OluKilitStoklari);
