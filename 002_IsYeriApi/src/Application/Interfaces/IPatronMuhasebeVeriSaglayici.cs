namespace IsYeriApi.Application.Interfaces;

/// <summary>Decimal olan muavin ham verisi.</summary>
public sealed record PatronMuavinHam(
    string HesapAd,
    decimal DevirBorcEksiAlacak,
    IReadOnlyList<IsYeriApi.Common.PatronMuhasebeSatiri> Satirlar,
    bool Kirpildi);

/// <summary>
/// Kredi sözleşmesinin merkez bazında tutar ve adet dağılımı.
/// </summary>
public sealed record PatronKrediMerkezSatiri(
    string SozlesmeKod, string MerkezKod, string MerkezAd, decimal Tutar, int Adet);
