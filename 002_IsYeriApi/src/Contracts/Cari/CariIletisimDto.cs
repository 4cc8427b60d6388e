/*
 * Holds a current account's contact and tax details as a value-compared record with optional,
 * init-only string properties.
 */
namespace IsYeriApi.Contracts.Cari;

public record CariIletisimDto
{
    /// <summary>
    /// Every field, including Kod, may be null, so consumers must handle missing values.
    /// </summary>
    public string? Kod { get; init; }
    public string? Unvan { get; init; }
    public string? Adres { get; init; }
    public string? Ilce { get; init; }
    public string? Il { get; init; }
    public string? Telefon { get; init; }
    public string? Unvan2 { get; init; }
    public string? CepTel { get; init; }
    public string? Email { get; init; }
    public string? GrupKodu { get; init; }
    public string? Plasiyer { get; init; }
    public string? VergiDairesi { get; init; }
    public string? VergiNo { get; init; }
    public string? VergiDaireNo { get; init; }
    public string? CariDetay { get; init; }
}
