namespace IsYeriApi.Common;

/// <summary>
/// Mikro firma tanımının satıcı künyesi için kullanılan alanları.
/// </summary>
public sealed record MikroFirmaBilgisi(
    string? Unvan,
    string? Unvan2,
    string? VergiDairesiKodu,
    string? VergiDairesiAdi,
    string? VergiNo,
    string? TicSicilNo);
