/*
 * Immutable upload result whose string members default to empty strings rather than null; only
 * Uyari stays null when not set.
 */
namespace IsYeriApi.Contracts.Firma
{
    public sealed record FirmaLogoYuklemeDto
    {
        public string Kaynak { get; init; } = "";
        public string Uzanti { get; init; } = "";
        public long Boyut { get; init; }
        public string Surum { get; init; } = "";
        public string Adres { get; init; } = "";
        public bool BelgelerdeGorunur { get; init; }
        public string? Uyari { get; init; }
    }
}
