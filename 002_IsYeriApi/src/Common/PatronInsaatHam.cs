/*
 * Holds one row of mixed document, account, card and project fields as an immutable positional
 * record, with value-based equality over all parameters.
 */
namespace IsYeriApi.Common;

/// <summary>
/// KarsiHizmet is the only parameter with a default, so callers may omit it and get -1; every
/// nullable parameter must still be passed, even as null.
/// </summary>
public sealed record PatronInsaatHam
(
    DateTime Tarih,
    int EvrakTip,
    bool Iade,
    int Cinsi,
    int Tip,
    decimal Meblag,
    decimal? KdvHaric,
    int CariCins,
    string? CariKod,
    string? CariAd,
    string? KartKod,
    string? KartAd,
    string? KartGrupKod,
    string? KartGrupAd,
    string? Birim,
    decimal? Miktar,
    string? ProjeKod,
    string? ProjeAd,
    string? ProjeGrup,
    string? ProjeMerkez,
    string? ProjeMerkezAd,
    string? MerkezKod,
    string? MerkezAd,
    string? EvrakSeri,
    int EvrakSira,
    string? BelgeNo,
    string? Aciklama,
    int KarsiHizmet = -1
);
