/*
 * Declares immutable positional records used as request and response contracts; both reply records
 * carry a read-only list of strings beside their echoed fields.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.KullaniciYonetimi;

public sealed record KullaniciSatiri(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    string TemsilciKodu,
    int MikroKullaniciNo,
    bool Aktif,
    int AcikOturum,
    bool Kendisi);

/// <summary>
/// MikroKullaniciNo is nullable here, unlike the int in KullaniciSatiri and the replies, so a
/// caller may leave it out.
/// </summary>
public sealed record KullaniciAcmaIstegi(
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    string TemsilciKodu,
    string Sifre,
    int? MikroKullaniciNo);

public sealed record KullaniciAcmaYaniti(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    string Rol,
    string Sifre,
    IReadOnlyList<string> Uyarilar);

/// <summary>
/// A nullable field again, while the matching reply holds a plain int.
/// </summary>
public sealed record MikroNoDegistirmeIstegi(int? MikroKullaniciNo);

public sealed record MikroNoDegistirmeYaniti(
    int Id,
    string KullaniciAdi,
    int MikroKullaniciNo,
    string MikroKullaniciAdi,
    IReadOnlyList<string> Uyarilar);
