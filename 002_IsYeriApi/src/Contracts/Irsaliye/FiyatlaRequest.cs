namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Beyaz kağıdın fiyat onayı / onay iptali / masraf onayı isteği. Belge anahtarı seri + sıra +
/// cari + tarih; satırlar faturanın her kalemini taşır (yarım liste reddedilir).
/// </summary>
public record FiyatlaRequest
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public string CariKod { get; init; } = string.Empty;
    public DateTime Tarih { get; init; }
    /// <summary>Belgeye özel vade (gün, 0 = PEŞİN); null ise vade değiştirilmez.</summary>
    public int? VadeOverrideGun { get; init; }
    public List<FiyatlaSatirGirdi> Satirlar { get; init; } = [];
}

/// <summary>
/// Bir kalemin yeni fiyatı ve iskontoları. Taban* alanları kağıt açıldığında görülen değerlerdir;
/// Mikro'da bu arada değişen kalem yazımı durdurur.
/// </summary>
public record FiyatlaSatirGirdi
{
    public string? SthGuid { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal Isk1Yuzde { get; init; }
    public decimal Isk2Yuzde { get; init; }
    public decimal Isk3Yuzde { get; init; }
    public decimal TabanBirimFiyat { get; init; }
    public decimal TabanIsk1Yuzde { get; init; }
    public decimal TabanIsk2Yuzde { get; init; }
    public decimal TabanIsk3Yuzde { get; init; }
    /// <summary>Kağıt açıldığındaki miktar; bilinmiyorsa null (miktar karşılaştırılmaz).</summary>
    public decimal? TabanMiktar { get; init; }
}

/// <summary>Fiyatlama işleminin sonucu: yeni durum, ödenecek toplam ve kullanıcı mesajı.</summary>
public record FiyatlamaIslemYanit
{
    /// <summary>İşlem hata fırlatmadan döndüyse başarılıdır.</summary>
    public bool Basarili { get; init; } = true;
    public string? Durum { get; init; }
    public decimal ToplamTutar { get; init; }
    public string? Mesaj { get; init; }
}

/// <summary>Bekleyen (ya da onayladığım) beyaz kağıt sayısı — rozet/sayaç için.</summary>
public record BekleyenFiyatlamaSayiDto
{
    public int Sayi { get; init; }
}
