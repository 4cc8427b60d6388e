/*
 * Init-only records hold party, amount and bank-account fields as plain data, with no validation
 * of their own; TutarlarDto nests a list of KdvDetayDto rows and derives OdenecekTutar from
 * GenelToplam minus Tevkifat.
 */
namespace IsYeriApi.Contracts.Fatura;

/// <summary>Satıcı (bizim firma) ön-doldurma için.</summary>
public record SaticiDto
{
    public string? Unvan { get; init; }
    public string? Vkn { get; init; }
    public string? VergiDairesi { get; init; }
    public string? Adres { get; init; }
    public string? Ilce { get; init; }
    public string? Il { get; init; }
    public string? PostaKodu { get; init; }
    public string? Tel { get; init; }
    public string? Faks { get; init; }
    public string? Email { get; init; }
    public string? Web { get; init; }
    public string? LogoUrl { get; init; }
}

public record AliciDto
{
    public string? Unvan { get; init; }
    public string? Vkn { get; init; }
    public string? Tckn { get; init; }
    public string? VergiDairesi { get; init; }
    public string? Adres { get; init; }
    public string? Ilce { get; init; }
    public string? Il { get; init; }
    public string? PostaKodu { get; init; }
    public string? Tel { get; init; }
    public string? Email { get; init; }
}

public record TutarlarDto
{
    public decimal ToplamMalHizmet { get; init; }
    public decimal ToplamIskonto { get; init; }
    public decimal KdvMatrahi { get; init; }
    /// <summary>
    /// Starts as an empty array, not null, when an initializer leaves it unset, so callers can loop
    /// over it without a null check in that case.
    /// </summary>
    public IReadOnlyList<KdvDetayDto> KdvDetay { get; init; } = Array.Empty<KdvDetayDto>();
    public decimal GenelToplam { get; init; }
    public decimal Tevkifat { get; init; } = 0m;
    /// <summary>
    /// Recomputed on every read and never stored: GenelToplam 1180 with Tevkifat 0 gives 1180, and
    /// with Tevkifat 90 gives 1090.
    /// </summary>
    public decimal OdenecekTutar => GenelToplam - Tevkifat;
}

public record KdvDetayDto
{
    public decimal Oran { get; init; }
    public decimal Matrah { get; init; }
    public decimal Tutar { get; init; }
}

public record BankaHesabiDetayDto
{
    public string? BankaAdi { get; init; }
    public string? SubeAdi { get; init; }
    public string? Iban { get; init; }
    /// <summary>
    /// Non-nullable, unlike the other fields, and falls back to "TRY" when an initializer leaves it
    /// unset.
    /// </summary>
    public string ParaBirimi { get; init; } = "TRY";
}
