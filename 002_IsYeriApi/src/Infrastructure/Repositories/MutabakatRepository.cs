/*
 * Immutable positional records that carry a repository's filter input, its row results, and a
 * summary of three groups, each counted and summed.
 */
namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Holds two TimeSpan bounds, an attempt limit, a backoff step and a result cap; the record itself
/// does no validation.
/// </summary>
public sealed record MutabakatTaramaFiltre(
    TimeSpan EnAzYas,
    TimeSpan EnFazlaYas,
    int MaxDeneme,
    TimeSpan BackoffAdimi,
    int EnFazla);

public sealed record MutabakatAdayRow(
    string OrderId,
    int BankaPosAyarId,
    string Altyapi,
    string BankaKodu,
    decimal Tutar,
    string Durum,
    DateTime IstekZamani,
    int Deneme,
    string? CariKod,
    string? CariUnvan);

public sealed record MutabakatOnayRow(
    string OrderId,
    string BankaAuthCode,
    string? BankaTransId,
    string BankaHostRefNum,
    string? BankaProcReturnCode,
    string? BankaResponseMsg,
    string BankaRawResponse);

public sealed record MutabakatDikkatOzeti(
    int DesteklenmiyorAdet,
    decimal DesteklenmiyorTutar,
    int TukenmisAdet,
    decimal TukenmisTutar,
    int PencereDisiAdet,
    decimal PencereDisiTutar)
{
    /// <summary>
    /// Both totals are recomputed on every read, so they always match the three parts; for example,
    /// counts 2, 1 and 0 give 3.
    /// </summary>
    public int ToplamAdet => DesteklenmiyorAdet + TukenmisAdet + PencereDisiAdet;
    public decimal ToplamTutar => DesteklenmiyorTutar + TukenmisTutar + PencereDisiTutar;
}
