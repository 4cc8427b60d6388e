namespace IsYeriApi.Contracts.Banka;

/// <summary>
/// Banka kaydý listesi satýrý.
/// </summary>
public record BankaDto
{
    /// <summary>
    /// Every field is nullable, so pick-list consumers must handle an entry with no code or name.
    /// </summary>
    public string? Kod { get; init; }
    public string? Isim { get; init; }
    public string? Sube { get; init; }
    public string? HesapNo { get; init; }
}
