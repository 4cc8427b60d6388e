using System.ComponentModel.DataAnnotations;

namespace IsYeriApi.Contracts.Firma;

/// <summary>
/// Mobil patron listesinde gosterilen firma ozeti (cari kart).
/// </summary>
public record FirmaDto
{
    /// <summary>
    /// CariKod is the only required field and the fallback label when Unvan is empty, so it must
    /// always be set.
    /// </summary>
    [Required]
    public string CariKod { get; init; } = default!;

    /// <summary>Cari unvani. Bos gelirse CariKod gosterilmelidir.</summary>
    public string? Unvan { get; init; }

    /// <summary>Plasiyer adi; tanimsizsa bos.</summary>
    public string? PlasiyerAdi { get; init; }

    /// <summary>
    /// Bakiye: CARI_HAREKET.BORC - CARI_HAREKET.ALACAK (toplamlar).
    /// Listede varsayilan olarak sadece Bakiye != 0 olanlar doner.
    /// </summary>
    public decimal Bakiye { get; init; }
}
