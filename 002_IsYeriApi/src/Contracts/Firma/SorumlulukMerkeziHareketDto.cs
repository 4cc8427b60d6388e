/*
 * Unsealed init-only record for one movement row, mixing typed members with loosely typed object
 * fields.
 */
using System;

namespace IsYeriApi.Contracts.Firma
{
    public record SorumlulukMerkeziHareketDto
    {
        /// <summary>
        /// Not nullable yet given no default, so it is null unless an initializer sets it.
        /// </summary>
        public string Guid { get; init; }
        /// <summary>
        /// Typed object?, like EvrakTip, Sira and Tip, so any value fits; readers must check its
        /// runtime type.
        /// </summary>
        public object? Tarih { get; init; }
        public object? EvrakTip { get; init; }
        public string? Seri { get; init; }
        public object? Sira { get; init; }
        public string? BelgeNo { get; init; }
        public DateTime? BelgeTarihi { get; init; }
        public string? Aciklama { get; init; }
        public string? SrmrkKodu { get; init; }
        public decimal Borc { get; init; }
        public decimal Alacak { get; init; }
        public decimal Bakiye { get; init; }
        public object? Tip { get; init; }
        public string? FaturaGuid { get; init; }
        public int? Cinsi { get; init; }
        public bool? EBelgeGonderildi { get; init; }
    }
}
