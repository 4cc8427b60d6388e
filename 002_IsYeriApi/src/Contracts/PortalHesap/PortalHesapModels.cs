using System.Collections.Generic;

namespace IsYeriApi.Contracts.PortalHesap
{
    /// <summary>
    /// Acik and HerkeseAcik are independent flags, so an open portal is not necessarily open to
    /// everyone.
    /// </summary>
    public sealed record PortalHesapDurumDto(bool Acik, bool HerkeseAcik, string Mesaj);

    /// <summary>Cari hesap açılan (veya açılabilen) bir firmanın Mikro 7.0 kaydı.</summary>
    public sealed record CariHesapAcmaBilgisi(string CariKod, string CariUnvan, bool Iptal, bool Gizli);

    /// <summary>Personel-portal yardımcıları için hesap tarama çıktısı: gereksinim filtresiyle alınan
    /// ad-anahtarı seti, seçili cariye ait mevcut hesap/forkliftçi özetleri ve personelle ad çakışması bayrağı.</summary>
    public sealed record PortalHesapTarama(
        IReadOnlySet<string> AlinanAdAnahtarlari,
        IReadOnlyList<PortalHesapOzetDto> BuCariyeAitHesaplar,
        bool PersonelCakismasi);

    /// <summary>
    /// MevcutHesaplaraRagmen defaults to false, so a request that leaves it out is read as not
    /// overriding existing accounts; a caller must set it explicitly to go ahead despite them.
    /// </summary>
    public sealed record PortalHesapSrmrkYazIstek(string SrmrkKodu, bool MevcutHesaplaraRagmen = false);
    public sealed record PortalHesapSrmrkYanit(int Id, string KullaniciAdi, string CariKod, string CariUnvan, string SrmrkKodu);

    /// <summary>Sağlık/İSG merkezi (cari) eşleme kaydı — bir cariye bağlı her SRMRK ayrı kayıttır.
    /// MikroTanimindaVar/HareketVar ayrıntı (detay) satırı için tembel kontrollerdir (varsayılan true) —
    /// özet listede gereksiz SQL çalıştırılmasın diye; gerçek değer ayrıntı ucunda gelir.</summary>
    public sealed record PortalHesapGrMerkezDto(string CariKod, string CariUnvan, string SrmrkKodu,
        bool MikroTanimindaVar = true, bool HareketVar = true);
    /// <summary>
    /// The add request carries only the cari and SRMRK pair. MikroTanimindaVar and HareketVar are
    /// left out because they describe an existing mapping, not input.
    /// </summary>
    public sealed record PortalHesapGrMerkezEkleIstek(string CariKod, string SrmrkKodu);
}
