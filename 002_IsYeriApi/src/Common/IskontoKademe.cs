/*
 * Converts cascaded discount amounts into per-tier percentages, both in C# and as SQL expressions.
 * Each tier's percentage is taken from what is left after the earlier tiers. It also compares
 * stored rates with a tolerance that accounts for amounts rounded to two decimals.
 */
namespace IsYeriApi.Common;

public static class IskontoKademe
{
    public const int Hane = 4;
    public const string SiparisBazSql = "sip.sip_tutar";
    public const string StokHareketBazSql = "ROUND(sth.sth_birimfiyat * sth.sth_miktar, 2)";
    public const decimal GosterimAdimi = 0.0001m;

    /// <summary>
    /// Each tier divides its amount by the remaining base, then subtracts it. For example, base 100
    /// with amounts 10 and 9 gives 10% and 9/90 = 10%. A base of zero or below yields 0.
    /// </summary>
    public static decimal[] Yuzdeler(decimal baz, IReadOnlyList<decimal> iskTutar, int kademe)
    {
        var yuzdeler = new decimal[kademe];
        for (var i = 0; i < kademe; i++)
        {
            var tutar = i < iskTutar.Count ? iskTutar[i] : 0m;
            yuzdeler[i] = baz > 0 ? Math.Round(tutar / baz * 100m, Hane, MidpointRounding.AwayFromZero) : 0m;
            baz -= tutar;
        }
        return yuzdeler;
    }

    /// <summary>
    /// This is the inverse direction: each tier records the base before its percentage is applied.
    /// For example, 100 with 10% and 10% gives bases 100 and 90.
    /// </summary>
    public static decimal[] KademeBazlari(decimal baz, IReadOnlyList<decimal> yuzdeler, int kademe)
    {
        var bazlar = new decimal[kademe];
        for (var i = 0; i < kademe; i++)
        {
            bazlar[i] = baz;
            var yuzde = i < yuzdeler.Count ? yuzdeler[i] : 0m;
            baz -= baz * yuzde / 100m;
        }
        return bazlar;
    }

    /// <summary>
    /// An amount rounded to 0.01 can be off by 0.005, which is 0.5/base in percent units. For
    /// example, both bases 100 give 0.01, and the result never drops below 0.0001.
    /// </summary>
    public static decimal OranCozunurlugu(decimal bazEski, decimal bazYeni)
    {
        var cozunurluk = 0m;
        if (bazEski > 0) cozunurluk += 0.5m / bazEski;
        if (bazYeni > 0) cozunurluk += 0.5m / bazYeni;
        return cozunurluk > GosterimAdimi ? cozunurluk : GosterimAdimi;
    }

    /// <summary>
    /// Rates equal after 4-place rounding never differ. For example, 10.0000 vs 10.0050 on bases of
    /// 100 gives 0.005 &lt; 0.01, so they are not different.
    /// </summary>
    public static bool OranGercektenFarkli(decimal eski, decimal yeni, decimal bazEski, decimal bazYeni)
    {
        var fark = Math.Abs(Yuvarla(eski) - Yuvarla(yeni));
        return fark > 0 && fark >= OranCozunurlugu(bazEski, bazYeni);
    }

    public static decimal Yuvarla(decimal yuzde) => Math.Round(yuzde, Hane, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This is the SQL form of one Yuzdeler step: it subtracts the columns of tiers 0 to kademe-1
    /// from the base and divides by column kademe. A NULL column counts as 0.
    /// </summary>
    public static string YuzdeSql(int kademe, string bazSql, Func<int, string> iskKolon)
    {
        var kalan = bazSql;
        for (var i = 0; i < kademe; i++)
            kalan = kalan + " - ISNULL(" + iskKolon(i) + ", 0)";
        return $"CASE WHEN ({kalan}) > 0 "
             + $"THEN ROUND(ISNULL({iskKolon(kademe)}, 0) / ({kalan}) * 100.0, {Hane}) "
             + "ELSE 0 END";
    }

    /// <summary>
    /// Column numbers are 1-based: tier 0 maps to sip_iskonto_1, while stock columns have no
    /// underscore before the number.
    /// </summary>
    public static string SiparisIskKolon(int kademe) => $"sip.sip_iskonto_{kademe + 1}";

    public static string SiparisYuzdeSql(int kademe) => YuzdeSql(kademe, SiparisBazSql, SiparisIskKolon);

    public static string StokHareketIskKolon(int kademe) => $"sth.sth_iskonto{kademe + 1}";

    public static string StokHareketYuzdeSql(int kademe) => YuzdeSql(kademe, StokHareketBazSql, StokHareketIskKolon);
}
