/*
 * Unsealed init-only record pairing a code with Borc, Alacak and Bakiye decimals and a Hareketsiz
 * flag.
 */
namespace IsYeriApi.Contracts.Firma
{
    public record SorumlulukMerkeziDto
    {
        public string SrmrkKodu { get; init; } = "";
        public decimal Borc { get; init; }
        public decimal Alacak { get; init; }
        public decimal Bakiye { get; init; }
        public bool Hareketsiz { get; init; }
    }
}
