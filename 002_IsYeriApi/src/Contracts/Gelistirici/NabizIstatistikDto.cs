/*
 * Immutable records for daily figures and device and platform data; each NabizGunlukDto nests its
 * per-user rows as NabizGunlukKullaniciDto items.
 */
namespace IsYeriApi.Contracts.Gelistirici;

public sealed record NabizGunlukDto(
    string Gun,
    int AktifKullanici,
    int ToplamCagri,
    int PollingCagri,
    IReadOnlyList<NabizGunlukKullaniciDto> Kullanicilar);

public sealed record NabizGunlukKullaniciDto(
    int KullaniciId,
    string KullaniciAdi,
    string AdSoyad,
    int Cagri,
    int PollingCagri,
    DateTime SonAktiviteUtc);

public sealed record NabizCihazDto(
    int TokenId,
    string Platform,
    string CihazAdi,
    string OsSurum,
    DateTime SonGuncellemeUtc,
    string? AppSurum = null);

public sealed record NabizPlatformKullanimDto(
    string Platform,
    int Cagri,
    DateTime SonKullanimUtc,
    string? AppSurum,
    bool CihazKaydiVar);
