/*
 * Defines two init-only, value-compared report rows: a per-Plaka summary with counts, and a
 * document row with Seri, Sira, date and text fields; both share the amount, cost and profit
 * fields.
 */
using System;

namespace IsYeriApi.Contracts.AracSevkRaporu
{
    public record FiloOzetDto
    {
        /// <summary>
        /// Defaults to empty, unlike the text properties of AracIrsaliyeDto, which stay null unless
        /// initialised.
        /// </summary>
        public string Plaka { get; init; } = string.Empty;
        public int IrsaliyeSayisi { get; init; }
        public int SatirSayisi { get; init; }
        public decimal GenelToplam { get; init; }
        public decimal ToplamMiktar { get; init; }
        public decimal NetTutar { get; init; }
        /// <summary>
        /// Maliyet, Kar and KarYuzde are nullable, so a row may omit them while its totals are
        /// still set.
        /// </summary>
        public decimal? Maliyet { get; init; }
        public decimal? Kar { get; init; }
        public decimal? KarYuzde { get; init; }
    }

    public record AracIrsaliyeDto
    {
        public string Seri { get; init; }
        public int Sira { get; init; }
        public DateTime? Tarih { get; init; }
        public string BelgeNo { get; init; }
        public string CariKodu { get; init; }
        public string CariUnvan { get; init; }
        public string SrmrkKodu { get; init; }
        public string SrmrkIsim { get; init; }
        public string Plasiyer { get; init; }
        public decimal GenelToplam { get; init; }
        public decimal ToplamMiktar { get; init; }
        public int SatirSayisi { get; init; }
        public decimal NetTutar { get; init; }
        public decimal? Maliyet { get; init; }
        public decimal? Kar { get; init; }
        public decimal? KarYuzde { get; init; }
    }
}
