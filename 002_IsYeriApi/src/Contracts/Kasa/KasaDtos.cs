namespace IsYeriApi.Contracts.Kasa;

/// <summary>
/// Kasa tanımları: kategoriler, kişiler, kişi hareket türleri ve defterin güncel bakiyesi.
/// </summary>
public sealed record KasaTanimlarDto
{
	/// <summary>
	/// The lists default to empty arrays, so a book with no definitions gives empty lists rather
	/// than null.
	/// </summary>
	public IReadOnlyList<KasaKategoriDto> Kategoriler { get; init; } = Array.Empty<KasaKategoriDto>();
	public IReadOnlyList<string> PersonelHareketTurleri { get; init; } = Array.Empty<string>();
	public IReadOnlyList<KasaPersonelKisaDto> Personeller { get; init; } = Array.Empty<KasaPersonelKisaDto>();
	/// <summary>
	/// This is the current balance of the whole book, independent of any date range requested
	/// elsewhere.
	/// </summary>
	public decimal GuncelBakiye { get; init; }
	public string? IlkTarih { get; init; }
	public string? SonTarih { get; init; }
}

/// <summary>
/// Kasa defterinin bir satırı; tarih yyyy-MM-dd metnidir.
/// </summary>
public sealed record KasaHareketDto
{
	public long Id { get; init; }
	/// <summary>
	/// DefterSira orders rows within the book, and YuruyenBakiye accumulates in this order.
	/// </summary>
	public long DefterSira { get; init; }
	public string Tarih { get; init; } = "";
	public int? KategoriId { get; init; }
	public string? KategoriAd { get; init; }
	public string KategoriKaynak { get; init; } = "";
	public string? KaynakKategori { get; init; }
	public string? Aciklama { get; init; }
	public decimal Giren { get; init; }
	public decimal Cikan { get; init; }
	/// <summary>
	/// This is the balance after this row. For example, a previous 500 with Giren 200 and Cikan 50
	/// gives 650.
	/// </summary>
	public decimal YuruyenBakiye { get; init; }
	public int? PersonelId { get; init; }
	public string? PersonelAd { get; init; }
	public bool NakitDisi { get; init; }
	public bool SupheliTarih { get; init; }
	public string? GocNotu { get; init; }
	public string Kaynak { get; init; } = "";
	public int? ExcelSatir { get; init; }
	public string? OlusturanAdi { get; init; }
	/// <summary>
	/// OlusturmaT is a DateTime here while Tarih is text. In KasaPersonelHareketDto both are text.
	/// </summary>
	public DateTime OlusturmaT { get; init; }
	public string? DuzeltenAdi { get; init; }
	public DateTime? DuzeltmeT { get; init; }
}

public sealed record KasaHareketSayfaDto
{
	public int ToplamKayit { get; init; }
	public int Sayfa { get; init; }
	public int Limit { get; init; }
	public int ToplamSayfa { get; init; }
	public decimal DonemGiren { get; init; }
	public decimal DonemCikan { get; init; }
	/// <summary>
	/// Açılış ve kapanış yalnız filtresiz dönem dökümünde dolu gelir.
	/// </summary>
	public decimal? AcilisBakiye { get; init; }
	public decimal? KapanisBakiye { get; init; }
	/// <summary>
	/// GuncelBakiye is always present, even when the nullable opening and closing balances are left
	/// empty.
	/// </summary>
	public decimal GuncelBakiye { get; init; }
	public IReadOnlyList<KasaHareketDto> Satirlar { get; init; } = Array.Empty<KasaHareketDto>();
}

public sealed record KasaOzetDto
{
	public string? Baslangic { get; init; }
	public string? Bitis { get; init; }
	public decimal AcilisBakiye { get; init; }
	public decimal Giren { get; init; }
	public decimal Cikan { get; init; }
	public decimal KapanisBakiye { get; init; }
	public int HareketSayisi { get; init; }
	public IReadOnlyList<KasaOzetKategoriDto> KategoriKirilimi { get; init; } = Array.Empty<KasaOzetKategoriDto>();
	/// <summary>
	/// This is null when no count falls within the range.
	/// </summary>
	public KasaSonSayimDto? SonSayim { get; init; }
	public int BelirsizKategoriAdet { get; init; }
	public int SupheliTarihAdet { get; init; }
}

public sealed record KasaOzetKategoriDto
{
	public int? KategoriId { get; init; }
	public string? KategoriAd { get; init; }
	public decimal Giren { get; init; }
	public decimal Cikan { get; init; }
	public int Adet { get; init; }
}

/// <summary>
/// Aralıktaki son sayım; Fark = sayılan - defter bakiyesi.
/// </summary>
public sealed record KasaSonSayimDto
{
	public long Id { get; init; }
	public string Tarih { get; init; } = "";
	public decimal Sayilan { get; init; }
	public decimal DefterBakiye { get; init; }
	/// <summary>
	/// For example, a count of 950 against a book balance of 1,000 gives -50.
	/// </summary>
	public decimal Fark { get; init; }
}

/// <summary>
/// APP_KASA_LOG satırı. Alan adlı (tablo_adi/log_islem/alan_adi) okuma da aynı kaydı doldurur.
/// </summary>
public sealed record KasaLogDto
{
	public long Id { get; init; }
	/// <summary>
	/// The numbered Eski/Yeni slots are generic before/after pairs. What each one holds depends on
	/// Tablo.
	/// </summary>
	public string Tablo { get; init; } = "";
	public long KayitId { get; init; }
	public string Islem { get; init; } = "";
	public string? EskiTarih { get; init; }
	public string? YeniTarih { get; init; }
	public string? EskiMetin1 { get; init; }
	public string? YeniMetin1 { get; init; }
	public string? EskiMetin2 { get; init; }
	public string? YeniMetin2 { get; init; }
	public decimal? EskiTutar1 { get; init; }
	public decimal? YeniTutar1 { get; init; }
	public decimal? EskiTutar2 { get; init; }
	public decimal? YeniTutar2 { get; init; }
	public int? EskiIlgiliId { get; init; }
	public int? YeniIlgiliId { get; init; }
	public string? KullaniciAdi { get; init; }
	public DateTime IslemT { get; init; }
	public string? TabloAdi { get; init; }
	public string? LogIslem { get; init; }
	public string? AlanAdi { get; init; }
	public string? EskiDeger { get; init; }
	public string? YeniDeger { get; init; }
	public string? KayitT { get; init; }
	public int? FirmaId { get; init; }
}

/// <summary>
/// Kasa sayımı; Fark = sayılan - sayım noktasındaki defter bakiyesi.
/// </summary>
public sealed record KasaSayimDto
{
	public long Id { get; init; }
	public string Tarih { get; init; } = "";
	public long DefterSira { get; init; }
	public decimal DefterBakiye { get; init; }
	public decimal Sayilan { get; init; }
	/// <summary>
	/// This is measured against the book balance at the count point. For example, a count of 1,020
	/// against 1,000 gives 20.
	/// </summary>
	public decimal Fark { get; init; }
	public string? Notu { get; init; }
	public string Kaynak { get; init; } = "";
	public string? OlusturanAdi { get; init; }
	public decimal? DefterBakiyeSnapshot { get; init; }
	public bool SnapshotSapmasi { get; init; }
	public int NoktaSira { get; init; }
	public int NoktaAdet { get; init; }
}

public sealed record KasaSayimSayfaDto
{
	public int ToplamKayit { get; init; }
	public int Sayfa { get; init; }
	public int Limit { get; init; }
	public int ToplamSayfa { get; init; }
	public IReadOnlyList<KasaSayimDto> Satirlar { get; init; } = Array.Empty<KasaSayimDto>();
	/// <summary>
	/// For example, differences of -50, 0 and 20 give an average of -10 and a median of 0. A single
	/// outlier moves the average but not the median.
	/// </summary>
	public decimal OrtalamaFark { get; init; }
	public decimal MedyanFark { get; init; }
	public int SnapshotSapmaAdedi { get; init; }
}

/// <summary>
/// Kişi kartı; Bakiye pozitifse şirket kişiye borçludur.
/// </summary>
public sealed record KasaPersonelDto
{
	public int Id { get; init; }
	public string Ad { get; init; } = "";
	public string Tip { get; init; } = "";
	public bool Aktif { get; init; }
	public string AdDurumu { get; init; } = "";
	public string? IseBaslama { get; init; }
	public string? ExcelSekme { get; init; }
	public string? Notlar { get; init; }
	public string Kaynak { get; init; } = "";
	public decimal ToplamBorc { get; init; }
	public decimal ToplamAlacak { get; init; }
	/// <summary>
	/// A positive Bakiye means the company owes the person. The sign matters when comparing with
	/// ToplamBorc and ToplamAlacak.
	/// </summary>
	public decimal Bakiye { get; init; }
	public int HareketSayisi { get; init; }
	public string? SonHareketTarihi { get; init; }
}

public sealed record KasaPersonelHareketDto
{
	public long Id { get; init; }
	public int PersonelId { get; init; }
	public string? PersonelAd { get; init; }
	public long DefterSira { get; init; }
	public string Tarih { get; init; } = "";
	public string Tur { get; init; } = "";
	public string? Aciklama { get; init; }
	public decimal Borc { get; init; }
	public decimal Alacak { get; init; }
	public bool SupheliTarih { get; init; }
	public string? GocNotu { get; init; }
	public string Kaynak { get; init; } = "";
	public string? ExcelSayfa { get; init; }
	public int? ExcelSatir { get; init; }
	public string? OlusturanAdi { get; init; }
	/// <summary>
	/// OlusturmaT and DuzeltmeT are text here, unlike the DateTime fields of KasaHareketDto.
	/// </summary>
	public string OlusturmaT { get; init; } = "";
	public string? DuzeltenAdi { get; init; }
	public string? DuzeltmeT { get; init; }
}

/// <summary>
/// Kişi ekstresi: kasa defteri (avans/iade) ile kişi hareketlerinin birleşik dökümü.
/// </summary>
public sealed record KasaEkstreDto
{
	/// <summary>
	/// Personel defaults to an empty card rather than null.
	/// </summary>
	public KasaPersonelDto Personel { get; init; } = new();
	public decimal AcilisBakiye { get; init; }
	public decimal KapanisBakiye { get; init; }
	public decimal ToplamBorc { get; init; }
	public decimal ToplamAlacak { get; init; }
	public int ToplamKayit { get; init; }
	public int Sayfa { get; init; }
	public int Limit { get; init; }
	public int ToplamSayfa { get; init; }
	public IReadOnlyList<KasaEkstreSatirDto> Satirlar { get; init; } = Array.Empty<KasaEkstreSatirDto>();
}

public sealed record KasaEkstreSatirDto
{
	public long Id { get; init; }
	/// <summary>
	/// "PERSONEL" ya da "KASA"; kasa satırları ekstreden düzenlenemez.
	/// </summary>
	public string KaynakTablo { get; init; } = "";
	public string Tarih { get; init; } = "";
	public string Tur { get; init; } = "";
	public string? Aciklama { get; init; }
	public decimal Borc { get; init; }
	public decimal Alacak { get; init; }
	/// <summary>
	/// This is the running balance across both sources, ordered by DefterSira.
	/// </summary>
	public decimal YuruyenBakiye { get; init; }
	public long DefterSira { get; init; }
	public bool SupheliTarih { get; init; }
	public string Kaynak { get; init; } = "";
	/// <summary>
	/// This is false for KASA rows, which can only be edited in the cash book.
	/// </summary>
	public bool Duzenlenebilir { get; init; }
}
