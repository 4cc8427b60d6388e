/*
 * Declares sealed response types with plain get and set properties and no behaviour of their own,
 * meant to be filled by other code and handed out as data. The top-level types pair a Firma string
 * and a Konsolide flag with a FirmaHatalari list, then nest direction, bucket, line and total
 * objects. Collection properties start as empty arrays and most nested objects start as new
 * instances, so a freshly built object can be walked without null checks. The exceptions are the
 * properties that have no initializer.
 */
namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Top-level shape that reuses one direction type for both Tahsil and Odeme, so both sides expose
/// identical totals, buckets and line lists.
/// </summary>
public sealed class PatronCekSenetDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public int GecikmisPencereGun { get; set; }
    public PatronCekSenetYonuDto Tahsil { get; set; } = new();
    public PatronCekSenetYonuDto Odeme { get; set; } = new();
    public PatronTutarAdetDto Sorunlu { get; set; } = new();
    public PatronTutarAdetDto CiroRiski { get; set; } = new();
    /// <summary>
    /// Has no initializer, unlike its sibling nested objects, so it stays null unless a producer
    /// assigns it and readers must check for null first.
    /// </summary>
    public PatronGrupIciDto GrupIciElenen { get; set; }
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

public sealed class PatronCekSenetYonuDto
{
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public bool KalemlerKirpildi { get; set; }
    public PatronTutarAdetDto Gecikmis { get; set; } = new();
    public PatronTutarAdetDto EskiKapatilmamis { get; set; } = new();
    /// <summary>
    /// Kovalar and Kalemler start as empty arrays, so a direction with no data reads as empty lists
    /// rather than null.
    /// </summary>
    public IReadOnlyList<PatronVadeKovasiDto> Kovalar { get; set; } = Array.Empty<PatronVadeKovasiDto>();
    public IReadOnlyList<PatronCekSenetKalemiDto> Kalemler { get; set; } = Array.Empty<PatronCekSenetKalemiDto>();
}

public sealed class PatronVadeKovasiDto
{
    /// <summary>
    /// Ay is a plain string, not a date, so its format comes from whoever fills it and any sort on
    /// it here would be textual.
    /// </summary>
    public string Ay { get; set; } = "";
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
    public decimal CekTutar { get; set; }
    public decimal SenetTutar { get; set; }
}

public sealed class PatronCekSenetKalemiDto
{
    public string FirmaKod { get; set; } = "";
    public int Konum { get; set; }
    /// <summary>
    /// BelgeNo, Borclu, CariKod and the other unset strings start as null, while FirmaKod and Tur
    /// start as empty strings.
    /// </summary>
    public string BelgeNo { get; set; }
    public string Tur { get; set; } = "";
    public string Borclu { get; set; }
    public string CariKod { get; set; }
    public string CariAd { get; set; }
    public string HesapKod { get; set; }
    public string HesapAd { get; set; }
    /// <summary>
    /// Vade is a non-nullable DateTime, so an unset value reads as DateTime.MinValue rather than
    /// null, unlike the nullable dates on the credit types.
    /// </summary>
    public System.DateTime Vade { get; set; }
    public decimal Tutar { get; set; }
    public bool Gecikmis { get; set; }
    public string MerkezKod { get; set; }
    public string MerkezAd { get; set; }
}

public sealed class PatronKrediSozlesmeleriDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    /// <summary>
    /// These counts and the remaining amount sit beside the Sozlesmeler list, and nothing in this
    /// class derives them from it, so the producer keeps them in agreement.
    /// </summary>
    public decimal KalanAnapara { get; set; }
    public int AktifSozlesme { get; set; }
    public int PlaniEksikSozlesme { get; set; }
    public IReadOnlyList<PatronKrediSozlesmesiDto> Sozlesmeler { get; set; } = Array.Empty<PatronKrediSozlesmesiDto>();
    public IReadOnlyList<PatronTaksitAyiDto> Takvim { get; set; } = Array.Empty<PatronTaksitAyiDto>();
    public PatronTutarAdetDto KayitsizGecmisTaksit { get; set; } = new();
    public PatronTutarAdetDto VadesiBitmisAcikSozlesme { get; set; } = new();
    public int HesabiTutmayanSozlesme { get; set; }
    public int GecikmisPencereGun { get; set; }
    /// <summary>
    /// Each entry repeats the two PatronTutarAdetDto totals for one DovizCinsi value, keyed by an
    /// int.
    /// </summary>
    public IReadOnlyList<PatronKrediDovizToplamiDto> DovizliToplamlar { get; set; } = Array.Empty<PatronKrediDovizToplamiDto>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

public sealed class PatronKrediDovizToplamiDto
{
    public int DovizCinsi { get; set; }
    public decimal Kalan { get; set; }
    public int Adet { get; set; }
    public PatronTutarAdetDto KayitsizGecmisTaksit { get; set; } = new();
    public PatronTutarAdetDto VadesiBitmisAcikSozlesme { get; set; } = new();
}

public sealed class PatronKrediSozlesmesiDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Aciklama { get; set; }
    public string BankaKod { get; set; }
    public string BankaAd { get; set; }
    /// <summary>
    /// DovizCinsi is nullable here but non-nullable on the per-currency totals, so null can mean no
    /// value, distinct from a zero code.
    /// </summary>
    public int? DovizCinsi { get; set; }
    public System.DateTime? KullanimTarihi { get; set; }
    public decimal KrediTutari { get; set; }
    public int TaksitSayisi { get; set; }
    public int OdenenTaksit { get; set; }
    public decimal KalanAnapara { get; set; }
    /// <summary>
    /// SonrakiVade and SonrakiTaksit are nullable, so a contract with no next installment can
    /// report neither. SonrakiTahmini is a separate flag carried alongside them.
    /// </summary>
    public System.DateTime? SonrakiVade { get; set; }
    public decimal? SonrakiTaksit { get; set; }
    public bool SonrakiTahmini { get; set; }
    public bool PlanEksik { get; set; }
}

public sealed class PatronTaksitAyiDto
{
    public string Ay { get; set; } = "";
    /// <summary>
    /// Planlanan and Tahmini are kept as separate amounts per month, so a consumer can show them
    /// apart or add them together.
    /// </summary>
    public decimal Planlanan { get; set; }
    public decimal Tahmini { get; set; }
    public int Adet { get; set; }
}

public sealed class PatronGrafikKasaBankaDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    /// <summary>
    /// KurTarihi is nullable, so an object can be returned with no rate date set.
    /// </summary>
    public System.DateTime? KurTarihi { get; set; }
    public PatronGrafikBakiyeDto Kasa { get; set; } = new();
    public PatronGrafikBakiyeDto Banka { get; set; } = new();
    public PatronGrafikKrediDto Kredi { get; set; } = new();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}
