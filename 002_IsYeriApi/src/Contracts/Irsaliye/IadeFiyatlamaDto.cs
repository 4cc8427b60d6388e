/*
 * Three immutable records pass a pricing result outward: an IadeFiyatlamaSonucDto holds
 * IadeSatirSonucDto lines, and each line holds IadeKaynakDto entries. They carry data only and
 * have no logic. Every property is init-only, so its value is fixed once an object initializer or
 * `with` expression sets it.
 */
namespace IsYeriApi.Contracts.Irsaliye
{
    public record IadeKaynakDto
    {
        public DateTime? Tarih { get; init; }
        /// <summary>
        /// The null! default only silences nullable warnings. If a creator leaves Seri unset, it is
        /// null at runtime.
        /// </summary>
        public string Seri { get; init; } = null!;
        public int Sira { get; init; }
        public decimal Miktar { get; init; }
        public decimal BirimFiyat { get; init; }
        public decimal NetBirimFiyat { get; init; }
        /// <summary>
        /// The list defaults to an empty array, so readers can enumerate it without a null check
        /// when the creator leaves it unset.
        /// </summary>
        public IReadOnlyList<decimal> IskontoOranlari { get; init; } = Array.Empty<decimal>();
    }

    public record IadeSatirSonucDto
    {
        public int SatirNo { get; init; }
        /// <summary>
        /// StokKod, StokIsim and Birim default to null! like Seri, and nothing here checks that
        /// they are set.
        /// </summary>
        public string StokKod { get; init; } = null!;
        public string StokIsim { get; init; } = null!;
        public decimal Miktar { get; init; }
        public string Birim { get; init; } = null!;
        public decimal EskiBirimFiyat { get; init; }
        public IReadOnlyList<decimal> EskiIskontoOranlari { get; init; } = Array.Empty<decimal>();
        public decimal EskiNetTutar { get; init; }
        public decimal YeniBirimFiyat { get; init; }
        public decimal YeniNetTutar { get; init; }
        public decimal FarkTutar { get; init; }
        public decimal KapananMiktar { get; init; }
        public bool Kismi { get; init; }
        /// <summary>
        /// Like the other lists, Kaynaklar defaults to an empty array, so an unset value enumerates
        /// as empty rather than throwing.
        /// </summary>
        public IReadOnlyList<IadeKaynakDto> Kaynaklar { get; init; } = Array.Empty<IadeKaynakDto>();
        /// <summary>Stokta KDV oranı tanımsız ise true.</summary>
        public bool KdvTanimsiz { get; init; }
        /// <summary>AYNI / DEGISTI / KISMI / ESLESME_YOK</summary>
        public string Sonuc { get; init; } = "ESLESME_YOK";
    }

    public record IadeFiyatlamaSonucDto
    {
        public string Seri { get; init; } = null!;
        public int Sira { get; init; }
        public DateTime? Tarih { get; init; }
        public string? CariKodu { get; init; }
        public string? CariUnvan { get; init; }
        public bool Yazildi { get; init; }
        public int YazilanSatir { get; init; }
        public int EslesmeyenSatir { get; init; }
        public int KismiSatir { get; init; }
        public bool Kilitlendi { get; init; }
        public string? KilitAtlandiNedeni { get; init; }
        public decimal ToplamFark { get; init; }
        public IReadOnlyList<IadeSatirSonucDto> Satirlar { get; init; } = Array.Empty<IadeSatirSonucDto>();
    }
}
