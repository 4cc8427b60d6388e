using System;
using System.Collections.Generic;

// Nabız (canlı nabız) ekranının API uçları tarafından dönülen tipler.

namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>
/// Mükellef E-İrsaliye durum ve anlık özeti.
/// </summary>
/// <param name="Seri">Seri kodu.</param>
/// <param name="Bekleyen">Gönderilmiş/kuyrukta bekleyen defter sayısı.</param>
/// <param name="YasiAsan">Bekleyenlerden eşik saati geçenler.</param>
/// <param name="EsikSaat">Alarm eşiği (saat).</param>
/// <param name="SiradakiSira">Kuyrukta sırada olan defterin sıra değeri; yoksa null.</param>
/// <param name="EnEskiSaat">Beklemedeki en eski defterin kaç saattir beklediği; yoksa null.</param>
/// <param name="SiraUyumsuz">Sıradaki dilime giren ama hâlâ gönderilmemiş defter sayısı.</param>
/// <param name="SonGonderimYerel">Son gönderim zamanı (yerel); yoksa null.</param>
/// <param name="Bosluk">Sıradaki veri ile giden veri arasındaki fark.</param>
/// <param name="BoslukEsigi">Boşluk eşiği; null → bilinmiyor.</param>
/// <param name="BarajSira">Bu seriyi barajlayan sıra; yoksa null.</param>
/// <param name="Otomatik">Seri otomatik mi.</param>
/// <param name="Duraklatildi">Oto durdurma aktif mi.</param>
/// <param name="DuraklatmaNedeni">Durdurma gerekçesi; yoksa null.</param>
/// <param name="DuraklatmaUtc">Durdurma zamanı (UTC); yoksa null.</param>
/// <param name="SonKosuUtc">Son arka plan koşusunun zamanı (UTC); hiç yoksa null.</param>
/// <param name="SonKosuSonuc">Son koşunun sonucu; hiç yoksa null.</param>
public sealed record NabizEIrsaliyeDto(
    string Seri,
    int Bekleyen,
    int YasiAsan,
    int EsikSaat,
    int? SiradakiSira,
    int? EnEskiSaat,
    int SiraUyumsuz,
    DateTime? SonGonderimYerel,
    int Bosluk,
    int? BoslukEsigi,
    int? BarajSira,
    bool Otomatik,
    bool Duraklatildi,
    string? DuraklatmaNedeni,
    DateTime? DuraklatmaUtc,
    DateTime? SonKosuUtc,
    string? SonKosuSonuc);

/// <summary>
/// Şu an online olan mükellefler.
/// </summary>
/// <param name="OnlineSayi">Online mükellef sayısı.</param>
/// <param name="Kullanicilar">Online mükellefler.</param>
public sealed record NabizSimdiDto(
    int OnlineSayi,
    IReadOnlyList<NabizOnlineKullaniciDto> Kullanicilar);

/// <summary>
/// <see cref="NabizSimdiDto"/> içindeki tek bir online mükellef.
/// </summary>
/// <param name="KullaniciId">Kullanıcı kimliği.</param>
/// <param name="KullaniciAdi">Kullanıcı adı.</param>
/// <param name="AdSoyad">Görünen ad.</param>
/// <param name="SonAktiviteUtc">Son aktivite zamanı (UTC).</param>
public sealed record NabizOnlineKullaniciDto(
    int KullaniciId,
    string KullaniciAdi,
    string AdSoyad,
    DateTime SonAktiviteUtc);

/// <summary>
/// Bugünün aktiflik metrikleri.
/// </summary>
/// <param name="AktifKullanici">Bugün aktif olan mükellef sayısı.</param>
/// <param name="ToplamCagri">Bugünkü toplam çağrı.</param>
/// <param name="PollingCagri">Bugünkü polling çağrısı.</param>
/// <param name="HataSayisi">Bugünkü hata sayısı.</param>
public sealed record NabizBugunDto(
    int AktifKullanici,
    int ToplamCagri,
    int PollingCagri,
    int HataSayisi);
