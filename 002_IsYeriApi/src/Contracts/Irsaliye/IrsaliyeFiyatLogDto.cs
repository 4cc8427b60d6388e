namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>İrsaliye fiyatlama denetim kaydı (APP_IRSALIYE_FIYAT_LOG); Zaman UTC'dir.</summary>
public record IrsaliyeFiyatLogDto
{
    public long Id { get; init; }
    public string? Seri { get; init; }
    public int Sira { get; init; }
    /// <summary>
    /// SatirNo is nullable, so a log entry need not point at a single line.
    /// </summary>
    public int? SatirNo { get; init; }
    public string? StokKod { get; init; }
    public string? Aksiyon { get; init; }
    public string? Detay { get; init; }
    public string? KullaniciAdi { get; init; }
    /// <summary>
    /// Zaman is UTC, so convert it before showing local time.
    /// </summary>
    public DateTime? Zaman { get; init; }
}
