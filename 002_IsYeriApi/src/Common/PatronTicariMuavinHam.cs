/*
 * Immutable records: PatronTicariMuavinHam groups a DevirBorcEksiAlacak amount with a read-only
 * list of PatronTicariSatiri rows and a Kirpildi flag.
 */
namespace IsYeriApi.Common;

public sealed record PatronTicariSatiri(
    DateTime Tarih,
    int EvrakTip,
    bool Iade,
    int Cinsi,
    string? Seri,
    int Sira,
    int SatirNo,
    string? BelgeNo,
    string? Aciklama,
    int KarsiCins,
    string? KarsiKod,
    string? KarsiAd,
    decimal BorcEksiAlacak,
    string? MerkezKod = null,
    string? MerkezAd = null);

/// <summary>
/// KapanisBorcEksiAlacak, ToplamBorc and ToplamAlacak are optional and stay null unless the caller
/// supplies them.
/// </summary>
public sealed record PatronTicariMuavinHam(
    decimal DevirBorcEksiAlacak,
    IReadOnlyList<PatronTicariSatiri> Satirlar,
    bool Kirpildi,
    decimal? KapanisBorcEksiAlacak = null,
    decimal? ToplamBorc = null,
    decimal? ToplamAlacak = null);
