/*
 * Reports the outcome of a firm-info update as a status, a count of affected accounts and an
 * optional message; shared instances and factories build the common outcomes.
 */
namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Firma bilgisi güncelleme sonucu.
/// </summary>
public enum MusteriFirmaGuncelleDurum
{
    Tamam,
    BulunamadiFirma,
    AdresSatiriYok,
    Gecersiz,
    VeriBitunlugu,
    GrHesabi,
}

/// <summary>
/// EtkilenenCari defaults to 0 and Mesaj to null, so an outcome such as BulunamadiFirma needs only
/// its status.
/// </summary>
public record MusteriFirmaGuncelleSonuc(
    MusteriFirmaGuncelleDurum Durum,
    int EtkilenenCari = 0,
    string? Mesaj = null)
{
    public static readonly MusteriFirmaGuncelleSonuc AdresSatiriYok = new(MusteriFirmaGuncelleDurum.AdresSatiriYok);
    public static readonly MusteriFirmaGuncelleSonuc GrHesabi = new(MusteriFirmaGuncelleDurum.GrHesabi);
    /// <summary>
    /// For example, Tamam(3) gives Durum Tamam with EtkilenenCari 3 and no message.
    /// </summary>
    public static MusteriFirmaGuncelleSonuc Tamam(int etkilenen) => new(MusteriFirmaGuncelleDurum.Tamam, etkilenen);
    public static MusteriFirmaGuncelleSonuc Gecersiz(string mesaj) => new(MusteriFirmaGuncelleDurum.Gecersiz, 0, mesaj);
}
