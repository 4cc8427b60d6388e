/*
 * Reads firms (current accounts), their balances, responsibility centers and movement lists from
 * SQL Server tables and maps the rows to DTOs for the API. Each public method gets its own opened
 * connection from the shared factory, runs one command, reads all rows and disposes everything
 * before returning. No state besides the factory is shared and no call order is needed. Every
 * balance is the sum of debit-type (cha_tip 0) amounts times cha_d_kur minus the same sum for
 * credit-type (1) rows. The center totals label blank center codes "Tanımsız", and the movement
 * query accepts that label back as a filter that selects blank-center rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Firma;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    /// <summary>
    /// Holds no state besides the connection factory, so one instance can serve calls one after
    /// another.
    /// </summary>
    public class FirmaRepository : IFirmaRepository
    {
        /// <summary>
        /// Source of a new, already opened connection on every call; the methods never keep or
        /// reuse a connection.
        /// </summary>
        private readonly SqlConnectionFactory _connectionFactory;

        public FirmaRepository(SqlConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public async Task<IReadOnlyList<FirmaDto>> GetFirmalarAsync(int kullaniciId)
        {
            // await using disposes reader, command and connection in reverse order when the method
            // ends, including on exceptions.
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            // The user's temsilci_kodu is a comma-separated list that is split, trimmed and
            // stripped of empty parts; Turkish_CI_AI makes the match case- and accent-insensitive.
            // An inactive or unknown user yields an empty CTE and so no firms. LEFT JOIN keeps
            // firms without movements, whose balance ISNULL turns into 0. Example: a debit of 100
            // at rate 1 and a credit of 30 at rate 2 give 100 - 60 = 40.
            await using var cmd = new SqlCommand(@"
            WITH KullaniciPlasiyerleri AS (
                SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI AS plasiyer_kodu
                FROM APP_KULLANICILAR k
                CROSS APPLY STRING_SPLIT(k.temsilci_kodu, ',') s
                WHERE k.id = @kullaniciId AND k.aktif = 1 AND LTRIM(RTRIM(s.value)) <> ''
            )
            SELECT
                c.cari_kod,
                c.cari_unvan1,
                LTRIM(RTRIM(c.cari_temsilci_kodu)) AS plasiyer_adi,
                ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) -
                ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS bakiye
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
            WHERE c.cari_kod LIKE '120.20.0001%'
              AND c.cari_iptal = 0 AND c.cari_hidden = 0
              AND LTRIM(RTRIM(c.cari_temsilci_kodu)) COLLATE Turkish_CI_AI IN (
                    SELECT plasiyer_kodu FROM KullaniciPlasiyerleri)
            GROUP BY c.cari_kod, c.cari_unvan1, c.cari_temsilci_kodu
            ORDER BY c.cari_temsilci_kodu, c.cari_unvan1", conn);
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<FirmaDto>();
            while (await reader.ReadAsync())
            {
                // The IN filter only admits firms with a matching, non-null representative code,
                // so plasiyer_adi is filled here; a database NULL would otherwise become an empty
                // string through DBNull.ToString.
                list.Add(new FirmaDto
                {
                    CariKod = reader["cari_kod"]?.ToString(),
                    Unvan = reader["cari_unvan1"]?.ToString(),
                    PlasiyerAdi = reader["plasiyer_adi"]?.ToString(),
                    Bakiye = reader.GetDecimalOrZero("bakiye")
                });
            }
            // Order is by representative code, then by firm title, as set in the SQL.
            return list;
        }

        public async Task<string?> GetKullaniciRolAsync(int kullaniciId)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            // Matches only an active user; an inactive one is treated the same as a missing one.
            await using var cmd = new SqlCommand(@"
            SELECT rol FROM APP_KULLANICILAR
            WHERE id = @kullaniciId AND aktif = 1", conn);
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            // ExecuteScalarAsync yields null when no row matches and DBNull when the row's rol is
            // NULL; both cases are mapped to null below.
            var value = await cmd.ExecuteScalarAsync();
            return value == DBNull.Value ? null : value?.ToString();
        }

        /// <summary>
        /// APP_KULLANICILAR'daki plasiyer kısıtlaması (WHERE IN temsilci_kodu)
        /// OLMADAN, tüm 120.20.0001* prefix'li firmaları getirir. Bkz. GetFirmalarAsync.
        /// </summary>
        public async Task<IReadOnlyList<FirmaDto>> GetTumFirmalarAsync()
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            // Same balance query as GetFirmalarAsync without the user CTE, so it takes no
            // parameters and firms with an empty or NULL representative code are included too.
            await using var cmd = new SqlCommand(@"
            SELECT
                c.cari_kod,
                c.cari_unvan1,
                LTRIM(RTRIM(c.cari_temsilci_kodu)) AS plasiyer_adi,
                ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) -
                ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END), 0) AS bakiye
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h ON h.cha_kod = c.cari_kod AND h.cha_iptal = 0
            WHERE c.cari_kod LIKE N'120.20.0001%'
              AND c.cari_iptal = 0 AND c.cari_hidden = 0
            GROUP BY c.cari_kod, c.cari_unvan1, c.cari_temsilci_kodu
            ORDER BY c.cari_temsilci_kodu, c.cari_unvan1", conn);

            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<FirmaDto>();
            while (await reader.ReadAsync())
            {
                list.Add(new FirmaDto
                {
                    CariKod = reader["cari_kod"]?.ToString(),
                    Unvan = reader["cari_unvan1"]?.ToString(),
                    PlasiyerAdi = reader["plasiyer_adi"] == DBNull.Value ? null : reader["plasiyer_adi"]?.ToString(),
                    Bakiye = reader.GetDecimalOrZero("bakiye")
                });
            }
            return list;
        }

        // Cari hesap hareketlerini sorumluluk merkezi kodlarına göre gruplar; @hareketsizDahil=1 iken
        // SORUMLULUK_MERKEZLERI kartında olup hiçbir GR hesabında hareketi olmayanlar ise bakiye 0 + hareketsiz=1 ile listeye eklenir.
        // cha_srmrkkodu BOŞ olan hareketler "Tanımsız" adıyla bucket'lanır;
        // hiç boş hareketi olmayan firmanın sorumluluk merkezi listesi etkilenmez.
        // hareketsiz=0 (gerçek hareketi olan) her zaman hareketsiz=1'lerden önce gelir; iki grup
        // kendi içinde srmrk_kodu'na göre sıralanır.
        private const string SorumlulukMerkezleriSql = @"
        ;WITH hareketli AS (
            SELECT
                CASE WHEN ISNULL(cha_srmrkkodu, '') = '' THEN N'Tanımsız' ELSE cha_srmrkkodu END AS srmrk_kodu,
                ISNULL(SUM(CASE WHEN cha_tip = 0 THEN cha_meblag * cha_d_kur ELSE 0 END), 0) AS borc,
                ISNULL(SUM(CASE WHEN cha_tip = 1 THEN cha_meblag * cha_d_kur ELSE 0 END), 0) AS alacak
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_kod = @cariKod AND cha_iptal = 0
            GROUP BY CASE WHEN ISNULL(cha_srmrkkodu, '') = '' THEN N'Tanımsız' ELSE cha_srmrkkodu END
        ), grHareket AS (
            -- GLOBAL hareketlilik: merkez HERHANGİ bir GR hesabında görülmüş mü. Eşitlik sargable
            -- kalsın diye LTRIM/RTRIM YOK (SQL Server '=' karşılaştırmasında sondaki boşluğu yok sayar).
            SELECT h.cha_srmrkkodu AS srmrk
            FROM dbo.CARI_HESAP_HAREKETLERI h
            JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
            WHERE c.cari_kod LIKE '120.20.0001%'
              AND c.cari_iptal = 0 AND c.cari_hidden = 0 AND h.cha_iptal = 0
              AND ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), '') <> ''
            GROUP BY h.cha_srmrkkodu
        ), kart AS (
            SELECT LTRIM(RTRIM(s.som_kod)) AS srmrk_kodu
            FROM dbo.SORUMLULUK_MERKEZLERI s
            WHERE s.som_iptal = 0
              AND ISNULL(s.som_hidden, 0) = 0
              AND ISNULL(LTRIM(RTRIM(s.som_kod)), '') <> ''
              AND @cariKod LIKE '120.20.0001%'
              AND @hareketsizDahil = 1
        )
        SELECT srmrk_kodu, borc, alacak, borc - alacak AS bakiye, 0 AS hareketsiz
        FROM hareketli
        UNION ALL
        SELECT k.srmrk_kodu, 0, 0, 0, 1
        FROM kart k
        LEFT JOIN grHareket gh ON gh.srmrk = k.srmrk_kodu
        WHERE gh.srmrk IS NULL
        ORDER BY hareketsiz, srmrk_kodu";

        /// <summary>
        /// Each row carries totals for one center of the firm, plus zero rows for unused card
        /// centers when hareketsizDahil is true. Example: the card lists A, B and C, and only A
        /// appears on any GR account's movements; the call then adds B and C with zero amounts and
        /// Hareketsiz true after the real rows.
        /// </summary>
        public async Task<IReadOnlyList<SorumlulukMerkeziDto>> GetSorumlulukMerkezleriAsync(string cariKod, bool hareketsizDahil = false)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            await using var cmd = new SqlCommand(SorumlulukMerkezleriSql, conn);
            cmd.Parameters.AddWithValue("@cariKod", cariKod);
            // The SQL compares @hareketsizDahil to 1, so the flag goes in as 1 or 0.
            cmd.Parameters.AddWithValue("@hareketsizDahil", hareketsizDahil ? 1 : 0);

            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<SorumlulukMerkeziDto>();
            while (await reader.ReadAsync())
            {
                // Hareketsiz is true only for rows coming from the card branch of the UNION, which
                // is the only branch that selects 1.
                list.Add(new SorumlulukMerkeziDto
                {
                    SrmrkKodu = reader["srmrk_kodu"]?.ToString(),
                    Borc = reader.GetDecimalOrZero("borc"),
                    Alacak = reader.GetDecimalOrZero("alacak"),
                    Bakiye = reader.GetDecimalOrZero("bakiye"),
                    Hareketsiz = reader["hareketsiz"] != DBNull.Value && Convert.ToInt32(reader["hareketsiz"]) == 1
                });
            }
            return list;
        }

        // Firmanın hareketlerini, verilirse sorumluluk merkezi koduna göre süzerek ve
        // en fazla limit (varsayılan 2000) kayıt olacak şekilde yürüyen bakiye ile listeler.
        public async Task<IReadOnlyList<SorumlulukMerkeziHareketDto>> GetSorumlulukMerkeziHareketleriAsync(string cariKod, string? srmrkKodu, int? limit)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // A missing limit means 2000 rows; zero or a negative value leaves out TOP, so all
            // matching rows are returned.
            var take = limit.GetValueOrDefault(2000);
            // Only the integer take is put into the SQL text; the firm code and the center code go
            // in as parameters.
            var topClause = take > 0 ? $"TOP {take}" : "";
            var srmrkFilter = "";
            if (!string.IsNullOrEmpty(srmrkKodu))
            {
                // "Tanımsız" is the label the center totals give to blank codes, so it is turned
                // into a blank-code test instead of an equality match.
                if (srmrkKodu == "Tanımsız")
                {
                    // sorumlulukMerkezleri'ndeki "Tanımsız" bucket'ı: hiç cha_srmrkkodu'su olmayan hareketler
                    srmrkFilter = " AND (ISNULL(cha.cha_srmrkkodu, '') = '')";
                }
                else
                {
                    // Compares the stored code without trimming. SQL Server's '=' ignores trailing
                    // spaces, so a code with trailing blanks still matches.
                    srmrkFilter = " AND cha.cha_srmrkkodu = @srmrkKodu";
                }
            }

            // The filter goes into the WHERE clause, before GROUP BY. A document with lines in
            // several centers therefore sums only the lines of the selected center.
            await using var cmd = new SqlCommand(SorumlulukMerkeziHareketSql(topClause, srmrkFilter), conn);
            cmd.Parameters.AddWithValue("@cariKod", cariKod);
            // @srmrkKodu must be added exactly when the filter text mentions it, or the command
            // fails on an undeclared variable.
            if (!string.IsNullOrEmpty(srmrkKodu) && srmrkKodu != "Tanımsız")
            {
                cmd.Parameters.AddWithValue("@srmrkKodu", srmrkKodu);
            }

            await using var reader = await cmd.ExecuteReaderAsync();
            var list = new List<SorumlulukMerkeziHareketDto>();
            // Rows arrive newest first, so the running balance is rebuilt afterwards from the
            // oldest row forwards. It also covers only the rows returned under TOP. Example: a debit of 100
            // then a credit of 40 give Bakiye 100, then 60.
            while (await reader.ReadAsync())
            {
                // cha_meblag already holds the grouped amount multiplied by the rate, so no
                // conversion is done here.
                var meblag = reader.GetDecimalOrZero("cha_meblag");
                var tip = reader.GetInt32OrZero("cha_tip");
                // Only tip 0 counts as debit and tip 1 as credit; any other tip leaves both at
                // zero and does not move the running balance.
                var bu_borc = tip == 0 ? meblag : 0;
                var bu_alacak = tip == 1 ? meblag : 0;

                // Tarih, EvrakTip and Sira are passed on as raw column objects. FaturaGuid and
                // Cinsi come back null for document types the SQL excludes, and the e-document
                // flag can be null when the column is not filled.
                list.Add(new SorumlulukMerkeziHareketDto
                {
                    Guid = reader["cha_Guid"].ToString()!,
                    Tarih = reader["cha_tarihi"],
                    EvrakTip = reader["cha_evrak_tip"],
                    Seri = reader["cha_evrakno_seri"]?.ToString(),
                    Sira = reader["cha_evrakno_sira"],
                    BelgeNo = reader["cha_belge_no"]?.ToString(),
                    BelgeTarihi = reader["cha_belge_tarih"] != DBNull.Value ? Convert.ToDateTime(reader["cha_belge_tarih"]) : null,
                    Aciklama = reader["cha_aciklama"]?.ToString(),
                    SrmrkKodu = reader["cha_srmrkkodu"]?.ToString(),
                    Borc = bu_borc,
                    Alacak = bu_alacak,
                    Tip = tip,
                    FaturaGuid = reader.GetStringOrNull("faturaGuid"),
                    Cinsi = reader.GetInt32OrNull("cha_cinsi"),
                    EBelgeGonderildi = EBelgeGonderildiOku(reader["mikroSpecial1"])
                });
            }
            // The compound assignment both advances yuruyen and gives the new total stored in
            // Bakiye; with replaces each record with a copy that holds the balance.
            decimal yuruyen = 0;
            for (var i = list.Count - 1; i >= 0; i--)
                list[i] = list[i] with { Bakiye = yuruyen += list[i].Borc - list[i].Alacak };
            return list;
        }

        /// <summary>
        /// mikroSpecial1 değeri boşluklardan arındırılmış hâliyle 'EFR' ise true, değilse false;
        /// değer yoksa null döner.
        /// </summary>
        internal static bool? EBelgeGonderildiOku(object? mikroSpecial1)
            => mikroSpecial1 != null && mikroSpecial1 != DBNull.Value
                ? mikroSpecial1.ToString()?.Trim() == "EFR"
                : null;

        /// <summary>
        /// Collapses a document's lines into one row per firm, document type, series, sequence,
        /// receipt number and tip, summing amount times rate and taking the earliest GUID, date and
        /// description. The center is the smallest code in the group, with blank turned into
        /// "Tanımsız". Both arguments are spliced in as text, so only fragments built like those
        /// above should be passed. Rows come newest first by the group's earliest date.
        /// </summary>
        internal static string SorumlulukMerkeziHareketSql(string topClause, string srmrkFilter) => $@"
            SELECT {topClause}
                MIN(cha.cha_Guid)        AS cha_Guid,
                MIN(cha.cha_tarihi)      AS cha_tarihi,
                cha.cha_evrak_tip,
                cha.cha_evrakno_seri,
                cha.cha_evrakno_sira,
                cha.cha_belge_no,
                MIN(cha.cha_aciklama)    AS cha_aciklama,
                MIN(cha.cha_belge_tarih) AS cha_belge_tarih,
                CASE WHEN ISNULL(MIN(cha.cha_srmrkkodu), '') = '' THEN N'Tanımsız' ELSE MIN(cha.cha_srmrkkodu) END AS cha_srmrkkodu,
                SUM(cha.cha_meblag * cha.cha_d_kur) AS cha_meblag,
                cha.cha_tip,
                -- faturaGuid: sadece fatura tipi evraklarda dolu gelir.
                -- 34 = Havale/EFT, 74 = Tahsilat, çek/senet vb. tiplerde kesinlikle NULL döner.
                CASE WHEN cha.cha_evrak_tip IN (0, 1, 57, 61, 63)
                    THEN MIN(cha.cha_Guid)
                    ELSE NULL
                END AS faturaGuid,
                -- cha_cinsi yalnız fatura tiplerinde içerik türüdür (15 = fiyat farkı);
                -- diğer tiplerde ödeme türü olduğundan NULL döneriz. Bkz. CariHareketDto.Cinsi.
                CASE WHEN cha.cha_evrak_tip IN (0, 63)
                    THEN MIN(cha.cha_cinsi)
                    ELSE NULL
                END AS cha_cinsi,
                -- mikroSpecial1='EFR' ise fatura e-fatura/e-arşiv sistemine iletilmiş demektir.
                -- Kural CariRepository.GetHareketlerAsync ile AYNI (cari föyü ↔ GR föyü aynı faturada
                -- ayrışmasın): yalnız son 30 gün içindeki SATIŞ faturaları (63) için dolar, diğer
                -- her şeyde NULL döner. İstemci NULL'ı 'bilinmiyor' sayar ve TASLAK rozeti çizmez.
                CASE WHEN cha.cha_evrak_tip = 63
                          AND MIN(cha.cha_tarihi) >= DATEADD(day, -30, CAST(GETDATE() AS date))
                    THEN MAX(cha.cha_MikroSpecial1)
                    ELSE NULL
                END AS mikroSpecial1
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_kod = @cariKod AND cha.cha_iptal = 0{srmrkFilter}
            GROUP BY
                cha.cha_kod,
                cha.cha_evrak_tip,
                cha.cha_evrakno_seri,
                cha.cha_evrakno_sira,
                cha.cha_belge_no,
                cha.cha_tip
            ORDER BY MIN(cha.cha_tarihi) DESC";
    }
}
