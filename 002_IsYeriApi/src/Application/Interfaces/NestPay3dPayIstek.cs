namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// NestPay 3D Pay başlatma isteği. Kart bilgisi eldeyse
/// <see cref="Pan"/>/<see cref="Expiry"/>/<see cref="Cvv"/> ile banka 3D akışını başlatır.
/// </summary>
/// <param name="Kimlik">Mağaza kimliği.</param>
/// <param name="OrderId">Sipariş ID.</param>
/// <param name="Tutar">Tutar (TL).</param>
/// <param name="Taksit">Taksit sayısı.</param>
/// <param name="Pan">Kart numarası.</param>
/// <param name="Expiry">Kart son kullanma tarihi.</param>
/// <param name="Cvv">Kart güvenlik kodu.</param>
/// <param name="OkUrl">3D sonrası dönüş URL'i.</param>
/// <param name="FailUrl">3D başarısız/iptal dönüş URL'i.</param>
/// <param name="CariUnvan">Banka ekranında görünen ad.</param>
/// <param name="IstemciIp">İstemci IP adresi (IPv4/IPv6 metin).</param>
public record NestPay3dPayIstek(
    NestPay3dKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    int Taksit,
    string Pan,
    string Expiry,
    string Cvv,
    string OkUrl,
    string FailUrl,
    string CariUnvan,
    string IstemciIp);
