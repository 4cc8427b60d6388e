namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// NestPay non-secure ödeme/ön-yetki başlatma isteği (TranType=Auth).
/// </summary>
/// <param name="Kimlik">Mağaza + API kullanıcı kimliği.</param>
/// <param name="OrderId">Sipariş ID.</param>
/// <param name="KartNo">Kart numarası.</param>
/// <param name="Cvv">Kart güvenlik kodu.</param>
/// <param name="Expires">Kart son kullanma tarihi.</param>
/// <param name="Tutar">Tutar (TL).</param>
/// <param name="Taksit">Taksit sayısı.</param>
/// <param name="KartSahibi">Kart sahibi tam ad.</param>
/// <param name="IstemciIp">İstemci IP adresi (IPv4/IPv6 metin).</param>
public record NestPayAuthIstek(
    NestPayKimlik Kimlik,
    string OrderId,
    string KartNo,
    string Cvv,
    string Expires,
    decimal Tutar,
    int Taksit,
    string KartSahibi,
    string IstemciIp);
