using System.Collections.Generic;

namespace IsYeriApi.Contracts.Gelistirici
{
    /// <summary>
    /// Geliştirici paneli toplu bildirim isteği. Bildirim "hedef uygulama"ya yapıştırılmış
    /// token'lara gider; aynı token başka uygulamada da kayıtlı olsa DOKUNULMAZ.
    /// </summary>
    public sealed record TopluBildirimIstegi(
        string Baslik,
        string Mesaj,
        string HedefUygulama,   // token'lardaki AppId değeri, "*" = hepsi
        string? Tip = null,     // subscription | announcement | announcement-required
        string? KanalId = null,
        string? PlayStoreUrl = null);

    /// <summary>
    /// Outcome of one bulk send; Cihazlar holds one entry per device, each with its own success
    /// flag and optional error text.
    /// </summary>
    public sealed record TopluBildirimSonucu(
        string HedefUygulama,
        int ToplamCihaz,
        int Basarili,
        int Basarisiz,
        int TemizlenenGecersizToken,
        IReadOnlyList<TopluBildirimCihazSonucu> Cihazlar);

    /// <summary>
    /// AppId is carried per token, so when HedefUygulama is "*" the entries can show different
    /// apps.
    /// </summary>
    public sealed record TopluBildirimCihazSonucu(
        int TokenId,
        int KullaniciId,
        string KullaniciAdi,
        string? CihazAdi,
        string? Platform,
        string AppId,
        bool Basarili,
        string? Hata);
}
