namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Kasa hareket listesi süzgeci ve sayfası; servis doğrular, depo olduğu gibi bağlar.
/// </summary>
public sealed class KasaHareketFiltre
{
    public DateOnly? Baslangic { get; init; }
    public DateOnly? Bitis { get; init; }
    public int? KategoriId { get; init; }
    public bool Belirsiz { get; init; }
    public int? PersonelId { get; init; }
    public string? Arama { get; init; }
    public bool Supheli { get; init; }
    public int Sayfa { get; init; }
    public int Limit { get; init; }
    public bool SonSayfa { get; init; }
}

// Doğrulanmış yazım modelleri (servis → depo).

public sealed class KasaHareketYazim
{
    public DateOnly Tarih { get; init; }
    public int? KategoriId { get; init; }
    public string? Aciklama { get; init; }
    public decimal Giren { get; init; }
    public decimal Cikan { get; init; }
    public int? PersonelId { get; init; }
    public bool NakitDisi { get; init; }
    public long? OncekiHareketId { get; init; }
}

public sealed class KasaSayimYazim
{
    public DateOnly Tarih { get; init; }
    public decimal Sayilan { get; init; }
    public string? Notu { get; init; }
    /// <summary>
    /// null: eklemede tarihten türetilir, düzeltmede mevcut sıra korunur.
    /// </summary>
    public long? DefterSira { get; init; }
}

public sealed class KasaPersonelYazim
{
    public string Ad { get; init; } = "";
    public string Tip { get; init; } = "";
    public bool Aktif { get; init; }
    public DateOnly? IseBaslama { get; init; }
    public string? Notlar { get; init; }
    public string AdDurumu { get; init; } = "";
}

public sealed class KasaPersonelHareketYazim
{
    public int PersonelId { get; init; }
    public DateOnly Tarih { get; init; }
    public string Tur { get; init; } = "";
    public string? Aciklama { get; init; }
    public decimal Borc { get; init; }
    public decimal Alacak { get; init; }
}

/// <summary>
/// Silinmiş bir kaydı geri almanın sonucu.
/// </summary>
public enum KasaGeriAlSonuc
{
    GeriAlindi,
    ZatenAktif,
    Bulunamadi
}

/// <summary>
/// Kişi silmenin sonucu; hareketi olan kişi silinmez.
/// </summary>
public enum KasaPersonelSilSonuc
{
    Silindi,
    HareketiVar,
    Bulunamadi
}
