/*
 * Declares the data shapes of the IsYeriApi.Contracts.Patron namespace, plus one small helper that
 * normalizes a criterion string. Every class is a sealed, mutable property bag with no behaviour,
 * and larger objects are built from smaller ones: PatronCariMatrisDto holds
 * PatronCariMatrisSatiriDto rows, each row holds PatronCariMatrisHucreDto cells and an optional
 * PatronCariMatrisMerkezDetayDto. Non-nullable strings start as "" and non-nullable lists start as
 * Array.Empty, so a new instance exposes no null in those members until a caller assigns one. Only
 * members declared with ? can be null. The one piece of logic, PatronInsaatOlcutu.Coz, maps free
 * text onto a member of Hepsi or returns null.
 */
namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Top of the account matrix. Satirlar nests rows, rows nest cells, and each row may carry an
/// optional centre detail. GrupSecenekleri and MerkezSecenekleri use PatronCariSecenekDto, the same
/// element type as PatronGrafikCariDto.GrupSecenekleri, so any change to that option type affects
/// both responses.
/// </summary>
public sealed class PatronCariMatrisDto
{
    public string Firma { get; set; } = "";
    /// <summary>
    /// Array.Empty returns one shared zero-length instance. Many DTOs can default to it without
    /// allocating, and readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    public bool Konsolide { get; set; }
    public string? Grup { get; set; }
    public string? Merkez { get; set; }
    public IReadOnlyList<PatronCariSecenekDto> GrupSecenekleri { get; set; } = Array.Empty<PatronCariSecenekDto>();
    public IReadOnlyList<PatronCariSecenekDto> MerkezSecenekleri { get; set; } = Array.Empty<PatronCariSecenekDto>();
    /// <summary>
    /// The decimal totals are paired with int counts. Money is held as decimal rather than double,
    /// which avoids binary rounding drift when amounts are summed.
    /// </summary>
    public decimal Alacagimiz { get; set; }
    public int BorcluSayisi { get; set; }
    public decimal Borcumuz { get; set; }
    public int AlacakliSayisi { get; set; }
    public decimal Net { get; set; }
    public int CariSayisi { get; set; }
    public bool Kirpildi { get; set; }
    public bool MerkezDetayli { get; set; }
    /// <summary>
    /// VadesiGecmis is the only list in this class declared nullable. Unlike Satirlar or Notlar it
    /// can be null and must be checked. VadesiGecmisToplam is a plain decimal and reads zero when
    /// unset.
    /// </summary>
    public IReadOnlyList<PatronCariVadesiGecmisDto>? VadesiGecmis { get; set; }
    public decimal VadesiGecmisToplam { get; set; }
    public IReadOnlyList<PatronCariMatrisSatiriDto> Satirlar { get; set; } = Array.Empty<PatronCariMatrisSatiriDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Option pair: Kod always has a value and defaults to "", while Ad is nullable. An option can
/// therefore carry a code without a name.
/// </summary>
public sealed class PatronCariSecenekDto
{
    public string Kod { get; set; } = "";
    public string? Ad { get; set; }
}

/// <summary>
/// Firmalar here is a list of PatronCariMatrisHucreDto cells, a different element type from
/// PatronCariMatrisDto.Firmalar, despite the identical name. VergiNo is nullable while Anahtar and
/// AnahtarTuru default to "".
/// </summary>
public sealed class PatronCariMatrisSatiriDto
{
    public string Anahtar { get; set; } = "";
    public string? VergiNo { get; set; }
    public string AnahtarTuru { get; set; } = "";
    public string Unvan { get; set; } = "";
    public IReadOnlyList<PatronCariMatrisHucreDto> Firmalar { get; set; } = Array.Empty<PatronCariMatrisHucreDto>();
    public decimal Toplam { get; set; }
    /// <summary>
    /// Null unless a producer fills it, so readers of a row must check it before reaching its
    /// Satirlar.
    /// </summary>
    public PatronCariMatrisMerkezDetayDto? MerkezDetayi { get; set; }
}

/// <summary>
/// Satirlar uses the same PatronCariMerkezSatiriDto element as PatronCariMerkezDokumuDto.Satirlar.
/// Both shapes change together if that row type changes.
/// </summary>
public sealed class PatronCariMatrisMerkezDetayDto
{
    public decimal BekleyenIrsaliye { get; set; }
    public IReadOnlyList<PatronCariMerkezSatiriDto> Satirlar { get; set; } = Array.Empty<PatronCariMerkezSatiriDto>();
}

/// <summary>
/// Both code strings, FirmaKod and CariKod, default to "" rather than null. A cell built without
/// them still serializes string values.
/// </summary>
public sealed class PatronCariMatrisHucreDto
{
    public string FirmaKod { get; set; } = "";
    public decimal Bakiye { get; set; }
    public string CariKod { get; set; } = "";
}

/// <summary>
/// EnEskiVade is a non-nullable DateTime. If it is never assigned it holds default(DateTime), which
/// is DateTime.MinValue, not a missing value.
/// </summary>
public sealed class PatronCariVadesiGecmisDto
{
    public string Anahtar { get; set; } = "";
    public string Unvan { get; set; } = "";
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
    public DateTime EnEskiVade { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
}

/// <summary>
/// Stands alone next to the matrix. It repeats Firma, Konsolide, Notlar and FirmaHatalari so it can
/// be returned on its own, and reuses PatronCariMerkezSatiriDto for its rows.
/// </summary>
public sealed class PatronCariMerkezDokumuDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public string Anahtar { get; set; } = "";
    public string Unvan { get; set; } = "";
    public decimal Toplam { get; set; }
    public decimal BekleyenIrsaliye { get; set; }
    public IReadOnlyList<PatronCariMerkezSatiriDto> Satirlar { get; set; } = Array.Empty<PatronCariMerkezSatiriDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// MerkezKod defaults to "" while MerkezAd is nullable. FirmaDegerleri holds one
/// PatronFirmaDegeriDto list per centre row.
/// </summary>
public sealed class PatronCariMerkezSatiriDto
{
    public string MerkezKod { get; set; } = "";
    public string? MerkezAd { get; set; }
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
}

/// <summary>
/// The four constants are already lowercase ASCII. This is why the normalized output of Coz can be
/// compared against them directly.
/// </summary>
public static class PatronInsaatOlcutu
{
    public const string Maliyet = "maliyet";
    public const string Finans = "finans";
    public const string Satis = "satis";
    public const string Tahsilat = "tahsilat";
    /// <summary>
    /// Coz checks membership only against this list. A new constant added above but not listed here
    /// would make Coz return null for it. Built with a collection expression and held in a static
    /// readonly field, so the reference is fixed for the process.
    /// </summary>
    public static readonly IReadOnlyList<string> Hepsi = [Maliyet, Finans, Satis, Tahsilat];

    /// <summary>
    /// Returns the normalized text when it equals one of the four criteria, otherwise null. Null
    /// input becomes "" and, since "" is not in Hepsi, also returns null.
    /// </summary>
    public static string? Coz(string? deger)
    {
        // Steps run in order: trim, invariant lowercase, then replace 'ş' and 'ı'. Example: "
        // Satış " trims to "Satış", lowercases to "satış", becomes "satıs" and then "satis".
        // Lowercasing first means an uppercase 'Ş' also ends up as 's'.
        var z = (deger ?? "").Trim().ToLowerInvariant().Replace('ş', 's').Replace('ı', 'i');
        // Contains uses default string equality, which is ordinal and case-sensitive. The
        // normalization above is what makes mixed-case or Turkish-letter input match; the matched
        // normalized string is returned, not the caller's original text.
        return Hepsi.Contains(z) ? z : null;
    }
}

/// <summary>
/// Tanimli and the nullable Hata travel with the figures. The money is split into ToplamTl,
/// TlKartlar and DovizliTl, alongside an int CevrilemeyenKart. Kalemler and Aylar share the
/// PatronGrafikKalemDto element type.
/// </summary>
public sealed class PatronGrafikBakiyeDto
{
    public bool Tanimli { get; set; }
    public string? Hata { get; set; }
    public decimal ToplamTl { get; set; }
    public decimal TlKartlar { get; set; }
    public decimal DovizliTl { get; set; }
    public int CevrilemeyenKart { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Kalemler { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikHesapDto> Hesaplar { get; set; } = Array.Empty<PatronGrafikHesapDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Aylar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
}

/// <summary>
/// DovizCinsi, DovizKodu and TlKarsiligi are all nullable. An account can carry a Bakiye with no
/// currency fields and no TL figure, so readers must handle null in each.
/// </summary>
public sealed class PatronGrafikHesapDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string? Ad { get; set; }
    public string? BankaAd { get; set; }
    public decimal Bakiye { get; set; }
    public int? DovizCinsi { get; set; }
    public string? DovizKodu { get; set; }
    public decimal? TlKarsiligi { get; set; }
}

/// <summary>
/// Same outline as PatronGrafikBakiyeDto, with Tanimli, nullable Hata, FirmaDegerleri, Aylar and
/// Notlar. It adds Bankalar and a Dovizli list.
/// </summary>
public sealed class PatronGrafikKrediDto
{
    public bool Tanimli { get; set; }
    public string? Hata { get; set; }
    public decimal KalanTl { get; set; }
    public int AktifSozlesme { get; set; }
    /// <summary>Kalan anapara + sözleşmede olup dökümü çekilmeyen tutar
    /// (tahmin; finansman giderleri dahil değil).</summary>
    public decimal TahminiToplam { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Bankalar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Aylar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikDovizliDto> Dovizli { get; set; } = Array.Empty<PatronGrafikDovizliDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
}

/// <summary>
/// DovizCinsi and DovizKodu are non-nullable here, unlike PatronGrafikHesapDto. TlKarsiligi stays
/// nullable, so a currency line can exist without a TL amount.
/// </summary>
public sealed class PatronGrafikDovizliDto
{
    public string FirmaKod { get; set; } = "";
    public int DovizCinsi { get; set; }
    public string DovizKodu { get; set; } = "";
    public decimal Tutar { get; set; }
    public decimal? TlKarsiligi { get; set; }
    public int Adet { get; set; }
}

/// <summary>
/// The KalemlerKirpildi flag sits beside the Kalemler list, while Alicilar uses
/// PatronGrafikFirmaDilimleriDto elements. Gecikmis and GecikmisAdet pair an amount with a count,
/// as Toplam and Adet do.
/// </summary>
public sealed class PatronGrafikCekDto
{
    public string Firma { get; set; } = "";
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    public bool Konsolide { get; set; }

    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public decimal Gecikmis { get; set; }
    public int GecikmisAdet { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Aylar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikFirmaDilimleriDto> Alicilar { get; set; } = Array.Empty<PatronGrafikFirmaDilimleriDto>();
    public IReadOnlyList<PatronCekSenetKalemiDto> Kalemler { get; set; } = Array.Empty<PatronCekSenetKalemiDto>();
    public bool KalemlerKirpildi { get; set; }
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Baslangic and Bitis are strings, not DateTime, so their format is whatever the producer writes.
/// Gruplar, Onekler and HaricGruplar are plain string lists that default to empty.
/// </summary>
public sealed class PatronGrafikCariDto
{
    public string Firma { get; set; } = "";
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    public bool Konsolide { get; set; }
    /// <summary>Grup kodu verilince grup adı burada döner, panel sorma derdi kalmaz.</summary>
    public string? GrupAd { get; set; }
    /// <summary>
    /// Nullable, like GrupAd, so both can be absent in a response.
    /// </summary>
    public string? KapsamNotu { get; set; }

    public string Tur { get; set; } = "";
    public IReadOnlyList<string> Gruplar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Onekler { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> HaricGruplar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronCariSecenekDto> GrupSecenekleri { get; set; } = Array.Empty<PatronCariSecenekDto>();
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public decimal Borcumuz { get; set; }
    public int AlacakliSayisi { get; set; }
    public decimal Alacagimiz { get; set; }
    public int BorcluSayisi { get; set; }
    public decimal Net { get; set; }
    public int CariSayisi { get; set; }
    public bool CarilerKirpildi { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Cariler { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikCariAyDto> Aylar { get; set; } = Array.Empty<PatronGrafikCariAyDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Per-month record keyed by the string Ay. It carries three totals and a Firmalar list of
/// PatronGrafikCariAyFirmaDto with the same three figures per firm code.
/// </summary>
public sealed class PatronGrafikCariAyDto
{
    public string Ay { get; set; } = "";
    public decimal Borclanma { get; set; }
    public decimal Odeme { get; set; }
    public decimal Bakiye { get; set; }
    public IReadOnlyList<PatronGrafikCariAyFirmaDto> Firmalar { get; set; } = Array.Empty<PatronGrafikCariAyFirmaDto>();
}

public sealed class PatronGrafikCariAyFirmaDto
{
    public string FirmaKod { get; set; } = "";
    public decimal Borclanma { get; set; }
    public decimal Odeme { get; set; }
    public decimal Bakiye { get; set; }
}

/// <summary>
/// Repeats the Tur, Gruplar, Onekler and HaricGruplar members of PatronGrafikCariDto. Anahtar and
/// Unvan are nullable here, while they are non-nullable in the matrix types.
/// </summary>
public sealed class PatronGrafikCariHareketleriDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public string Tur { get; set; } = "";
    public IReadOnlyList<string> Gruplar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Onekler { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> HaricGruplar { get; set; } = Array.Empty<string>();

    public string? Anahtar { get; set; }
    public string? Unvan { get; set; }
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public bool Kirpildi { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    public decimal Net { get; set; }
    public int Adet { get; set; }
    public IReadOnlyList<PatronGrafikCariHareketiDto> Satirlar { get; set; } = Array.Empty<PatronGrafikCariHareketiDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Tarih is a non-nullable DateTime, while EvrakNo, Aciklama and Unvan are nullable. Borc and
/// Alacak are separate decimals rather than one signed amount.
/// </summary>
public sealed class PatronGrafikCariHareketiDto
{
    public string FirmaKod { get; set; } = "";
    public string CariKod { get; set; } = "";
    public string? Unvan { get; set; }
    public DateTime Tarih { get; set; }
    public string? EvrakNo { get; set; }
    public string? Aciklama { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
}

/// <summary>
/// Aylar here is a list of strings, unlike the PatronGrafikKalemDto lists of the same name
/// elsewhere. Merkez and Grup are nullable, and Siniflar nests PatronGrafikSinifDto entries.
/// </summary>
public sealed class PatronGrafikGiderDto
{
    public string Firma { get; set; } = "";
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    public bool Konsolide { get; set; }

    public string? Merkez { get; set; }
    public string? Grup { get; set; }
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public decimal Toplam { get; set; }
    public IReadOnlyList<string> Aylar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikSinifDto> Siniflar { get; set; } = Array.Empty<PatronGrafikSinifDto>();
    public IReadOnlyList<PatronMasrafSecenegiDto> GrupSecenekleri { get; set; } = Array.Empty<PatronMasrafSecenegiDto>();
    public IReadOnlyList<PatronMasrafSecenegiDto> MerkezSecenekleri { get; set; } = Array.Empty<PatronMasrafSecenegiDto>();
    public bool Tumu { get; set; }
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Each entry carries its own Aylar and Gruplar lists, both of PatronGrafikKalemDto, plus a
/// Sinifsiz flag. Kod and Ad default to "".
/// </summary>
public sealed class PatronGrafikSinifDto
{
    public string Kod { get; set; } = "";
    public string Ad { get; set; } = "";
    public bool Sinifsiz { get; set; }
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri { get; set; } = Array.Empty<PatronFirmaDegeriDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Aylar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
    public IReadOnlyList<PatronGrafikKalemDto> Gruplar { get; set; } = Array.Empty<PatronGrafikKalemDto>();
}

/// <summary>
/// Mirrors the filter members of PatronGrafikGiderDto (Tumu, Merkez, Grup, Baslangic, Bitis), adds
/// a nullable Sinif and the Kirpildi flag, and holds PatronGrafikGiderKalemiDto rows.
/// </summary>
public sealed class PatronGrafikGiderKalemleriDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public bool Tumu { get; set; }
    public string? Sinif { get; set; }
    public string? Merkez { get; set; }
    public string? Grup { get; set; }
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public bool Kirpildi { get; set; }
    public IReadOnlyList<PatronGrafikGiderKalemiDto> Satirlar { get; set; } = Array.Empty<PatronGrafikGiderKalemiDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Every descriptive code and name is nullable except FirmaKod and Ay. Miktar and Birim are also
/// nullable, so a row can carry a Tutar with no quantity.
/// </summary>
public sealed class PatronGrafikGiderKalemiDto
{
    public string FirmaKod { get; set; } = "";
    public string Ay { get; set; } = "";
    public string? SinifKod { get; set; }
    public string? SinifAd { get; set; }
    public string? GrupKod { get; set; }
    public string? GrupAd { get; set; }
    public string? KartKod { get; set; }
    public string? KartAd { get; set; }
    public string? MerkezAd { get; set; }
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
    public decimal? Miktar { get; set; }
    public string? Birim { get; set; }
}

/// <summary>
/// Giris and Cikis are initialized with new(), so they are non-null by default. Mevcutlar,
/// GrupIciElenen and AcilisBakiyesi start as null. Bugun is a required DateTime, while
/// DovizKuruTarihi is nullable.
/// </summary>
public sealed class PatronNakitAkisDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public decimal? AcilisBakiyesi { get; set; }
    public bool EslemeKullaniliyor { get; set; }
    public bool KrediTaksitleriKapsamDisi { get; set; }
    public string? ProjeKod { get; set; }
    public string? MerkezKod { get; set; }
    public PatronGrupIciDto? GrupIciElenen { get; set; }
    public PatronNakitMevcutlarDto? Mevcutlar { get; set; }
    public bool DovizliTlCevrildi { get; set; }
    public DateTime? DovizKuruTarihi { get; set; }
    public DateTime Bugun { get; set; }
    public string Baslangic { get; set; } = "";
    public string Bitis { get; set; } = "";
    public string Kirilim { get; set; } = "";
    public PatronNakitYonuDto Giris { get; set; } = new();
    public PatronNakitYonuDto Cikis { get; set; } = new();
    /// <summary>
    /// Kovalar and AyKovalari share the PatronNakitKovasiDto element type, so the same fields,
    /// including the nullable Kumulatif, appear in both lists.
    /// </summary>
    public IReadOnlyList<PatronNakitKovasiDto> Kovalar { get; set; } = Array.Empty<PatronNakitKovasiDto>();
    public IReadOnlyList<PatronNakitKovasiDto> AyKovalari { get; set; } = Array.Empty<PatronNakitKovasiDto>();
    public IReadOnlyList<PatronNakitAyKaynagiDto> AyKaynaklari { get; set; } = Array.Empty<PatronNakitAyKaynagiDto>();
    public IReadOnlyList<PatronNakitKaynakDto> Kaynaklar { get; set; } = Array.Empty<PatronNakitKaynakDto>();
    public IReadOnlyList<PatronNakitKalemiDto> Kalemler { get; set; } = Array.Empty<PatronNakitKalemiDto>();
    public bool KalemlerKirpildi { get; set; }
    /// <summary>
    /// Uses the same PatronNakitDovizToplamiDto element as
    /// PatronNakitMevcutlarDto.DovizliToplamlar.
    /// </summary>
    public IReadOnlyList<PatronNakitDovizToplamiDto> DovizliKrediTaksitleri { get; set; } = Array.Empty<PatronNakitDovizToplamiDto>();
    public IReadOnlyList<PatronKirilimDolulukDto> Doluluk { get; set; } = Array.Empty<PatronKirilimDolulukDto>();
    public IReadOnlyList<PatronNakitCevrilenDovizDto> CevrilenDovizler { get; set; } = Array.Empty<PatronNakitCevrilenDovizDto>();
    public IReadOnlyList<string> Notlar { get; set; } = Array.Empty<string>();
    public IReadOnlyList<PatronFirmaHatasiDto> FirmaHatalari { get; set; } = Array.Empty<PatronFirmaHatasiDto>();
}

/// <summary>
/// Each record pairs a string Ay with a string Kaynak. It keeps separate counts and amounts for
/// Giris and Cikis rather than one net figure.
/// </summary>
public sealed class PatronNakitAyKaynagiDto
{
    public string Ay { get; set; } = "";
    public string Kaynak { get; set; } = "";
    public int GirisAdet { get; set; }
    public decimal Giris { get; set; }
    public int CikisAdet { get; set; }
    public decimal Cikis { get; set; }
}

public sealed class PatronNakitCevrilenDovizDto
{
    public int DovizCinsi { get; set; }
    public decimal Doviz { get; set; }
    public decimal Tl { get; set; }
    public int Adet { get; set; }
}

/// <summary>
/// Groups Satirlar of PatronNakitMevcutDto with Paneller totals and per-currency DovizliToplamlar.
/// ToplamTl and CevrilemeyenKart sit at this level.
/// </summary>
public sealed class PatronNakitMevcutlarDto
{
    public IReadOnlyList<PatronNakitMevcutDto> Satirlar { get; set; } = Array.Empty<PatronNakitMevcutDto>();
    public IReadOnlyList<PatronNakitPanelToplamiDto> Paneller { get; set; } = Array.Empty<PatronNakitPanelToplamiDto>();
    public IReadOnlyList<PatronNakitDovizToplamiDto> DovizliToplamlar { get; set; } = Array.Empty<PatronNakitDovizToplamiDto>();
    public decimal ToplamTl { get; set; }
    public int CevrilemeyenKart { get; set; }
}

public sealed class PatronNakitPanelToplamiDto
{
    public string Panel { get; set; } = "";
    public string Baslik { get; set; } = "";
    public decimal ToplamTl { get; set; }
}

/// <summary>
/// Each PatronTutarAdetDto member is created with new(), so Gecikmis, EskiKapatilmamis and Sonra
/// are never null on a fresh instance.
/// </summary>
public sealed class PatronNakitYonuDto
{
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public PatronTutarAdetDto Gecikmis { get; set; } = new();
    public PatronTutarAdetDto EskiKapatilmamis { get; set; } = new();
    public PatronTutarAdetDto Sonra { get; set; } = new();
}

/// <summary>
/// Same members as PatronNakitYonuDto plus an int DovizCinsi, with the same non-null defaults for
/// the three PatronTutarAdetDto parts.
/// </summary>
public sealed class PatronNakitDovizToplamiDto
{
    public int DovizCinsi { get; set; }
    public decimal Toplam { get; set; }
    public int Adet { get; set; }
    public PatronTutarAdetDto Gecikmis { get; set; } = new();
    public PatronTutarAdetDto EskiKapatilmamis { get; set; } = new();
    public PatronTutarAdetDto Sonra { get; set; } = new();
}

/// <summary>
/// Kumulatif is the only nullable amount here. Giris, Cikis and Net read zero when unset, while
/// Kumulatif can be null and must be checked.
/// </summary>
public sealed class PatronNakitKovasiDto
{
    public string Anahtar { get; set; } = "";
    public bool IleriToplamaDahil { get; set; }
    public decimal Giris { get; set; }
    public decimal Cikis { get; set; }
    public decimal Net { get; set; }
    public decimal? Kumulatif { get; set; }
    public int GirisAdet { get; set; }
    public int CikisAdet { get; set; }
}

/// <summary>
/// Gecikmis, GecikmisGiris and GecikmisCikis are three independent decimals. Nothing in this class
/// keeps them consistent with one another.
/// </summary>
public sealed class PatronNakitKaynakDto
{
    public string Kaynak { get; set; } = "";
    public decimal Giris { get; set; }
    public decimal Cikis { get; set; }
    public decimal Gecikmis { get; set; }
    public decimal GecikmisGiris { get; set; }
    public decimal GecikmisCikis { get; set; }
    public int GecikmisGirisAdet { get; set; }
    public int GecikmisCikisAdet { get; set; }
    public int Adet { get; set; }
}

/// <summary>
/// Tutar is always present, while DovizCinsi and TutarTl are both nullable. An item can therefore
/// carry an amount with no currency code and no TL figure.
/// </summary>
public sealed class PatronNakitKalemiDto
{
    public bool Giris { get; set; }
    public string Kaynak { get; set; } = "";
    public string FirmaKod { get; set; } = "";
    public DateTime Vade { get; set; }
    public bool Gecikmis { get; set; }
    public decimal Tutar { get; set; }
    public int? DovizCinsi { get; set; }
    public decimal? TutarTl { get; set; }
    public string? Kod { get; set; }
    public string? Ad { get; set; }
    public string? BelgeNo { get; set; }
    public string? ProjeKod { get; set; }
    public string? MerkezKod { get; set; }
    public string? MerkezAd { get; set; }
    /// <summary>
    /// Defaults to true, so an item is false here only when a writer sets it explicitly.
    /// </summary>
    public bool Dahil { get; set; } = true;
}

/// <summary>
/// Same amount layout as PatronNakitKalemiDto: a non-null Tutar with nullable DovizCinsi and
/// TutarTl. Panel, Kod and FirmaKod default to "".
/// </summary>
public sealed class PatronNakitMevcutDto
{
    public string Panel { get; set; } = "";
    public string Kod { get; set; } = "";
    public string? Ad { get; set; }
    public decimal Tutar { get; set; }
    public int? DovizCinsi { get; set; }
    public decimal? TutarTl { get; set; }
    public string FirmaKod { get; set; } = "";
}
