/*
 * Sealed records carry lookup results as plain data, nesting one another: a number check with its
 * list of matching entries, a set of flags with alias lists, a province list with a switch, and a
 * source label with a list of offices. Every property is required and init-only, so each value is
 * fully set at creation and cannot change afterwards.
 */
namespace IsYeriApi.Contracts.Cari;

public sealed record CariVknSorguSonucu
{
    public required string Vkn { get; init; }
    public required bool GecerliMi { get; init; }
    public required string Tip { get; init; }
    /// <summary>
    /// Required only forces this member to be set when the record is built; it does not by itself
    /// stop a null list from being assigned.
    /// </summary>
    public required IReadOnlyList<CariVknEslesmesiDto> MevcutCariler { get; init; }
}

public sealed record CariVknEslesmesiDto
{
    public required string CariKod { get; init; }
    public required string Unvan { get; init; }
    public required string TemsilciKodu { get; init; }
    public required string GrupKodu { get; init; }
    public required string VdaireAdi { get; init; }
    public required string VdaireKodu { get; init; }
    public required string Il { get; init; }
    public required string Ilce { get; init; }
    public required string Adres { get; init; }
    public required string PostaKodu { get; init; }
    public required string EfaturaAlias { get; init; }
    public required string EirsaliyeAlias { get; init; }
    public required bool Kapsamimda { get; init; }
}

public sealed record CariMukellefSorguSonucu
{
    public required bool EFatura { get; init; }
    public required bool EArsiv { get; init; }
    public required bool EIrsaliye { get; init; }
    public required bool EKamuKurumu { get; init; }
    /// <summary>
    /// The alias lists are exposed as read-only, so callers cannot add or remove entries through
    /// this type.
    /// </summary>
    public required IReadOnlyList<string> EFaturaAliaslar { get; init; }
    public required IReadOnlyList<string> EIrsaliyeAliaslar { get; init; }
}

public sealed record CariIllerSonucu
{
    public required bool AcmaAcik { get; init; }
    public required IReadOnlyList<CariIlDto> Iller { get; init; }
}

public sealed record CariIlDto
{
    public required string Plaka { get; init; }
    public required string Ad { get; init; }
    public required string MikroAdi { get; init; }
}

public sealed record CariVergiDaireleriSonucu
{
    public required string Kaynak { get; init; }
    public required IReadOnlyList<CariVergiDairesiDto> Daireler { get; init; }
}
