namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// BIN sorgusunun sonucu; Taninan false ise yalnız kart şeması (KartTipi) dolu olabilir.
/// </summary>
public sealed class PosBinSonucDto
{
    public string Bin { get; init; } = string.Empty;
    public bool Taninan { get; init; }
    public string? BankaKod { get; init; }
    public string? BankaAd { get; init; }
    public string? KartTipi { get; init; }
    public string? Marka { get; init; }
    public bool TaksitYapilabilir { get; init; }
    public string? LogoUrl { get; init; }
}
