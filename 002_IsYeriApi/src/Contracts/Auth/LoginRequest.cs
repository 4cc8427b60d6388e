/*
 * Positional record; AppId may be omitted and then defaults to null.
 */
namespace IsYeriApi.Contracts.Auth;

public record LoginRequest(string KullaniciAdi, string Sifre, string? AppId = null);
