namespace IsYeriApi.Common;

/// <summary>Faturanın GİB'e gönderilmesini engelleyen neden (<see cref="FaturaGonderimPlani"/>).</summary>
public enum FaturaGonderimEngeli
{
    /// <summary>
    /// Yok is the zero value, so a default-initialized decision reports no obstacle.
    /// </summary>
    Yok,
    BelgeYok,
    SeriKapsamDisi,
    Iptal,
    ZatenGonderildi,
    SubeSeriUyumsuz,
    EFaturaKaydiYok,
    CariAdresiEksik,
    MuhasebeFisiUyumsuz,
    OncekiGonderilmedi,
    GibNoBekleniyor,
    GibNoTutmuyor,
    TarihGeriGidiyor
}
