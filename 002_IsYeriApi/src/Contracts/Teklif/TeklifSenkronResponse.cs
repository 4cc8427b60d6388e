namespace IsYeriApi.Contracts.Teklif;

/// <summary>
/// Teklif delta / pull response — POST /api/reader/teklif/sync + POST /api/writer/sync/pull-teklif ortak.
///
/// <para><b>AktifAnahtarlar NOT:</b> Tip aynen Cari response'la tutarlı kalsın diye duruyor;
/// atanmadığında null gelir, PC client null/empty kontrolü yapar.
/// </para>
/// </summary>
public record TeklifSenkronResponse
{
    /// <summary>
    /// Required, so every response carries the UTC watermark even when nothing has changed.
    /// </summary>
    public required string                    SunucuZamani      { get; init; } // ISO 8601 UTC (Z); idempotency watermark
    public        bool                        TamYukleme        { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an unchanged pull serializes as an empty array.
    /// </summary>
    public        IReadOnlyList<TeklifDto>    Degisenler        { get; init; } = [];
    /// <summary>
    /// Left null when not assigned, so clients must handle both null and empty.
    /// </summary>
    public        IReadOnlyList<string>?      AktifAnahtarlar   { get; init; }
}
