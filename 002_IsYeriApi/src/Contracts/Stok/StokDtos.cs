/*
 * Immutable record shapes for stock data: per-code quantities, order status with a computed
 * remainder, versioned name/unit metadata, image bytes with an ETag, and PDF list rows.
 */
namespace IsYeriApi.Contracts.Stok;

public record StokMiktarDto
{
    public string Kod { get; init; } = default!;
    public decimal Miktar { get; init; }
}

public record StokSiparisDurumuDto
{
    public string Kod { get; init; } = default!;
    public decimal Eldeki { get; init; }
    public decimal Gelecek { get; init; }
    public decimal Bekleyen { get; init; }
    /// <summary>
    /// Computed on each read, never stored: on hand 10, incoming 5, pending 12 gives 10 + 5 - 12 =
    /// 3, and it goes negative when pending exceeds the other two.
    /// </summary>
    public decimal Kalan => Eldeki + Gelecek - Bekleyen;
    public decimal? SatisFiyati { get; init; }
    public int SatisFiyatiDoviz { get; init; }
    public decimal? Maliyet { get; init; }
}

public record StokMetadataDto
{
    public string Kod { get; init; } = default!;
    public string Isim { get; init; } = default!;
    public string Birim { get; init; } = default!;
}

public record StokMetadataResponseDto
{
    /// <summary>
    /// Required, so an object initializer that omits Version or Items does not compile.
    /// </summary>
    public required string Version { get; init; }
    public required IReadOnlyList<StokMetadataDto> Items { get; init; }
}

public record StokResimDto(
    byte[] Icerik,
    string ETag
);

public record StokListePdfSatirDto
{
    public string Kod { get; init; } = default!;
    public string Isim { get; init; } = default!;
    public decimal Miktar { get; init; }
    public string Birim { get; init; } = default!;
}
