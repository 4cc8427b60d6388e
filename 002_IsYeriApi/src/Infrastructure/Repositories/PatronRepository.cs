/*
 * Reads project trade data and a stock panel from SQL Server, each with one multi-statement batch
 * whose result sets are read in a fixed order. ProjeTicariAsync runs ProjeTicariSql and passes the
 * open reader through four result sets in turn: project definitions, invoices, account movements
 * and stock movements, with a small helper reading each one. StokPaneliAsync builds its batch text
 * with StokMetni and reads stock rows, the latest dollar rate and monthly sales. Both use the same
 * date window, from the start day's midnight up to but not including the midnight after the end
 * day.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class PatronRepository : IPatronRepository
{
    /// <summary>
    /// Returns every section for one firm code. Any change to the order of result sets in the batch
    /// must be matched here, because each section is read after a NextResultAsync call in exactly
    /// this order.
    /// </summary>
    public async Task<PatronProjeHam> ProjeTicariAsync(
        string firmaKod, DateTime baslangic, DateTime bitisDahil, CancellationToken ct = default)
    {
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(ProjeTicariSql, conn) { CommandTimeout = AgirOkumaSaniye };
        cmd.Parameters.Add("@baslangic", System.Data.SqlDbType.DateTime).Value = baslangic.Date;
        // Passing midnight of the next day, with `< @bitisSonrasi` in the SQL, makes the end day
        // inclusive whatever its time part. An end of day D at 17:45 becomes day D+1 at 00:00, so
        // movements late on day D still count.
        cmd.Parameters.Add("@bitisSonrasi", System.Data.SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);

        await using var r = await cmd.ExecuteReaderAsync(ct);

        // The reader starts on the first result set, so definitions are read without advancing.
        // Each helper reads its set to the end and leaves the reader there.
        var tanimlar = await ProjeTanimlariAsync(r, ct);

        // Moves the reader to the invoice rows.
        await r.NextResultAsync(ct);
        var faturalar = new List<PatronProjeFaturaHam>();
        while (await r.ReadAsync(ct))
        {
            // Each invoice is tagged with the caller's firmaKod. A nonzero iade becomes true, and
            // a null tarih becomes DateTime.MinValue instead of failing the read.
            faturalar.Add(new PatronProjeFaturaHam(
                firmaKod, Kirp(r, "proje_kod"),
                r.GetInt32OrZero("evrak_tip"), r.GetInt32OrZero("iade") != 0, r.GetInt32OrZero("tip"),
                r.GetInt32OrZero("cinsi"), r.GetDecimalOrZero("kdv_haric"),
                r.GetDateTimeOrNull("tarih") ?? DateTime.MinValue,
                r.GetInt32OrNull("cari_cins"), Kirp(r, "cari_kod")));
        }

        await r.NextResultAsync(ct);
        var cariler = await ProjeCarileriAsync(r, firmaKod, ct);

        await r.NextResultAsync(ct);
        var stoklar = await ProjeStoklariAsync(r, firmaKod, ct);

        // The fiche list is always passed empty from this method. Only definitions, accounts,
        // stock and invoices come from the query.
        return new PatronProjeHam(tanimlar, Array.Empty<PatronProjeFisiHam>(), cariler, stoklar, faturalar);
    }

    /// <summary>
    /// Reads the current result set until ReadAsync returns false. It drops any row where Kirp
    /// gives null or empty for pro_kodu, so definitions without a code never reach the result. A
    /// nonzero pro_iptal becomes the cancelled flag true.
    /// </summary>
    private static async Task<List<PatronProjeTanimiHam>> ProjeTanimlariAsync(SqlDataReader r, CancellationToken ct)
    {
        var tanimlar = new List<PatronProjeTanimiHam>();
        while (await r.ReadAsync(ct))
        {
            var kod = Kirp(r, "pro_kodu");
            if (!string.IsNullOrEmpty(kod))
                tanimlar.Add(new PatronProjeTanimiHam(
                    kod, Kirp(r, "pro_adi"),
                    r.GetInt32OrNull("pro_durumu"), r.GetInt32OrZero("pro_iptal") != 0,
                    Kirp(r, "pro_grupkodu"), Kirp(r, "pro_sormerkodu")));
        }
        return tanimlar;
    }

    /// <summary>
    /// Keeps every row of the current result set with no filtering. Each row is tagged with
    /// firmaKod, and a null tarih is replaced by DateTime.MinValue.
    /// </summary>
    private static async Task<List<PatronProjeCariHam>> ProjeCarileriAsync(
        SqlDataReader r, string firmaKod, CancellationToken ct)
    {
        var cariler = new List<PatronProjeCariHam>();
        while (await r.ReadAsync(ct))
        {
            cariler.Add(new PatronProjeCariHam(
                firmaKod, Kirp(r, "proje_kod"),
                r.GetInt32OrZero("tip"), r.GetDecimalOrZero("meblag"),
                r.GetDateTimeOrNull("tarih") ?? DateTime.MinValue, Kirp(r, "cari_kod")));
        }
        return cariler;
    }

    /// <summary>
    /// Same pattern as the account reader. It also keeps cari_cins nullable, so a missing account
    /// kind stays null and is not turned into 0.
    /// </summary>
    private static async Task<List<PatronProjeStokHam>> ProjeStoklariAsync(
        SqlDataReader r, string firmaKod, CancellationToken ct)
    {
        var stoklar = new List<PatronProjeStokHam>();
        while (await r.ReadAsync(ct))
        {
            stoklar.Add(new PatronProjeStokHam(
                firmaKod, Kirp(r, "proje_kod"),
                r.GetInt32OrZero("tip"), r.GetDecimalOrZero("tutar"),
                r.GetDateTimeOrNull("tarih") ?? DateTime.MinValue,
                r.GetInt32OrNull("cari_cins"), Kirp(r, "cari_kod")));
        }
        return stoklar;
    }

    /// <summary>
    /// Builds a three-statement batch by plain text replacement. The depot list becomes the
    /// quantity and scope fragments through DepoKapsami. kolon is pasted in as a column of STOKLAR.
    /// grupIciSuzgeci is pasted at every {GS} as a condition over the sth alias. Net sales flip the
    /// sign of return rows with sth_tip 0, subtract six discounts, and multiply by the line rate
    /// when the currency is nonzero; a zero or null rate counts as 1. Example: a return of 100 with
    /// a discount of 10 at rate 30 gives -1 × 90 × 30 = -2700. The gi_ sums add the conditions
    /// cari_cinsi 0 and {GS}.
    /// </summary>
    internal static string StokMetni(int[] depolar, string kolon, string grupIciSuzgeci) =>
        """
        SET NOCOUNT ON;

        ;WITH eldeki AS (
            SELECT sth_stok_kod AS kod, SUM({MIKTAR}) AS miktar
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_iptal = 0
              AND sth_cins <> 9
              AND {KAPSAM}
            GROUP BY sth_stok_kod
        ), satis AS (
            SELECT sth.sth_stok_kod AS kod,
                   SUM((CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END))) AS tutar,
                   SUM((CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * sth.sth_miktar)           AS miktar,
                   SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS})
                            THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)) ELSE 0 END) AS gi_tutar,
                   SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS})
                            THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * sth.sth_miktar ELSE 0 END)           AS gi_miktar,
                   SUM((CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ISNULL(sth.sth_maliyet_ana, 0))                AS maliyet,
                   SUM(CASE WHEN ISNULL(sth.sth_maliyet_ana, 0) <> 0
                            THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)) ELSE 0 END) AS maliyetli_tutar,
                   SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS})
                            THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ISNULL(sth.sth_maliyet_ana, 0) ELSE 0 END) AS gi_maliyet,
                   SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS}) AND ISNULL(sth.sth_maliyet_ana, 0) <> 0
                            THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)) ELSE 0 END) AS gi_maliyetli_tutar
            FROM dbo.STOK_HAREKETLERI sth
            WHERE sth.sth_iptal = 0
              AND sth.sth_tarih >= @baslangic AND sth.sth_tarih < @bitisSonrasi
              AND (
                    (sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4) AND ISNULL(sth.sth_normal_iade, 0) = 0)
                 OR (ISNULL(sth.sth_normal_iade, 0) = 1
                     AND sth.sth_cari_kodu LIKE '120%'
                     AND sth.sth_evraktip IN (1, 3, 4, 13, 16))
                  )
            GROUP BY sth.sth_stok_kod
        )
        SELECT s.sto_kod        AS kod,
               s.sto_isim       AS ad,
               s.{KIRILIM}      AS kirilim_kod,
               s.sto_birim1_ad  AS birim,
               CASE WHEN dm.dolar_maliyeti > 0 THEN dm.dolar_maliyeti END AS dolar_maliyet,
               ISNULL(e.miktar, 0)  AS miktar,
               ISNULL(sa.tutar, 0)  AS satis_tutari,
               ISNULL(sa.miktar, 0) AS satis_miktari,
               ISNULL(sa.gi_tutar, 0)  AS gi_satis_tutari,
               ISNULL(sa.gi_miktar, 0) AS gi_satis_miktari,
               ISNULL(sa.maliyet, 0)         AS satis_maliyeti,
               ISNULL(sa.maliyetli_tutar, 0) AS maliyetli_satis_tutari,
               ISNULL(sa.gi_maliyet, 0)         AS gi_satis_maliyeti,
               ISNULL(sa.gi_maliyetli_tutar, 0) AS gi_maliyetli_satis_tutari,
               {KIRILIM_AD}     AS kirilim_ad
        FROM dbo.STOKLAR s
        LEFT JOIN eldeki e                   ON e.kod  = s.sto_kod
        LEFT JOIN satis sa                   ON sa.kod = s.sto_kod
        LEFT JOIN dbo.STOK_DOLAR_MALIYET dm  ON dm.stok_kodu = s.sto_kod
        WHERE s.sto_pasif_fl = 0
          AND (ISNULL(e.miktar, 0) <> 0 OR ISNULL(sa.tutar, 0) <> 0 OR ISNULL(sa.miktar, 0) <> 0
               OR ISNULL(sa.gi_tutar, 0) <> 0 OR ISNULL(sa.gi_miktar, 0) <> 0);

        SELECT TOP 1 usd_satis AS kur, tarih FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC;

        SELECT CONVERT(char(7), sth.sth_tarih, 126)                      AS ay,
               SUM((CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)))    AS tutar,
               SUM((CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * sth.sth_miktar)              AS miktar,
               SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS})
                        THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * ((sth.sth_tutar
                        - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                        - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                        - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)) * (CASE WHEN sth.sth_har_doviz_cinsi = 0 THEN 1 ELSE ISNULL(NULLIF(sth.sth_har_doviz_kuru, 0), 1) END)) ELSE 0 END) AS gi_tutar,
               SUM(CASE WHEN ISNULL(sth.sth_cari_cinsi, 0) = 0 AND ({GS})
                        THEN (CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0
                             THEN -1 ELSE 1 END) * sth.sth_miktar ELSE 0 END)           AS gi_miktar
        FROM dbo.STOK_HAREKETLERI sth
        WHERE sth.sth_iptal = 0
              AND sth.sth_tarih >= @baslangic AND sth.sth_tarih < @bitisSonrasi
              AND (
                    (sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4) AND ISNULL(sth.sth_normal_iade, 0) = 0)
                 OR (ISNULL(sth.sth_normal_iade, 0) = 1
                     AND sth.sth_cari_kodu LIKE '120%'
                     AND sth.sth_evraktip IN (1, 3, 4, 13, 16))
                  )
        GROUP BY CONVERT(char(7), sth.sth_tarih, 126);
        """
        .Replace("{MIKTAR}", DepoKapsami.MiktarCaseSql(depolar, ""))
        .Replace("{KAPSAM}", DepoKapsami.KapsamSql(depolar, ""))
        .Replace("{KIRILIM}", kolon)
        .Replace("{KIRILIM_AD}", Application.Options.PatronStokKirilimi.AdIfadesi(kolon))
        .Replace("{GS}", grupIciSuzgeci);

    /// <summary>
    /// Resolves the breakdown column, runs the StokMetni batch for the given depots and dates, then
    /// reads stock rows, the rate row and monthly rows in that order. grupIci only affects the gi_
    /// figures, through the filter built from it.
    /// </summary>
    public async Task<PatronStokPaneliHam> StokPaneliAsync(
        int[] depolar, string kirilim, DateTime baslangic, DateTime bitisDahil,
        PatronHesapKodlari.Panel grupIci, CancellationToken ct = default)
    {
        // The same kolon feeds both the {KIRILIM} column and the name expression from AdIfadesi,
        // so the code and the name of a breakdown always refer to one column.
        var kolon = Application.Options.PatronStokKirilimi.Kolon(kirilim);
        await using var conn = await ebd.CreateOpenConnectionAsync(ct);
        // The command text is set after the command exists because GrupIciSuzgeci receives cmd
        // while the filter is built. That call happens before the date parameters are added.
        await using var cmd = new SqlCommand { Connection = conn, CommandTimeout = AgirOkumaSaniye };
        // The filter is built against sth.sth_cari_kodu, matching the sth alias used wherever {GS}
        // appears in the template.
        cmd.CommandText = StokMetni(depolar, kolon, GrupIciSuzgeci(cmd, grupIci, "sth.sth_cari_kodu"));
        cmd.Parameters.Add("@baslangic", System.Data.SqlDbType.DateTime).Value = baslangic.Date;
        cmd.Parameters.Add("@bitisSonrasi", System.Data.SqlDbType.DateTime).Value = bitisDahil.Date.AddDays(1);

        await using var r = await cmd.ExecuteReaderAsync(ct);
        var stoklar = new List<PatronStokHam>();
        // Stock rows from the first statement include only active stocks (sto_pasif_fl 0) with a
        // nonzero on-hand quantity or nonzero sales figures. A null kod becomes "". dolar_maliyet
        // stays null when the SQL found no positive dollar cost. The maliyetli_ totals sum sales
        // only from rows that have a nonzero cost, so they pair with the cost totals.
        while (await r.ReadAsync(ct))
            stoklar.Add(new PatronStokHam(
                Kirp(r, "kod") ?? "",
                Kirp(r, "ad"), Kirp(r, "kirilim_kod"), Kirp(r, "kirilim_ad"),
                r.GetDecimalOrZero("miktar"), Kirp(r, "birim"),
                r.GetDecimalOrNull("dolar_maliyet"),
                r.GetDecimalOrZero("satis_tutari"), r.GetDecimalOrZero("satis_miktari"),
                r.GetDecimalOrZero("gi_satis_tutari"), r.GetDecimalOrZero("gi_satis_miktari"),
                r.GetDecimalOrZero("satis_maliyeti"), r.GetDecimalOrZero("maliyetli_satis_tutari"),
                r.GetDecimalOrZero("gi_satis_maliyeti"), r.GetDecimalOrZero("gi_maliyetli_satis_tutari")));

        // The second statement returns at most one row, the most recent usd_satis by tarih. If the
        // rate table is empty, kur and kurTarihi stay null.
        await r.NextResultAsync(ct);
        decimal? kur = null;
        DateTime? kurTarihi = null;
        if (await r.ReadAsync(ct))
        {
            kur = r.GetDecimalOrNull("kur");
            kurTarihi = r.GetDateTimeOrNull("tarih");
        }

        // Monthly totals use the same row selection and sign rules as the stock sales. The period
        // is CONVERT style 126 cut to char(7), so any timestamp in March of year YYYY gives
        // "YYYY-03". Rows with an empty period are skipped.
        await r.NextResultAsync(ct);
        var aylik = new List<PatronStokSatisAyiHam>();
        while (await r.ReadAsync(ct))
        {
            var ay = Kirp(r, "ay");
            if (!string.IsNullOrEmpty(ay))
                aylik.Add(new PatronStokSatisAyiHam(
                    ay, r.GetDecimalOrZero("tutar"), r.GetDecimalOrZero("miktar"),
                    r.GetDecimalOrZero("gi_tutar"), r.GetDecimalOrZero("gi_miktar")));
        }

        // The rate and its date are returned beside the stock and monthly lists, and no amounts
        // are converted here.
        return new PatronStokPaneliHam(stoklar, aylik, kur, kurTarihi);
    }
}
