/*
 * An immutable record holding one invoice line: identifiers, quantity and price, discounts, tax,
 * expenses, warehouse and currency data. Nearly every member is a plain init-only property. Only
 * the two display properties compute anything: they round the stored amount to two decimals unless
 * an explicit value was given in an object initializer or with-expression.
 */
using System;

namespace IsYeriApi.Contracts.Fatura
{
    /// <summary>Faturaya ait tek bir satırı temsil eden record.</summary>
    public record FaturaSatirDto
    {
        /// <summary>
        /// The null! default only silences the nullable warning, so an instance built without
        /// setting this (or StokKodu) still holds null.
        /// </summary>
        public string SatirGuid { get; init; } = null!;
        public string FaturaGuid { get; init; } = null!;
        public string? SiparisUid { get; init; }
        public string? TeklifNo { get; init; }
        public string? Seri { get; init; }
        public int Sira { get; init; }
        public int SatirNo { get; init; }
        public int? EvrakTip { get; init; }
        public int HareketCinsi { get; init; }
        public string? BelgeNo { get; init; }
        public string StokKodu { get; init; } = null!;
        public string? Isim { get; init; }
        public decimal Miktar { get; init; }
        public string? Birim { get; init; }
        public decimal BirimFiyat { get; init; }
        public decimal BrutTutar { get; init; }
        public decimal IskontoToplamTutar { get; init; }
        public decimal NetTutar { get; init; }

        /// <summary>
        /// These stay null until an init accessor runs, and null means the value is derived. Record
        /// equality compares them too, so an explicit value equal to the rounded one still makes
        /// the instances unequal.
        /// </summary>
        private readonly decimal? _netTutarGosterim;
        private readonly decimal? _birimFiyatGosterim;

        /// <summary>Görüntüleme için 2 hane yuvarlanmış NetTutar; açıkça verilirse verilen değer kullanılır.</summary>
        public decimal NetTutarGosterim
        {
            // AwayFromZero turns 10.125 into 10.13 and -10.125 into -10.13, where default banker's
            // rounding gives 10.12. An explicit 0 stays 0.
            get => _netTutarGosterim ?? Math.Round(NetTutar, 2, MidpointRounding.AwayFromZero);
            init => _netTutarGosterim = value;
        }

        /// <summary>Görüntüleme için 2 hane yuvarlanmış BirimFiyat; açıkça verilirse verilen değer kullanılır.</summary>
        public decimal BirimFiyatGosterim
        {
            // A with-expression copies the backing field, so an earlier explicit value survives a
            // later BirimFiyat change, while a derived one follows it.
            get => _birimFiyatGosterim ?? Math.Round(BirimFiyat, 2, MidpointRounding.AwayFromZero);
            init => _birimFiyatGosterim = value;
        }

        /// <summary>
        /// Nothing here checks that totals, discounts and tax agree with one another.
        /// </summary>
        public int TevkifatTuru { get; init; }
        public decimal KdvOrani { get; init; }
        public decimal KdvTutar { get; init; }
        public decimal GenelTutar { get; init; }
        public decimal Iskonto1Tutar { get; init; }
        public decimal Iskonto2Tutar { get; init; }
        public decimal Iskonto3Tutar { get; init; }
        public decimal Iskonto4Tutar { get; init; }
        public decimal Iskonto5Tutar { get; init; }
        public decimal Iskonto6Tutar { get; init; }
        public decimal Iskonto1Oran { get; init; }
        public decimal Iskonto2Oran { get; init; }
        public decimal Iskonto3Oran { get; init; }
        public decimal Iskonto4Oran { get; init; }
        public decimal Masraf1 { get; init; }
        public decimal Masraf2 { get; init; }
        public decimal Masraf3 { get; init; }
        public decimal Masraf4 { get; init; }
        public DateTime? Tarih { get; init; }
        public string? CariKodu { get; init; }
        public int GirisDepoNo { get; init; }
        public int CikisDepoNo { get; init; }
        public int DovizCinsi { get; init; }
        public decimal DovizKuru { get; init; }
        public string? PlasiyerKodu { get; init; }
        public string? Aciklama { get; init; }
        public int FiyatListeNo { get; init; }
        public string? FiyatListeAdi { get; init; }
        public string? VergiKodu { get; init; }
        public string? ResimDamga { get; init; }
    }
}
