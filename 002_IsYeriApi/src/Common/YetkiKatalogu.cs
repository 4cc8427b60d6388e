/*
 * Declares the permission keys the application can grant and offers lookup by key. Each
 * YetkiAnahtari record pairs a key string with a description, a flag for whether the server
 * enforces it, and a YetkiKapsami value. YetkiAnahtarKatalogu holds every entry in one static
 * list, and Gecerli and Bul both scan that list with an ordinal, case-sensitive match on the key,
 * so callers must pass the exact lower-case spelling.
 */
using System.Linq;

namespace IsYeriApi.Common;

/// <summary>Yetkilendirilebilir bir ekranın anahtarı, açıklaması, sunucuda zorlanıp
/// zorlanmadığı ve kapsamı.</summary>
public sealed record YetkiAnahtari(
    string Anahtar,
    string Aciklama,
    bool SunucuZorlar,
    YetkiKapsami Kapsam);

/// <summary>Uygulamadaki yetkilendirilebilir ekranların tek kaynağı.</summary>
public static class YetkiAnahtarKatalogu
{
    /// <summary>
    /// Built once when the class is first used and exposed only as a read-only list. It has 39
    /// entries with distinct keys: 36 with YetkiKapsami.Saha, 2 with Portal and 1 with Ortak, and
    /// SunucuZorlar is true only for gelen_belgeler and stok_maliyet. Any new key must stay unique,
    /// since Bul returns the first match and a later duplicate would never be found.
    /// </summary>
    public static readonly IReadOnlyList<YetkiAnahtari> Tumu =
    [
        new YetkiAnahtari("cari", "Cari Hesaplar ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("gr", "GR (Gider Reyonu) Hesaplar ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("stok", "Stok / depo ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("teklif", "Teklif ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("bekleyen_siparis", "Bekleyen Siparişler", false, YetkiKapsami.Saha),
        new YetkiAnahtari("bekleyen_irsaliye", "Bekleyen İrsaliyeler (beyaz kâğıt)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("tahsilat_raporu", "Tahsilat raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("arac_sevk_raporu", "Araç sevk raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("kar_zarar_raporu", "Kâr/zarar raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("cek_senet", "Çek / senet portföyü", false, YetkiKapsami.Saha),
        new YetkiAnahtari("katalog", "PDF kataloglar", false, YetkiKapsami.Saha),
        new YetkiAnahtari("fatura_bilgi", "Fatura bilgi ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("iban", "IBAN bilgileri", false, YetkiKapsami.Saha),
        new YetkiAnahtari("konum", "Konum / harita", false, YetkiKapsami.Saha),
        new YetkiAnahtari("sanal_pos", "Sanal POS (kart ile tahsilat)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("pos", "POS cihazı işlemleri", false, YetkiKapsami.Saha),
        new YetkiAnahtari("valormatik", "Valörmatik", false, YetkiKapsami.Saha),
        new YetkiAnahtari("iskonto", "İskonto gösterimi", false, YetkiKapsami.Saha),
        new YetkiAnahtari("mesajlar", "Uygulama içi mesajlaşma", false, YetkiKapsami.Saha),
        new YetkiAnahtari("cari_raporlar", "Cari Raporları (plasiyer bazlı cari bakiye PDF'i)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("mutabakat", "Mutabakat mektupları", false, YetkiKapsami.Saha),
        new YetkiAnahtari("vade_ortalama", "Vade ortalaması raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("muadil_yonetim", "Muadil (eşdeğer ürün) yönetimi", false, YetkiKapsami.Saha),
        new YetkiAnahtari("fabrika_siparis_onerisi", "Fabrika sipariş önerisi raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("irsaliye_fiyatlandirma", "İrsaliye fiyatlandırma (fiyat bekleyen irsaliyeler)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("tahsilat_makbuzu", "Tahsilat makbuzu (liste ve makbuz kesme)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("kart_tahsilat", "Kart tahsilatları raporu (banka kırılımı)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("kasa_defteri", "Şirket kasa defteri", false, YetkiKapsami.Saha),
        new YetkiAnahtari("prim_hesaplama", "Prim hesaplama raporu", false, YetkiKapsami.Saha),
        new YetkiAnahtari("musteri_hesap", "Müşteri hesapları (Portal giriş bilgisi açma)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("gelistirici_nabiz", "Geliştirici: Nabız ekranı", false, YetkiKapsami.Saha),
        new YetkiAnahtari("gelistirici_bildirim_gonder", "Geliştirici: elle bildirim gönderme", false, YetkiKapsami.Saha),
        new YetkiAnahtari("geri_bildirim_yonetim", "Geliştirici: Geri Bildirim Yönetimi (destek kutusu)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("patron_pano", "Patron Ekranı (ana sayfa kartı, özet şeridi, girişte pano)", false, YetkiKapsami.Saha),
        new YetkiAnahtari("gelen_belgeler", "Gelen Faturalar (GİB gelen kutusu) — uç de 403 döner", true, YetkiKapsami.Saha),
        new YetkiAnahtari("stok_maliyet", "Stok listesi PDF'inde maliyet/kâr gösterimi — uç de 403 döner", true, YetkiKapsami.Saha),
        new("siparis", "Portal: Sipariş Ver", false, YetkiKapsami.Portal),
        new("stok_hareket", "Portal: Ürün Hareketlerim", false, YetkiKapsami.Portal),
        // personelde Geri Bildirim kartı, müşteriyse Portal Profil > Destek sekmesi
        new("geri_bildirim", "Geri bildirim / destek talebi — personelde Geri Bildirim kartı, müşteride (Portal) Profil > Destek", false, YetkiKapsami.Ortak),
    ];

    /// <summary>
    /// The null check makes a null key return false before the scan; otherwise the result is true
    /// exactly when Bul would find an entry, so "Cari" or " cari" are rejected.
    /// </summary>
    public static bool Gecerli(string anahtar) => anahtar != null && Tumu.Any(a => a.Anahtar == anahtar);
    /// <summary>
    /// Walks the list in order and returns the first entry whose key is equal, or null when none
    /// matches; a null key matches nothing, since no entry has a null key, so null comes back.
    /// </summary>
    public static YetkiAnahtari? Bul(string anahtar) => Tumu.FirstOrDefault(a => a.Anahtar == anahtar);
}
