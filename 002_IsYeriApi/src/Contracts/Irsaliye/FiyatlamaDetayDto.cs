/*
 * Detail record for one pricing entry: the list-row record serves as its header, alongside an
 * optional note, an optional paper record and line items that default to an empty list.
 */
namespace IsYeriApi.Contracts.Irsaliye;

public record FiyatlamaDetayDto
{
    /// <summary>Satır başlığı (grid üst satırı).</summary>
    public FiyatlamaListeDto      Baslik             { get; init; } = null!;

    /// <summary>Cari notu.</summary>
    public string?                CariNot            { get; init; }

    /// <summary>Fiyatlama kâğıdı.</summary>
    public FiyatlamaKagitDto?     Kagit              { get; init; }

    /// <summary>Satırlar.</summary>
    public IReadOnlyList<FiyatlamaSatirDto> Satirlar { get; init; } = new List<FiyatlamaSatirDto>();

    /// <summary>
    /// Both flags default to false when the initializer leaves them out.
    /// </summary>
    public bool SatirIziVar { get; init; }
    public bool SatirDamgasiOkundu { get; init; }
}
