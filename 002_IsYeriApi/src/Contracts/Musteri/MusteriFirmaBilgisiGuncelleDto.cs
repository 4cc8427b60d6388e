namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Firma bilgisi güncelleme gövdesi.
/// </summary>
public record MusteriFirmaBilgisiGuncelleDto
{
    /// <summary>
    /// All three are nullable, so a body can carry any subset of Adres, Ilce and Telefon.
    /// </summary>
    public string? Adres { get; init; }
    public string? Ilce { get; init; }
    public string? Telefon { get; init; }
}
