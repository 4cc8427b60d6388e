namespace IsYeriApi.Contracts.Patron;

/// <summary>Bir yılın KDV takip tablosu: aylık zincir, cari yıl özeti ve ödenmemiş tahakkuk.</summary>
public sealed class KdvTakipDto
{
    public int Yil { get; set; }
    public IReadOnlyList<KdvTakipAyDto> Aylar { get; set; } = Array.Empty<KdvTakipAyDto>();
    /// <summary>Yalnız cari yılda dolu.</summary>
    public KdvTakipOzetDto? Ozet { get; set; }
    public decimal OdenmemisTahakkuk { get; set; }
}

/// <summary>Zincirin bir ayı: hesaplanan, indirilecek, devreden/ödenecek ve tahakkukla farkı.</summary>
public sealed class KdvTakipAyDto
{
    public int Yil { get; set; }
    public int Ay { get; set; }
    public decimal Hesaplanan { get; set; }
    public decimal Indirilecek { get; set; }
    public decimal OncekiDevreden { get; set; }
    public decimal Sonuc { get; set; }
    public decimal Odenecek { get; set; }
    public decimal Devreden { get; set; }
    public decimal SorumluKdv { get; set; }
    public bool TahakkukVar { get; set; }
    public decimal? TahakkukOdenecek { get; set; }
    public decimal? TahakkukDevreden { get; set; }
    public decimal? TahakkukFarki { get; set; }
    public string Durum { get; set; } = "";
    public DateTime SonOdemeTarihi { get; set; }
}

/// <summary>Cari yıl özeti: beyan dönemi, cari ay ve beyanın son ödeme gününe kalan gün.</summary>
public sealed class KdvTakipOzetDto
{
    public KdvTakipAyDto? BeyanDonemi { get; set; }
    public KdvTakipAyDto? CariAy { get; set; }
    public int KalanGun { get; set; }
}
