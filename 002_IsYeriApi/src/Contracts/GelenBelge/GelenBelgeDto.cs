/*
 * Immutable records describe incoming e-documents and per-CariKod draft totals. Each GelenBelgeDto
 * holds nullable fields for values a document may not carry. GelenBelgeListeYaniti wraps a list of
 * them with its start and end strings and a count. CariTaslakToplamlariYaniti groups totals
 * alongside a skipped count.
 */
namespace IsYeriApi.Contracts.GelenBelge;

public sealed record GelenBelgeDto
{
    /// <summary>e-Belge UUID.</summary>
    public required string Uuid { get; init; }

    public required string BelgeTuru { get; init; }

    public string? BelgeNo { get; init; }

    /// <summary>Yalnız <c>BelgeTuru == "Invoice"</c> olanlarda.</summary>
    public string? FaturaTipi { get; init; }

    public string? FaturaTuru { get; init; }

    public string? GonderenVkn { get; init; }

    public string? GonderenUnvan { get; init; }

    /// <summary><c>cbc:IssueDate</c> (yyyy-MM-dd). Yoksa null.</summary>
    public string? BelgeTarihi { get; init; }

    /// <summary>Faturada <c>LegalMonetaryTotal/PayableAmount</c>.</summary>
    public decimal? Tutar { get; init; }

    public string? DovizKodu { get; init; }

    /// <summary>Faturada <c>cac:InvoiceLine</c>, İrsaliyede <c>cac:DespatchLine</c>
    /// sayımı.</summary>
    public int? KalemSayisi { get; init; }

    public string? CariKod { get; init; }

    public string? CariUnvan { get; init; }
}

/// <summary>
/// All three members are required, so an object initializer must set each one or the code will not
/// compile.
/// </summary>
public sealed record CariTaslakToplamDto
{
    public required string CariKod { get; init; }

    public required decimal Tutar { get; init; }

    public required int Adet { get; init; }
}

public sealed record CariTaslakToplamlariYaniti
{
    public required IReadOnlyList<CariTaslakToplamDto> Toplamlar { get; init; }

    public required int AtlananSayisi { get; init; }
}

public sealed record GelenBelgeListeYaniti
{
    public required IReadOnlyList<GelenBelgeDto> Belgeler { get; init; }
    public required string BaslangicTarihi { get; init; }
    public required string BitisTarihi { get; init; }
    /// <summary>
    /// This is not required, unlike its siblings, so it stays zero when left unset.
    /// </summary>
    public int OzetlenemeyenSayisi { get; init; }
}
