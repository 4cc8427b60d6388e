/*
 * Builds one year's raw VAT tracking figures from ledger entries. GetYilAsync runs one grouped
 * query over MUHASEBE_FISLERI for the half-open range from the start of yil to the start of yil+1,
 * and turns each month row into a KdvAyHam. Opening-entry totals for the 190 accounts and
 * 360.03.0010 are summed across all month rows into the KdvYilHam itself, not kept per month. Each
 * call opens and disposes its own connection, so calls share no state.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class KdvTakipRepository : IKdvTakipRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public KdvTakipRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// WHERE drops cancelled rows and fis_tur 4. fis_tur 3 rows feed only the two acilis columns;
    /// every other column excludes them. The CROSS APPLY marks a row as accrual (tah = 1) when its
    /// first description contains KDV TAHAKKUK, and hesaplanan, indirilecek and sorumlu take only
    /// unmarked rows. Negated sums turn negative amounts into positive figures. sorumlu takes only
    /// negative amounts on 360.03.0001 through 360.03.0006, the accounts the LIKE character range
    /// matches. A month with no matching rows produces no row at all.
    /// </summary>
    private const string KdvSql = @"
SELECT MONTH(f.fis_tarih) AS ay,
       SUM(CASE WHEN t.tah = 0 AND f.fis_tur NOT IN (3, 4) AND f.fis_hesap_kod LIKE '391%'
                THEN -f.fis_meblag0 ELSE 0 END)                                         AS hesaplanan,
       SUM(CASE WHEN t.tah = 0 AND f.fis_tur NOT IN (3, 4) AND f.fis_hesap_kod LIKE '191%'
                THEN f.fis_meblag0 ELSE 0 END)                                          AS indirilecek,
       SUM(CASE WHEN t.tah = 0 AND f.fis_tur NOT IN (3, 4)
                 AND f.fis_hesap_kod LIKE '360.03.000[1-6]' AND f.fis_meblag0 < 0
                THEN -f.fis_meblag0 ELSE 0 END)                                         AS sorumlu,
       SUM(CASE WHEN t.tah = 1 AND f.fis_tur <> 3 THEN 1 ELSE 0 END)                   AS tahakkukSatir,
       SUM(CASE WHEN t.tah = 1 AND f.fis_tur <> 3 AND f.fis_hesap_kod = '360.03.0010'
                THEN -f.fis_meblag0 ELSE 0 END)                                         AS tahakkukOdenecek,
       SUM(CASE WHEN f.fis_tur NOT IN (3, 4) AND f.fis_hesap_kod LIKE '190%'
                THEN f.fis_meblag0 ELSE 0 END)                                          AS net190,
       SUM(CASE WHEN f.fis_tur = 3 AND f.fis_hesap_kod LIKE '190%'
                THEN f.fis_meblag0 ELSE 0 END)                                          AS acilis190,
       SUM(CASE WHEN f.fis_tur NOT IN (3, 4) AND f.fis_hesap_kod = '360.03.0010'
                THEN -f.fis_meblag0 ELSE 0 END)                                         AS net360,
       SUM(CASE WHEN f.fis_tur = 3 AND f.fis_hesap_kod = '360.03.0010'
                THEN -f.fis_meblag0 ELSE 0 END)                                         AS acilis360
FROM MUHASEBE_FISLERI f
CROSS APPLY (SELECT CASE WHEN ISNULL(f.fis_aciklama1, N'') LIKE N'%KDV TAHAKKUK%' THEN 1 ELSE 0 END AS tah) t
WHERE f.fis_iptal = 0
  AND f.fis_tarih >= @bas AND f.fis_tarih < @bit
  AND f.fis_tur <> 4
  AND (f.fis_hesap_kod LIKE '190%' OR f.fis_hesap_kod LIKE '191%'
       OR f.fis_hesap_kod LIKE '391%' OR f.fis_hesap_kod LIKE '360.03%')
GROUP BY MONTH(f.fis_tarih)
ORDER BY MONTH(f.fis_tarih);";

    public async Task<KdvYilHam> GetYilAsync(int yil, CancellationToken ct)
    {
        var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        try
        {
            using var cmd = new SqlCommand(KdvSql, conn);
            cmd.Parameters.AddWithValue("@bas", new DateTime(yil, 1, 1));
            // @bit is exclusive, so every moment of the last day of yil is still in range; yil =
            // 9999 throws ArgumentOutOfRangeException while building this date.
            cmd.Parameters.AddWithValue("@bit", new DateTime(yil + 1, 1, 1));
            var aylar = new List<KdvAyHam>();
            decimal acilis190 = 0, acilis360 = 0;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Opening amounts are accumulated over all rows because they may sit in any
                // month's row; the year total is the same whichever month holds them.
                acilis190 += Dec(reader["acilis190"]);
                acilis360 += Dec(reader["acilis360"]);
                // tahakkukSatir is reduced to a flag: any count above zero means the month has at
                // least one accrual row.
                aylar.Add(new KdvAyHam(
                    Convert.ToInt32(reader["ay"]),
                    Dec(reader["hesaplanan"]),
                    Dec(reader["indirilecek"]),
                    Dec(reader["sorumlu"]),
                    Convert.ToInt32(reader["tahakkukSatir"]) > 0,
                    Dec(reader["tahakkukOdenecek"]),
                    Dec(reader["net190"]),
                    Dec(reader["net360"])));
            }
            return new KdvYilHam(yil, acilis190, acilis360, aylar);
        }
        finally
        {
            // The using declarations inside try dispose the reader and command when the try block
            // ends; the connection is then disposed here, also after an exception or cancellation.
            if (conn is not null) await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// DBNull becomes 0. Other values are rounded to four places with Math.Round's default
    /// round-half-to-even, so 1.23445 gives 1.2344 and 1.23455 gives 1.2346.
    /// </summary>
    private static decimal Dec(object v) => v == DBNull.Value ? 0m : Math.Round(Convert.ToDecimal(v), 4);
}
