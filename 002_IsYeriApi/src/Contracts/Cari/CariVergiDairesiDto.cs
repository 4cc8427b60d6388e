/*
 * Describes a tax office by code, name and province, all required at construction.
 */
namespace IsYeriApi.Contracts.Cari;

public sealed record CariVergiDairesiDto
{
    public required string Kod { get; init; }
    public required string Ad { get; init; }
    public required string Il { get; init; }
}
