/*
 * Builds SQL fragments over the sth_ columns with the depot list written inline. A tip 0 row
 * counts at its giris depot, a tip 1 row at its cikis depot, and a tip 2 row at either end. Every
 * builder calls Liste first, so a null or empty list throws before any SQL is produced. The prefix
 * p is inserted verbatim, so an alias must include its dot, as in "h.".
 */
namespace IsYeriApi.Common;

/// <summary>Bir sisteme tanımlı birden çok depoyu tek başına tüm sonuç veren bir tek
/// depo gibi gösterir.</summary>
public static class DepoKapsami
{
    public static string Liste(int[] depolar)
    {
        if (depolar is null || depolar.Length == 0)
            throw new ArgumentException("Depo listesi boş — en az 1 depo gerekli.", nameof(depolar));
        // Only ints are joined, so the list adds only digits, minus signs and commas to the SQL.
        // For example, [1, 3] becomes "1,3".
        return string.Join(",", depolar);
    }

    /// <param name="p">Sorgudaki tablo takma adı. Boş geçilirse çıplak kolon.</param>
    public static string MiktarCaseSql(int[] depolar, string p = "")
    {
        var liste = Liste(depolar);
        // Signed quantity as seen from the scope. With depots {1,2}, a transfer from 3 to 1 gives
        // +miktar, one from 1 to 3 gives -miktar, and one from 1 to 2 gives 0.
        return $@"CASE
                    WHEN {p}sth_tip = 0 AND {p}sth_giris_depo_no IN ({liste}) THEN  {p}sth_miktar
                    WHEN {p}sth_tip = 1 AND {p}sth_cikis_depo_no IN ({liste}) THEN -{p}sth_miktar
                    -- Kapsam ICI transfer (iki ucu da listede) buraya DUSMEZ, ELSE 0 alir:
                    -- toplam eldekini degistirmez. Bkz. sinif notundaki transfer kurali.
                    WHEN {p}sth_tip = 2 AND {p}sth_giris_depo_no IN ({liste}) AND {p}sth_cikis_depo_no NOT IN ({liste}) THEN  {p}sth_miktar
                    WHEN {p}sth_tip = 2 AND {p}sth_cikis_depo_no IN ({liste}) AND {p}sth_giris_depo_no NOT IN ({liste}) THEN -{p}sth_miktar
                    ELSE 0
                  END";
    }

    /// <summary>
    /// Unlike KapsamHareketSql, this keeps tip 2 rows when either end is in scope, including
    /// transfers between two scoped depots.
    /// </summary>
    public static string KapsamSql(int[] depolar, string p = "")
    {
        var liste = Liste(depolar);
        return $@"(
                    ({p}sth_tip = 0 AND {p}sth_giris_depo_no IN ({liste}))
                 OR ({p}sth_tip = 1 AND {p}sth_cikis_depo_no IN ({liste}))
                 OR ({p}sth_tip = 2 AND ({p}sth_giris_depo_no IN ({liste}) OR {p}sth_cikis_depo_no IN ({liste})))
                  )";
    }

    /// <summary>
    /// Maps a row to 0 or 1 from the scope's view, and the first matching WHEN wins. A transfer
    /// with both ends in scope would get 0, so use this with KapsamHareketSql. Rows outside the
    /// scope keep their own sth_tip.
    /// </summary>
    public static string YonCaseSql(int[] depolar, string p = "")
    {
        var liste = Liste(depolar);
        return $@"CASE
                    WHEN {p}sth_tip = 0 AND {p}sth_giris_depo_no IN ({liste}) THEN 0
                    WHEN {p}sth_tip = 1 AND {p}sth_cikis_depo_no IN ({liste}) THEN 1
                    -- tip=2: hedef kapsamda ise giris, kaynak kapsamda ise cikis. Kapsam ICI
                    -- transfer bu ifadeye hic ulasmaz -- KapsamHareketSql onu zaten eler.
                    WHEN {p}sth_tip = 2 AND {p}sth_giris_depo_no IN ({liste}) THEN 0
                    WHEN {p}sth_tip = 2 AND {p}sth_cikis_depo_no IN ({liste}) THEN 1
                    ELSE {p}sth_tip
                  END";
    }

    /// <summary><b>Kapsam içi transfer (HER İKİ depo da kapsamda) deponun katılım hareketi
    /// DEĞİLDİR ve gösterilmez.</b></summary>
    public static string KapsamHareketSql(int[] depolar, string p = "")
    {
        // Tip 2 rows must have exactly one end in scope, which matches the non-zero branches of
        // MiktarCaseSql.
        var liste = Liste(depolar);
        return $@"(
                    ({p}sth_tip = 0 AND {p}sth_giris_depo_no IN ({liste}))
                 OR ({p}sth_tip = 1 AND {p}sth_cikis_depo_no IN ({liste}))
                 OR ({p}sth_tip = 2 AND {p}sth_giris_depo_no IN ({liste}) AND {p}sth_cikis_depo_no NOT IN ({liste}))
                 OR ({p}sth_tip = 2 AND {p}sth_cikis_depo_no IN ({liste}) AND {p}sth_giris_depo_no NOT IN ({liste}))
                  )";
    }

    /// <summary>
    /// Returns the scoped depot a row belongs to, or NULL if none is. Because of the WHEN order, a
    /// transfer with both ends in scope reports its giris depot.
    /// </summary>
    public static string DepoNoCaseSql(int[] depolar, string p = "")
    {
        var liste = Liste(depolar);
        return $@"CASE
                    WHEN {p}sth_tip = 0 AND {p}sth_giris_depo_no IN ({liste}) THEN {p}sth_giris_depo_no
                    WHEN {p}sth_tip = 1 AND {p}sth_cikis_depo_no IN ({liste}) THEN {p}sth_cikis_depo_no
                    WHEN {p}sth_tip = 2 AND {p}sth_giris_depo_no IN ({liste}) THEN {p}sth_giris_depo_no
                    WHEN {p}sth_tip = 2 AND {p}sth_cikis_depo_no IN ({liste}) THEN {p}sth_cikis_depo_no
                    ELSE NULL
                  END";
    }
}
