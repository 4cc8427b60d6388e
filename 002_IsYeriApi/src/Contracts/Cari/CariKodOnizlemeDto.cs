/*
 * Holds a plate, a province and a suggested code, all required at construction.
 */
namespace IsYeriApi.Contracts.Cari;

public sealed record CariKodOnizlemeDto
{
    public required string Plaka { get; init; }
    public required string Il { get; init; }
    public required string OnerilenKod { get; init; }
}
