/*
 * Immutable positional record carrying a code and a name, compared by value.
 */
namespace IsYeriApi.Contracts.Firma
{
    public sealed record CalismaFirmasiDto(string Kod, string Ad);
}
