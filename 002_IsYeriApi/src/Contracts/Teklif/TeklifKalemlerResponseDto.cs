/*
 * Groups one Baslik with its Satirlar. Satirlar defaults to an empty array, and Baslik starts
 * null.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Teklif;

public record TeklifKalemlerResponseDto
{
    public TeklifDto Baslik { get; init; } = null!;
    public IReadOnlyList<TeklifSatirDto> Satirlar { get; init; } = System.Array.Empty<TeklifSatirDto>();
}
