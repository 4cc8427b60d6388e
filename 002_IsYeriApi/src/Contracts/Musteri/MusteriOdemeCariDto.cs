namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Ödeme carisi listesi elemanı.
/// </summary>
public record MusteriOdemeCariDto
{
    /// <summary>
    /// Kod and Unvan default to empty strings, never null.
    /// </summary>
    public string Kod { get; init; } = string.Empty;
    public string Unvan { get; init; } = string.Empty;
}
