namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>Bir beyaz kağıdın revizyon kaydı (APP_IRSALIYE_FIYAT_REVIZYON); Zaman UTC'dir.</summary>
public record FiyatlamaRevizyonDto
{
    public long Id { get; init; }
    public int RevizyonNo { get; init; }
    public string? Aksiyon { get; init; }
    public string? Durum { get; init; }
    public decimal ToplamTutar { get; init; }
    public int DegisenSatir { get; init; }
    public string? KullaniciAdi { get; init; }
    /// <summary>
    /// Zaman is UTC, so convert it before showing local time.
    /// </summary>
    public DateTime? Zaman { get; init; }
}
