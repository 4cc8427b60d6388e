/*
 * List, detail and result shapes for tahsilat makbuz records. The summary class is the only
 * non-sealed type here. The detail class extends it with cheque or note fields, connection text
 * and its item list, so a detail object can stand wherever a summary is expected. The list reply
 * wraps summaries with paging values, and a separate request carries the connection text.
 */
namespace IsYeriApi.Contracts.Pos;

public class TahsilatMakbuzOzetDto
{
    public long Id { get; set; }
    public string Seri { get; set; } = "";
    public int Tip { get; set; } // 0 = Nakit, 1 = Çek, 2 = Senet/Emniyetli
    public string? CariUnvan { get; set; }
    public string CariKod { get; set; } = "";
    public string? SaticiKodu { get; set; }
    public decimal Tutar { get; set; }
    public DateTime? Vade { get; set; }
    public string Durum { get; set; } = ""; // "Beklemede" | "Teslim Edildi"
    public string TeslimDurumu { get; set; } = ""; // "Teslim Edilmedi" | "Teslim Edildi"
    /// <summary>
    /// Sira is nullable here but a plain int in the creation reply, so a summary may lack it.
    /// </summary>
    public int? Sira { get; set; }
    public string? Aciklama { get; set; }
    public string? OlusturanAdi { get; set; }
    public int OlusturanId { get; set; }
    public DateTime OlusturmaT { get; set; }
    public string? TeslimAlanAdi { get; set; }
    public DateTime? TeslimT { get; set; }
    public bool Kapatildi { get; set; }
    /// <summary>
    /// KalemSayisi starts at 1, so a summary built without setting it reports one item.
    /// </summary>
    public int KalemSayisi { get; set; } = 1;
    public int CekAdet { get; set; }
    public int SenetAdet { get; set; }
    public string? SrmrkKodu { get; set; }
    /// <summary>
    /// These per-type totals are nullable, so null can be told apart from zero, while Tutar itself
    /// is never null.
    /// </summary>
    public decimal? NakitTutar { get; set; }
    public decimal? CekTutar { get; set; }
    public decimal? SenetTutar { get; set; }
}

public sealed class TahsilatMakbuzKalemDto
{
    public long Id { get; set; }
    public int Tip { get; set; }
    public decimal Tutar { get; set; }
    public DateTime? Vade { get; set; }
    public string? CekSenetNo { get; set; }
    public string? Banka { get; set; }
    public string? Sube { get; set; }
    public string? Borclu { get; set; }
    public string? Kesideyeri { get; set; }
    public string? ChaTrefno { get; set; }
}

public sealed class TahsilatMakbuzDetayDto : TahsilatMakbuzOzetDto
{
    public string? CekSenetNo { get; set; }
    public string? Banka { get; set; }
    public string? Sube { get; set; }
    public string? Borclu { get; set; }
    public string? Kesideyeri { get; set; }
    public string? ChaTrefno { get; set; }
    public string? BaglantiSarti { get; set; }
    public string? BaglantiSartiYazanAdi { get; set; }
    public DateTime? BaglantiSartiT { get; set; }
    /// <summary>
    /// Kalemler starts as an empty array, so it is not null unless assigned.
    /// </summary>
    public IReadOnlyList<TahsilatMakbuzKalemDto> Kalemler { get; set; } = Array.Empty<TahsilatMakbuzKalemDto>();
    public string? CariNot { get; set; }
}

public sealed class TahsilatBaglantiSartiIstekDto
{
    /// <summary>
    /// Bu makbuzun cari kaydına girilecek POS bağlantı cümlesi.
    /// Örn: "S008 POS Bağlantı No: 261017 Sıra No: 1045 Ardiye Hizmeti Bedeli"
    /// Makbuza özel. Cari notunu otomatik olarak günceller.
    /// </summary>
    public string? Metin { get; set; }
}

public sealed class TahsilatMakbuzListeYanitDto
{
    /// <summary>
    /// Kayitlar starts as an empty array, and ToplamSayi is held apart from it, so it need not
    /// equal Kayitlar.Count.
    /// </summary>
    public IReadOnlyList<TahsilatMakbuzOzetDto> Kayitlar { get; set; } = Array.Empty<TahsilatMakbuzOzetDto>();
    public int ToplamSayi { get; set; }
    public int Sayfa { get; set; }
    public int SayfaBoyut { get; set; }
}

public sealed class TahsilatMakbuzIslemSonucDto
{
    public bool Basarili { get; set; }
    public string Durum { get; set; } = "";
    public string Mesaj { get; set; } = "";
}
