namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Durum = FIYATLANDI — gunluk fiyat degisim CTE'si bu sanal durumla gruplama yapar.
/// Bir belge: baslik bilgileri + Duzenler TRDT + tum satirlar.
/// </summary>
public record GunlukFiyatDegisimBelgeDto
{
    /// <summary>Fiyatlama seri no.</summary>
    public string? Seri { get; init; }
    /// <summary>Fiyatlama sira no. Seri + Sira birlikte belgeyi tanimlar.</summary>
    public int Sira { get; init; }
    /// <summary>
    /// Belge tarihi; null olabilir, rapor kaynagi tarih vermezse bos kalir.
    /// </summary>
    public DateTime? Tarih { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    /// <summary>Ticari sorumlu kodu.</summary>
    public string? SrmrkKodu { get; init; }
    /// <summary>Ticari sorumlu unvani.</summary>
    public string? SrmrkIsim { get; init; }
    /// <summary>Plasiyer kodu.</summary>
    public string? Plasiyer { get; init; }
    /// <summary>Belge durumu; varsayilan "FIYATLANDI".</summary>
    public string? Durum { get; init; } = "FIYATLANDI";
    /// <summary>Belgenin toplam TL tutari.</summary>
    public decimal ToplamTutar { get; init; }
    /// <summary>true ise belge henuz fiyatlanmadi. Mobilde renklendirme icin.</summary>
    public bool Fiyatlanmadi { get; init; }
    /// <summary>
    /// Null ise revizyon bilgisi yok; Duzenleyenler icindeki RevizyonNo degerleriyle eslesir.
    /// </summary>
    public int? RevizyonNo { get; init; }
    /// <summary>
    /// Fiyat kagidi bilgisi; null olabilir, belge kagitsiz da tasinir.
    /// </summary>
    public FiyatlamaKagitDto? Kagit { get; init; }
    /// <summary>Cari notu.</summary>
    public string? CariNot { get; set; }
    /// <summary>
    /// Fiyatlayan personel adi; FiyatT ile birlikte fiyatlama anini verir, ikisi de null olabilir.
    /// </summary>
    public string? FiyatlayanAdi { get; init; }
    public DateTime? FiyatT { get; init; }
    /// <summary>
    /// Onaylayan personel ve OnayT zamani; onay yoksa ikisi de null kalir.
    /// </summary>
    public string? OnaylayanAdi { get; init; }
    public DateTime? OnayT { get; init; }
    /// <summary>
    /// Gonderen personel ve GonderimT zamani; gonderilmemis belgede null.
    /// </summary>
    public string? GonderenAdi { get; init; }
    public DateTime? GonderimT { get; init; }
    /// <summary>
    /// Fiyat kagidini revizyon bazinda duzenleyen personeller, kronolojik (repeatable occurrence).
    /// </summary>
    public IReadOnlyList<KagitDuzenleyenDto> Duzenleyenler { get; set; } = new List<KagitDuzenleyenDto>();
    /// <summary>
    /// Kagit satirlarindaki alan degisimleri.
    /// </summary>
    public IReadOnlyList<KagitDegisimDto> Degisimler { get; set; } = new List<KagitDegisimDto>();
    /// <summary>
    /// Belgenin tum satirlari; bos liste ile baslar, null yerine bos koleksiyon beklenir.
    /// </summary>
    public IReadOnlyList<GunlukFiyatDegisimSatirDto> Satirlar { get; set; } = new List<GunlukFiyatDegisimSatirDto>();
}
