using IsYeriApi.Security;

namespace IsYeriApi.Common;

/// <summary>Sistem askı kademesi; sayısal değerler APP_SISTEM_ASKI.kademe ve askı ucunda kullanılır.</summary>
public enum SistemAskiKademe
{
    Normal = 0,
    Uyari = 1,
    Aski = 2,
    SaltOkunur = 3,
}

public sealed record SistemAskiDurumu(SistemAskiKademe Kademe, string? Mesaj)
{
    /// <summary>Kayıt yokken ya da okunamadığında geçerli olan durum.</summary>
    public static SistemAskiDurumu Normal { get; } = new(SistemAskiKademe.Normal, null);
}

/// <summary>Askı kapısının bir istek için kararı.</summary>
public enum AskiKarari
{
    Gec,
    UyariBasligiEkle,
    SaltOkunur403,
    Aski503,
}

/// <summary>Askı kapısının karar tablosu: kademe, metot ve yol sonucu belirler.</summary>
public static class SistemAski
{
    /// <summary>Şiddet sırası: normal &lt; uyarı &lt; salt okunur &lt; askı.</summary>
    public static int Siddet(SistemAskiKademe kademe) => kademe switch
    {
        SistemAskiKademe.Uyari => 1,
        SistemAskiKademe.SaltOkunur => 2,
        SistemAskiKademe.Aski => 3,
        _ => 0,
    };

    /// <summary>
    /// Bankanın 3D dönüş yolları her kademede geçer. Salt okunur kademede yazma sayılan istekler
    /// (<see cref="DemoSaltOkunurKapisi"/>) 403 alır, okumalar uyarı başlığıyla geçer; askıda her istek 503 alır.
    /// </summary>
    public static AskiKarari Karar(SistemAskiDurumu durum, string? metot, string? yol)
    {
        if (durum.Kademe == SistemAskiKademe.Normal || Pos3dPublicPaths.Muaf(yol)) return AskiKarari.Gec;
        return durum.Kademe switch
        {
            SistemAskiKademe.Uyari => AskiKarari.UyariBasligiEkle,
            SistemAskiKademe.SaltOkunur => DemoSaltOkunurKapisi.YazmaSayilir(metot, yol ?? "/")
                ? AskiKarari.SaltOkunur403
                : AskiKarari.UyariBasligiEkle,
            _ => AskiKarari.Aski503,
        };
    }

    /// <summary>Kayıtlı mesaj; boşsa kademenin varsayılan metni.</summary>
    public static string Mesaj(SistemAskiDurumu durum) =>
        !string.IsNullOrWhiteSpace(durum.Mesaj) ? durum.Mesaj.Trim() : durum.Kademe switch
        {
            SistemAskiKademe.Uyari => "Sistem bakım uyarısı: işlemlerinizi kısa sürede tamamlayın.",
            SistemAskiKademe.SaltOkunur => "Sistem şu anda salt okunur: kayıt yapılamaz.",
            SistemAskiKademe.Aski => "Sistem geçici olarak hizmet dışı.",
            _ => string.Empty,
        };

    /// <summary>Başlık değeri ASCII olmalı; mesaj URL kodlamasıyla taşınır.</summary>
    public static string UyariBasligiDegeri(SistemAskiDurumu durum) => Uri.EscapeDataString(Mesaj(durum));
}
