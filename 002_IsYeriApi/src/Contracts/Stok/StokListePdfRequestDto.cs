namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// Stok listesi PDF isteği: ekrandaki satırlar ve (varsa) listeyi süzen arama metni.
/// </summary>
public record StokListePdfRequestDto
{
    public IReadOnlyList<StokListePdfSatirDto> Satirlar { get; init; } = [];
    public string? Arama { get; init; }
}
