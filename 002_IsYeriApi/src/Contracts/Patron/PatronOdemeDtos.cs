namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Ödeme sekmesinin bir satırı: tablodan (Kaynak "tablo", Id dolu) ya da Mikro'dan
/// (mikro_cek / mikro_kredi, Id null). Vade yyyy-MM-dd.
/// </summary>
public sealed class PatronOdemeKalemiDto
{
    public string Anahtar { get; set; } = "";
    public string Kaynak { get; set; } = "";
    public int? Id { get; set; }
    public string Vade { get; set; } = "";
    public string Alacakli { get; set; } = "";
    public string EvrakTuru { get; set; } = "";
    public decimal Tutar { get; set; }
    /// <summary>Null = TL.</summary>
    public string? DovizKodu { get; set; }
    public string? Banka { get; set; }
    public string? BelgeNo { get; set; }
    public string? BorcluFirma { get; set; }
    public string? Aciklama { get; set; }
    public bool Gecikmis { get; set; }
}

/// <summary>"Önerilen Ödemeler" paneli: en sık borçlu firmalar ve bankalar.</summary>
public sealed class PatronOdemeOnerileriDto
{
    public List<string> BorcluFirmalar { get; set; } = new();
    public List<string> Bankalar { get; set; } = new();
}

/// <summary>Plandan çıkarılmış (ödendi/iptal) bir kalem; çıkaran ve zamanı ile.</summary>
public sealed class PatronOdemeCikarilanKalemiDto
{
    public int Id { get; set; }
    public string Anahtar { get; set; } = "";
    public string Kaynak { get; set; } = "";
    public string Vade { get; set; } = "";
    public string Alacakli { get; set; } = "";
    public string EvrakTuru { get; set; } = "";
    public decimal Tutar { get; set; }
    public string? DovizKodu { get; set; }
    public string? Banka { get; set; }
    public string? BelgeNo { get; set; }
    public string? BorcluFirma { get; set; }
    public string? Aciklama { get; set; }
    public string Durum { get; set; } = "";
    public string? Cikaran { get; set; }
    public DateTime CikarmaZamani { get; set; }
}

public sealed class PatronOdemeCikarilanlarDto
{
    public List<PatronOdemeCikarilanKalemiDto> Kalemler { get; set; } = new();
}

/// <summary>Ekranın kartı gösterip göstermeyeceği.</summary>
public sealed class PatronOdemeErisimDto
{
    public bool Erisim { get; set; }
}

/// <summary>Manuel ödeme satırı; Vade yyyy-MM-dd, DovizKodu TL için boş.</summary>
public sealed class PatronOdemeEkleIstegi
{
    public string? Vade { get; set; }
    public string? Alacakli { get; set; }
    public string? EvrakTuru { get; set; }
    public decimal Tutar { get; set; }
    public string? DovizKodu { get; set; }
    public string? Banka { get; set; }
    public string? BelgeNo { get; set; }
    public string? BorcluFirma { get; set; }
    public string? Aciklama { get; set; }
}

/// <summary>Kalemi plandan çıkarma: Anahtar (t:/cek:/kredi:) ve Durum (odendi/iptal).</summary>
public sealed class PatronOdemeCikarIstegi
{
    public string? Anahtar { get; set; }
    public string? Durum { get; set; }
}

public sealed class PatronOdemeGeriAlIstegi
{
    public int Id { get; set; }
}
