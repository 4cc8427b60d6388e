/*
 * Records hold line data plus a result that either carries the produced lines or, when production
 * fails, only a reason.
 */
using System.Collections.Generic;

namespace IsYeriApi.Common;

public sealed record FisSatiri(
    int SatirNo,
    FisSatirTuru Tur,
    string HesapKod,
    decimal Tutar,
    decimal Miktar3 = 0m,
    decimal Miktar4 = 0m,
    decimal Miktar5 = 0m,
    decimal Miktar6 = 0m,
    decimal Matrah  = 0m,
    string? SorumlulukKodu = null,
    string? ProjeKodu      = null,
    string? Aciklama       = null)
{
    /// <summary>
    /// Only Satis lines pass Miktar3–Miktar6 through; a Kdv line with Matrah 100 yields (0, -100,
    /// 0, 0), and every other type yields zeros.
    /// </summary>
    public (decimal D3, decimal D4, decimal D5, decimal D6) Kolonlar => Tur switch
    {
        FisSatirTuru.Satis      => (Miktar3, Miktar4, Miktar5, Miktar6),
        FisSatirTuru.Kdv        => (0m, -Matrah, 0m, 0m),
        _                       => (0m, 0m, 0m, 0m)
    };

    public bool KurFarki => Tur == FisSatirTuru.Tampon;
}

public sealed record FisUretimi(
    IReadOnlyList<FisSatiri>? Satirlar,
    string? Gerekce)
{
    /// <summary>
    /// Success depends only on Satirlar being non-null, so an empty list still counts as produced.
    /// </summary>
    public bool Uretildi => Satirlar is not null;

    public static FisUretimi Uretilemedi(string gerekce) => new(null, gerekce);
}
