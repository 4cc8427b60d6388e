/*
 * Pairs a login status with an optional response and message.
 */
namespace IsYeriApi.Contracts.Auth;

public sealed record LoginSonucu(LoginDurumu Durum, LoginResponseDto? Yanit = null, string? Mesaj = null);
