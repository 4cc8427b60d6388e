/*
 * Builds the raw data for a cash-flow panel from one SQL batch plus one separate credit card read.
 * The batch first returns a flag saying whether CARI_HAREKET_BORC_ALACAK_ESLEME has any rows, then
 * three result sets of dated expected inflows and outflows limited to the requested window: open
 * current-account items, cheques and notes, and loan instalments. NakitAkisAsync reads these in
 * order into one list, then closes the reader and queries credit card debt on the same connection,
 * where a SQL failure only sets a flag. Kirp normalises every text column so blank values become
 * null.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class PatronRepository : IPatronRepository
{
    public async Task<PatronNakitPaneliHam> NakitAkisAsync(
        DateTime taramaBaslangic, DateTime taramaBitisDahil, CancellationToken ct = default)
    {
        // The connection opened here serves the rate read, the batch and the card query, so it
        // must stay open until the card reader finishes.
        var conn = await ebd.CreateOpenConnectionAsync(ct);
        // The finally block disposes the connection even when the batch, a reader call or
        // cancellation throws.
        try
        {
            // Each account's net balance is recomputed with foreign-currency movements revalued at
            // the passed rate when that rate is positive: @usdVar when the USD total is
            // non-negative, otherwise @usdBorc, and likewise for EUR. Accounts rounding to zero
            // are dropped. Movements are signed so the dominant side is positive. Rows up to the
            // last point where the running balance was at most 1 are discarded. The opposite side
            // is then consumed from the oldest positive items first. Example: open items 100 and
            // 200 with net 150 give kapanan 150, so the first keeps 0 and the second keeps 150.
            const string sql = @"
        SET NOCOUNT ON;

        SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.CARI_HAREKET_BORC_ALACAK_ESLEME)
                    THEN 1 ELSE 0 END AS esleme_var;

        IF OBJECT_ID('tempdb..#nk_net')  IS NOT NULL DROP TABLE #nk_net;
        IF OBJECT_ID('tempdb..#nk_acik') IS NOT NULL DROP TABLE #nk_acik;

        ;WITH nk_ham AS (
            SELECT h.cha_kod,
                   SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) AS net_tl,
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS usd,
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS eur,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS eur_tl
            FROM dbo.CARI_HESAP_HAREKETLERI h
            WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0
            GROUP BY h.cha_kod
        ),
        nk_kur AS (
            SELECT o.cha_kod, o.net_tl, o.usd, o.usd_tl, o.eur, o.eur_tl,
                   CASE WHEN o.usd IS NOT NULL THEN CASE WHEN o.usd >= 0 THEN @usdVar ELSE @usdBorc END END AS kur_usd,
                   CASE WHEN o.eur IS NOT NULL THEN CASE WHEN o.eur >= 0 THEN @eurVar ELSE @eurBorc END END AS kur_eur
            FROM nk_ham o
        ),
        nk_bak AS (
            SELECT k.cha_kod, k.kur_usd, k.kur_eur,
                   k.net_tl
                   + CASE WHEN k.kur_usd > 0 THEN k.usd * k.kur_usd - k.usd_tl ELSE 0 END
                   + CASE WHEN k.kur_eur > 0 THEN k.eur * k.kur_eur - k.eur_tl ELSE 0 END AS net
            FROM nk_kur k
        )
        SELECT t.cha_kod, t.net, t.kur_usd, t.kur_eur,
               CAST(CASE WHEN t.net > 0 THEN 1 ELSE -1 END AS int)       AS yon,
               CAST(CASE WHEN t.net > 0 THEN 0 ELSE 1 END AS tinyint)    AS baskin_tip
        INTO #nk_net
        FROM nk_bak t
        WHERE ROUND(t.net, 0) <> 0;

        CREATE UNIQUE CLUSTERED INDEX ix_nk_net ON #nk_net (cha_kod);

        ;WITH cop AS (
            SELECT c.cop_evrak_tip AS evrak_tip, c.cop_evrakno_seri AS seri, c.cop_evrakno_sira AS sira,
                   MIN(c.cop_vade) AS vade
            FROM dbo.CARI_HAREKET_ODEME_VADELERI c
            WHERE c.cop_iptal = 0
            GROUP BY c.cop_evrak_tip, c.cop_evrakno_seri, c.cop_evrakno_sira
        ),
        hareket AS (
            SELECT h.cha_kod, h.cha_tarihi, h.cha_evrakno_sira,
                   (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN h.cha_d_cins = 1 AND n.kur_usd > 0 THEN n.kur_usd WHEN h.cha_d_cins = 2 AND n.kur_eur > 0 THEN n.kur_eur ELSE h.cha_d_kur END)
                         ELSE -h.cha_meblag * (CASE WHEN h.cha_d_cins = 1 AND n.kur_usd > 0 THEN n.kur_usd WHEN h.cha_d_cins = 2 AND n.kur_eur > 0 THEN n.kur_eur ELSE h.cha_d_kur END) END) * n.yon AS s_tutar,
                   CASE
                       WHEN cop.vade IS NOT NULL AND h.cha_tip = n.baskin_tip THEN cop.vade
                       WHEN h.cha_tip = n.baskin_tip AND h.cha_vade < 0 THEN DATEADD(day, -h.cha_vade, h.cha_tarihi)
                       -- Geçersiz YYYYMMDD (ör. 20261340) NULL vade üretir ve kalem pencere süzgecinde SESSİZCE düşerdi: işlem tarihine düşer.
                       WHEN h.cha_vade BETWEEN 19000101 AND 99991231 THEN ISNULL(TRY_CONVERT(datetime, CONVERT(varchar(8), h.cha_vade)), h.cha_tarihi)
                       ELSE h.cha_tarihi
                   END AS vade_t,
                   h.cha_belge_no AS belge_no, h.cha_projekodu AS proje_kod, h.cha_srmrkkodu AS merkez_kod
            FROM dbo.CARI_HESAP_HAREKETLERI h
            JOIN #nk_net n ON n.cha_kod = h.cha_kod
            LEFT JOIN cop ON cop.evrak_tip = h.cha_evrak_tip AND cop.seri = h.cha_evrakno_seri AND cop.sira = h.cha_evrakno_sira
            WHERE h.cha_iptal = 0 AND h.cha_cari_cins = 0
        ),
        running AS (
            SELECT hr.*,
                   ROW_NUMBER() OVER (PARTITION BY hr.cha_kod ORDER BY hr.cha_tarihi, hr.cha_evrakno_sira, hr.vade_t, hr.s_tutar) AS rn,
                   SUM(hr.s_tutar) OVER (PARTITION BY hr.cha_kod ORDER BY hr.cha_tarihi, hr.cha_evrakno_sira, hr.vade_t, hr.s_tutar
                                         ROWS UNBOUNDED PRECEDING) AS bal
            FROM hareket hr
        )
        SELECT rr.cha_kod, rr.s_tutar, rr.vade_t, rr.cha_tarihi, rr.cha_evrakno_sira, rr.belge_no, rr.proje_kod, rr.merkez_kod
        INTO #nk_acik
        FROM (SELECT r.*, MAX(CASE WHEN r.bal <= 1 THEN r.rn END) OVER (PARTITION BY r.cha_kod) AS rn0 FROM running r) rr
        WHERE rr.rn > ISNULL(rr.rn0, 0);

        CREATE CLUSTERED INDEX ix_nk_acik ON #nk_acik (cha_kod, cha_tarihi, cha_evrakno_sira, vade_t, s_tutar);

        ;WITH kapanan AS (
            SELECT a.cha_kod, SUM(CASE WHEN a.s_tutar > 0 THEN a.s_tutar ELSE 0 END) - ABS(MAX(n.net)) AS tutar
            FROM #nk_acik a JOIN #nk_net n ON n.cha_kod = a.cha_kod
            GROUP BY a.cha_kod
        ),
        faturalar AS (
            SELECT a.cha_kod, a.vade_t, a.s_tutar, a.belge_no, a.proje_kod, a.merkez_kod,
                   SUM(a.s_tutar) OVER (PARTITION BY a.cha_kod ORDER BY a.cha_tarihi, a.cha_evrakno_sira, a.vade_t, a.s_tutar
                                        ROWS UNBOUNDED PRECEDING) AS kum
            FROM #nk_acik a WHERE a.s_tutar > 0
        ),
        acik_kalan AS (
            SELECT f.cha_kod, f.vade_t, f.belge_no, f.proje_kod, f.merkez_kod,
                   CASE WHEN f.kum - ISNULL(o.tutar, 0) <= 0 THEN 0
                        WHEN f.kum - ISNULL(o.tutar, 0) >= f.s_tutar THEN f.s_tutar
                        ELSE f.kum - ISNULL(o.tutar, 0) END AS kalan
            FROM faturalar f
            LEFT JOIN kapanan o ON o.cha_kod = f.cha_kod
        )
        SELECT 'cari_vade'                                        AS kaynak,
               a.vade_t                                           AS vade,
               CASE WHEN n.yon > 0 THEN 1 ELSE 0 END              AS giris,
               a.kalan                                            AS tutar,
               a.cha_kod                                          AS kod,
               c.cari_unvan1                                      AS ad,
               a.belge_no                                         AS belge_no,
               a.proje_kod                                        AS proje_kod,
               a.merkez_kod                                       AS merkez_kod,
               som.som_isim                                       AS merkez_ad,
               CAST(NULL AS uniqueidentifier)                     AS evrak_guid,
               CAST(NULL AS int)                                  AS doviz_cinsi
        FROM acik_kalan a
        JOIN #nk_net n ON n.cha_kod = a.cha_kod
        LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = a.cha_kod
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
               ON som.som_kod = a.merkez_kod AND som.som_iptal = 0
        WHERE a.kalan > 0.5
          AND a.vade_t >= @baslangic AND a.vade_t < @bitisSonrasi;

        DROP TABLE #nk_acik;
        DROP TABLE #nk_net;

        SELECT 'cek_senet'                                        AS kaynak,
               sck.sck_vade                                       AS vade,
               CASE WHEN sck.sck_tip IN (0, 1) THEN 1 ELSE 0 END  AS giris,
               sck.sck_tutar - ISNULL(sck.sck_odenen, 0)          AS tutar,
               CASE WHEN sck.sck_tip IN (2, 3)
                    THEN sck.sck_nerede_cari_kodu
                    ELSE sck.sck_sahip_cari_kodu END              AS kod,
               COALESCE(c.cari_unvan1, NULLIF(LTRIM(RTRIM(sck.sck_borclu)), N'')) AS ad,
               sck.sck_no                                         AS belge_no,
               sck.sck_projekodu                                  AS proje_kod,
               sck.sck_srmmrk                                     AS merkez_kod,
               som.som_isim                                       AS merkez_ad,
               sck.sck_Guid                                       AS evrak_guid,
               CAST(NULL AS int)                                  AS doviz_cinsi
        FROM dbo.ODEME_EMIRLERI sck
        LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
               ON som.som_kod = sck.sck_srmmrk AND som.som_iptal = 0
        LEFT JOIN dbo.CARI_HESAPLAR c
               ON c.cari_kod = CASE WHEN sck.sck_tip IN (2, 3)
                                    THEN sck.sck_nerede_cari_kodu
                                    ELSE sck.sck_sahip_cari_kodu END
              AND 0 = CASE WHEN sck.sck_tip IN (2, 3)
                           THEN sck.sck_nerede_cari_cins
                           ELSE sck.sck_sahip_cari_cins END
        WHERE sck.sck_iptal = 0
          AND sck.sck_vade >= @baslangic AND sck.sck_vade < @bitisSonrasi
          AND sck.sck_tutar - ISNULL(sck.sck_odenen, 0) > 0
          AND (
                (sck.sck_tip IN (0, 1) AND sck.sck_sonpoz IN (0, 2, 3, 9))
             OR (sck.sck_tip IN (2, 3) AND sck.sck_sonpoz NOT IN (4, 10))
              );

        SELECT 'kredi_taksit'                        AS kaynak,
               t.krsoztaksit_vade                    AS vade,
               CAST(0 AS int)                        AS giris,
               t.krsoztaksit_taksit - ISNULL(CASE WHEN ISNULL(s.krsoz_dovizcinsi, 0) = 0 THEN t.krsoztaksit_odenen_ana ELSE t.krsoztaksit_odenen_orj END, 0) AS tutar,
               t.krsoztaksit_sozkodu                 AS kod,
               s.krsoz_aciklama                      AS ad,
               CAST(t.krsoztaksit_taksitno AS nvarchar(20)) AS belge_no,
               CAST(NULL AS nvarchar(25))            AS proje_kod,
               CAST(NULL AS nvarchar(25))            AS merkez_kod,
               CAST(NULL AS nvarchar(50))            AS merkez_ad,
               CAST(NULL AS uniqueidentifier)        AS evrak_guid,
               CAST(s.krsoz_dovizcinsi AS int)       AS doviz_cinsi
        FROM dbo.KREDI_SOZLESMESI_TAKSIT_TANIMLARI t
        LEFT JOIN dbo.KREDI_SOZLESMESI_TANIMLARI s ON s.krsoz_kodu = t.krsoztaksit_sozkodu
        WHERE t.krsoztaksit_iptal = 0
          AND t.krsoztaksit_vade >= @baslangic AND t.krsoztaksit_vade < @bitisSonrasi
          AND ISNULL(CASE WHEN ISNULL(s.krsoz_dovizcinsi, 0) = 0 THEN t.krsoztaksit_odenen_ana ELSE t.krsoztaksit_odenen_orj END, 0)
              < t.krsoztaksit_taksit - @kurusEsik;";

            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = AgirOkumaSaniye };
            // Both bounds are cut to midnight and the end is moved one day forward. The SQL's
            // half-open `>= @baslangic AND < @bitisSonrasi` test therefore includes any time on
            // the end day; an end at 15:30 becomes the next midnight.
            cmd.Parameters.Add("@baslangic", System.Data.SqlDbType.DateTime).Value = taramaBaslangic.Date;
            cmd.Parameters.Add("@bitisSonrasi", System.Data.SqlDbType.DateTime).Value = taramaBitisDahil.Date.AddDays(1);
            // Loan instalments with less than one cent unpaid count as paid and are left out.
            cmd.Parameters.Add("@kurusEsik", System.Data.SqlDbType.Float).Value = 0.01;
            // The batch references @usdVar, @usdBorc, @eurVar and @eurBorc, which are not added
            // above, so this call must supply them from the rates read on the same connection
            // before execution.
            GuncelKurParametreleri(cmd, await GuncelKurSessizOkuAsync(conn, ct));

            // The reader starts on the first result set, the single-row flag, which is read before
            // moving to the cash-flow sets.
            await using var r = await cmd.ExecuteReaderAsync(ct);

            bool esleme = false;
            // With no row, the flag stays false.
            if (await r.ReadAsync(ct))
                esleme = r.GetInt32OrZero("esleme_var") != 0;

            var satirlar = new List<PatronNakitAkisHam>();
            // Three result sets follow in fixed order: current account, cheque/note, loan
            // instalment. The temp table statements produce none, so this count must follow any
            // SELECT added to or removed from the batch.
            for (int kume = 0; kume < 3; kume++)
            {
                await r.NextResultAsync(ct);
                while (await r.ReadAsync(ct))
                {
                    // For current-account rows, dominant-side items take the document's earliest
                    // payment-schedule date, else a negative cha_vade as days after the
                    // transaction date. Any row then tries cha_vade as YYYYMMDD, else the
                    // transaction date. A null due date is skipped.
                    var vade = r.GetDateTimeOrNull("vade");
                    if (vade == null) continue;
                    // All three sets share column names, so one mapping serves them; doviz_cinsi
                    // is non-null only for loan rows and passes through
                    // PatronDovizEslemesi.Kanonik.
                    satirlar.Add(new PatronNakitAkisHam(
                        Kaynak: Kirp(r, "kaynak") ?? "",
                        Giris: r.GetInt32OrZero("giris") != 0,
                        Vade: vade.Value,
                        Tutar: r.GetDecimalOrZero("tutar"),
                        Kod: Kirp(r, "kod"),
                        Ad: Kirp(r, "ad"),
                        BelgeNo: Kirp(r, "belge_no"),
                        ProjeKod: Kirp(r, "proje_kod"),
                        MerkezKod: Kirp(r, "merkez_kod"),
                        EvrakGuid: Kirp(r, "evrak_guid"),
                        DovizCinsi: PatronDovizEslemesi.Kanonik(r.GetInt32OrNull("doviz_cinsi")),
                        MerkezAd: Kirp(r, "merkez_ad")));
                }
            }
            // Kredi kartı harcama borcu ayrı okunur: arızası nakit-akış sonucunu düşürmez,
            // yalnızca okunamadı olarak bildirilir.
            var kartlar = new List<PatronNakitKartHam>();
            bool kartlarOkunamadi = false;
            try
            {
                // The first reader is closed before the next command, because a SqlConnection
                // normally allows only one open reader. Closing inside this try means a failure
                // here also only marks the cards unreadable.
                await r.CloseAsync();

                await using var cmdKk = new SqlCommand(KrediKartiBorcSql, conn) { CommandTimeout = AgirOkumaSaniye };
                // @buAy is the current month as AyNo derives it from TrZaman.Simdi().
                cmdKk.Parameters.Add("@buAy", System.Data.SqlDbType.Int).Value = AyNo(TrZaman.Simdi());
                await using var rKk = await cmdKk.ExecuteReaderAsync(ct);
                while (await rKk.ReadAsync(ct))
                {
                    var borcDegeri = rKk.GetDecimalOrZero("borc");
                    // Balances under 0.5 in absolute value, such as 0.49 or -0.3, are skipped;
                    // larger negative balances are kept.
                    if (Math.Abs(borcDegeri) < 0.5m) continue;
                    kartlar.Add(new PatronNakitKartHam(
                        Kod: Kirp(rKk, "kod") ?? "",
                        Ad: Kirp(rKk, "ad"),
                        Borc: borcDegeri,
                        KesimGunu: rKk.GetInt32OrZero("kesim_gunu")));
                }
            }
            catch (SqlException)
            {
                // Rows added before the failure are discarded so callers never get a partial card
                // list. Only SqlException is caught, so cancellation and other errors still
                // propagate.
                kartlar.Clear();
                kartlarOkunamadi = true;
            }

            // The cash-flow rows and the flag are returned even when the card read failed.
            return new PatronNakitPaneliHam(satirlar, esleme, kartlar, kartlarOkunamadi);
        }
        finally
        {
            // Disposal runs on every path, including early exceptions.
            if (conn != null) await conn.DisposeAsync();
        }
    }

    /// <summary>Boş/yalnız boşluk değerler NULL döner.</summary>
    private static string? Kirp(SqlDataReader r, string kolon)
    {
        var d = r.GetStringOrNull(kolon)?.Trim();
        // Empty and whitespace-only values both become null, so callers test only for null; Kaynak
        // and the card Kod turn that null back into an empty string.
        return string.IsNullOrEmpty(d) ? null : d;
    }
}
