/*
 * Declares sealed positional records with value equality and no behavior, so code using them only
 * reads the properties set at construction.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Maliyet is the only nullable amount here, so a row can lack it while Miktar and Tutar are always
/// set.
/// </summary>
public sealed record PatronStokHareketHam(
    DateTime Tarih,
    string Seri,
    int Sira,
    int EvrakTip,
    int Tip,
    bool Iade,
    string CariKod,
    string CariAd,
    string StokKod,
    string StokAd,
    string Birim,
    decimal Miktar,
    decimal Tutar,
    decimal? Maliyet);

public sealed record PatronCariMatrisHam(
    IReadOnlyList<PatronCariMatrisSatiri> Satirlar,
    IReadOnlyDictionary<string, string> GrupAdlari,
    IReadOnlyList<PatronCariSecenekDto> Merkezler);

public sealed record PatronCariMerkezBakiyesi(
    string MerkezKod,
    string MerkezAd,
    decimal Bakiye,
    int Adet);

/// <summary>
/// Carries the same fields as PatronCariMerkezBakiyesi plus CariKod, tying each balance and count
/// to one cari.
/// </summary>
public sealed record PatronCariKartMerkezBakiyesi(
    string CariKod,
    string MerkezKod,
    string MerkezAd,
    decimal Bakiye,
    int Adet);
