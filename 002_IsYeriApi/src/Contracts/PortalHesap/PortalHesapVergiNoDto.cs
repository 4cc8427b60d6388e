namespace IsYeriApi.Contracts.PortalHesap;

/// <summary>
/// Hesaba bağlı ek vergi numarası ve bu numaranın açtığı cariler.
/// </summary>
public sealed record PortalHesapVergiNoDto(
    string VergiNo,
    string? Aciklama,
    IReadOnlyList<PortalHesapCariDto> Cariler);

/// <summary>
/// Hesaba vergi numarası ekleme isteği.
/// </summary>
public sealed record PortalHesapVergiNoEkleIstek(string VergiNo, string? Aciklama = null);
