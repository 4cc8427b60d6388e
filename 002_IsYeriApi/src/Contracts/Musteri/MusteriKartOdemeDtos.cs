/*
 * Immutable records carrying one card payment row and a paged list of such rows, where the list
 * also holds page number, page size, total count and a separate decimal grand total.
 */
namespace IsYeriApi.Contracts.Musteri;

public record MusteriKartOdemeDto
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public string Tarih { get; init; } = string.Empty;
    public string CariKod { get; init; } = string.Empty;
    public string BankaAdi { get; init; } = string.Empty;
    public decimal Tutar { get; init; }
    /// <summary>
    /// Defaults to 1 rather than 0 when an initializer leaves it unset, like KalemSayisi.
    /// </summary>
    public int Taksit { get; init; } = 1;
    public string? Aciklama { get; init; }
    public int KalemSayisi { get; init; } = 1;
    public bool AppMakbuzu { get; init; }
    public string? KartSon4 { get; init; }
}

public record MusteriKartOdemeListeDto
{
    public int ToplamSayi { get; init; }
    public int Sayfa { get; init; } = 1;
    /// <summary>
    /// Unset paging fields give page 1 with 20 rows.
    /// </summary>
    public int SayfaBoyut { get; init; } = 20;
    public decimal GenelToplam { get; init; }
    public IReadOnlyList<MusteriKartOdemeDto> Kayitlar { get; init; } = [];
}
