namespace IsYeriApi.Contracts.Teklif;

/// <summary>
/// Teklif (müşteri siparişi) başlığı: evrak seri/sıra başına tek satır. Liste sorgusu rozet ve
/// sayaç alanlarını, kalem sorgusu cari künyesi, bakiye ve evrak notunu doldurur.
/// </summary>
public record TeklifDto
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public DateTime? Tarih { get; init; }
    public DateTime? Olusturma { get; init; }
    public string? BelgeNo { get; init; }
    public string? Aciklama { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? CariAdres { get; init; }
    public string? CariIlce { get; init; }
    public string? CariIl { get; init; }
    public string? CariPostaKodu { get; init; }
    public string? CariTel { get; init; }
    public string? CariVergiDairesi { get; init; }
    public string? CariVergiDaireNo { get; init; }
    public string? CariVergiNo { get; init; }
    /// <summary>Null when the balance was not read; distinct from a zero balance.</summary>
    public decimal? CariBakiye { get; init; }
    public string? Plasiyer { get; init; }
    public string? PlasiyerIsim { get; init; }
    public string? SrmrkKodu { get; init; }
    public string? SrmrkIsim { get; init; }
    public string? Vade { get; init; }
    public string? EvrakNotu { get; init; }
    public int? Cins { get; init; }
    public decimal ToplamTutar { get; init; }
    public decimal IskontoTutar { get; init; }
    public decimal KdvTutar { get; init; }
    public decimal GenelToplam { get; init; }
    public int SatirSayisi { get; init; }
    public int KapaliSatirSayisi { get; init; }
    public int OnaylananSatirSayisi { get; init; }
    public int SevkliSatirSayisi { get; init; }
    public bool Tamamlandi { get; init; }
    public bool ManuelKapatma { get; init; }
    public string? SonAksiyon { get; init; }
    public string? SonAksiyonKullanici { get; init; }
    public DateTime? SonAksiyonTarih { get; init; }
}
