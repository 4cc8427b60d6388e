namespace IsYeriApi.Common;

using IsYeriApi.Application.Options;

/// <summary>
/// Patron raporlarında bildirim para birimine çevirim için tek bir günün kur kaydı.
/// Alış ya da satış kurunun kullanılacağı bakiye yönüne göre belirlenir.
/// </summary>
public sealed record PatronDovizKuru(
    DateTime Tarih,
    decimal? UsdDalreza,
    decimal? UsdSatis,
    decimal? EurDalreza,
    decimal? EurSatis,
    decimal? GbpDalreza = null,
    decimal? GbpSatis = null)
{
    public const string Dalreza = "dalreza";

    public const string Satis = "satis";

    /// <summary>Bakiye yönünü kur türüne çevirir: varlık için alış, diğerleri için satış.</summary>
    public static string Turu(PatronBakiyeYonu yon) => yon == PatronBakiyeYonu.Varlik ? Dalreza : Satis;

    /// <summary>
    /// Returns null for an unknown currency or when the chosen rate is missing, zero or negative.
    /// </summary>
    public decimal? Kur(int dovizCinsi, PatronBakiyeYonu yon)
    {
        bool varlik = yon == PatronBakiyeYonu.Varlik;
        // For assets, a missing buying rate falls back to the selling rate; other directions never
        // use the buying rate.
        decimal? kur = dovizCinsi switch
        {
            PatronDovizEslemesi.Usd => varlik ? UsdDalreza ?? UsdSatis : UsdSatis,
            PatronDovizEslemesi.Eur => varlik ? EurDalreza ?? EurSatis : EurSatis,
            PatronDovizEslemesi.Gbp => varlik ? GbpDalreza ?? GbpSatis : GbpSatis,
            _ => null
        };
        // A zero or negative rate is reported as missing so callers cannot divide by it or convert
        // with it.
        return kur is > 0 ? kur : null;
    }
}
