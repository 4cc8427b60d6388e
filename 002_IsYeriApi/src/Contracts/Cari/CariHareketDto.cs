using System;

namespace IsYeriApi.Contracts.Cari
{
    /// <summary>
    /// Cari hareket DTO — API yanıtı.
    /// </summary>
    public record CariHareketDto
    {
        public string? Guid { get; init; }
        /// <summary>
        /// Declared as object, so System.Text.Json writes whatever runtime type is assigned, and
        /// the JSON type can vary between rows. The same holds for EvrakTip, Sira and Tip.
        /// </summary>
        public object? Tarih { get; init; }
        public object? EvrakTip { get; init; }
        public string? Seri { get; init; }
        public object? Sira { get; init; }
        public string? BelgeNo { get; init; }
        public DateTime? BelgeTarihi { get; init; }
        public string? Aciklama { get; init; }
        /// <summary>
        /// Not nullable, so a missing due term is sent as 0, not null. DovizCinsi and DovizKuru
        /// behave the same way.
        /// </summary>
        public int Vade { get; init; }
        public int DovizCinsi { get; init; }
        public decimal DovizKuru { get; init; }
        public decimal Meblag { get; init; }
        /// <summary>
        /// Nullable, unlike Meblag, so clients can tell "no balance" from a zero balance.
        /// </summary>
        public decimal? Bakiye { get; init; }
        public object? Tip { get; init; }
        public string? FaturaGuid { get; init; }
        public int? Cinsi { get; init; }
        public bool? EBelgeGonderildi { get; init; }
        public bool? FiyatOnayli { get; init; }
        /// <summary>Döviz kodu.</summary>
        public string? DovizKodu { get; init; }
        /// <summary>Orijinal dövizdeki borç/alacak tutarı.</summary>
        public decimal? DovizMeblag { get; init; }
        /// <summary>Orijinal dövizdeki kalan bakiye.</summary>
        public decimal? DovizBakiye { get; init; }
        /// <summary>Dövizin TL karşılığı.</summary>
        public decimal? DovizGuncelKur { get; init; }
        /// <summary>Dövizin kur tarihi.</summary>
        public DateTime? DovizKurTarihi { get; init; }
        /// <summary>
        /// Orijinal TL meblağ ile DovizGuncelKur arasındaki fark.
        /// </summary>
        public decimal? GuncelKurFarki { get; init; }
    }
}
