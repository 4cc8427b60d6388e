/*
 * Reads rows of dbo.ODEME_EMIRLERI and turns them into CekSenetDto lists, a count-and-total
 * summary, or an existence check. The portfolio and exits queries are built from the shared
 * SelectColumns and JoinClause constants. The portfolio query also appends TeslimColumn and
 * TeslimApply. FirmaCekleriSql is a standalone query that returns the same column aliases, so all
 * three lists can be mapped by ExecuteAsync. Each public method opens its own connection from the
 * factory and disposes it when it returns, and ExecuteAsync must be told whether the delivery
 * columns were selected.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.CekSenet;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    /// <summary>
    /// Every query in this class is a SELECT, so it reads the database but never changes it.
    /// </summary>
    public class CekSenetRepository : ICekSenetRepository
    {
        /// <summary>
        /// The only field. No connection is kept between calls, because each method asks the
        /// factory for a new, already opened connection.
        /// </summary>
        private readonly SqlConnectionFactory _connectionFactory;

        public CekSenetRepository(SqlConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// The column list has no leading SELECT and no trailing comma, so TeslimColumn, which
        /// starts with a comma, can be appended directly. The neredeUnvan CASE uses the customer
        /// title when the cins value is 0 and the account plan name when it is 2 or 4; any other
        /// cins value gives NULL. ExecuteAsync reads these exact aliases.
        /// </summary>
        private const string SelectColumns = @"
        sck.sck_Guid,
        sck.sck_tip,
        sck.sck_sonpoz,
        sck.sck_refno,
        sck.sck_no,
        sck.sck_borclu,
        sck.sck_tutar,
        sck.sck_vade,
        sck.sck_duzen_tarih,
        sck.sck_son_hareket_tarihi,
        sck.sck_sahip_cari_kodu,
        ch_sahip.cari_unvan1                                AS sahipUnvan,
        sck.sck_nerede_cari_kodu,
        CASE
            WHEN sck.sck_nerede_cari_cins = 0 THEN ch_nerede.cari_unvan1
            WHEN sck.sck_nerede_cari_cins IN (2, 4) THEN mhp_nerede.muh_hesap_isim1
            ELSE NULL
        END                                                 AS neredeUnvan,
        mk.cha_evrak_tip                                    AS kaynakEvrakTip,
        mk.cha_evrakno_seri                                 AS kaynakSeri,
        mk.cha_evrakno_sira                                 AS kaynakSira,
        td.cha_evrak_tip                                    AS tediyeEvrakTip,
        td.cha_evrakno_seri                                 AS tediyeSeri,
        td.cha_evrakno_sira                                 AS tediyeSira";

        // Yalnız portföy sorgusunda TeslimApply ile birlikte kullanılır.
        private const string TeslimColumn = @",
        ISNULL(tb.bulundu, 0)                               AS teslimBekliyor,
        tb.olusturan_adi                                    AS teslimBekleyenAdi";

        /// <summary>
        /// Both location joins repeat the cins test from the CASE in SelectColumns, so at most one
        /// of them matches a row. The OUTER APPLY blocks keep rows that have no matching movement,
        /// and those rows get NULL document coordinates.
        /// </summary>
        private const string JoinClause = @"
        FROM dbo.ODEME_EMIRLERI sck
        LEFT JOIN dbo.CARI_HESAPLAR ch_sahip
            ON ch_sahip.cari_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.CARI_HESAPLAR ch_nerede
            ON sck.sck_nerede_cari_cins = 0
           AND ch_nerede.cari_kod = sck.sck_nerede_cari_kodu
        LEFT JOIN dbo.MUHASEBE_HESAP_PLANI mhp_nerede
            ON sck.sck_nerede_cari_cins IN (2, 4)
           AND mhp_nerede.muh_hesap_kod = sck.sck_nerede_cari_kodu
        OUTER APPLY (
            -- Çek/senedi sahip carinin ekstresindeki giriş evrakına bağla: aynı referans
            -- (cha_trefno = sck_refno) ve aynı cari. Birden çok hareket varsa (giriş + iade)
            -- en eski = giriş makbuzu/bordrosu seçilir. İstemci bu koordinatla satırı vurgular.
            SELECT TOP 1 cha.cha_evrak_tip, cha.cha_evrakno_seri, cha.cha_evrakno_sira
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_trefno = sck.sck_refno
              AND cha.cha_kod = sck.sck_sahip_cari_kodu
              AND cha.cha_iptal = 0
            ORDER BY cha.cha_tarihi ASC
        ) mk
        OUTER APPLY (
            -- Ciro edilmiş (sonpoz = 1) evrakı, ciro edildiği carinin ekstresindeki tediye evrakına
            -- bağla: aynı referans VE nerede-cari (trefno tek başına anahtar değil, iptalde geri
            -- döner). Sahip cariyle aynıysa (evrak aynı cariye geri ciro) tahsilat satırıyla çakışır,
            -- elenir. Birden çok ciro varsa en yenisi = şu anki sahibe verilen. Portföy sorgusunda
            -- sonpoz = 0 olduğundan startup filter ile hiç çalışmaz.
            SELECT TOP 1 cha.cha_evrak_tip, cha.cha_evrakno_seri, cha.cha_evrakno_sira
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE sck.sck_sonpoz = 1
              AND sck.sck_nerede_cari_cins = 0
              AND sck.sck_refno <> N''
              AND cha.cha_trefno = sck.sck_refno
              AND cha.cha_kod = sck.sck_nerede_cari_kodu
              AND cha.cha_kod <> sck.sck_sahip_cari_kodu
              AND cha.cha_iptal = 0
            ORDER BY cha.cha_tarihi DESC
        ) td";

        // Teslim durumu: aynı referanslı (cha_trefno = sck_refno), iptal edilmemiş cari harekete bağlı,
        // kesilmiş (KESILDI), teslimi beklenen (BEKLIYOR) ve kapatılmamış bir makbuz (makbuz_tip 1/2)
        // varsa bulundu = 1 ve makbuzu oluşturanın adı döner.
        private const string TeslimApply = @"
        OUTER APPLY (
            SELECT TOP 1 CAST(1 AS bit) AS bulundu, m.olusturan_adi
            FROM dbo.CARI_HESAP_HAREKETLERI c_tm
            JOIN dbo.APP_TAHSILAT_MAKBUZ m
              ON m.cha_guid = c_tm.cha_Guid
            WHERE c_tm.cha_trefno = sck.sck_refno
              AND c_tm.cha_iptal = 0
              AND sck.sck_refno <> N''
              AND m.durum = N'KESILDI'
              AND m.teslim_durumu = N'BEKLIYOR'
              AND m.kapatma_id IS NULL
              AND m.makbuz_tip IN (1, 2)
        ) tb";

        // sck_tip = 2 kayıtları: iptal edilmemiş, sonpoz 4/10 dışında ve kalan tutarı (sck_tutar - sck_odenen) sıfırdan büyük olanlar.
        internal const string FirmaCekleriSql = @"
        SELECT
            sck.sck_Guid,
            sck.sck_tip,
            sck.sck_sonpoz,
            sck.sck_refno,
            sck.sck_no,
            sck.sck_borclu,
            sck.sck_tutar - ISNULL(sck.sck_odenen, 0)           AS sck_tutar,
            sck.sck_vade,
            sck.sck_duzen_tarih,
            sck.sck_son_hareket_tarihi,
            CASE WHEN sck.sck_nerede_cari_cins = 0
                 THEN sck.sck_nerede_cari_kodu END              AS sck_sahip_cari_kodu,
            ch_verilen.cari_unvan1                              AS sahipUnvan,
            sck.sck_sahip_cari_kodu                             AS sck_nerede_cari_kodu,
            CASE sck.sck_sahip_cari_cins
                WHEN 2 THEN COALESCE(bn.ban_ismi, mhp.muh_hesap_isim1)
                WHEN 4 THEN COALESCE(ks.kas_isim, mhp.muh_hesap_isim1)
            END                                                 AS neredeUnvan,
            mk.cha_evrak_tip                                    AS kaynakEvrakTip,
            mk.cha_evrakno_seri                                 AS kaynakSeri,
            mk.cha_evrakno_sira                                 AS kaynakSira,
            -- Kaynak zaten tediye; ayrı bir tediye koordinatı yok (ortak okuyucu kolonları bekler).
            CAST(NULL AS int)                                   AS tediyeEvrakTip,
            CAST(NULL AS nvarchar(20))                          AS tediyeSeri,
            CAST(NULL AS int)                                   AS tediyeSira
        FROM dbo.ODEME_EMIRLERI sck
        LEFT JOIN dbo.CARI_HESAPLAR ch_verilen
            ON sck.sck_nerede_cari_cins = 0
           AND ch_verilen.cari_kod = sck.sck_nerede_cari_kodu
        LEFT JOIN dbo.BANKALAR bn
            ON sck.sck_sahip_cari_cins = 2
           AND bn.ban_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.KASALAR ks
            ON sck.sck_sahip_cari_cins = 4
           AND ks.kas_kod = sck.sck_sahip_cari_kodu
        LEFT JOIN dbo.MUHASEBE_HESAP_PLANI mhp
            ON sck.sck_sahip_cari_cins IN (2, 4)
           AND mhp.muh_hesap_kod = sck.sck_sahip_cari_kodu
        OUTER APPLY (
            SELECT TOP 1 cha.cha_evrak_tip, cha.cha_evrakno_seri, cha.cha_evrakno_sira
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_trefno = sck.sck_refno
              AND sck.sck_nerede_cari_cins = 0
              AND cha.cha_kod = sck.sck_nerede_cari_kodu
              AND cha.cha_iptal = 0
            ORDER BY cha.cha_tarihi ASC
        ) mk
        WHERE sck.sck_iptal = 0
          AND sck.sck_tip = 2
          AND sck.sck_sonpoz NOT IN (4, 10)
          AND sck.sck_tutar - ISNULL(sck.sck_odenen, 0) > 0
        ORDER BY sck.sck_vade ASC, sck.sck_tutar DESC";

        // Verilen GUID ile iptal edilmemiş bir kayıt var mı?
        internal const string CekVarMiSql = @"SELECT TOP 1 1 FROM dbo.ODEME_EMIRLERI WHERE sck_Guid = @guid AND sck_iptal = 0";

        /// <summary>
        /// Portföy sorgusunun vade koşulu.
        /// false: yalnız vadesi bugün ve sonrası olan kayıtlar.
        /// true: 1900/01/01 sentinel'i hariç her kayıt.
        /// </summary>
        internal static string PortfoyVadeKosulu(bool vadesiGecenlerDahil)
        {
            // With false, the condition compares against today's date cast to midnight, so a row
            // due earlier today is still included. With true, any due date after 1900-01-01
            // passes, which brings in overdue rows. These two fixed strings are the only text that
            // reaches the interpolated SQL in GetPortfoyAsync.
            if (!vadesiGecenlerDahil)
                return "sck.sck_vade >= CAST(GETDATE() AS date)"; // yalnız vadesi gelmemiş; saat=00:00
            // 1900/01/01 truncate sentinel'i ayır; diğer her kayıt
            return "sck.sck_vade > '19000101'";
        }

        /// <summary>
        /// The portfolio holds active rows of sck_tip 0 or 1 with sck_sonpoz 0. It is the only list
        /// that carries the delivery-pending flag.
        /// </summary>
        public async Task<IReadOnlyList<CekSenetDto>> GetPortfoyAsync(bool vadesiGecenlerDahil = false, CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            var vadeKosulu = PortfoyVadeKosulu(vadesiGecenlerDahil);
            // The order of the pieces matters. TeslimColumn must follow SelectColumns directly,
            // and TeslimApply must come after JoinClause because it refers to sck and must sit
            // before WHERE. If TeslimColumn were kept without TeslimApply, the query would refer
            // to an undefined tb.
            var sql = $@"
            SELECT {SelectColumns}{TeslimColumn}
            {JoinClause}
            {TeslimApply}
            WHERE sck.sck_iptal = 0
              AND sck.sck_tip IN (0, 1)
              AND sck.sck_sonpoz = 0
              AND {vadeKosulu}
            ORDER BY sck.sck_vade ASC, sck.sck_son_hareket_tarihi DESC";

            // Pass true here only because this SQL selects teslimBekliyor and teslimBekleyenAdi.
            return await ExecuteAsync(conn, sql, teslimKolonuVar: true, ct);
        }

        /// <summary>
        /// The filter repeats the portfolio's default due-date test as inline text, so a change to
        /// PortfoyVadeKosulu does not change these totals.
        /// </summary>
        public async Task<CekSenetOzetDto> GetOzetAsync(CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            // An aggregate without GROUP BY returns one row even when nothing matches, and in that
            // case each SUM is NULL rather than 0. For example, two cheques of 100 and 250 with no
            // notes give cekAdet 2, cekTutar 350, senetAdet 0 and senetTutar 0.
            const string sql = @"
            SELECT
                SUM(CASE WHEN sck_tip = 0 THEN 1 ELSE 0 END)         AS cekAdet,
                SUM(CASE WHEN sck_tip = 0 THEN sck_tutar ELSE 0 END) AS cekTutar,
                SUM(CASE WHEN sck_tip = 1 THEN 1 ELSE 0 END)         AS senetAdet,
                SUM(CASE WHEN sck_tip = 1 THEN sck_tutar ELSE 0 END) AS senetTutar
            FROM dbo.ODEME_EMIRLERI
            WHERE sck_iptal = 0
              AND sck_tip IN (0, 1)
              AND sck_sonpoz = 0
              AND sck_vade >= CAST(GETDATE() AS date)";

            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // This guards the read itself. A default CekSenetOzetDto is returned if no row comes
            // back.
            if (!await reader.ReadAsync(ct)) return new CekSenetOzetDto();

            return new CekSenetOzetDto
            {
                CekAdet = reader.GetInt32OrZero("cekAdet"),
                CekTutar = reader.GetDecimalOrZero("cekTutar"),
                SenetAdet = reader.GetInt32OrZero("senetAdet"),
                SenetTutar = reader.GetDecimalOrZero("senetTutar")
            };
        }

        /// <summary>Çıkış (ciro/tahsil/karşılıksız) listesi: sonpoz &lt;&gt; 0 olan aktif kayıtlar; son hareket tarihi ve vadeye göre azalan sıralı.</summary>
        public async Task<IReadOnlyList<CekSenetDto>> GetCikislarAsync(CancellationToken ct = default)
        {
            // Exits are active rows of tip 0 or 1 whose sck_sonpoz is not 0. There is no due-date
            // filter, so old exits stay in the list.
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            // Plain concatenation of constants is used here because no runtime value enters this
            // query. TeslimColumn and TeslimApply are left out.
            const string sql = @"
            SELECT " + SelectColumns + @"
            " + JoinClause + @"
            WHERE sck.sck_iptal = 0
              AND sck.sck_tip IN (0, 1)
              AND sck.sck_sonpoz <> 0
            ORDER BY sck.sck_son_hareket_tarihi DESC, sck.sck_vade DESC";

            // False because this SQL has no teslimBekliyor column.
            return await ExecuteAsync(conn, sql, teslimKolonuVar: false, ct);
        }

        /// <summary>
        /// The firm list reuses the shared mapper, but FirmaCekleriSql swaps the roles. The
        /// owner-code alias carries the nerede code, or NULL when nerede cins is not 0, and the
        /// nerede-code alias carries the owner code. Its amount is the remaining balance: a tutar
        /// of 1000 with odenen 400 maps to 600, and rows with 0 remaining are left out.
        /// </summary>
        public async Task<IReadOnlyList<CekSenetDto>> GetFirmaCekleriAsync(CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            return await ExecuteAsync(conn, FirmaCekleriSql, teslimKolonuVar: false, ct);
        }

        /// <summary>
        /// This ignores every column except the GUID and the cancel flag. It answers whether an
        /// active record exists, whatever its type or position.
        /// </summary>
        public async Task<bool> CekVarMiAsync(Guid guid, CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            await using var cmd = new SqlCommand(CekVarMiSql, conn)
            {
                CommandTimeout = 15
            };

            // The GUID is passed as a typed UniqueIdentifier parameter instead of being spliced
            // into the SQL text.
            cmd.Parameters.Add("@guid", System.Data.SqlDbType.UniqueIdentifier).Value = guid;
            var result = await cmd.ExecuteScalarAsync(ct);
            // ExecuteScalarAsync returns null when no row matches and 1 when one does. The query
            // can never produce a NULL value, so a non-null result means an active record exists.
            return result is not null;
        }

        /// <summary>
        /// Maps every row by alias name, not by position, so any SQL given to it must produce all
        /// of these aliases. The caller must pass an already open connection.
        /// </summary>
        private static async Task<IReadOnlyList<CekSenetDto>> ExecuteAsync(
            SqlConnection conn,
            string sql,
            bool teslimKolonuVar,
            CancellationToken ct)
        {
            await using var cmd = new SqlCommand(sql, conn);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            var list = new List<CekSenetDto>();
            while (await reader.ReadAsync(ct))
            {
                // The short-circuit && means teslimBekliyor is never looked up when the flag is
                // false. This matters because the exits and firm queries do not have that column.
                var teslimBekliyor = teslimKolonuVar && reader.GetInt32OrZero("teslimBekliyor") == 1;
                // KaynakSira and TediyeSira are read as nullable, since the OUTER APPLY blocks,
                // and FirmaCekleriSql's NULL casts for the tediye columns, can leave them empty.
                list.Add(new CekSenetDto
                {
                    Guid = reader.GetStringOrNull("sck_Guid"),
                    Tip = reader.GetInt32OrZero("sck_tip"),
                    Sonpoz = reader.GetInt32OrZero("sck_sonpoz"),
                    RefNo = reader.GetStringOrNull("sck_refno"),
                    BelgeNo = reader.GetStringOrNull("sck_no"),
                    Borclu = reader.GetStringOrNull("sck_borclu"),
                    Tutar = reader.GetDecimalOrZero("sck_tutar"),
                    VadeTarihi = reader.GetDateTimeOrNull("sck_vade"),
                    DuzenlemeTarihi = reader.GetDateTimeOrNull("sck_duzen_tarih"),
                    SonHareketTarihi = reader.GetDateTimeOrNull("sck_son_hareket_tarihi"),
                    SahipCariKodu = reader.GetStringOrNull("sck_sahip_cari_kodu"),
                    SahipCariUnvan = reader.GetStringOrNull("sahipUnvan"),
                    NeredeKodu = reader.GetStringOrNull("sck_nerede_cari_kodu"),
                    NeredeUnvan = reader.GetStringOrNull("neredeUnvan"),
                    KaynakEvrakTip = reader.GetInt32OrNull("kaynakEvrakTip"),
                    KaynakSeri = reader.GetStringOrNull("kaynakSeri"),
                    KaynakSira = reader.GetInt32OrNull("kaynakSira"),
                    TediyeEvrakTip = reader.GetInt32OrNull("tediyeEvrakTip"),
                    TediyeSeri = reader.GetStringOrNull("tediyeSeri"),
                    TediyeSira = reader.GetInt32OrNull("tediyeSira"),
                    TeslimBekliyor = teslimBekliyor,
                    TeslimBekleyenAdi = teslimBekliyor
                        ? reader.GetStringOrNull("teslimBekleyenAdi")
                        : null
                });
            }
            // When no row matches, the result is an empty list, not null.
            return list;
        }
    }
}
