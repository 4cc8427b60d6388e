namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// Stok hareket ekranının bir satırı. EldekiKapsam her satırda aynıdır: hareket depolarındaki
/// toplam eldeki miktar.
/// </summary>
public record StokHareketDto
{
    /// <summary>
    /// Marked non-null with default!, so the mapper must always fill it.
    /// </summary>
    public string Guid { get; init; } = default!;
    public DateTime? Tarih { get; init; }
    public int EvrakTip { get; init; }
    public int Tip { get; init; }
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public string? BelgeNo { get; init; }
    public string? Aciklama { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? CariVergiNo { get; init; }
    public bool Iade { get; init; }
    /// <summary>
    /// Set when the movement comes from an invoice; used to open that invoice from this row.
    /// </summary>
    public string? FaturaUid { get; init; }
    public bool GrMu { get; init; }
    public string? SrmAdi { get; init; }
    public string? PlasiyerKodu { get; init; }
    public int? DepoNo { get; init; }
    public string? DepoAdi { get; init; }
    /// <summary>
    /// Same value on every row. Add it once, not per row, or totals multiply by the row count.
    /// </summary>
    public decimal EldekiKapsam { get; init; }
    public decimal Miktar { get; init; }
    public string? Birim { get; init; }
    public decimal Tutar { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal Iskonto1Oran { get; init; }
    public decimal Iskonto2Oran { get; init; }
    public decimal Iskonto3Oran { get; init; }
    public decimal GenelTutar { get; init; }
    public string? KaynakSiparisUid { get; init; }
}
