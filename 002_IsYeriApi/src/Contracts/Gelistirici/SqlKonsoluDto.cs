/*
 * Immutable shapes in which SqlKonsoluKapsamDto bundles SqlKonsoluFirmaDto and SqlKonsoluSetDto
 * lists with two integer limits.
 */
namespace IsYeriApi.Contracts.Gelistirici;

public sealed class SqlKonsoluKapsamDto
{
    /// <summary>
    /// Omitting either list leaves an empty array rather than null; unset limits stay 0.
    /// </summary>
    public IReadOnlyList<SqlKonsoluFirmaDto> Firmalar { get; init; } = Array.Empty<SqlKonsoluFirmaDto>();
    public IReadOnlyList<SqlKonsoluSetDto> Setler { get; init; } = Array.Empty<SqlKonsoluSetDto>();
    public int AzamiSatir { get; init; }
    public int ZamanAsimiSaniye { get; init; }
}

public sealed record SqlKonsoluFirmaDto(string Kod, string Ad, string Veritabani);

public sealed record SqlKonsoluSetDto(string Ad, string Baslik, string Metin);
