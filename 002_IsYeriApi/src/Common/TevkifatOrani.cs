using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IsYeriApi.Common;

/// <summary>
/// Mikro'nun sayısal tevkifat türünden KDV tevkifat oranı. Tevkifat tutarı = vergi × oran.
/// </summary>
public static class TevkifatOrani
{
    public static decimal? Coz(int? turu)
    {
        return turu is { } t && Eslesme.TryGetValue(t, out var oran) ? oran : null;
    }

    /// <summary>Boş veya 0 = tevkifatsız; diğer türler eşleme tablosunda olmalı.</summary>
    public static bool Bilinir(int? turu)
    {
        // Null and 0 both mean no withholding and count as known, even though 0 has no rate entry.
        return turu is null or 0 || Eslesme.ContainsKey((int)turu);
    }

    /// <summary>
    /// Satırın tevkifat tutarı (vergi × oran); bilinmeyen türde 0.
    /// </summary>
    public static decimal SatirTutari(decimal vergi, int? turu)
    {
        // For example, tax 100 with type 9 gives 100 × 0.50 = 50.
        return Coz(turu) is { } oran ? vergi * oran : 0m;
    }

    /// <summary>Eşleme tablosundaki bilinir türler — SQL <c>IN (...)</c> listesi (sayısal, enjeksiyon kaygısız).</summary>
    public static string BilinenTurSql =>
        "(0, " + string.Join(", ", Eslesme.Keys.OrderBy(k => k)) + ")";

    /// <summary>
    /// <paramref name="a"/> takma adlı (örn. <c>sth</c>) satırın tevkifat tutarını veren SQL ifadesi:
    /// tevkifat sıfırlanmışsa veya tür bilinmiyorsa 0.
    /// </summary>
    public static string SatirTutariSql(string a)
    {
        // Invariant culture keeps the decimal point as "." in the SQL, whatever the server
        // culture.
        var dallar = string.Join(" ", Eslesme.OrderBy(e => e.Key)
            .Select(e => $"WHEN {e.Key} THEN {a}.sth_vergi * {e.Value.ToString(CultureInfo.InvariantCulture)}"));
        // A non-zero reset flag forces 0 before the type is looked at; a null type is read as 0
        // and falls to ELSE 0.
        return $"CASE WHEN ISNULL({a}.sth_tevkifat_sifirlandi_fl, 0) <> 0 THEN 0 " +
               $"ELSE CASE ISNULL({a}.sth_Tevkifat_turu, 0) {dallar} ELSE 0 END END";
    }

    private static readonly Dictionary<int, decimal> Eslesme = new()
    {
        [8]  = 0.20m,
        [9]  = 0.50m,
        [10] = 0.70m,
    };
}
