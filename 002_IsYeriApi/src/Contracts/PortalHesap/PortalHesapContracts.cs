/*
 * Immutable positional records carrying portal account data through the API: list rows, a create
 * request, the create response with Sifre and PaylasimMetni, and a target summary that computes
 * its own display name.
 */
namespace IsYeriApi.Contracts.PortalHesap;

/// <summary>
/// SrmrkKodu and EkMerkezSayisi are optional and default to null and 0.
/// </summary>
public sealed record PortalHesapListeSatiri(
    int Id,
    string KullaniciAdi,
    string CariKod,
    string CariUnvan,
    bool Aktif,
    DateTime? SonAktiflikUtc,
    string? SrmrkKodu = null,
    int EkMerkezSayisi = 0);

public sealed record PortalHesapCariDto(
    string CariKod,
    string CariUnvan);

public sealed record PortalHesapOlusturIstek(
    string CariKod,
    string? SrmrkKodu = null,
    string? KullaniciAdi = null,
    bool MevcutHesaplaraRagmenOlustur = false);

public sealed record PortalHesapYanit(
    int Id,
    string KullaniciAdi,
    string Sifre,
    string CariKod,
    string CariUnvan,
    int GorulecekCariSayisi,
    string PaylasimMetni,
    string? SrmrkKodu = null,
    IReadOnlyList<PortalHesapCariDto>? GorulecekCariler = null);

public sealed record PortalHesapHedef(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    string CariKod,
    string CariUnvan,
    bool Aktif,
    string? SrmrkKodu = null)
{
    /// <summary>
    /// Uses SrmrkKodu only when it has non-whitespace text, so a null or "  " value falls back to
    /// CariUnvan.
    /// </summary>
    public string GorunenAd =>
        !string.IsNullOrWhiteSpace(SrmrkKodu) ? SrmrkKodu! : CariUnvan;
}
