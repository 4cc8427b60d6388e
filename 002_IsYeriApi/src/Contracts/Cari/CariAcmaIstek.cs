/*
 * Defines the request body for opening a current account and the result sent back. Every request
 * field is nullable or a value type, so a field left out arrives as null, 0 or false and is not
 * rejected here.
 */
namespace IsYeriApi.Contracts.Cari;

public sealed class CariAcmaIstek
{
    public string? VknTckn { get; set; }
    public string? Unvan { get; set; }
    public string? PlakaKodu { get; set; }
    public string? VdaireAdi { get; set; }
    public string? VdaireKodu { get; set; }
    public string? GrupKodu { get; set; }
    public int OdemePlanGun { get; set; }
    public string? TemsilciKodu { get; set; }
    public string? Email { get; set; }
    public string? Adres { get; set; }
    public string? Il { get; set; }
    public string? Ilce { get; set; }
    public string? PostaKodu { get; set; }
    public string? Telefon { get; set; }
    public bool EFaturaMukellefi { get; set; }
    public bool EIrsaliyeMukellefi { get; set; }
    public string? EFaturaAlias { get; set; }
    public string? EIrsaliyeAlias { get; set; }
    public string? IstekKimligi { get; set; }
}

/// <summary>
/// All three members are required, so a result cannot be built without a code, a title and a
/// warning list, even an empty one.
/// </summary>
public sealed record CariAcmaSonucu
{
    public required string CariKod { get; init; }
    public required string Unvan { get; init; }
    public required IReadOnlyList<string> Uyarilar { get; init; }
}
