namespace IsYeriApi.Contracts.Pos;

/// <summary>Kasa tablosundaki her kullanıcı için özet satırı.</summary>
public sealed class KasaDurumDto
{
    public int OlusturanId { get; set; }
    public string? OlusturanAdi { get; set; }
    public decimal Nakit { get; set; }
    public int CekAdet { get; set; }
    public decimal CekTutar { get; set; }
    public int SenetAdet { get; set; }
    public decimal SenetTutar { get; set; }
    public decimal MasrafToplam { get; set; }
    public decimal TeslimToplam { get; set; }
    public decimal DevirToplam { get; set; }
    /// <summary>
    /// NetNakit is a derived figure; the shown code does not define its formula.
    /// </summary>
    public decimal NetNakit { get; set; }
}

/// <summary>Benim + (Admin ise) tüm personel özetleri.</summary>
public sealed class KasaOzetDto
{
    public KasaDurumDto Benim { get; set; } = new();
    /// <summary>
    /// Null when the caller is not an admin, so only Benim is filled.
    /// </summary>
    public IReadOnlyList<KasaDurumDto>? Plasiyerler { get; set; }
}

public sealed class MasrafDto
{
    public long Id { get; set; }
    public decimal Tutar { get; set; }
    public string? Aciklama { get; set; }
    public DateTime Tarih { get; set; }
    public string? Kategori { get; set; }
    /// <summary>
    /// Tarih is a full timestamp, while MasrafTarihi is an optional calendar date given by the
    /// user.
    /// </summary>
    public DateOnly? MasrafTarihi { get; set; }
}

public sealed class MasrafEkleIstekDto
{
    public decimal Tutar { get; set; }
    public string? Aciklama { get; set; }
    public string? Kategori { get; set; }
    public DateOnly? MasrafTarihi { get; set; }
    /// <summary>Admin: belirli plasiyere masraf ekle.</summary>
    public int? HedefKullaniciId { get; set; }
}

public sealed class MasrafListeDto
{
    public IReadOnlyList<MasrafDto> Kayitlar { get; set; } = Array.Empty<MasrafDto>();
    public decimal Toplam { get; set; }
}

// ─── Teslim ───────────────────────────────────────────────────────────────────

/// <summary>Plasiyerin merkeze verdiği nakit teslimi.</summary>
public sealed class TeslimEkleIstekDto
{
    public decimal Tutar { get; set; }
    /// <summary>"Nakit" | "Banka" | "Diger"</summary>
    public string? Yontem { get; set; }
    public string? Aciklama { get; set; }
    /// <summary>
    /// Optional; when null the shown code gives no date.
    /// </summary>
    public DateOnly? TeslimTarihi { get; set; }
    /// <summary>Admin olarak çağırıldığında belirli plasiyere kaydet.</summary>
    public int? HedefKullaniciId { get; set; }
}

// ─── Devir ────────────────────────────────────────────────────────────────────

/// <summary>Nakdi başka bir personele devret.</summary>
public sealed class DevirEkleIstekDto
{
    /// <summary>
    /// The colleague who receives the cash, not the sender.
    /// </summary>
    public int KullaniciId { get; set; }
    public decimal Tutar { get; set; }
    public string? Aciklama { get; set; }
    public DateOnly? DevirTarihi { get; set; }
}

/// <summary>Tüm nakit girişleri — hem tahsilat hem devir.</summary>
public sealed class KasaHareketDto
{
    public long Id { get; set; }
    /// <summary>"Tahsilat" | "Devir"</summary>
    public string Tip { get; set; } = "";
    /// <summary>Cari unvanı (tahsilat) veya "Devir — Kullanıcı adı" (devir)</summary>
    public string Baslik { get; set; } = "";
    /// <summary>Nakit tutarı (pozitif → kasadan giriş, negatif → çıkış)</summary>
    public decimal Tutar { get; set; }
    public DateTime Tarih { get; set; }

    // Tahsilat detayları (null → devir)
    public int? MakbuzTip { get; set; }
    public string? Kategori { get; set; }
    public string? CariUnvan { get; set; }
    public string? SrmrkKodu { get; set; }
    public string? CariKod { get; set; }

    // Devir detayları (null → tahsilat)
    /// <summary>"Alınan" | "Verilen"</summary>
    public string Yon { get; set; } = "";
    public string? Yontem { get; set; }
}

// ─── Kapatma ──────────────────────────────────────────────────────────────────

/// <summary>Plasiyerin kasayı boşalttığı anlık özet.</summary>
public sealed class KapatmaOzetDto
{
    public long Id { get; set; }
    public int KullaniciId { get; set; }
    public string? KullaniciAdi { get; set; }
    public int KapatanId { get; set; }
    public string? KapatanAdi { get; set; }
    /// <summary>
    /// Snapshot values are fixed at close time and do not follow later edits to the movements.
    /// </summary>
    public DateTime KapatmaT { get; set; }
    public decimal NakitToplam { get; set; }
    public int CekAdet { get; set; }
    public decimal CekToplam { get; set; }
    public int SenetAdet { get; set; }
    public decimal SenetToplam { get; set; }
    public decimal MasrafToplam { get; set; }
    public decimal TeslimToplam { get; set; }
    public decimal DevirToplam { get; set; }
    public decimal NetNakit { get; set; }
}

/// <summary>Kasa Defteri — plasiyerin tüm nakit hareketi + kapatma geçmişi.</summary>
public sealed class KasaDefteriDto
{
    public int KullaniciId { get; set; }
    public string? KullaniciAdi { get; set; }
    public KasaDurumDto Ozet { get; set; } = new();
    /// <summary>Tüm nakit giriş hareketleri (tahsilat + devir alınan).</summary>
    public IReadOnlyList<KasaHareketDto> Hareketler { get; set; } = Array.Empty<KasaHareketDto>();
    /// <summary>Daha önce yapılan kapatmalar — en yeni önce.</summary>
    public IReadOnlyList<KapatmaOzetDto> Kapatmalar { get; set; } = Array.Empty<KapatmaOzetDto>();
}

public sealed class KapatmaDetayDto
{
    public KapatmaOzetDto Ozet { get; set; } = new();
    public IReadOnlyList<KasaHareketDto> Hareketler { get; set; } = Array.Empty<KasaHareketDto>();
}

/// <summary>Admin: bir plasiyerin kasasını direkt sıfırla (arşivlemeden).</summary>
public sealed class KasaSifirlaIstekDto
{
    public int KullaniciId { get; set; }
}
