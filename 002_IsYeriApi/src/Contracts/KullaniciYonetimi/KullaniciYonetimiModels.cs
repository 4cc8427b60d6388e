/*
 * Declares sealed positional records that only carry data between callers. They hold no logic,
 * compare by value, and expose their collections as IReadOnlyList.
 */
namespace IsYeriApi.Contracts.KullaniciYonetimi;

/// <summary>
/// No record here checks its arguments on construction, so null strings or null lists are accepted
/// as given and must be validated by whoever builds them.
/// </summary>
public sealed record MikroKullanicisi(
    int No,
    string KisaAd,
    string UzunAd,
    IReadOnlyList<string> EslenenHesaplar);

public sealed record MikroKullaniciListesi(
    bool NumaraKimlikle,
    IReadOnlyList<MikroKullanicisi> Kullanicilar);

public sealed record SifreYenilemeYaniti(
    int Id,
    string KullaniciAdi,
    string Sifre,
    int IptalEdilenOturum);

public sealed record SifreBelirlemeIstegi(string YeniSifre);

public sealed record KullaniciBilgiIstegi(string AdSoyad, string TemsilciKodu);

public sealed record KullaniciSilmeYaniti(
    int Id,
    string KullaniciAdi,
    IReadOnlyList<string> Temizlenen);

public sealed record KullaniciBilgiYaniti(
    int Id,
    string KullaniciAdi,
    string AdSoyad,
    string TemsilciKodu,
    IReadOnlyList<string> Uyarilar);

public sealed record RolDegistirmeIstegi(string YeniRol);
