/*
 * Immutable result holding a deletion flag and two optional strings that may stay null.
 */
namespace IsYeriApi.Contracts.Firma
{
    public sealed record FirmaLogoSilmeDto
    {
        public bool Silindi { get; init; }
        public string? Kaynak { get; init; }
        public string? Adres { get; init; }
    }
}
