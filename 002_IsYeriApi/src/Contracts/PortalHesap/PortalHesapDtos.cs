/*
 * Immutable records for portal accounts: a short account summary, and a username proposal that
 * nests existing summaries.
 */
namespace IsYeriApi.Contracts.PortalHesap;

/// <summary>
/// The last two parameters default to null, so four values are enough to build a summary.
/// </summary>
public sealed record PortalHesapOzetDto(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    bool Aktif,
    string? SrmrkKodu = null,
    IReadOnlyList<PortalHesapCariDto>? GorulecekCariler = null);

public sealed record PortalHesapOneriDto(
    string CariKod,
    string CariUnvan,
    string SrmrkKodu,
    string Oneri,
    bool AdCakismasi,
    bool PersonelCakismasi,
    IReadOnlyList<string> Alternatifler,
    IReadOnlyList<string> Uyarilar,
    IReadOnlyList<PortalHesapOzetDto> MevcutHesaplar,
    int GorulecekCariSayisi,
    IReadOnlyList<PortalHesapCariDto> GorulecekCariler);
