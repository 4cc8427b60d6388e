namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// BKM-BIN senkron denemesinin sonucu.
/// </summary>
public sealed record BkmBinSenkronSonuc(
    /// <summary>Sonuç durumu (örn. HATA / ATLANDI)</summary>
    string Durum,
    /// <summary>BKM'den gelen kayıt sayısı.</summary>
    int GelenKayit,
    /// <summary>Eklenen kayıt sayısı.</summary>
    int Eklenen,
    /// <summary>Güncellenen kayıt sayısı.</summary>
    int Guncellenen,
    /// <summary>Silinen kayıt sayısı.</summary>
    int Silinen,
    string Mesaj,
    int SureMs,
    /// <summary>
    /// true = BKM servisine gerçekten çağrı yapıldı.
    /// </summary>
    bool CagriYapildi
)
{
    /// <summary>
    /// Failed attempt: every count is zero, and cagriYapildi records whether the BKM service was
    /// reached before the failure.
    /// </summary>
    public static BkmBinSenkronSonuc Hata(string mesaj, int sureMs, bool cagriYapildi)
        => new("HATA", 0, 0, 0, 0, mesaj, sureMs, cagriYapildi);

    /// <summary>
    /// Skipped attempt: keeps the received record count but reports nothing inserted, updated or
    /// deleted.
    /// </summary>
    public static BkmBinSenkronSonuc Atlandi(string mesaj, int gelenKayit, int sureMs, bool cagriYapildi)
        => new("ATLANDI", gelenKayit, 0, 0, 0, mesaj, sureMs, cagriYapildi);
}
