using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Patron Raporu — ham masraf kalemleri.
/// </summary>
public sealed record PatronMasrafHam(
    string FirmaKod,
    string Kod,
    string Ad,
    string GrupKod,
    string GrupAd,
    string SinifKod,
    string TipKod,
    string ProjeKod,
    string SorumlulukKod,
    int Tip,
    decimal Meblag,
    DateTime Tarih,
    string? MuhKod = null,
    string? ProjeAd = null,
    int EvrakTip = -1,
    bool Iade = false,
    decimal? KdvHaric = null,
    int? CariCins = null,
    string? CariKod = null,
    string? SorumlulukAd = null,
    string? Aciklama = null,
    string? BelgeNo = null,
    string? EvrakSeri = null,
    int EvrakSira = 0,
    decimal? Miktar = null,
    string? Birim = null
);
