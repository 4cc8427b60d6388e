namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Müşterinin carisi — Kod cari kodu, Unvan cari ünvanı, Bakiye cari bakiyesi.
/// </summary>
public record MusteriCariDto
{
    /// <summary>
    /// Kod and Unvan start as empty strings, never null, when not set.
    /// </summary>
    public string Kod { get; init; } = string.Empty;
    public string Unvan { get; init; } = string.Empty;
    public decimal Bakiye { get; init; }
}
