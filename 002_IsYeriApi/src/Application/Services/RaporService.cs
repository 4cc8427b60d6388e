/*
 * Builds profit and sales reports by composing T-SQL text at run time and reading the results over
 * one connection per public call. The monthly profit report and its salesperson → customer →
 * document drill-down aggregate the cost-log table. The sales analysis reads stock movements
 * directly and attaches logged cost to each movement. Every query first reads the current cost
 * options: the default profit percentage becomes a cost multiplier, neutral stock codes become a
 * SQL predicate, and a day window becomes the cutoff for excluding recent invoices. Each shared
 * SQL builder must be paired with the parameters it references on the command that uses it.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System.Data;
using System.Globalization;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Application.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Holds no per-request state besides the two injected dependencies; each public method opens and
/// disposes its own connection.
/// </summary>
public class RaporService : IRaporService
{
    /// <summary>
    /// Source of open connections; each public method takes one and disposes it with await using
    /// before returning.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Read through CurrentValue at the start of each query, so a changed option value is seen by
    /// the next call instead of being fixed at construction.
    /// </summary>
    private readonly IOptionsMonitor<StokMaliyetOptions> _stokMaliyetOptions;

    /// <summary>
    /// Row cap used when the sales-analysis query gives no Limit; GetSatisAnaliziAsync clamps any
    /// given limit into 1..SatisAnaliziMaksLimit.
    /// </summary>
    private const int SatisAnaliziVarsayilanLimit = 300;
    /// <summary>
    /// Upper bound of that clamp: a requested 50000 becomes 20000. Totals are still computed over
    /// all rows; only the returned row list is cut.
    /// </summary>
    private const int SatisAnaliziMaksLimit = 20000;

    /// <summary>Boş ana grup / marka kovasını filtrede temsil eden anahtar.</summary>
    public const string SatisAnaliziGrupsuzAnahtar = "(Grupsuz)";

    /// <summary>Boş plasiyer / cari / stok kovasını drill ve filtrede temsil eden anahtar.</summary>
    public const string SatisAnaliziAtanmamisAnahtar = "(Atanmamış)";

    /// <summary>
    /// Label fragment for the document level: the trimmed series, a space only when the series is
    /// non-empty, then the number. Series "A" and number 15 give "A 15"; an empty series gives
    /// "15". It uses MIN aggregates, so it is valid only inside the grouped query.
    /// </summary>
    private const string BelgeEtiketIfadesi = @"
                LTRIM(RTRIM(ISNULL(MIN(h.seri), '')))
                  + CASE WHEN LTRIM(RTRIM(ISNULL(MIN(h.seri), ''))) <> '' THEN ' ' ELSE '' END
                  + CAST(MIN(h.sira) AS varchar(20))";

    /// <summary>
    /// Only stores the dependencies; no connection is opened here.
    /// </summary>
    public RaporService(SqlConnectionFactory connectionFactory, IOptionsMonitor<StokMaliyetOptions> stokMaliyetOptions)
    {
        _connectionFactory = connectionFactory;
        _stokMaliyetOptions = stokMaliyetOptions;
    }

    /// <summary>
    /// Satır maliyeti: kâr-nötr stoklarda maliyet satış tutarına eşittir; anlık TL maliyeti varsa
    /// miktar × maliyet; yoksa satış tutarı × varsayılan maliyet çarpanı.
    /// </summary>
    private static string MaliyetIfadesi(string p, string? notrIn) => $@"
                CASE {(notrIn == null ? "" : $"WHEN {notrIn} THEN ISNULL({p}miktar * {p}net_satis_tl, 0)")}
                     WHEN {p}tl_maliyeti_aninda > 0
                          THEN ISNULL({p}miktar * {p}tl_maliyeti_aninda, 0)
                     ELSE ISNULL({p}miktar * {p}net_satis_tl, 0) * @maliyetCarpani END";

    private static string BeyazHaricNotExists(string logPrefix)
        => @"
                  AND " + BeyazHaricYuklem(logPrefix);

    /// <summary>
    /// Eşik tarihten yeni, e-fatura olmayan (beyaz kağıt) bir faturaya bağlı hareketleri dışlayan koşul.
    /// </summary>
    private static string BeyazHaricYuklem(string logPrefix) => @"NOT EXISTS (
                      SELECT 1
                      FROM dbo.STOK_HAREKETLERI sth_bk
                      INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha_bk
                          ON cha_bk.cha_Guid = sth_bk.sth_fat_uid AND cha_bk.cha_iptal = 0
                         AND cha_bk.cha_satir_no = 0 AND cha_bk.cha_evrak_tip = 63 AND cha_bk.cha_cinsi = 6
                      WHERE sth_bk.sth_Guid = " + logPrefix + @".sth_guid
                        AND ISNULL(cha_bk.cha_MikroSpecial1, N'') <> N'EFR'
                        AND cha_bk.cha_tarihi >= @beyazEsik)";

    /// <summary>Türkiye saatine göre bugünden pencere kadar geriye; pencere 0 veya negatifse dışlama yok.</summary>
    private static DateTime? BeyazEsik(int pencereGun)
    {
        // A window of zero or less turns the exclusion off; callers then leave out both the
        // predicate and the @beyazEsik parameter.
        if (pencereGun <= 0)
            return null;
        // Approximates Turkey local time as UTC plus three hours, takes the date part and steps
        // back by the window. With a window of 30, the cutoff is the local date 30 days ago, and
        // invoices dated on or after it are excluded.
        return DateTime.UtcNow.AddHours(3).Date.AddDays(-pencereGun);
    }

    /// <summary>
    /// Seçili dönemdeki satışların aylık kâr/zararı: satış ve iade gelirleri, maliyetleri, net kâr ve kâr yüzdesi.
    /// Anlık maliyeti olmayan satışlara varsayılan kâr oranından tahmini maliyet uygulanır.
    /// </summary>
    public async Task<KarZararRapor> GetKarZararAylikAsync(
        DateOnly baslangic, DateOnly bitis, CancellationToken ct = default)
    {
        // The connection lives until the method returns and is reused by the optional second count
        // query.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Snapshot the options once so every derived value below comes from the same
        // configuration.
        var ayarlar = _stokMaliyetOptions.CurrentValue;
        decimal varsayilanKar = ayarlar.MaliyetsizSatisVarsayilanKarYuzde;
        // Turns the default profit percentage into a cost share of sales: 20 gives 0.8, so a 1000
        // sale with no recorded cost is costed at 800. A percentage of 0 gives 1, so the estimated
        // cost equals the sale and profit is zero.
        decimal maliyetCarpani = 1m - varsayilanKar / 100m;
        var notrKodlar = ayarlar.KarNotrStokKodlari;
        var notrOnekler = ayarlar.KarNotrStokKodOnekleri;
        // Null when no neutral codes or prefixes are configured; MaliyetIfadesi then emits no
        // neutral branch and notrHaric stays empty.
        string? notrIfade = KarNotrStok.Ifade("stok_kodu", notrKodlar, notrOnekler);
        // Empty prefix because the monthly query selects from the log table without an alias.
        string maliyetFormulu = MaliyetIfadesi(string.Empty, notrIfade);
        // Keeps neutral-stock lines out of the costless-sales figures, because their cost equals
        // the sale and is not an estimate.
        string notrHaric = notrIfade == null ? string.Empty : "AND NOT (" + notrIfade + ")";
        int beyazPencere = ayarlar.BeyazKagitHaricGunSayisi;
        DateTime? beyazEsik = BeyazEsik(beyazPencere);
        // With no cutoff the exclusion clause is an empty string, so the WHERE clause stays
        // unchanged.
        string beyazHaric = beyazEsik.HasValue ? BeyazHaricNotExists("STOK_MALIYET_HAREKET_LOG") : string.Empty;

        // Groups log rows by the first day of their month. The sales types cikis_fatura,
        // cikis_irsaliye and satis_iade_iptal feed the sales and cost sums, and satis_iade feeds
        // the return sums. The maliyetsiz columns total and count sales lines whose instant cost
        // is missing or not positive, which are the lines the cost formula estimates with the
        // multiplier, minus neutral stock. Months with no matching rows are absent from the result
        // rather than zero.
        string sql = $@"
            WITH agg AS (
                SELECT
                    DATEFROMPARTS(YEAR(tarih), MONTH(tarih), 1) AS ay_baslangic,
                    -- Satış geliri (KDV hariç)
                    SUM(CASE WHEN hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                             THEN ISNULL(miktar * net_satis_tl, 0) ELSE 0 END) AS satis_tutar,
                    SUM(CASE WHEN hareket_tipi IN ('satis_iade')
                             THEN ISNULL(miktar * net_satis_tl, 0) ELSE 0 END) AS satis_iade_tutar,
                    SUM(CASE WHEN hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                             THEN {maliyetFormulu} ELSE 0 END) AS maliyet_tutar,
                    SUM(CASE WHEN hareket_tipi IN ('satis_iade')
                             THEN {maliyetFormulu} ELSE 0 END) AS iade_maliyet_tutar,
                    -- Bilgi: tahmini maliyet uygulanan satış tutarı + adet
                    SUM(CASE WHEN hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                              AND (tl_maliyeti_aninda IS NULL OR tl_maliyeti_aninda <= 0) {notrHaric}
                             THEN ISNULL(miktar * net_satis_tl, 0) ELSE 0 END) AS maliyetsiz_satis_tutar,
                    SUM(CASE WHEN hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                              AND (tl_maliyeti_aninda IS NULL OR tl_maliyeti_aninda <= 0) {notrHaric}
                             THEN 1 ELSE 0 END) AS maliyetsiz_adet,
                    COUNT(*) AS hareket_sayisi
                FROM STOK_MALIYET_HAREKET_LOG
                WHERE tarih BETWEEN @bas AND @bit
                  AND hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade'){beyazHaric}
                GROUP BY DATEFROMPARTS(YEAR(tarih), MONTH(tarih), 1)
            )
            SELECT
                ay_baslangic, satis_tutar, satis_iade_tutar,
                maliyet_tutar, iade_maliyet_tutar, hareket_sayisi,
                maliyetsiz_satis_tutar, maliyetsiz_adet
            FROM agg
            ORDER BY ay_baslangic;";

        // Monthly rows plus running totals kept unrounded; rounding happens only when the result
        // is built, so totals are not sums of rounded monthly values.
        var satirlar = new List<KarZararSatir>();
        decimal toplamSatis = 0m, toplamMaliyet = 0m;
        int toplamHareket = 0;
        decimal maliyetsizTutar = 0m;
        int maliyetsizAdet = 0;
        // The reader is disposed at the end of this block, before the count command runs on the
        // same connection; a SqlConnection without MARS cannot run a second command while a reader
        // is open.
        await using (var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 })
        {
            // Both bounds are date-typed and BETWEEN is inclusive, so movements on the end date
            // itself are counted.
            cmd.Parameters.Add("@bas", SqlDbType.Date).Value = baslangic.ToDateTime(TimeOnly.MinValue);
            cmd.Parameters.Add("@bit", SqlDbType.Date).Value = bitis.ToDateTime(TimeOnly.MinValue);
            // Always added, because the cost formula references @maliyetCarpani whether or not
            // neutral codes exist.
            cmd.Parameters.Add("@maliyetCarpani", SqlDbType.Decimal).Value = maliyetCarpani;
            // Adds the parameters for the neutral-stock predicate, using the same code and prefix
            // lists that were passed to KarNotrStok.Ifade above.
            KarNotrStok.ParametreEkle(cmd, notrKodlar, notrOnekler);
            // Added only with a cutoff, matching whether the exclusion clause is present in the
            // SQL.
            if (beyazEsik.HasValue)
                cmd.Parameters.Add("@beyazEsik", SqlDbType.Date).Value = beyazEsik.Value;

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Columns are read by ordinal, so their order must match the SELECT list of the
                // outer query.
                var ayBaslangic = DateOnly.FromDateTime(reader.GetDateTime(0));
                var satisTutar = reader.GetDecimal(1);
                var satisIadeTutar = reader.GetDecimal(2);
                var maliyetTutar = reader.GetDecimal(3);
                var iadeMaliyetTutar = reader.GetDecimal(4);
                var hareketSayisi = reader.GetInt32(5);
                // Net figures subtract returns from sales. Sales 1000, returns 200, cost 700 and
                // return cost 140 give net sales 800, net cost 560 and net profit 240, which is
                // 42.86 percent of cost.
                var netSatis = satisTutar - satisIadeTutar;
                var netMaliyet = maliyetTutar - iadeMaliyetTutar;
                var netKar = netSatis - netMaliyet;
                var karYuzdesi = KarYuzdesi(netKar, netMaliyet);
                satirlar.Add(new KarZararSatir(
                    Donem: ayBaslangic.ToString("yyyy-MM"),
                    SatisTutar: Round(satisTutar),
                    SatisIadeTutar: Round(satisIadeTutar),
                    NetSatis: Round(netSatis),
                    MaliyetTutar: Round(maliyetTutar),
                    IadeMaliyetTutari: Round(iadeMaliyetTutar),
                    NetMaliyet: Round(netMaliyet),
                    NetKar: Round(netKar),
                    KarYuzdesi: karYuzdesi,
                    HareketSayisi: hareketSayisi));
                // Totals accumulate unrounded net values; the percentage for the whole period is
                // recomputed from them, not averaged over months.
                toplamSatis += netSatis;
                toplamMaliyet += netMaliyet;
                toplamHareket += hareketSayisi;
                // Costless figures are only summed for the report header; they change no monthly
                // row.
                maliyetsizTutar += reader.IsDBNull(6) ? 0m : reader.GetDecimal(6);
                maliyetsizAdet += reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
            }
        }

        // Dışlanan beyaz kağıt fatura sayısı (bilgi amaçlı).
        int beyazFaturaSayisi = 0;
        // Runs only when exclusion is active; otherwise the reported count stays 0.
        if (beyazEsik.HasValue)
        {
            // Rewrites the exclusion test as joins and counts distinct invoice uids over the same
            // date and type range. This reports how many invoices the main query left out, not how
            // many movements.
            const string beyazSayiSql = @"
                SELECT COUNT(DISTINCT sth.sth_fat_uid)
                FROM dbo.STOK_MALIYET_HAREKET_LOG lg
                INNER JOIN dbo.STOK_HAREKETLERI sth ON sth.sth_Guid = lg.sth_guid
                INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha
                    ON cha.cha_Guid = sth.sth_fat_uid AND cha.cha_iptal = 0
                   AND cha.cha_satir_no = 0 AND cha.cha_evrak_tip = 63 AND cha.cha_cinsi = 6
                WHERE lg.tarih BETWEEN @bas AND @bit
                  AND lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade')
                  AND ISNULL(cha.cha_MikroSpecial1, N'') <> N'EFR'
                  AND cha.cha_tarihi >= @beyazEsik";

            // Needs no cost multiplier or neutral parameters, because this count SQL references
            // neither.
            await using var cntCmd = new SqlCommand(beyazSayiSql, conn) { CommandTimeout = 60 };
            cntCmd.Parameters.Add("@bas", SqlDbType.Date).Value = baslangic.ToDateTime(TimeOnly.MinValue);
            cntCmd.Parameters.Add("@bit", SqlDbType.Date).Value = bitis.ToDateTime(TimeOnly.MinValue);
            cntCmd.Parameters.Add("@beyazEsik", SqlDbType.Date).Value = beyazEsik.Value;
            var sonuc = await cntCmd.ExecuteScalarAsync(ct);
            // ExecuteScalar gives null when there is no row and DBNull when the value is NULL;
            // both become 0.
            beyazFaturaSayisi = sonuc == null || sonuc is DBNull ? 0 : Convert.ToInt32(sonuc);
        }

        // The profit percentage is measured against cost, not against sales; KarYuzdesi returns 0
        // when total cost is zero or negative.
        var toplamKar = toplamSatis - toplamMaliyet;
        var toplamYuzde = KarYuzdesi(toplamKar, toplamMaliyet);
        // The last three arguments are positional: the default profit percentage, the
        // excluded-invoice count, and the window, which is reported as 0 when exclusion is off.
        return new KarZararRapor(
            Baslangic: baslangic,
            Bitis: bitis,
            ToplamSatis: Round(toplamSatis),
            ToplamMaliyet: Round(toplamMaliyet),
            ToplamKar: Round(toplamKar),
            ToplamKarYuzdesi: toplamYuzde,
            ToplamHareket: toplamHareket,
            MaliyetsizSatisTutari: Round(maliyetsizTutar),
            MaliyetsizSatisAdedi: maliyetsizAdet,
            varsayilanKar,
            beyazFaturaSayisi,
            beyazEsik.HasValue ? beyazPencere : 0,
            Satirlar: satirlar);
    }

    /// <summary>
    /// Aylık kâr satırları tıklanınca: seçili dönemde plasiyere → plasiyerin müşterilerine →
    /// cariye ait belgelere ilerleyen kâr/zarar dökümü.
    /// <para><paramref name="plasiyer"/>/<paramref name="cari"/> verilmezse: kök (plasiyer kırılımı).
    /// plasiyer verilirse: o plasiyerin cari kırılımı. İkisi de verilirse: faturalar.</para>
    /// </summary>
    public async Task<KarZararKirilim> GetKarZararKirilimAsync(
        DateOnly baslangic, DateOnly bitis, string? plasiyer, string? cari, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Same option snapshot and derived values as the monthly report.
        var ayarlar = _stokMaliyetOptions.CurrentValue;
        decimal varsayilanKar = ayarlar.MaliyetsizSatisVarsayilanKarYuzde;
        decimal maliyetCarpani = 1m - varsayilanKar / 100m;
        var notrKodlar = ayarlar.KarNotrStokKodlari;
        var notrOnekler = ayarlar.KarNotrStokKodOnekleri;
        // The neutral predicate and the exclusion use the lg alias, because these queries join the
        // log table to movements, customers and invoices.
        string? notrIfade = KarNotrStok.Ifade("lg.stok_kodu", notrKodlar, notrOnekler);
        DateTime? beyazEsik = BeyazEsik(ayarlar.BeyazKagitHaricGunSayisi);
        string beyazHaric = beyazEsik.HasValue ? BeyazHaricNotExists("lg") : string.Empty;

        // The "(Atanmamış)" key is normalised to an empty code, which is how unassigned
        // salespersons are grouped in the SQL; other values are only trimmed.
        string plasiyerNorm = AtanmamisMi(plasiyer) ? string.Empty : plasiyer?.Trim() ?? string.Empty;
        string cariNorm = cari?.Trim() ?? string.Empty;
        // A salesperson counts as given when it is non-empty or is the unassigned key. Drilling
        // into "(Atanmamış)" therefore still moves to the customer level, with @plasiyer set to
        // ''.
        bool plasiyerVar = plasiyerNorm.Length > 0 || AtanmamisMi(plasiyer);
        bool cariVar = cariNorm.Length > 0;
        // The level follows from the inputs: nothing given → plasiyer; salesperson only → cari;
        // both → fatura. A customer given without a salesperson is ignored and yields the plasiyer
        // level.
        string seviye = !plasiyerVar ? "plasiyer" : !cariVar ? "cari" : "fatura";

        // Toplam kolonları: satış, iade, maliyet, iade maliyeti ve hareket sayısı.
        string maliyetFormulu = MaliyetIfadesi("lg.", notrIfade);
        // Shared aggregate columns are appended to all three level queries, so the reader can pick
        // them by name at every level.
        string toplamCols = $@"
            SUM(CASE WHEN lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                     THEN ISNULL(lg.miktar * lg.net_satis_tl, 0) ELSE 0 END) AS satis_tutar,
            SUM(CASE WHEN lg.hareket_tipi IN ('satis_iade')
                     THEN ISNULL(lg.miktar * lg.net_satis_tl, 0) ELSE 0 END) AS satis_iade_tutar,
            SUM(CASE WHEN lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal')
                     THEN {maliyetFormulu} ELSE 0 END) AS maliyet_tutar,
            SUM(CASE WHEN lg.hareket_tipi IN ('satis_iade')
                     THEN {maliyetFormulu} ELSE 0 END) AS iade_maliyet_tutar,
            COUNT(*) AS hareket_sayisi";

        // Cari kodu ilk üç parçasına indirgenir; şube ekleri ana cariye toplanır.
        string tuccarExpr = TemelCariIfade("ISNULL(LTRIM(RTRIM(sth.sth_cari_kodu)), '')");

        // At fatura level the grouping key is 'fat:' + series + ':' + number when the joined,
        // uncancelled customer movement has an invoice number. Otherwise it is 'irs:' + type + ':'
        // + series + ':' + number of the movement itself, so a cancelled invoice falls back to its
        // waybill key.
        string sql;
        // Each level selects the same named columns: anahtar, unvan, belge_no, belge_tarih,
        // hareket_tipi, seri and sira, plus the totals, with unused ones cast to typed NULLs. The
        // fatura level adds faturali_flag and fatura_guid, which are read only in its branch.
        if (seviye == "plasiyer")
        {
            // Groups by the trimmed salesperson code, with blanks as ''. The LEFT JOIN keeps log
            // rows whose movement is missing; those also land in the '' bucket because the code is
            // NULL.
            sql = $@"
                SELECT ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '') AS anahtar,
                       CAST(NULL AS nvarchar(200)) AS unvan,
                       CAST(NULL AS nvarchar(50))  AS belge_no,
                       CAST(NULL AS date)          AS belge_tarih,
                       CAST(NULL AS varchar(20))   AS hareket_tipi,
                       CAST(NULL AS nvarchar(20))  AS seri,
                       CAST(NULL AS int)           AS sira,
                       {toplamCols}
                FROM STOK_MALIYET_HAREKET_LOG lg
                LEFT JOIN dbo.STOK_HAREKETLERI sth ON sth.sth_Guid = lg.sth_guid
                WHERE lg.tarih BETWEEN @bas AND @bit AND lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade'){beyazHaric}
                GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '');";
        }
        else if (seviye == "cari")
        {
            // Filters to one salesperson and groups by the base customer code, so branch-suffixed
            // codes roll up into one row. The title is the MAX of the joined titles within the
            // group.
            sql = $@"
                SELECT {tuccarExpr} AS anahtar,
                       MAX(c.cari_unvan1)          AS unvan,
                       CAST(NULL AS nvarchar(50))  AS belge_no,
                       CAST(NULL AS date)          AS belge_tarih,
                       CAST(NULL AS varchar(20))   AS hareket_tipi,
                       CAST(NULL AS nvarchar(20))  AS seri,
                       CAST(NULL AS int)           AS sira,
                       {toplamCols}
                FROM STOK_MALIYET_HAREKET_LOG lg
                LEFT JOIN dbo.STOK_HAREKETLERI sth ON sth.sth_Guid = lg.sth_guid
                LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
                WHERE lg.tarih BETWEEN @bas AND @bit AND lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade'){beyazHaric}
                  AND ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '') = @plasiyer
                GROUP BY {tuccarExpr};";
        }
        else // fatura
        {
            // Faturalı satırlar fatura evrak no'suna, faturalanmamışlar irsaliye evrakına göre tek satırda toplanır.
            sql = $@"
                SELECT CAST(MIN(sth.sth_evraktip) AS varchar(10)) AS anahtar,
                       CAST(NULL AS nvarchar(200)) AS unvan,
                       -- Faturalı → Mikro fatura evrak no (cha seri+sıra); değilse → irsaliye no.
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NOT NULL
                            THEN LTRIM(RTRIM(ISNULL(MAX(cha.cha_evrakno_seri), '')))
                                 + CASE WHEN LTRIM(RTRIM(ISNULL(MAX(cha.cha_evrakno_seri), ''))) <> '' THEN ' ' ELSE '' END
                                 + CAST(MAX(cha.cha_evrakno_sira) AS varchar(20))
                            ELSE ISNULL(NULLIF(LTRIM(RTRIM(MAX(sth.sth_belge_no))), ''),
                                        ISNULL(MIN(sth.sth_evrakno_seri), '') + '-' +
                                        CAST(MIN(sth.sth_evrakno_sira) AS varchar(20)))
                       END AS belge_no,
                       -- Faturalı → fatura (cari hareket) tarihi; değilse → irsaliye tarihi.
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NOT NULL
                            THEN MAX(cha.cha_tarihi) ELSE MIN(sth.sth_tarih) END AS belge_tarih,
                       MIN(lg.hareket_tipi)        AS hareket_tipi,
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NOT NULL THEN 1 ELSE 0 END AS faturali_flag,
                       -- Navigasyon: faturalı → fatura GUID (herhangi bir fat_uid faturanın tümünü açar);
                       -- faturalanmamış → irsaliye seri/sıra.
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NOT NULL
                            THEN CAST(MIN(sth.sth_fat_uid) AS NVARCHAR(50)) ELSE NULL END AS fatura_guid,
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NULL THEN MIN(sth.sth_evrakno_seri) ELSE NULL END AS seri,
                       CASE WHEN MAX(cha.cha_evrakno_sira) IS NULL THEN MIN(sth.sth_evrakno_sira) ELSE NULL END AS sira,
                       {toplamCols}
                FROM STOK_MALIYET_HAREKET_LOG lg
                LEFT JOIN dbo.STOK_HAREKETLERI sth ON sth.sth_Guid = lg.sth_guid
                LEFT JOIN dbo.CARI_HESAP_HAREKETLERI cha
                  ON cha.cha_Guid = sth.sth_fat_uid AND cha.cha_iptal = 0
                WHERE lg.tarih BETWEEN @bas AND @bit AND lg.hareket_tipi IN ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade'){beyazHaric}
                  AND ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '') = @plasiyer
                  AND {tuccarExpr} = @cari
                GROUP BY COALESCE(
                    CASE WHEN cha.cha_evrakno_sira IS NOT NULL
                         THEN 'fat:' + ISNULL(cha.cha_evrakno_seri, '') + ':' + CAST(cha.cha_evrakno_sira AS varchar(20)) END,
                    'irs:' + CAST(sth.sth_evraktip AS varchar(10)) + ':' + ISNULL(sth.sth_evrakno_seri, '') + ':'
                           + CAST(sth.sth_evrakno_sira AS varchar(20)));";
        }

        // Parameters are added per level, so the command carries exactly what that level's SQL
        // references.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.Add("@bas", SqlDbType.Date).Value = baslangic.ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.Add("@bit", SqlDbType.Date).Value = bitis.ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.Add("@maliyetCarpani", SqlDbType.Decimal).Value = maliyetCarpani;
        KarNotrStok.ParametreEkle(cmd, notrKodlar, notrOnekler);
        if (beyazEsik.HasValue)
            cmd.Parameters.Add("@beyazEsik", SqlDbType.Date).Value = beyazEsik.Value;
        // The normalised value is sent, so the unassigned key arrives as '' and matches the
        // blank-normalised column.
        if (seviye is "cari" or "fatura")
            cmd.Parameters.Add("@plasiyer", SqlDbType.NVarChar, 200).Value = plasiyerNorm;
        // @cari is the trimmed base code from the drill row; it is compared with the base-code
        // expression, not with the raw customer code.
        if (seviye == "fatura")
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 50).Value = cariNorm;

        var satirlar = new List<KarZararKirilimSatir>();
        decimal toplamSatis = 0m, toplamMaliyet = 0m;
        int toplamHareket = 0;
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // The key is trimmed after reading. An empty key means the salesperson or cari is
                // unassigned; at the plasiyer level it is sent back as the "(Atanmamış)" drill key.
                var anahtar = ((reader["anahtar"] as string) ?? string.Empty).Trim();
                // Aggregates are read by name through Dec, which maps NULL to 0.
                var satisTutar = Dec(reader["satis_tutar"]);
                var satisIadeTutar = Dec(reader["satis_iade_tutar"]);
                var maliyetTutar = Dec(reader["maliyet_tutar"]);
                var iadeMaliyetTutar = Dec(reader["iade_maliyet_tutar"]);
                var hareketSayisi = Convert.ToInt32(reader["hareket_sayisi"]);
                var netSatis = satisTutar - satisIadeTutar;
                var netMaliyet = maliyetTutar - iadeMaliyetTutar;
                var netKar = netSatis - netMaliyet;

                // Defaults to the raw key. The plasiyer branch replaces it with the drill key, and
                // the fatura branch clears it because documents have no deeper level.
                string satirAnahtari = anahtar;
                string etiket;
                string? altEtiket = null;
                string? drillSeri = null;
                int? drillSira = null;
                string? drillBelgeTarih = null;
                string? drillFaturaGuid = null;
                switch (seviye)
                {
                    // An empty key shows a placeholder label but travels as "(Atanmamış)", which
                    // the next call maps back to an empty @plasiyer.
                    case "plasiyer":
                        // Drill navigasyonu anahtar ile yapılır ("(Atanmamış)" = atanmamış plasiyer) — etiket görüntüde.
                        etiket = anahtar.Length == 0 ? "(Plasiyer atanmamış)" : anahtar;
                        satirAnahtari = DrillAnahtari(anahtar);
                        break;
                    case "cari":
                        // Prefers the customer title, then the base code, then "(Cari yok)". The
                        // code is shown as a sub-label only when it exists.
                        etiket = ((reader["unvan"] as string)?.Trim()) is { Length: > 0 } u
                            ? u : (anahtar.Length == 0 ? "(Cari yok)" : anahtar);
                        altEtiket = anahtar.Length == 0 ? null : anahtar;
                        break;
                    // Document rows: the label is the invoice or waybill number, or "(Belgesiz)"
                    // when both are missing; the sub-label combines the date and the document
                    // type.
                    default: // fatura
                        satirAnahtari = string.Empty;
                        etiket = ((reader["belge_no"] as string)?.Trim()) is { Length: > 0 } bn
                            ? bn : "(Belgesiz)";
                        var belgeTarih = reader["belge_tarih"] == DBNull.Value
                            ? (DateTime?)null : Convert.ToDateTime(reader["belge_tarih"]);
                        // faturali_flag is 1 only when an invoice number was found for the group;
                        // it selects the wording of the sub-label.
                        var faturali = Convert.ToInt32(reader["faturali_flag"]) == 1;
                        altEtiket = FaturaAltEtiket(belgeTarih,
                            reader["hareket_tipi"] as string, faturali);
                        // Faturalı satır fatura GUID'i ile, faturalanmamış satır irsaliye seri/sıra ile açılır.
                        drillFaturaGuid = (reader["fatura_guid"] as string)?.Trim();
                        // The SQL returns NULL series and number for invoiced groups, so only
                        // unbilled rows get waybill navigation values.
                        drillSeri = (reader["seri"] as string)?.Trim();
                        drillSira = reader.GetInt32OrNull("sira");
                        // The date is sent in ISO form for navigation, separate from the
                        // dd.MM.yyyy text in the sub-label.
                        drillBelgeTarih = belgeTarih?.ToString("yyyy-MM-dd");
                        break;
                }

                // Empty or missing GUID text is sent as null.
                satirlar.Add(new KarZararKirilimSatir(
                    Anahtar: satirAnahtari,
                    Etiket: etiket,
                    AltEtiket: altEtiket,
                    NetSatis: Round(netSatis),
                    NetMaliyet: Round(netMaliyet),
                    NetKar: Round(netKar),
                    KarYuzdesi: KarYuzdesi(netKar, netMaliyet),
                    HareketSayisi: hareketSayisi,
                    Seri: drillSeri,
                    Sira: drillSira,
                    BelgeTarih: drillBelgeTarih,
                    FaturaGuid: string.IsNullOrEmpty(drillFaturaGuid) ? null : drillFaturaGuid));
                // Totals use the unrounded net values of every row, including rows with
                // placeholder labels.
                toplamSatis += netSatis;
                toplamMaliyet += netMaliyet;
                toplamHareket += hareketSayisi;
            }
        }

        // Rows are ordered by rounded net profit, highest first; the SQL itself has no ORDER BY.
        var sirali = satirlar.OrderByDescending(s => s.NetKar).ToList();
        decimal kToplamKar = toplamSatis - toplamMaliyet;
        // Plasiyer echoes the normalised value, so an unassigned drill returns an empty string
        // rather than "(Atanmamış)".
        return new KarZararKirilim(
            Seviye: seviye,
            Baslangic: baslangic,
            Bitis: bitis,
            Plasiyer: plasiyerVar ? plasiyerNorm : null,
            Cari: cariVar ? cariNorm : null,
            ToplamSatis: Round(toplamSatis),
            ToplamMaliyet: Round(toplamMaliyet),
            ToplamKar: Round(kToplamKar),
            ToplamKarYuzdesi: KarYuzdesi(kToplamKar, toplamMaliyet),
            ToplamHareket: toplamHareket,
            Satirlar: sirali);
    }

    /// <summary>
    /// Cari kodunu ilk üç noktalı parçasına indirger (en az üç nokta varsa üçüncü noktadan sonrası atılır);
    /// böylece şube kodları ana cari altında toplanır.
    /// </summary>
    private static string TemelCariIfade(string kolon) => $@"CASE WHEN LEN({kolon}) - LEN(REPLACE({kolon}, '.', '')) >= 3
                THEN LEFT({kolon}, CHARINDEX('.', {kolon}, CHARINDEX('.', {kolon}, CHARINDEX('.', {kolon}) + 1) + 1) - 1)
                ELSE {kolon} END";

    /// <summary>
    /// Fatura kırılımı alt etiketi: belge tarihi ve belge türü (fatura / faturalanmamış irsaliye, satış / iade).
    /// </summary>
    private static string? FaturaAltEtiket(DateTime? tarih, string? hareketTipi, bool faturali)
    {
        // The type passed in is MIN(lg.hareket_tipi) of the group, so a document mixing types is
        // worded by the alphabetically first type.
        var iade = hareketTipi is "satis_iade" or "cikis_fatura_iade" or "cikis_irsaliye_iade";
        var tip = faturali
            ? (iade ? "Satış İade Faturası" : "Satış Faturası")
            : (iade ? "Faturalanmamış İade İrsaliyesi" : "Faturalanmamış İrsaliye");
        // Null dates drop out, so the result is either "date · type" or just the type. Invoiced
        // with satis_iade, it reads "dd.MM.yyyy · Satış İade Faturası".
        var parcalar = new[] { tarih?.ToString("dd.MM.yyyy"), tip }
            .Where(p => !string.IsNullOrEmpty(p));
        return string.Join(" · ", parcalar) is { Length: > 0 } s ? s : null;
    }

    /// <summary>
    /// Used for aggregates that can be NULL; DBNull becomes 0.
    /// </summary>
    private static decimal Dec(object v) => v == DBNull.Value ? 0m : Convert.ToDecimal(v);
    /// <summary>
    /// Math.Round to two digits uses banker's rounding: 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 2);

    /// <summary>Net Kâr / Net Maliyet × 100. Maliyet sıfır veya negatifse: 0.</summary>
    private static decimal KarYuzdesi(decimal netKar, decimal netMaliyet)
        => netMaliyet <= 0 ? 0m : Math.Round(netKar / netMaliyet * 100m, 2);

    /// <summary>
    /// Blank or whitespace keys become "(Atanmamış)", which AtanmamisMi recognises when the value
    /// comes back as a filter or drill argument.
    /// </summary>
    private static string DrillAnahtari(string ham)
        => string.IsNullOrWhiteSpace(ham) ? SatisAnaliziAtanmamisAnahtar : ham;

    /// <summary>
    /// Trims the value and compares ordinally, ignoring case; null yields false.
    /// </summary>
    private static bool AtanmamisMi(string? deger)
        => string.Equals(deger?.Trim(), SatisAnaliziAtanmamisAnahtar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Satış analizi sorgusunun WHERE koşulunu ve parametrelerini kurar.
    /// </summary>
    private static (string Kosul, List<(string Ad, object Deger)> Parametreler) FiltreYuklemi(SatisAnaliziSorgu sorgu)
    {
        // Conditions are joined with AND; the parameters are returned alongside them because the
        // caller adds them to its own command.
        var kosullar = new List<string>();
        var parametreler = new List<(string Ad, object Deger)>();

        // Selected salespersons are ORed together: named ones through an IN list, and the
        // unassigned key through an empty-code test.
        if (sorgu.Plasiyerler.Count > 0)
        {
            var adlar = new List<string>();
            bool atanmamis = false;
            for (int i = 0; i < sorgu.Plasiyerler.Count; i++)
            {
                if (AtanmamisMi(sorgu.Plasiyerler[i]))
                {
                    atanmamis = true;
                }
                else
                {
                    // Names use the list index, so skipping the unassigned entry leaves gaps such
                    // as @plasiyer0 and @plasiyer2 while every name stays unique.
                    string ad = $"@plasiyer{i}";
                    adlar.Add(ad);
                    parametreler.Add((ad, sorgu.Plasiyerler[i]));
                }
            }

            var secenekler = new List<string>();
            // The Turkish_CI_AI collation makes the match case- and accent-insensitive on the
            // server.
            if (adlar.Count > 0)
                secenekler.Add("h.plasiyer COLLATE Turkish_CI_AI IN (" + string.Join(", ", adlar) + ")");
            if (atanmamis)
                secenekler.Add("h.plasiyer = ''");
            if (secenekler.Count > 0)
                kosullar.Add("(" + string.Join(" OR ", secenekler) + ")");
        }

        // A customer filter matches the base-code expression, so choosing A.B.C also selects rows
        // coded A.B.C.D. The unassigned key matches only rows with an empty customer code.
        if (!string.IsNullOrWhiteSpace(sorgu.Cari))
        {
            if (AtanmamisMi(sorgu.Cari))
            {
                kosullar.Add("h.cari_kod = ''");
            }
            else
            {
                kosullar.Add(TemelCariIfade("h.cari_kod") + " = @cariFiltre");
                parametreler.Add(("@cariFiltre", sorgu.Cari.Trim()));
            }
        }

        // Main group and brand use distinct prefixes, so their parameter names cannot clash.
        KodListesiFiltresi(kosullar, parametreler, sorgu.AnaGruplar, "s.sto_anagrup_kod", "anagrup");
        KodListesiFiltresi(kosullar, parametreler, sorgu.Markalar, "s.sto_marka_kodu", "marka");

        // A stock code filter is an exact match on the raw code; the unassigned key selects rows
        // whose code is NULL or empty.
        if (!string.IsNullOrWhiteSpace(sorgu.StokKodu))
        {
            if (AtanmamisMi(sorgu.StokKodu))
            {
                kosullar.Add("ISNULL(h.stok_kod, '') = ''");
            }
            else
            {
                kosullar.Add("h.stok_kod = @stokKodu");
                parametreler.Add(("@stokKodu", sorgu.StokKodu.Trim()));
            }
        }

        // Free text matches anywhere in the code or the stock name; the % wrapping is added here,
        // not by the caller.
        if (!string.IsNullOrWhiteSpace(sorgu.StokArama))
        {
            kosullar.Add("(h.stok_kod LIKE @stokAra OR s.sto_isim LIKE @stokAra)");
            parametreler.Add(("@stokAra", "%" + sorgu.StokArama.Trim() + "%"));
        }

        // No conditions yields an empty string, so the caller's SQL then has no WHERE at all.
        string kosul = kosullar.Count == 0
            ? string.Empty
            : "WHERE " + string.Join("\n              AND ", kosullar);
        return (kosul, parametreler);
    }

    /// <summary>
    /// Seçilen kodlar için IN koşulu ekler; "(Grupsuz)" seçimi boş kodlu satırları kapsar.
    /// </summary>
    private static void KodListesiFiltresi(
        List<string> kosullar, List<(string Ad, object Deger)> parametreler,
        IReadOnlyList<string> secilenler, string kolon, string onek)
    {
        // An empty selection adds no condition, which means every group is included.
        if (secilenler.Count == 0)
            return;

        // Blank and NULL codes both normalise to '', the value that the "(Grupsuz)" choice is
        // matched against.
        string ifade = "ISNULL(NULLIF(LTRIM(RTRIM(" + kolon + ")), ''), '')";
        var adlar = new List<string>();
        bool grupsuz = false;
        for (int i = 0; i < secilenler.Count; i++)
        {
            // The group-less key is recognised by an exact, case-sensitive comparison, unlike the
            // unassigned key.
            if (secilenler[i] == SatisAnaliziGrupsuzAnahtar)
            {
                grupsuz = true;
            }
            else
            {
                // Parameter names combine the prefix and the index, for example @anagrup0 or
                // @marka1.
                string ad = $"@{onek}{i}";
                adlar.Add(ad);
                parametreler.Add((ad, secilenler[i]));
            }
        }

        var secenekler = new List<string>();
        if (adlar.Count > 0)
            secenekler.Add(ifade + " COLLATE Turkish_CI_AI IN (" + string.Join(", ", adlar) + ")");
        if (grupsuz)
            secenekler.Add(ifade + " = ''");
        if (secenekler.Count > 0)
            kosullar.Add("(" + string.Join(" OR ", secenekler) + ")");
    }

    // Ad sıralamasında Türkçe harf kuralları (i/ı, ç, ş, ö, ü, ğ) sunucu kültüründen bağımsız uygulansın.
    private static readonly CultureInfo TurkceKultur = new("tr-TR");

    /// <summary>
    /// Grubu boş olmayan satırların toplam ciro içindeki payı (yüzde, 0.5 yukarı yuvarlanır).
    /// Toplam ciro sıfır veya negatifse 0.
    /// </summary>
    internal static int _AnaGrupMarkaOraniniHesapla(List<(string Deger, int StokSayisi, decimal Ciro)> liste)
    {
        // Example: named groups with 600 turnover and blank groups with 400 give 60. A share of
        // 62.5 rounds to 63, because midpoints round away from zero.
        var toplam = liste.Sum(x => x.Ciro);
        // Avoids division by zero and reports 0 when total turnover is not positive.
        if (toplam <= 0) return 0;
        var gruplanmis = liste.Where(x => x.Deger != "").Sum(x => x.Ciro);
        return (int)Math.Round(gruplanmis / toplam * 100m, MidpointRounding.AwayFromZero);
    }

    /// <summary>Filtre seçenekleri: stoğu ve cirosu olmayanlar atlanır, ciroya göre azalan sıralanır, boş grup "(Grupsuz)" olarak gösterilir.</summary>
    internal static IReadOnlyList<SatisAnaliziFiltreSecenegi> _FiltreSecenekleri(List<(string Deger, int StokSayisi, decimal Ciro)> liste)
        => liste
            .Where(x => x.StokSayisi > 0 || x.Ciro != 0m)
            .OrderByDescending(x => x.Ciro)
            .Select(x => new SatisAnaliziFiltreSecenegi(
                Kod: x.Deger == "" ? SatisAnaliziGrupsuzAnahtar : x.Deger,
                Ad: x.Deger == "" ? SatisAnaliziGrupsuzAnahtar : x.Deger,
                StokSayisi: x.StokSayisi))
            .ToList();

    /// <summary>
    /// Satış analizi: dönemin satışları seviyeye göre (plasiyer, cari, ürün, belge) kırılır. Ciro,
    /// satıştan müşteri iadeleri düşülmüş net tutardır; kâr yalnız maliyet kaydı olan satırlardan
    /// ve yalnız kâr görüntülenebilirken hesaplanır. Önceki dönem verilmişse aynı kırılımın cirosu
    /// satırlara eklenir. Toplamlar satır tavanından önceki tüm satırları kapsar.
    /// </summary>
    public async Task<SatisAnalizi> GetSatisAnaliziAsync(SatisAnaliziSorgu sorgu, CancellationToken ct = default)
    {
        // Unknown or missing levels fall back to plasiyer.
        string seviye = SeviyeNormalize(sorgu.Seviye);
        // A null limit uses 300; anything below 1 becomes 1, and anything above 20000 becomes
        // 20000.
        int limit = Math.Clamp(sorgu.Limit ?? SatisAnaliziVarsayilanLimit, 1, SatisAnaliziMaksLimit);
        // When false, every profit field of rows and totals is null, although cost is still
        // computed in SQL.
        bool kar = sorgu.KarGoruntulenebilir;
        // One connection serves both period reads; each read disposes its reader before returning,
        // so the second read can reuse the connection.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Reads every grouped row for the current period plus the distinct document count; nothing
        // is capped yet.
        var (ham, belgeSayisi) = await SatisAnaliziOkuAsync(conn, sorgu, seviye, sorgu.Baslangic, sorgu.Bitis, ct);

        // Belge seviyesinde anahtar dönemden döneme eşleşmez; karşılaştırma yalnız drill edilebilir seviyelerde.
        List<SatisAnaliziHamSatir>? onceki = null;
        // The comparison needs both previous dates. It reuses the same filters, level and keys,
        // and discards the previous document count.
        if (sorgu.OncekiBaslangic is { } ob && sorgu.OncekiBitis is { } oe && SeviyeDrillEdilebilir(seviye))
            (onceki, _) = await SatisAnaliziOkuAsync(conn, sorgu, seviye, ob, oe, ct);
        // Previous turnover per key, with trimmed keys compared ordinally. A key with no previous
        // sales gets 0 through GetValueOrDefault, while no comparison at all leaves the field
        // null.
        var oncekiCiro = onceki?.GroupBy(x => x.Anahtar, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.CiroKdvHaric), StringComparer.Ordinal);

        // Sorting happens before Take, so the cap keeps the first rows in the chosen order.
        // Drillable levels send the drill key, with empty keys turned into "(Atanmamış)"; the
        // belge level sends an empty key.
        var satirlar = Sirala(ham, sorgu.Siralama).Take(limit).Select(x => new SatisAnaliziSatir(
            Anahtar: SeviyeDrillEdilebilir(seviye) ? DrillAnahtari(x.Anahtar) : string.Empty,
            Etiket: EtiketDuzelt(x.Etiket, x.Anahtar, seviye),
            AltEtiket: x.AltEtiket,
            CiroKdvHaric: Round(x.CiroKdvHaric),
            CiroKdvDahil: Round(x.CiroKdvDahil),
            IadeKdvHaric: Round(x.IadeKdvHaric),
            BelgeSayisi: x.BelgeSayisi,
            SatirSayisi: x.SatirSayisi,
            MaliyetliCiro: kar ? Round(x.MaliyetliCiro) : null,
            Kar: kar ? Round(x.MaliyetliCiro - x.Maliyet) : null,
            KarYuzde: kar ? KarYuzdesi(x.MaliyetliCiro - x.Maliyet, x.Maliyet) : null,
            OncekiCiroKdvHaric: oncekiCiro is null ? null : Round(oncekiCiro.GetValueOrDefault(x.Anahtar)),
            Seri: x.Seri,
            Sira: x.Sira,
            Tarih: x.Tarih?.ToString("yyyy-MM-dd"),
            FaturaGuid: x.FaturaGuid,
            Iade: x.Iade)).ToList();

        // Totals use all uncapped rows. Profit counts only costed turnover: turnover of 1000, of
        // which 600 has a cost of 450, gives profit 150 and 33.33 percent, and the 400 without
        // cost stays in turnover only.
        decimal maliyetliCiro = ham.Sum(x => x.MaliyetliCiro), maliyet = ham.Sum(x => x.Maliyet);
        // ToplamBelgeSayisi comes from the separate distinct count, not from summing row counts,
        // because one document can fall into several rows. Kirpildi is true when the rows exceed
        // the limit.
        return new SatisAnalizi(
            Seviye: seviye,
            Baslangic: sorgu.Baslangic,
            Bitis: sorgu.Bitis,
            Plasiyerler: sorgu.Plasiyerler,
            Cari: sorgu.Cari,
            AnaGruplar: sorgu.AnaGruplar,
            Markalar: sorgu.Markalar,
            StokArama: sorgu.StokArama,
            StokKodu: sorgu.StokKodu,
            KarGoruntulenebilir: kar,
            DrillEdilebilir: SeviyeDrillEdilebilir(seviye),
            ToplamCiroKdvHaric: Round(ham.Sum(x => x.CiroKdvHaric)),
            ToplamCiroKdvDahil: Round(ham.Sum(x => x.CiroKdvDahil)),
            ToplamIadeKdvHaric: Round(ham.Sum(x => x.IadeKdvHaric)),
            ToplamBelgeSayisi: belgeSayisi,
            ToplamMaliyetliCiro: kar ? Round(maliyetliCiro) : null,
            ToplamKar: kar ? Round(maliyetliCiro - maliyet) : null,
            ToplamKarYuzde: kar ? KarYuzdesi(maliyetliCiro - maliyet, maliyet) : null,
            OncekiBaslangic: onceki is null ? null : sorgu.OncekiBaslangic,
            OncekiBitis: onceki is null ? null : sorgu.OncekiBitis,
            OncekiToplamCiroKdvHaric: onceki is null ? null : Round(onceki.Sum(x => x.CiroKdvHaric)),
            Kirpildi: ham.Count > limit,
            Satirlar: satirlar);
    }

    /// <summary>
    /// Bir dönemin satış analizi satırlarını seviyenin anahtarına göre gruplanmış okur; ikinci
    /// sonuç kümesi dönemdeki tekil belge sayısıdır (satırlarda bir belge birden çok anahtara düşebilir).
    /// </summary>
    private async Task<(List<SatisAnaliziHamSatir> Satirlar, int BelgeSayisi)> SatisAnaliziOkuAsync(
        SqlConnection conn, SatisAnaliziSorgu sorgu, string seviye, DateOnly bas, DateOnly bit, CancellationToken ct)
    {
        var ayarlar = _stokMaliyetOptions.CurrentValue;
        // The neutral predicate uses the alias x, the h0 row inside the h CTE where cost is
        // attached.
        string? notrIfade = KarNotrStok.Ifade("x.stok_kod", ayarlar.KarNotrStokKodlari, ayarlar.KarNotrStokKodOnekleri);
        DateTime? beyazEsik = BeyazEsik(ayarlar.BeyazKagitHaricGunSayisi);
        // The filter WHERE text and its parameters are built once and appear in both statements of
        // the batch.
        var (kosul, parametreler) = FiltreYuklemi(sorgu);

        // Kâr-nötr stokta maliyet satış tutarına eşittir; yakın tarihli beyaz kağıt faturaya bağlı
        // satır maliyetsiz sayılır (ciroda kalır, kâra girmez).
        string maliyet = "m.maliyet";
        // Cost is built in layers. The base is the summed logged cost of the movement, which is
        // NULL when the movement has no positive-cost log row. Neutral stock replaces it with the
        // net sale amount, which gives zero profit.
        if (notrIfade != null) maliyet = $"CASE WHEN {notrIfade} THEN x.kdv_haric ELSE {maliyet} END";
        // The outer CASE has no ELSE, so a movement linked to an invoice that meets the exclusion
        // test gets a NULL cost and counts as costless rather than as zero cost.
        if (beyazEsik.HasValue) maliyet = $"CASE WHEN {BeyazHaricYuklem("x")} THEN {maliyet} END";

        // h0 reads non-cancelled movements in [@bas, @bitSonrasi) that meet the sales or return
        // criteria. For each it computes the amount net of discounts, the tax, a document key and
        // a sign. h then attaches a cost per movement from the log through OUTER APPLY, keeping
        // movements that have no log rows.
        string cte = $@"
            WITH h0 AS (
                SELECT sth.sth_Guid AS sth_guid,
                       ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '') AS plasiyer,
                       ISNULL(LTRIM(RTRIM(sth.sth_cari_kodu)), '') AS cari_kod,
                       sth.sth_stok_kod AS stok_kod,
                       sth.sth_evrakno_seri AS seri,
                       sth.sth_evrakno_sira AS sira,
                       sth.sth_tarih AS tarih,
                       sth.sth_fat_uid AS fat_uid,
                       CAST(sth.sth_evraktip AS varchar(10)) + ':' + ISNULL(sth.sth_evrakno_seri, '') + ':'
                           + CAST(sth.sth_evrakno_sira AS varchar(20)) AS belge,
                       CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 THEN 1 ELSE 0 END AS iade,
                       -- İade satırının tutarı pozitif durur; mal içeri (sth_tip = 0) iade, dışarı iadenin iptalidir.
                       CASE WHEN ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_tip = 0 THEN -1 ELSE 1 END AS isaret,
                       sth.sth_tutar
                         - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                         - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0) AS kdv_haric,
                       ISNULL(sth.sth_vergi, 0) AS vergi
                FROM dbo.STOK_HAREKETLERI sth
                WHERE sth.sth_iptal = 0
                  AND sth.sth_tarih >= @bas AND sth.sth_tarih < @bitSonrasi
                  AND ((sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4) AND ISNULL(sth.sth_normal_iade, 0) = 0)
                    OR (ISNULL(sth.sth_normal_iade, 0) = 1 AND sth.sth_cari_kodu LIKE '120%'
                        AND sth.sth_evraktip IN (1, 3, 4, 13, 16)))
            ),
            h AS (
                SELECT x.*, {maliyet} AS maliyet
                FROM h0 x
                OUTER APPLY (SELECT SUM(lg.miktar * lg.tl_maliyeti_aninda) AS maliyet
                             FROM dbo.STOK_MALIYET_HAREKET_LOG lg
                             WHERE lg.sth_guid = x.sth_guid AND lg.tl_maliyeti_aninda > 0) m
            )";
        // The FROM part is shared by the grouped query and the count; the filter's s and c aliases
        // rely on these joins.
        string kaynak = @"
            FROM h
            LEFT JOIN dbo.STOKLAR s ON s.sto_kod = h.stok_kod
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cari_kod
            " + kosul;

        // Grouping key per level: salesperson, base customer code, stock code with NULL as '', or
        // the document key made of type, series and number.
        string anahtar = seviye switch
        {
            "cari" => TemelCariIfade("h.cari_kod"),
            "urun" => "ISNULL(h.stok_kod, '')",
            "belge" => "h.belge",
            _ => "h.plasiyer",
        };
        // Label per level; EtiketDuzelt later replaces an empty label with a placeholder or the
        // key.
        string etiket = seviye switch
        {
            "cari" => "MAX(c.cari_unvan1)",
            "urun" => "MAX(s.sto_isim)",
            "belge" => BelgeEtiketIfadesi,
            _ => "MAX(h.plasiyer)",
        };

        // A batch of two statements: the grouped rows, then the CTE repeated for one
        // distinct-document count over the same filtered rows. A sale of 1000 and an incoming
        // return of 200 give ciro 800 and iade 200, while a return cancellation adds turnover back
        // and lowers iade. maliyetli_ciro sums only lines whose cost is not NULL.
        string sql = $@"{cte}
            SELECT {anahtar} AS anahtar,
                   {etiket} AS etiket,
                   MAX(c.cari_unvan1) AS cari_unvan,
                   SUM(h.isaret * h.kdv_haric) AS ciro_haric,
                   SUM(h.isaret * (h.kdv_haric + h.vergi)) AS ciro_dahil,
                   SUM(CASE WHEN h.iade = 1 THEN -h.isaret * h.kdv_haric ELSE 0 END) AS iade_haric,
                   SUM(CASE WHEN h.maliyet IS NOT NULL THEN h.isaret * h.kdv_haric ELSE 0 END) AS maliyetli_ciro,
                   SUM(h.isaret * ISNULL(h.maliyet, 0)) AS maliyet,
                   COUNT(DISTINCT h.belge) AS belge_sayisi,
                   COUNT(*) AS satir_sayisi,
                   MIN(h.seri) AS seri,
                   MIN(h.sira) AS sira,
                   MIN(h.tarih) AS tarih,
                   MIN(CASE WHEN h.fat_uid <> '{Guid.Empty}' THEN CAST(h.fat_uid AS nvarchar(50)) END) AS fatura_guid,
                   MAX(h.iade) AS iade
            {kaynak}
            GROUP BY {anahtar};
            {cte}
            SELECT COUNT(DISTINCT h.belge) {kaynak};";

        // The timeout applies to the whole two-statement batch.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        cmd.Parameters.Add("@bas", SqlDbType.Date).Value = bas.ToDateTime(TimeOnly.MinValue);
        // The end date is sent as the next day and compared with <, so movements at any time on
        // the last day are included.
        cmd.Parameters.Add("@bitSonrasi", SqlDbType.Date).Value = bit.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // AddWithValue infers each SQL type from the value; the filter values built above are
        // strings.
        foreach (var (ad, deger) in parametreler)
            cmd.Parameters.AddWithValue(ad, deger);
        KarNotrStok.ParametreEkle(cmd, ayarlar.KarNotrStokKodlari, ayarlar.KarNotrStokKodOnekleri);
        if (beyazEsik.HasValue)
            cmd.Parameters.Add("@beyazEsik", SqlDbType.Date).Value = beyazEsik.Value;

        var satirlar = new List<SatisAnaliziHamSatir>();
        int belgeSayisi = 0;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Keys are trimmed here, so previous-period lookups and drill keys compare trimmed
            // text.
            var key = ((reader["anahtar"] as string) ?? string.Empty).Trim();
            bool belge = seviye == "belge";
            // An unrounded raw row; seri, sira, tarih and fatura_guid are taken only at the belge
            // level, where each group is a single document.
            satirlar.Add(new SatisAnaliziHamSatir(
                Anahtar: key,
                Etiket: ((reader["etiket"] as string) ?? string.Empty).Trim(),
                // Cari ve üründe kod, belgede müşteri ünvanı alt etikettir.
                AltEtiket: belge ? (reader["cari_unvan"] as string)?.Trim()
                    : seviye is "cari" or "urun" && key.Length > 0 ? key : null,
                CiroKdvHaric: reader.GetDecimalOrZero("ciro_haric"),
                CiroKdvDahil: reader.GetDecimalOrZero("ciro_dahil"),
                IadeKdvHaric: reader.GetDecimalOrZero("iade_haric"),
                MaliyetliCiro: reader.GetDecimalOrZero("maliyetli_ciro"),
                Maliyet: reader.GetDecimalOrZero("maliyet"),
                BelgeSayisi: reader.GetInt32OrZero("belge_sayisi"),
                SatirSayisi: reader.GetInt32OrZero("satir_sayisi"),
                Seri: belge ? (reader["seri"] as string)?.Trim() : null,
                Sira: belge ? reader.GetInt32OrNull("sira") : null,
                Tarih: belge && reader["tarih"] != DBNull.Value ? Convert.ToDateTime(reader["tarih"]) : null,
                FaturaGuid: belge ? reader["fatura_guid"] as string : null,
                Iade: reader.GetInt32OrZero("iade") == 1));
        }
        // The second result set holds the distinct document count; it stays 0 if the set is
        // missing or NULL.
        if (await reader.NextResultAsync(ct) && await reader.ReadAsync(ct))
            belgeSayisi = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
        return (satirlar, belgeSayisi);
    }

    /// <summary>
    /// Satış analizi filtre seçenekleri: son bir yılın satışlarından ana grup, marka ve plasiyer listeleri
    /// tek sorguda okunur. Plasiyerler kullanıcının kapsamındakilerle sınırlanır.
    /// </summary>
    public async Task<SatisAnaliziFiltreler> GetSatisAnaliziFiltreleriAsync(
        IReadOnlyList<string> kapsamPlasiyerleri, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Türkiye saatine göre bugünden bir yıl geriye.
        var bas = DateTime.UtcNow.AddHours(3).Date.AddYears(-1);

        // tur: 0 = ana grup, 1 = marka, 2 = plasiyer.
        const string sql = @"
            WITH h AS (
                SELECT sth.sth_stok_kod AS stok_kod,
                       ISNULL(NULLIF(LTRIM(RTRIM(sth.sth_plasiyer_kodu)), ''), '') AS plasiyer,
                       sth.sth_tutar
                         - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0)
                         - ISNULL(sth.sth_iskonto3, 0) - ISNULL(sth.sth_iskonto4, 0)
                         - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0) AS kdv_haric
                FROM dbo.STOK_HAREKETLERI sth
                WHERE sth.sth_iptal = 0
                  AND sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4)
                  AND ISNULL(sth.sth_normal_iade, 0) = 0
                  AND sth.sth_tarih >= @bas
            )
            SELECT ISNULL(NULLIF(LTRIM(RTRIM(s.sto_anagrup_kod)), ''), '') AS deger,
                   COUNT(DISTINCT h.stok_kod) AS stok_sayisi,
                   SUM(h.kdv_haric)           AS ciro,
                   0                          AS tur
            FROM h LEFT JOIN dbo.STOKLAR s ON s.sto_kod = h.stok_kod
            GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(s.sto_anagrup_kod)), ''), '')

            UNION ALL

            SELECT ISNULL(NULLIF(LTRIM(RTRIM(s.sto_marka_kodu)), ''), '') AS deger,
                   COUNT(DISTINCT h.stok_kod) AS stok_sayisi,
                   SUM(h.kdv_haric)           AS ciro,
                   1                          AS tur
            FROM h LEFT JOIN dbo.STOKLAR s ON s.sto_kod = h.stok_kod
            GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(s.sto_marka_kodu)), ''), '')

            UNION ALL

            SELECT h.plasiyer AS deger, 0 AS stok_sayisi, SUM(h.kdv_haric) AS ciro, 2 AS tur
            FROM h
            GROUP BY h.plasiyer
            OPTION (RECOMPILE);";

        // The same one-year start applies to all three branches through the shared CTE.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        // AddWithValue with a DateTime sends a datetime parameter at midnight of the start date.
        cmd.Parameters.AddWithValue("@bas", bas);

        // Buckets for the three branches of the UNION, told apart by the tur column.
        var anaGruplar = new List<(string Deger, int StokSayisi, decimal Ciro)>();
        var markalar = new List<(string Deger, int StokSayisi, decimal Ciro)>();
        var plasiyerler = new List<(string Deger, decimal Ciro)>();

        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // A DBNull value becomes an empty string through ToString.
                var deger = reader["deger"]?.ToString() ?? "";
                var stokSayisi = reader.GetInt32OrZero("stok_sayisi");
                var ciro = reader.GetDecimalOrZero("ciro");
                // Main groups and brands keep blank values, which later become the "(Grupsuz)"
                // option; blank salespersons are dropped.
                switch (reader.GetInt32OrZero("tur"))
                {
                    case 0: anaGruplar.Add((deger, stokSayisi, ciro)); break;
                    case 1: markalar.Add((deger, stokSayisi, ciro)); break;
                    default: if (!string.IsNullOrWhiteSpace(deger)) plasiyerler.Add((deger, ciro)); break;
                }
            }
        }

        // Kapsam verilmişse yalnızca kapsamdaki plasiyerler listelenir (ciroya göre azalan).
        var plasiyerAdlari = plasiyerler
            .OrderByDescending(x => x.Ciro)
            .Select(x => x.Deger)
            .Where(ad => kapsamPlasiyerleri.Count == 0
                || kapsamPlasiyerleri.Any(k => string.Equals(k, ad, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Dönemde satışı olmayan kapsam plasiyerleri de listenin sonuna eklenir.
        foreach (var k in kapsamPlasiyerleri)
            if (!plasiyerAdlari.Any(a => string.Equals(a, k, StringComparison.OrdinalIgnoreCase)))
                plasiyerAdlari.Add(k);

        // With scope P1 and P2 and sales for p1 and P3, the list is p1, in sales order and
        // spelling, then P2 appended. An empty scope lists every salesperson with sales. The two
        // ratios give the turnover share carrying a non-empty main group or brand.
        return new SatisAnaliziFiltreler(
            Plasiyerler: plasiyerAdlari,
            AnaGruplar: _FiltreSecenekleri(anaGruplar),
            Markalar: _FiltreSecenekleri(markalar),
            AnaGrupMarkaOrani: _AnaGrupMarkaOraniniHesapla(anaGruplar),
            MarkaOrani: _AnaGrupMarkaOraniniHesapla(markalar));
    }

    /// <summary>Satırları seçilen ölçüte göre sıralar; varsayılan KDV hariç ciroya göre azalan.</summary>
    private static IEnumerable<SatisAnaliziHamSatir> Sirala(List<SatisAnaliziHamSatir> ham, string? siralama)
        => (siralama?.Trim().ToLowerInvariant()) switch
        {
            "kar" => ham.OrderByDescending(x => x.MaliyetliCiro - x.Maliyet),
            "ad" => ham.OrderBy(x => x.Etiket, StringComparer.Create(TurkceKultur, ignoreCase: true)),
            "belge" => ham.OrderByDescending(x => x.BelgeSayisi),
            "tarih" => ham.OrderByDescending(x => x.Tarih ?? DateTime.MinValue),
            _ => ham.OrderByDescending(x => x.CiroKdvHaric),
        };

    /// <summary>
    /// Ignores case and surrounding whitespace; null or unknown values mean plasiyer.
    /// </summary>
    private static string SeviyeNormalize(string? seviye) => (seviye?.Trim().ToLowerInvariant()) switch
    {
        "cari" => "cari",
        "urun" => "urun",
        "belge" => "belge",
        _ => "plasiyer",
    };

    /// <summary>Belge seviyesi drill'in son katmanıdır: bu seviyede satırdan ileri gidilecek bir seviye yoktur.</summary>
    private static bool SeviyeDrillEdilebilir(string seviye) => seviye != "belge";

    /// <summary>Boş etiketin gösterilecek adı: plasiyerde "(Plasiyer atanmamış)", caride "(Cari yok)", üründe "(Stok yok)"; anahtar varsa anahtar.</summary>
    private static string EtiketDuzelt(string etiket, string anahtar, string seviye)
        => !string.IsNullOrWhiteSpace(etiket) ? etiket : seviye switch
        {
            "plasiyer" => "(Plasiyer atanmamış)",
            "cari" => string.IsNullOrWhiteSpace(anahtar) ? "(Cari yok)" : anahtar,
            "urun" => string.IsNullOrWhiteSpace(anahtar) ? "(Stok yok)" : anahtar,
            _ => anahtar,
        };

    /// <summary>
    /// The unrounded per-key result of one period read; rounding, labels and profit visibility are
    /// applied when it is mapped to SatisAnaliziSatir.
    /// </summary>
    private sealed record SatisAnaliziHamSatir(
        string Anahtar,
        string Etiket,
        string? AltEtiket,
        decimal CiroKdvHaric,
        decimal CiroKdvDahil,
        decimal IadeKdvHaric,
        decimal MaliyetliCiro,
        decimal Maliyet,
        int BelgeSayisi,
        int SatirSayisi,
        string? Seri,
        int? Sira,
        DateTime? Tarih,
        string? FaturaGuid,
        bool Iade);
}
