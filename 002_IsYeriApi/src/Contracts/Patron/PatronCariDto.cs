/*
 * Declares sealed data shapes for a loan installment table, partner and counterparty balances,
 * expense and project breakdowns, and per-firm data status reports. The top-level types follow one
 * pattern: identifying strings, a FirmaHatalari list, and nested lists that start as empty arrays.
 * Optional sections such as GrupIciElenen, Ortaklar, BekleyenIrsaliye and Dovizli have no
 * initializer and stay null unless filled. Reading code should treat them as absent rather than
 * empty. Several types repeat the same amounts at two levels, a total and its rows, and nothing
 * here recomputes one from the other.
 */
namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Full table for a single contract: header fields, two totals objects and a Taksitler row list.
/// </summary>
public sealed class PatronKrediTaksitTablosuDto
{
    public string Firma { get; set; } = "";
    /// <summary>
    /// Tur starts as the literal "kredi", so a producer that never sets it still returns that
    /// value, not an empty string.
    /// </summary>
    public string Tur { get; set; } = "kredi";
    public string Kod { get; set; } = "";
    public string Aciklama { get; set; }
    public string BankaKod { get; set; }
    public string BankaAd { get; set; }
    public int? DovizCinsi { get; set; }
    public System.DateTime? KullanimTarihi { get; set; }
    /// <summary>
    /// The two dates are nullable, so a contract can be returned without a use or closing date.
    /// </summary>
    public System.DateTime? KapanisTarihi { get; set; }
    public decimal KrediTutari { get; set; }
    public int TaksitSayisi { get; set; }
    public int PlanSatiri { get; set; }
    public bool PlanEksik { get; set; }
    /// <summary>
    /// FaizOrani is nullable, so a missing rate stays null instead of showing as 0.
    /// </summary>
    public decimal? FaizOrani { get; set; }
    public decimal KalanAnapara { get; set; }
    public int OdenenTaksit { get; set; }
    public int GecikmisTaksit { get; set; }
    public System.DateTime? SonrakiVade { get; set; }
    public decimal? SonrakiTaksit { get; set; }
    /// <summary>
    /// Toplam and Kalan share one type and start as new zeroed instances, so both are always
    /// present after construction even when Taksitler is empty.
    /// </summary>
    public PatronKrediTaksitToplamDto Toplam { get; set; } = new();
    public PatronKrediTaksitToplamDto Kalan { get; set; } = new();
    public IReadOnlyList<PatronKrediTaksitDto> Taksitler { get; set; } = Array.Empty<PatronKrediTaksitDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Splits an amount into Taksit, Anapara, Faiz, Bsmv and Kkdf columns. Nothing here enforces that
/// the parts add up to Taksit.
/// </summary>
public sealed class PatronKrediTaksitToplamDto
{
    public decimal Taksit { get; set; }
    public decimal Anapara { get; set; }
    public decimal Faiz { get; set; }
    public decimal Bsmv { get; set; }
    public decimal Kkdf { get; set; }
}

public sealed class PatronKrediTaksitDto
{
    public int TaksitNo { get; set; }
    public System.DateTime? Vade { get; set; }
    public decimal Taksit { get; set; }
    public decimal Anapara { get; set; }
    public decimal Faiz { get; set; }
    public decimal Bsmv { get; set; }
    public decimal Kkdf { get; set; }
    /// <summary>
    /// KalanAnapara is nullable on each row, unlike the non-nullable total on the table.
    /// </summary>
    public decimal? KalanAnapara { get; set; }
    /// <summary>
    /// Durum starts as the literal "bekliyor", so rows that are never updated carry that value.
    /// </summary>
    public string Durum { get; set; } = "bekliyor";
    public decimal OdenenAnapara { get; set; }
    public string OdemeEvrakNo { get; set; }
}

public sealed class PatronCariDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public decimal Alacagimiz { get; set; }
    public int BorcluSayisi { get; set; }
    public decimal Borcumuz { get; set; }
    public int AlacakliSayisi { get; set; }
    /// <summary>
    /// GrupIciElenen, Ortaklar, BekleyenIrsaliye and Dovizli have no initializer, so each stays
    /// null when its section is not produced.
    /// </summary>
    public PatronGrupIciDto GrupIciElenen { get; set; }
    public PatronCariOrtaklarDto Ortaklar { get; set; }
    /// <summary>
    /// Both ranking lists reuse PatronCariSatiriDto and start as empty arrays.
    /// </summary>
    public IReadOnlyList<PatronCariSatiriDto> EnBuyukBorclular { get; set; } = Array.Empty<PatronCariSatiriDto>();
    public IReadOnlyList<PatronCariSatiriDto> EnBuyukAlacaklilar { get; set; } = Array.Empty<PatronCariSatiriDto>();
    public PatronCariBekleyenIrsaliyeDto BekleyenIrsaliye { get; set; }
    public PatronCariDovizliDto Dovizli { get; set; }
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

public sealed class PatronCariBekleyenIrsaliyeDto
{
    public decimal Satis { get; set; }
    public decimal Iade { get; set; }
    /// <summary>
    /// Net is stored beside Satis and Iade rather than computed from them, so the producer sets all
    /// three.
    /// </summary>
    public decimal Net { get; set; }
    public int CariSayisi { get; set; }
    public string Not { get; set; }
}

public sealed class PatronCariOrtaklarDto
{
    /// <summary>
    /// Onekler holds the prefixes as strings, and the sums and counts below are stored as given,
    /// not derived from Satirlar here.
    /// </summary>
    public IReadOnlyList<string> Onekler { get; set; } = Array.Empty<string>();
    public decimal Alacagimiz { get; set; }
    public int BorcluSayisi { get; set; }
    public decimal Borcumuz { get; set; }
    public int AlacakliSayisi { get; set; }
    public IReadOnlyList<PatronCariSatiriDto> Satirlar { get; set; } = Array.Empty<PatronCariSatiriDto>();
}

public sealed class PatronCariSatiriDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Unvan { get; set; }
    public decimal Bakiye { get; set; }
}

/// <summary>
/// Reused by the expense and project responses for one Alan value, with Dolu and Toplam counts and
/// a separate Oran.
/// </summary>
public sealed class PatronKirilimDolulukDto
{
    public string Alan { get; set; } = "";
    public string Etiket { get; set; }
    public int Dolu { get; set; }
    public int Toplam { get; set; }
    /// <summary>
    /// Oran is a double while the amounts elsewhere are decimal. It is stored, not derived here
    /// from Dolu and Toplam, so a Toplam of zero is the producer's case to handle.
    /// </summary>
    public double Oran { get; set; }
    public bool Anlamli { get; set; }
    public string Not { get; set; } = "";
    /// <summary>
    /// Donem is an unset string and so null by default, while Alan and Not start empty.
    /// </summary>
    public string Donem { get; set; }
}

public sealed class PatronMasrafDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    /// <summary>
    /// Baslangic and Bitis are strings rather than dates, so the period format is whatever the
    /// producer writes.
    /// </summary>
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public decimal ToplamGider { get; set; }
    public decimal ToplamIade { get; set; }
    public decimal Net { get; set; }
    public string Kirilim { get; set; } = "";
    /// <summary>
    /// CikarilanSatis starts as a new instance, while GrupIciElenen at the end has no initializer
    /// and stays null.
    /// </summary>
    public PatronTutarAdetDto CikarilanSatis { get; set; } = new();
    public IReadOnlyList<PatronMasrafKalemiDto> Kalemler { get; set; } = Array.Empty<PatronMasrafKalemiDto>();
    /// <summary>
    /// Two series lists share PatronSeriNoktasiDto and default to empty.
    /// </summary>
    public IReadOnlyList<PatronSeriNoktasiDto> AylikSeri { get; set; } = Array.Empty<PatronSeriNoktasiDto>();
    public IReadOnlyList<PatronSeriNoktasiDto> YillikSeri { get; set; } = Array.Empty<PatronSeriNoktasiDto>();
    public IReadOnlyList<PatronMasrafSecenegiDto> MerkezSecenekleri { get; set; } = Array.Empty<PatronMasrafSecenegiDto>();
    public IReadOnlyList<PatronMasrafSecenegiDto> GrupSecenekleri { get; set; } = Array.Empty<PatronMasrafSecenegiDto>();
    /// <summary>
    /// Merkez and Grup are nullable strings next to the Tumu flag, so null leaves the selection
    /// unset.
    /// </summary>
    public string Merkez { get; set; }
    public string Grup { get; set; }
    public bool Tumu { get; set; }
    public bool KalemlerKirpildi { get; set; }
    public IReadOnlyList<PatronKirilimDolulukDto> Doluluk { get; set; } = Array.Empty<PatronKirilimDolulukDto>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
    public PatronGrupIciDto GrupIciElenen { get; set; }
}

public sealed class PatronMasrafKalemiDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public string GrupKod { get; set; }
    public string GrupAd { get; set; }
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
    public bool Kirilimsiz { get; set; }
    /// <summary>
    /// Miktar is nullable so rows without a quantity report null rather than 0, with Birim as the
    /// companion unit string.
    /// </summary>
    public decimal? Miktar { get; set; }
    public string Birim { get; set; }
}

/// <summary>
/// Option entry for the Merkez and Grup choice lists, with its own amount, count and Kirilimsiz
/// flag.
/// </summary>
public sealed class PatronMasrafSecenegiDto
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
    public bool Kirilimsiz { get; set; }
}

public sealed class PatronProjeDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public IReadOnlyList<PatronProjeKalemiDto> Projeler { get; set; } = Array.Empty<PatronProjeKalemiDto>();
    public IReadOnlyList<PatronKirilimDolulukDto> Doluluk { get; set; } = Array.Empty<PatronKirilimDolulukDto>();
    public string Kaynak { get; set; } = "";
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
    public PatronGrupIciDto GrupIciElenen { get; set; }
}

public sealed class PatronProjeKalemiDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Ad { get; set; }
    public string Durum { get; set; }
    public string GrupKod { get; set; }
    public string MerkezKod { get; set; }
    public decimal Gelir { get; set; }
    public decimal Gider { get; set; }
    public decimal Net { get; set; }
    public decimal CariBakiye { get; set; }
    public decimal StokHareketTutari { get; set; }
    public bool Kirilimsiz { get; set; }
    /// <summary>
    /// The two group-internal amounts are nullable, so null can be told apart from a zero amount.
    /// </summary>
    public decimal? GrupIciGelir { get; set; }
    public decimal? GrupIciGider { get; set; }
}

public sealed class PatronVeriDurumuDto
{
    public IReadOnlyList<PatronFirmaVeriDurumuDto> Firmalar { get; set; } = Array.Empty<PatronFirmaVeriDurumuDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Each count is a non-nullable int, so an unset count reads as 0. Hata is a nullable string kept
/// beside them.
/// </summary>
public sealed class PatronFirmaVeriDurumuDto
{
    public string FirmaKod { get; set; } = "";
    public string FirmaAd { get; set; } = "";
    public string Hata { get; set; }
    public string Kaynak { get; set; } = "";
    /// <summary>
    /// The last date is nullable, so a firm with no entries can leave it null.
    /// </summary>
    public System.DateTime? MuhasebeSonFisTarihi { get; set; }
    public int MuhasebeSatir12Ay { get; set; }
    public int CariHareket12Ay { get; set; }
    public int ProjeKodluHareket12Ay { get; set; }
    public int SrmKodluHareket12Ay { get; set; }
    public int DovizliHareket12Ay { get; set; }
    public int KrediSozlesmesi { get; set; }
    public int KrediTaksitPlaniSatiri { get; set; }
    public int FirmaKrediKarti { get; set; }
    public int AcikCekSenet { get; set; }
    public int MasrafKarti { get; set; }
    public int GrupKodluMasrafKarti { get; set; }
    public int Proje { get; set; }
    /// <summary>
    /// HesapPanelleri reuses the panel status type below, one entry per Anahtar, and defaults to
    /// empty.
    /// </summary>
    public IReadOnlyList<PatronHesapPaneliDurumuDto> HesapPanelleri { get; set; } = Array.Empty<PatronHesapPaneliDurumuDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
}

public sealed class PatronHesapPaneliDurumuDto
{
    public string Anahtar { get; set; } = "";
    public string Baslik { get; set; } = "";
    public int HesapSayisi { get; set; }
    public decimal Bakiye { get; set; }
    public System.DateTime? SonHareketTarihi { get; set; }
    /// <summary>
    /// TicariBakiye and MuhasebeBakiye are nullable beside the required Bakiye, so either can be
    /// missing on its own.
    /// </summary>
    public decimal? TicariBakiye { get; set; }
    public decimal? MuhasebeBakiye { get; set; }
    public int DovizliKart { get; set; }
}
