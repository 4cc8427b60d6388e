using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Patron nakit paneli için ham okuma çıktısı: akış satırları ve kart bilgileri.</summary>
public sealed record PatronNakitPaneliHam(
    IReadOnlyList<PatronNakitAkisHam> Satirlar,
    bool EslemeKullaniliyor,
    IReadOnlyList<PatronNakitKartHam>? Kartlar = null,
    bool KartlarOkunamadi = false);
/// <summary>Kredi kartı bilgileri: kod, ad, borç ve kesim günü.</summary>
public sealed record PatronNakitKartHam(string Kod, string Ad, decimal Borc, int KesimGunu);
