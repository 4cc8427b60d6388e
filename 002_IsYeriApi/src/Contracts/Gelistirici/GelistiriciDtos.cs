namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>Canlı bir uygulama sürümü ve üzerindeki kullanıcı özeti.</summary>
public sealed record NabizSurumDto(string Surum, int Kullanici, DateTime SonAktiviteUtc,
    IReadOnlyList<NabizSurumKullaniciDto> Kullanicilar);

/// <summary>
/// One row in NabizSurumDto.Kullanicilar. Cagri and SonAktiviteUtc here count only this user's
/// activity on that version, not the version as a whole.
/// </summary>
public sealed record NabizSurumKullaniciDto(
    int KullaniciId, string KullaniciAdi, string AdSoyad, int Cagri, DateTime SonAktiviteUtc);

/// <summary>Gözlemlenen bir API ucu; <c>Polling</c> arka planda kendiliğinden vuran ucu işaretler.</summary>
public sealed record NabizEndpointDto(
    string Method, string Route, int Cagri, int OrtMs, int MaxMs, bool Polling);

/// <summary>Bir uçta üretilmiş hata durum kodu ve adedi.</summary>
public sealed record NabizHataDto(string Method, string Route, int StatusCode, int Adet);
