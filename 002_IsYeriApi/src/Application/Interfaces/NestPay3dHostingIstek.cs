namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// NestPay 3D Host başlatma isteği. Kart bilgileri bankanın kendi 3D sayfasında
/// toplanır; bu istek kart verisi taşımaz.
/// </summary>
/// <param name="Kimlik">Mağaza kimliği.</param>
/// <param name="OrderId">Sipariş ID.</param>
/// <param name="Tutar">Tutar (TL).</param>
/// <param name="Taksit">Taksit sayısı.</param>
/// <param name="OkUrl">Banka 3D sonrası POST'u alacağı URL.</param>
/// <param name="FailUrl">3D başarısız/iptal POST'u alacağı URL.</param>
/// <param name="CariUnvan">Banka ekranında görünen ad.</param>
/// <param name="IstemciIp">İstemci IP adresi (IPv4/IPv6 metin).</param>
public record NestPay3dHostingIstek(
    NestPay3dKimlik Kimlik,
    string OrderId,
    decimal Tutar,
    int Taksit,
    string OkUrl,
    string FailUrl,
    string CariUnvan,
    string IstemciIp);
