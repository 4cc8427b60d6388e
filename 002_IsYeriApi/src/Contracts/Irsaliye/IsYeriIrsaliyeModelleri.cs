/*
 * Models a dispatch note and its lines: header numbers and dates, order references, seller, buyer
 * and carrier parts, and quantity lines with units. Being records with init-only properties,
 * copies are made with `with`. Nested parts and lists start as empty objects or collections rather
 * than null, and the profile, scenario and type strings keep their defaults unless a caller sets
 * them.
 */
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Contracts.Irsaliye;

public record IrsaliyeDetayDto
{
    public string IrsaliyeNo { get; init; }
    public string Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? IrsaliyeTarihi { get; init; }
    /// <summary>
    /// The date and the time of issue are separate nullable values, and either may be absent.
    /// </summary>
    public DateTime? IrsaliyeZamani { get; init; }
    public DateTime? SevkTarihi { get; init; }
    public string OzellestirmeNo { get; init; } = "TR1.2.1";
    public string Senaryo { get; init; } = "TEMELIRSALIYE";
    public string IrsaliyeTipi { get; init; } = "SEVK";
    public string Ettn { get; init; }
    public string Aciklama { get; init; }
    public string SorumlulukMerkezi { get; init; }
    public string FaturaNo { get; init; }
    public bool EBelgeGonderildi { get; init; }
    public bool Kesinlesti { get; init; }
    /// <summary>
    /// This single order number and date are not checked against the Siparisler list, so both forms
    /// can coexist.
    /// </summary>
    public string SiparisNo { get; init; }
    public DateTime? SiparisTarihi { get; init; }
    public IReadOnlyList<SiparisRefDto> Siparisler { get; init; } = [];
    public SaticiDto Satici { get; init; } = new();
    public AliciDto Alici { get; init; } = new();
    public TasiyiciDto Tasiyici { get; init; } = new();
    public IReadOnlyList<IrsaliyeSatirDto> Satirlar { get; init; } = [];
}

public record IrsaliyeSatirDto
{
    /// <summary>
    /// Nothing here checks line numbers for uniqueness or order.
    /// </summary>
    public int SiraNo { get; init; }
    public string StokKodu { get; init; }
    public string Isim { get; init; }
    public string Aciklama { get; init; }
    public decimal Miktar { get; init; }
    public string Birim { get; init; }
}
