namespace IsYeriApi.Application.Interfaces;

/// <summary>Fiyatlama bildiriminin iletildiği plasiyer kullanıcısı ve satıcı kodları.</summary>
public sealed record BildirimPlasiyeri(int KullaniciId, string Ad, IReadOnlyList<string> SaticiKodlari);
/// <summary>Kullanıcının son bildirim sayısı ve son hatırlatma günü.</summary>
public sealed record FiyatlamaBildirimDamgasi(int KullaniciId, int SonSayi, DateOnly? SonHatirlatmaGun);
