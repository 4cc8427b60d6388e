/*
 * Immutable list row for the pricing panel, holding series and sequence number, the customer and
 * SrmrkKodu/SrmrkIsim pairs, line count and total, status flags, queue state and the actor and
 * time of each flow step.
 */
namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Fiyatlama Yönetimi panelindeki irsaliye/fatura liste satırı.
/// </summary>
public record FiyatlamaListeDto
{
    public string  Seri           { get; init; }
    public int     Sira           { get; init; }
    public DateTime? Tarih        { get; init; }

    public string? CariKodu       { get; init; }
    public string? CariUnvan      { get; init; }

    public string? SrmrkKodu      { get; init; }
    public string? SrmrkIsim      { get; init; }

    public string? Plasiyer       { get; init; }

    public int     SatirSayisi    { get; init; }
    public decimal ToplamTutar    { get; init; }

    /// <summary>
    /// Starts as FIYAT_BEKLIYOR unless the creator sets another value, so a row built without a
    /// status never holds null here.
    /// </summary>
    public string  Durum          { get; init; } = "FIYAT_BEKLIYOR";

    public bool    SistemeGonderildi { get; init; }
    public bool    Stoksuz        { get; init; }

    public string? GibKuyrukDurum { get; init; }
    public int?    GibKuyrukSira  { get; init; }


    // ── Akış adımları: aktör + zaman ──
    public string? FiyatlayanAdi  { get; init; }
    public string? OnaylayanAdi   { get; init; }
    public string? GonderenAdi     { get; init; }
    public string? MikroDuzenleyen { get; init; }
    /// <summary>
    /// These timestamps are nullable, so a step with no recorded time holds null.
    /// </summary>
    public DateTime? FiyatT       { get; init; }
    public DateTime? OnayT        { get; init; }
    public DateTime? GonderimT    { get; init; }
}
