/*
 * An immutable record carrying one firm's details: its code, title, address, tax office and
 * number, phone and e-mail, plus a flag saying whether some fields may be edited.
 */
namespace IsYeriApi.Contracts.Musteri;

/// <summary>
/// Mali firma bilgisi.
/// </summary>
public record MusteriFirmaBilgisiDto
{
    /// <summary>
    /// Kod must be set when the record is created; every other string defaults to empty, never
    /// null.
    /// </summary>
    public required string Kod { get; init; }
    public string Unvan { get; init; } = string.Empty;

    public string Adres { get; init; } = string.Empty;
    public string Ilce { get; init; } = string.Empty;
    public string Il { get; init; } = string.Empty;

    public string VergiDairesi { get; init; } = string.Empty;
    public string VergiNo { get; init; } = string.Empty;

    public string Telefon { get; init; } = string.Empty;
    public string EPosta { get; init; } = string.Empty;

    /// <summary>Adres / İlçe / Telefon yazılabilir mi?</summary>
    public bool Duzenlenebilir { get; init; } = true;
}
