/*
 * Declares immutable, value-equal record contracts for user management, where RolYetkileriYaniti
 * groups one role's RolYetkiSatiri rows in a read-only list.
 */
namespace IsYeriApi.Contracts.KullaniciYonetimi;

public sealed record KullaniciDurumYaniti(
    int Id,
    string KullaniciAdi,
    string Rol,
    bool Aktif,
    int IptalEdilenOturum);

public sealed record RolSecenegi(
    string Rol,
    string Aciklama,
    bool Atanabilir);

public sealed record RolYetkileriYaniti(
    string Rol,
    IReadOnlyList<RolYetkiSatiri> Anahtarlar);

public sealed record RolYetkiSatiri(
    string Anahtar,
    string Aciklama,
    bool Kapali,
    bool SunucuZorlar,
    string Kapsam);

/// <summary>
/// Holds only the key, with no role field, so the role must come from somewhere other than this
/// record.
/// </summary>
public sealed record YetkiDegistirmeIstegi(
    string Anahtar);

public sealed record YetkiDegistirmeYaniti(
    string Rol,
    string Anahtar,
    bool Kapali,
    bool YenidenGirisGerekir);

public sealed record SifreDegistirmeIstegi(
    string MevcutSifre,
    string YeniSifre);
