namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// NestPay <b>Void</b> isteği — bekleyen bir yetki (hold) iptali için.
/// </summary>
/// <param name="Kimlik">Mağaza + API kullanıcı kimliği.</param>
/// <param name="OrderId">İptal edilecek pending hold OrderId.</param>
public record NestPayVoidIstek(
    NestPayKimlik Kimlik,
    string OrderId);
