namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Banka sanal pos (NestPay) kimlik bilgileri.
/// </summary>
public record NestPayKimlik(string GatewayUrl, string ClientId, string ApiUser, string ApiPassword);

/// <summary>
/// The 3D flow uses a store key instead of the API user and password.
/// </summary>
public record NestPay3dKimlik(string GatewayUrl3D, string ClientId, string StoreKey);
