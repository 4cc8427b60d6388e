/*
 * Reads customer account ("cari") data from SQL Server with parameterized queries and maps it to
 * DTOs. The data covers search hits, the full account list with TL and foreign-currency balances,
 * GR responsibility-centre search, statement rows, document lines, a daily balance trend, and
 * single-account detail and contact data. Each public method opens its own connection from the
 * factory and disposes it on return, and the private helpers reuse the connection they are handed.
 * Balances follow one pattern: movements with tip 0 add and tip 1 subtract, scaled by a rate, then
 * pending dispatch lines are added and pending returns subtracted when requested. Currency results
 * come from SQL aggregates that are passed to CariDovizHesabi after the reader is closed.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Cari Hesaplar Repository — Mikro SQL Server üzerinde parametreli sorgular.
/// </summary>
public class CariRepository : ICariRepository
{
    /// <summary>
    /// The repository's only state. Every call asks it for a fresh open connection, so no
    /// connection or transaction is shared between calls on the same instance.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;

    /// <summary>
    /// Only stores the factory. No connection is opened until a method runs.
    /// </summary>
    public CariRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns up to limit active accounts whose code or either title contains metin, ordered by
    /// first title. The results can be narrowed to the comma-separated representative codes. Bakiye
    /// stays null unless bakiyeHesapla is true, and in that case the balance is computed only for
    /// the matched accounts.
    /// </summary>
    public async Task<IReadOnlyList<CariSummaryDto>> AraAsync(string metin, int limit, string temsilciKodu, bool bakiyeHesapla = false, bool kod320Ekle = false)
    {
        // Disposed when the method returns. The command and reader declared further down are also
        // await-using locals, so they are disposed before the connection in reverse order.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Turns "A, ,B" into ["A","B"]. Null, "" and strings holding only commas or spaces all
        // give an empty list, which means no representative filter at all.
        var temsilciKodlari = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

        // Stays empty when no codes were given, so the WHERE clause then has no representative
        // condition.
        var plasiyerFiltre = "";
        if (temsilciKodlari.Count > 0)
        {
            // These are placeholder names only. The loop after the command is built binds @tk0,
            // @tk1 … in the same index order, so both places must keep enumerating temsilciKodlari
            // identically.
            var parametreler = temsilciKodlari.Select((_, i) => $"@tk{i}").ToList();
            // COLLATE: Mikro DB Latin1_General_CI_AI, WS Turkish_CI_AI — silinmiş plasiyer kodu
            // satır <-> cari tip karışıklığında SQL collation hatası önlenir.
            var filtreSql = $"c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", parametreler.Select(p => p + " COLLATE Turkish_CI_AI"))})";
            // kod320Ekle only matters when codes exist. It ORs in every account whose code starts
            // with 320, whatever its representative. With no codes there is no filter to widen.
            plasiyerFiltre = kod320Ekle
                ? $"\n                  AND ({filtreSql} OR c.cari_kod LIKE '320%')"
                : $"\n                  AND {filtreSql}";
        }

        // Shared by both query shapes so that the balance and no-balance paths return the same
        // base columns. cari_Guid is not mapped to the DTO, but the cariDetay subquery needs it to
        // find the account's text record.
        var eslesmeSelect = @"
                    c.cari_Guid, c.cari_kod, c.cari_unvan1, c.cari_unvan2,
                    c.cari_CepTel, c.cari_temsilci_kodu, c.cari_grup_kodu,
                    -- VKN/TCKN. Bu kurulumda gerçek numara cari_vdaire_no'da durur
                    -- (cari.VergiNo boş) — bkz. CariSummaryDto.VergiDaireNo.
                    -- Musteri Hesabi Ac ekranindaki cari secici, ayni unvan + ayni VKN tasiyan
                    -- kayıtları TEK satırda birleştirmek için buna bakar; kolon
                    -- gelmezse birleştirme SESSİZCE devre dışı kalır (hepsi null →
                    -- hiçbiri eşleşmez) ve liste yeniden çoğalır.
                    c.cari_vdaire_no";

        // Drops cancelled, hidden and 120.20.0001-prefixed accounts, and matches @metin
        // accent-insensitively against code and both titles. The ORDER BY is what makes
        // TOP(@limit) keep the first matches by title rather than arbitrary rows.
        var eslesmeForm = $@"
                FROM dbo.CARI_HESAPLAR c
                WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND c.cari_kod NOT LIKE '120.20.0001%'
                  AND (
                           c.cari_kod    COLLATE Latin1_General_CI_AI LIKE @metin
                        OR c.cari_unvan1 COLLATE Latin1_General_CI_AI LIKE @metin
                        OR c.cari_unvan2 COLLATE Latin1_General_CI_AI LIKE @metin
                  ){plasiyerFiltre}
                ORDER BY c.cari_unvan1";

        string sql;
        // The batch runs as several statements on one connection, and the temp tables live in that
        // session until the final DROP. Example: a matched account with 1,000 debit and 300 credit
        // at rate 1, 200 pending dispatch and 50 pending return gets bakiye 1,000 − 300 + 200 − 50
        // = 850.
        if (bakiyeHesapla)
        {
            // Eşleşme satırları ÖNCE temp tabloya alınır; bakiyeler LEFT JOIN ile bağlanır,
            // hiç hareketi olmayan cari de listede kalır (bakiye 0).
            sql = $@"
            SELECT TOP(@limit){eslesmeSelect}
            INTO #eslesme{eslesmeForm};

            SELECT h.cha_kod AS kod,
                   SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END)
                 - SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END) AS tutar
            INTO #chaBakiye
            FROM dbo.CARI_HESAP_HAREKETLERI h
            WHERE h.cha_iptal = 0
              AND EXISTS (SELECT 1 FROM #eslesme x WHERE x.cari_kod = h.cha_kod)
            GROUP BY h.cha_kod;

            SELECT sth_cari_kodu AS kod,
                   SUM(sth_tutar
                     - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                     - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                     + ISNULL(sth_vergi, 0)) AS tutar
            INTO #bekleyen
            FROM dbo.STOK_HAREKETLERI
            WHERE sth_iptal = 0
              AND sth_evraktip = 1
              AND sth_tip = 1
              AND sth_fat_uid = '00000000-0000-0000-0000-000000000000'
            GROUP BY sth_cari_kodu;

            -- Bekleyen satış İADESİ irsaliyeleri (ALACAK). Ayrı #temp: yukarıdaki bekleyen
            -- kümesiyle tek sorguda toplanamaz — süzgeçleri (sth_tip, sth_normal_iade) taban
            -- tabana zıt ve işaretleri de zıt. Kolon adı `cari_kod` (BekleyenIadeSql sözleşmesi).
            SELECT bisIc.cari_kod AS kod, bisIc.iadeTutar AS tutar
            INTO #bekleyenIade
            FROM ({BekleyenIadeSql.CariBasinaToplam("bis")}) bisIc;

            SELECT
                e.cari_kod, e.cari_unvan1, e.cari_unvan2, e.cari_CepTel,
                e.cari_temsilci_kodu, e.cari_grup_kodu, e.cari_vdaire_no,{@"
                (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                   WHERE td.Record_uid = e.cari_Guid AND td.TableID = 31) AS cariDetay"},
                -- Eşleşmeyen cari = hiç hareketi yok → eski skaler formdaki ISNULL(SUM(..),0) ile aynı: 0.
                -- İade EKSİ ile girer; formül /cariler ve /cariler/{{kod}}/hareketler ile birebir aynı
                -- olmak ZORUNDA (geçmişte ayrışıp aynı cariyi iki rakamla göstermişti).
                (ISNULL(cb.tutar, 0) + ISNULL(bi.tutar, 0) - ISNULL(bii.tutar, 0)) AS bakiye
            FROM #eslesme e
            LEFT JOIN #chaBakiye cb ON cb.kod = e.cari_kod
            LEFT JOIN #bekleyen  bi ON bi.kod = e.cari_kod
            LEFT JOIN #bekleyenIade bii ON bii.kod = e.cari_kod
            ORDER BY e.cari_unvan1;

            DROP TABLE #eslesme; DROP TABLE #chaBakiye; DROP TABLE #bekleyen; DROP TABLE #bekleyenIade;";
        }
        else
        {
            // Single-statement form without any balance work. It returns no bakiye column, which
            // is why the reader only touches that column when bakiyeHesapla is true.
            sql = $@"
            WITH eslesme AS (
                SELECT TOP(@limit){eslesmeSelect}{eslesmeForm}
            )
            SELECT
                e.cari_kod, e.cari_unvan1, e.cari_unvan2, e.cari_CepTel,
                e.cari_temsilci_kodu, e.cari_grup_kodu, e.cari_vdaire_no,{@"
                (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                   WHERE td.Record_uid = e.cari_Guid AND td.TableID = 31) AS cariDetay"}
            FROM eslesme e
            ORDER BY e.cari_unvan1";
        }

        // The SQL text contains only placeholders and fixed fragments. Every user-supplied value
        // goes in through the parameters bound below.
        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@limit", limit);
        // Wrapped in % on both sides for a contains-match. A null or empty metin gives "%%", which
        // matches every row, so the result becomes the first limit accounts by title. Any %, _ or
        // [ typed by the user keeps its LIKE meaning.
        cmd.Parameters.AddWithValue("@metin", "%" + metin + "%");
        for (var i = 0; i < temsilciKodlari.Count; i++)
            cmd.Parameters.AddWithValue($"@tk{i}", temsilciKodlari[i]);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<CariSummaryDto>();
        while (await reader.ReadAsync())
        {
            decimal? bakiye = null;
            // Null here covers two cases: the balance was not requested, or the column came back
            // NULL.
            if (bakiyeHesapla && reader["bakiye"] != DBNull.Value)
                bakiye = Convert.ToDecimal(reader["bakiye"]);

            // Columns read with ?.ToString() turn a database NULL into "" (DBNull.ToString returns
            // an empty string). Only VergiDaireNo and CariDetay are checked explicitly and become
            // real nulls.
            list.Add(new CariSummaryDto
            {
                Kod = reader["cari_kod"]?.ToString(),
                Unvan = reader["cari_unvan1"]?.ToString(),
                Unvan2 = reader["cari_unvan2"]?.ToString(),
                CepTel = reader["cari_CepTel"]?.ToString(),
                Plasiyer = reader["cari_temsilci_kodu"]?.ToString(),
                GrupKodu = reader["cari_grup_kodu"]?.ToString(),
                VergiDaireNo = reader["cari_vdaire_no"] == DBNull.Value ? null : reader["cari_vdaire_no"]?.ToString(),
                CariDetay = reader["cariDetay"] == DBNull.Value ? null : reader["cariDetay"]?.ToString(),
                Bakiye = bakiye,
            });
        }
        // An empty list means nothing matched. The method never returns null.
        return list;
    }

    /// <summary>
    /// GR (sorumluluk merkezi) araması: önce müşteri bakiyesi GR'lerinin hareketlerindeki
    /// sorumluluk merkezleri; limit dolmazsa SORUMLULUK_MERKEZLERI tablosundan adaylar eklenir
    /// (hareketi olanlar önce, hareketsizler sonra).
    /// </summary>
    public async Task<IReadOnlyList<PosCariAramaDto>> GrSrmAraAsync(string metin, int limit, string? temsilciKodu)
    {
        // Both phases below run on this single connection, one after the other.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Same splitting rule as the other methods: blank entries are dropped and an empty list
        // disables the representative filter.
        var temsilciKodlari = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        // Kept as a bare condition without AND because it is reused in two shapes: as a WHERE
        // filter through temsilciFiltre, and inside the CASE of benimCari. It is empty when no
        // codes were given.
        var temsilciIn = temsilciKodlari.Count > 0
            ? "c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN (" +
              string.Join(", ", temsilciKodlari.Select((_, i) => $"@tk{i} COLLATE Turkish_CI_AI")) + ")"
            : "";
        // Empty when there are no codes, so both queries then consider GR accounts of every
        // representative.
        var temsilciFiltre = temsilciIn.Length > 0 ? " AND " + temsilciIn : "";

        // 1. Müşteri bakiyesi GR'leri (120.20.0001%), srm_kod = sorumluluk merkezi kodu.
        var eslesmeSql = @"
            ;WITH eslesme AS (
                SELECT DISTINCT TOP(@limit)
                    h.cha_srmrkkodu AS srmrk,
                    c.cari_kod      AS gr_cari,
                    c.cari_unvan1   AS gr_unvan
                FROM dbo.CARI_HESAP_HAREKETLERI h
                JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                WHERE c.cari_kod LIKE '120.20.0001%'
                  AND c.cari_iptal = 0 AND c.cari_hidden = 0
                  AND h.cha_iptal = 0
                  AND ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), '') <> ''
                  AND h.cha_srmrkkodu COLLATE Latin1_General_CI_AI LIKE @metin" + temsilciFiltre + @"
                ORDER BY h.cha_srmrkkodu
            )
            SELECT e.srmrk, e.gr_cari, e.gr_unvan,
                   (SELECT MAX(s.som_isim) FROM dbo.SORUMLULUK_MERKEZLERI s
                     WHERE s.som_iptal = 0 AND s.som_hidden = 0
                       AND s.som_kod = e.srmrk) AS srmrk_ad
            FROM eslesme e
            ORDER BY e.srmrk";

        // Phase one fills this list. Phase two only appends to it, so phase-one rows always come
        // first.
        var list = new List<PosCariAramaDto>();
        await using (var cmd = new SqlCommand(eslesmeSql, conn))
        {
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@metin", "%" + metin + "%");
            // Binds the @tk parameters that temsilciFiltre refers to. The second command binds its
            // own copies, because parameters belong to a command.
            OperatorParam(cmd, temsilciKodlari);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The name is trimmed, and a blank name is stored as null rather than "".
                var adAdi = reader["srmrk_ad"] == DBNull.Value ? null : reader["srmrk_ad"]?.ToString()?.Trim();
                list.Add(new PosCariAramaDto
                {
                    Tip        = "GR",
                    CariKod    = reader["gr_cari"]?.ToString() ?? string.Empty,
                    Unvan      = reader["gr_unvan"]?.ToString() ?? string.Empty,
                    SrmrkKodu  = reader["srmrk"]?.ToString()?.Trim(),
                    SrmrkAdi   = string.IsNullOrEmpty(adAdi) ? null : adAdi,
                });
            }
        }

        // 2. Limit dolmadıysa SORUMLULUK_MERKEZLERI tablosundan adaylar: temsilcinin kendi GR'sinde
        // hareketi olan merkezler önce, hiç hareketi olmayanlar sonra.
        if (list.Count < limit)
        {
            // Example: with limit 10 and 4 rows from phase one, kalan is 6 and the candidate pool
            // (@havuz) is 40. The larger pool gives room for candidates that the C# check below
            // rejects as already listed.
            var kalan = limit - list.Count;
            // With codes, this picks the smallest GR account code among the centre's movements on
            // accounts of those representatives, or NULL if none belong to them. Without codes, it
            // picks the smallest GR account code overall. On NULL the final SELECT falls back to
            // grCari.
            var benimCari = temsilciIn.Length > 0
                ? "MIN(CASE WHEN " + temsilciIn + " THEN h.cha_kod END)"
                : "MIN(h.cha_kod)";
            // aday holds the newest matching centres by creation date. grHareket holds one row per
            // centre that has GR movements. grCari holds the first GR account by code, filtered by
            // representative. The CROSS JOIN means that if the representatives own no GR account
            // at all, grCari is empty and this query returns no candidates. Otherwise rows with
            // movements sort before those without, then by code.
            var adaySql = $@"
                ;WITH aday AS (
                    SELECT TOP(@havuz)
                        LTRIM(RTRIM(s.som_kod))  AS srmrk,
                        LTRIM(RTRIM(s.som_isim)) AS srmrk_ad
                    FROM dbo.SORUMLULUK_MERKEZLERI s
                    WHERE s.som_iptal = 0 AND s.som_hidden = 0
                      AND ISNULL(LTRIM(RTRIM(s.som_kod)), '') <> ''
                      AND (s.som_kod  COLLATE Latin1_General_CI_AI LIKE @metin
                        OR s.som_isim COLLATE Latin1_General_CI_AI LIKE @metin)
                    ORDER BY s.som_create_date DESC
                ), grHareket AS (
                    -- Eşitlik karşılaştırması sargable kalsın diye LTRIM/RTRIM YOK
                    -- (SQL Server '=' ve IN'de sondaki boşlukları zaten yok sayar).
                    -- Tek geçiş: satırın VARLIĞI = global hareketlilik, benim_cari = benim hesabım.
                    SELECT h.cha_srmrkkodu AS srmrk, {benimCari} AS benim_cari
                    FROM dbo.CARI_HESAP_HAREKETLERI h
                    JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
                    WHERE c.cari_kod LIKE '120.20.0001%'
                      AND c.cari_iptal = 0 AND c.cari_hidden = 0 AND h.cha_iptal = 0
                      AND ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), '') <> ''
                    GROUP BY h.cha_srmrkkodu
                ), grCari AS (
                    SELECT TOP 1 c.cari_kod, c.cari_unvan1
                    FROM dbo.CARI_HESAPLAR c
                    WHERE c.cari_kod LIKE '120.20.0001%'
                      AND c.cari_iptal = 0 AND c.cari_hidden = 0{temsilciFiltre}
                    ORDER BY c.cari_kod
                )
                SELECT TOP(@kalan)
                    a.srmrk, a.srmrk_ad,
                    ISNULL(gh.benim_cari, g.cari_kod) AS gr_cari,
                    (SELECT MAX(cc.cari_unvan1) FROM dbo.CARI_HESAPLAR cc
                       WHERE cc.cari_kod = ISNULL(gh.benim_cari, g.cari_kod)) AS gr_unvan,
                    CASE WHEN gh.srmrk IS NULL THEN 1 ELSE 0 END AS hareketsiz
                FROM aday a
                CROSS JOIN grCari g
                LEFT JOIN grHareket gh ON gh.srmrk = a.srmrk
                ORDER BY CASE WHEN gh.srmrk IS NULL THEN 1 ELSE 0 END, a.srmrk";

            await using var cmd_hareket = new SqlCommand(adaySql, conn);
            cmd_hareket.Parameters.AddWithValue("@kalan", kalan);
            // The pool size is four times the requested limit, not four times kalan.
            cmd_hareket.Parameters.AddWithValue("@havuz", limit * 4);
            cmd_hareket.Parameters.AddWithValue("@metin", "%" + metin + "%");
            OperatorParam(cmd_hareket, temsilciKodlari);

            // A case-insensitive set of centre codes already in the list. Add returns false for a
            // repeat, which also removes duplicates inside this second result. Rows skipped this
            // way are not replaced, so the final list can hold fewer than limit items.
            var gelenler = list.Select(x => x.SrmrkKodu ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            await using var reader = await cmd_hareket.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var srmrk = reader["srmrk"]?.ToString()?.Trim();
                // Empty or null centre codes are skipped before the duplicate check, so they never
                // enter the set.
                if (!string.IsNullOrEmpty(srmrk) && gelenler.Add(srmrk))
                {
                    var adAdi = reader["srmrk_ad"] == DBNull.Value ? null : reader["srmrk_ad"]?.ToString()?.Trim();
                    list.Add(new PosCariAramaDto
                    {
                        Tip        = "GR",
                        CariKod    = reader["gr_cari"]?.ToString() ?? string.Empty,
                        Unvan      = reader["gr_unvan"]?.ToString() ?? string.Empty,
                        SrmrkKodu  = srmrk,
                        SrmrkAdi   = string.IsNullOrEmpty(adAdi) ? null : adAdi,
                        Hareketsiz = Convert.ToInt32(reader["hareketsiz"]) == 1,
                    });
                }
            }
        }

        // Phase-one rows come first, then candidates in the SQL order: centres with movements
        // before those without.
        return list;
    }

    /// <summary>
    /// Cari listesi: TL bakiye, döviz bilgisi ve isteğe bağlı bekleyen irsaliye payıyla.
    /// </summary>
    public async Task<IReadOnlyList<CariSummaryDto>> GetCarilerAsync(string? temsilciKodu, bool bekleyenIrsaliyeleriEkle = false, bool kod320Ekle = false)
    {
        // Returns every active, visible, non-GR account with no row limit, so the query scans all
        // accounts and all movements.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // Birden fazla temsilci kodu virgülle gelir → IN filtresi
        var temsilciKodlari = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

        // Empty when no codes were given. In that case kod320Ekle has no effect, as in AraAsync.
        var plasiyerFiltre = "";
        if (temsilciKodlari.Count > 0)
        {
            var parametreler = temsilciKodlari.Select((_, i) => $"@tk{i}").ToList();
            // Each parameter also carries the Turkish_CI_AI collation so both sides of IN compare
            // under the same collation. The values are bound after the command is created, in the
            // same index order.
            var filtreSql = $"c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", parametreler.Select(p => p + " COLLATE Turkish_CI_AI"))})";
            plasiyerFiltre = kod320Ekle
                ? $"\n      AND ({filtreSql} OR c.cari_kod LIKE '320%')"
                : $"\n      AND {filtreSql}";
        }

        // Net of each dispatch line is amount minus the six discounts plus tax, with NULL
        // discounts and tax read as 0. Example: tutar 1,000, iskonto1 100, vergi 180 gives 1,080.
        var bekleyen = bekleyenIrsaliyeleriEkle ? @",
    bekleyen AS (
        SELECT sth_cari_kodu,
               SUM(sth_tutar
                 - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                 - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                 + ISNULL(sth_vergi, 0)) AS bekleyenTutar
        FROM dbo.STOK_HAREKETLERI
        WHERE sth_iptal = 0
          AND sth_evraktip = 1
          AND sth_tip = 1
          AND sth_fat_uid = '00000000-0000-0000-0000-000000000000'
        GROUP BY sth_cari_kodu
    )" : "";
        // Bekleyen satış İADESİ irsaliyeleri (ALACAK) — `bekleyen` (satış, BORÇ) ile aynı
        // görünürlük şablonu; kolon adı `cari_kod` (BekleyenIadeSql sözleşmesi).
        var bekleyenIade = bekleyenIrsaliyeleriEkle ? $@",
    bekleyenIade AS (
        {BekleyenIadeSql.CariBasinaToplam("bis")}
    )" : "";
        // LEFT JOINs so that accounts without pending lines keep their row. The ISNULLs in
        // bekleyenToplam then treat the missing amounts as 0.
        var bekleyenJoin = bekleyenIrsaliyeleriEkle ? @"
    LEFT JOIN bekleyen bi ON bi.sth_cari_kodu = c.cari_kod
    LEFT JOIN bekleyenIade bii ON bii.cari_kod = c.cari_kod" : "";
        // Example: a movement balance of 850 with 200 pending and 50 returned gives bakiye 850 +
        // 200 − 50 = 1,000.
        var bekleyenToplam = bekleyenIrsaliyeleriEkle ? " + ISNULL(bi.bekleyenTutar, 0) - ISNULL(bii.iadeTutar, 0)" : "";
        // chaBakiye returns, per account, the rate-converted TL balance, the lowest and highest
        // movement currency, the raw currency sum, and the USD and EUR net and TL sums for
        // currency codes 1 and 2. detay keeps one text row per account through MAX. The final
        // SELECT LEFT JOINs both, so accounts with no movement get bakiye 0 and NULL currency
        // columns.
        var sql = $@"
    WITH chaBakiye AS (
        -- Mikro konvansiyonu: cha_tip=0 BORC, cha_tip=1 ALACAK. Bakiye = BORC - ALACAK.
        -- Musteri bize borcluysa pozitif deger doner (Mikro UI BAKIYE ile ayni isaret).
        -- DOVIZ (28.10.2026, ORNEKGRUP/Kullanici: ORNEK MUSTERI ADI 140.000 EUR bakiye 140.000 TL gorunuyordu): cha_meblag
        -- hareketin KENDI dovizindedir, TL karsiligi cha_meblag * cha_d_kur (Mikro fn_CariHesapMeblag Ana dali; TL
        -- harekette kur 1). Bakiye ailesinin hepsi (liste, arama/POS, ekstre, trend, cari raporlari, teklif/fiyatlama
        -- bakiyesi, GR musteri bakiyesi, Patron) AYNI cevirimi yapar; biri ham kalirsa ayni cari ekranlarda farkli
        -- bakiye gosterir. Mikro ozetiyle uc ORNEKGRUP firmasinda her cari icin kurusu kurusuna tuttu.
        SELECT h.cha_kod AS kod,
               SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END)
             - SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END) AS tutar,
               -- DOVIZ BAKIYESI (30.10.2026): carinin KENDI dovizindeki bakiye = +/-cha_meblag, kura BOLUNMEZ ve CARPILMAZ
               -- (ham tutar BILEREK; /*doviz*/ isareti CariDovizTlCevrimiTests korumasinin bu satirlari atlamasi icin).
               -- dcMin/dcMax: hareketlerin dovizi tek cinsteyse dovizli cari; karisiksa (TL hareket de var) dovizi gosterilmez.
               CAST(MIN(h.cha_d_cins) AS int) AS dcMin,
               CAST(MAX(h.cha_d_cins) AS int) AS dcMax,
               SUM(CASE WHEN h.cha_tip = 0 THEN /*doviz*/ h.cha_meblag
                        WHEN h.cha_tip = 1 THEN -/*doviz*/ h.cha_meblag
                        ELSE 0 END) AS doviz,
               -- KARISIK CARI (31.10.2026): USD/EUR hareketlerinin cins basina net dovizi ve islem gunu TL'si; tek cinsli dovizli olmayan
               -- (TL karti + EUR hareketi gibi) carinin guncel kurla farki buradan hesaplanir (CariDovizHesabi.KarisikFark).
               
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS usd,
                   SUM(CASE WHEN h.cha_d_cins = 1 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS usd_tl,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ h.cha_meblag) END) AS eur,
                   SUM(CASE WHEN h.cha_d_cins = 2 THEN (CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE -h.cha_meblag * h.cha_d_kur END) END) AS eur_tl
        FROM dbo.CARI_HESAP_HAREKETLERI h
        WHERE h.cha_iptal = 0
        GROUP BY h.cha_kod
    ),
    detay AS (
        SELECT Record_uid, MAX(Data) AS Data
        FROM dbo.mye_TextData
        WHERE TableID = 31
        GROUP BY Record_uid
    ){bekleyen}{bekleyenIade}
    SELECT
        c.cari_Guid,
        c.cari_kod,
        c.cari_unvan1,
        c.cari_unvan2,
        c.cari_EMail,
        c.cari_CepTel,
        c.cari_VergiKimlikNo,
        c.cari_vdaire_adi,
        c.cari_vdaire_no,
        c.cari_sicil_no,
        c.cari_wwwadresi,
        c.cari_grup_kodu,
        c.cari_bolge_kodu,
        c.cari_sektor_kodu,
        c.cari_temsilci_kodu,
        c.cari_kaydagiristarihi,
        ISNULL(cb.tutar, 0){bekleyenToplam} AS bakiye,
        -- Bakiyeye eklenen bekleyen irsaliye payı (TL; dövizli carinin güncel kurlu karşılığına da AYNEN eklenir — pano ve
        -- cari matrisi de irsaliyeyi çevrilmiş defterin ÜSTÜNE ekler).
        CAST(0 AS float){(bekleyenIrsaliyeleriEkle ? " + ISNULL(bi.bekleyenTutar, 0) - ISNULL(bii.iadeTutar, 0)" : "")} AS irsNet,
        CAST(c.cari_doviz_cinsi AS int) AS cariDovizCinsi,
        cb.dcMin,
        cb.dcMax,
        cb.doviz,
        cb.usd, cb.usd_tl, cb.eur, cb.eur_tl,
        td.Data AS cariDetay
    FROM dbo.CARI_HESAPLAR c
    LEFT JOIN chaBakiye cb ON cb.kod = c.cari_kod
    LEFT JOIN detay td ON td.Record_uid = c.cari_Guid{bekleyenJoin}
    WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
      AND c.cari_kod NOT LIKE '120.20.0001%'{plasiyerFiltre}
    ORDER BY c.cari_unvan1";

        // Only representative parameters are needed, because this query takes no search text.
        await using var cmd = new SqlCommand(sql, conn);
        for (var i = 0; i < temsilciKodlari.Count; i++)
            cmd.Parameters.AddWithValue($"@tk{i}", temsilciKodlari[i]);
        await using var reader = await cmd.ExecuteReaderAsync();
        var liste = new List<CariSummaryDto>();
        // irsNetler and usdEurlar are filled in step with liste, one entry per row. The
        // post-processing loop relies on index k meaning the same account in all three lists.
        var irsNetler = new List<decimal>();
        var usdEurlar = new List<(decimal? usd, decimal? usdTl, decimal? eur, decimal? eurTl)?>();
        while (await reader.ReadAsync())
        {
            // Holds only the pending part of the balance, so it can later be added on top of the
            // current-rate TL equivalent instead of the historical-rate balance.
            irsNetler.Add(SqlDataReaderExtensions.GetDecimalOrZero(reader, "irsNet"));
            // The result is treated as a currency code when it is above zero and as "no single
            // currency" when it is 0. This decides which of the two currency paths below the row
            // takes.
            var dc = CariDovizHesabi.TekDovizCinsi(
                SqlDataReaderExtensions.GetInt32OrNull(reader, "cariDovizCinsi"),
                SqlDataReaderExtensions.GetInt32OrNull(reader, "dcMin"),
                SqlDataReaderExtensions.GetInt32OrNull(reader, "dcMax"));
            var usd = SqlDataReaderExtensions.GetDecimalOrNull(reader, "usd");
            var eur = SqlDataReaderExtensions.GetDecimalOrNull(reader, "eur");
            // Mixed-account data is kept only when no single currency was resolved and at least
            // one of the USD or EUR sums exists. Example: dc 0, usd 500, eur null keeps (500,
            // usd_tl, null, null). A pure TL account stores null here.
            usdEurlar.Add(dc == 0 && (usd != null || eur != null)
                ? (usd, SqlDataReaderExtensions.GetDecimalOrNull(reader, "usd_tl"),
                   eur, SqlDataReaderExtensions.GetDecimalOrNull(reader, "eur_tl"))
                : null);
            // The null-forgiving operator assumes cari_Guid is never NULL. The SQL ISNULL means
            // bakiye always has a value, even for accounts without movements.
            liste.Add(new CariSummaryDto
            {
                Guid = reader["cari_Guid"].ToString()!,
                Kod = reader["cari_kod"]?.ToString(),
                Unvan = reader["cari_unvan1"]?.ToString(),
                Unvan2 = reader["cari_unvan2"]?.ToString(),
                Email = reader["cari_EMail"]?.ToString(),
                CepTel = reader["cari_CepTel"]?.ToString(),
                VergiNo = reader["cari_VergiKimlikNo"]?.ToString(),
                VergiDairesi = reader["cari_vdaire_adi"]?.ToString(),
                VergiDaireNo = reader["cari_vdaire_no"]?.ToString(),
                SicilNo = reader["cari_sicil_no"]?.ToString(),
                WebAdresi = reader["cari_wwwadresi"]?.ToString(),
                GrupKodu = reader["cari_grup_kodu"]?.ToString(),
                BolgeKodu = reader["cari_bolge_kodu"]?.ToString(),
                SektorKodu = reader["cari_sektor_kodu"]?.ToString(),
                Plasiyer = reader["cari_temsilci_kodu"]?.ToString(),
                KayitTarihi = reader["cari_kaydagiristarihi"] != DBNull.Value ? Convert.ToDateTime(reader["cari_kaydagiristarihi"]) : null,
                Bakiye = SqlDataReaderExtensions.GetDecimalOrNull(reader, "bakiye"),
                CariDetay = reader["cariDetay"] == DBNull.Value ? null : reader["cariDetay"]?.ToString(),
                DovizCinsi = dc > 0 ? dc : null,   // DOVIZ
                DovizKodu = dc > 0 ? PatronKrediHesabi.DovizKodu(dc) : null,
                DovizBakiye = dc > 0   // DOVIZ BAKIYESI: carinin kendi dovizindeki bakiye KURA CEVRILMEZ (ham doviz hareket toplami)
                    ? PatronHesapHesabi.Yuvarla(SqlDataReaderExtensions.GetDecimalOrZero(reader, "doviz"))
                    : null,
            });
        }
        // Closed explicitly because the rate lookup below runs another command on the same
        // connection, which cannot happen while a reader is still open on it.
        await reader.CloseAsync();

        // Rates are read only when at least one row needs them, either a single-currency account
        // or a mixed one. A pure TL list makes no extra query.
        if (liste.Any(c => c.DovizCinsi is > 0) || usdEurlar.Any(t => t != null))
        {
            PatronDovizKuru? kur = null;
            // A SqlException during the rate lookup is swallowed and leaves kur null, so the list
            // is still returned. The helpers below receive that null rate.
            try { kur = await PatronRepository.DovizKuruOkuAsync(conn); }
            catch (SqlException) { }
            for (var k = 0; k < liste.Count; k++)
            {
                // Mixed accounts only get GuncelKurFarki. They never get DovizKuru or
                // DovizTlKarsilik.
                if (usdEurlar[k] is { } t)
                    liste[k] = liste[k] with { GuncelKurFarki = CariDovizHesabi.KarisikFark(t.usd, t.usdTl, t.eur, t.eurTl, kur) };
                else if (liste[k] is { DovizCinsi: { } cins, DovizBakiye: { } dovizBakiyesi } cari)
                {
                    // Example: if GuncelKurla returns a TL amount of 35,000 and irsNet is 500,
                    // DovizTlKarsilik becomes Yuvarla(35,500). The currency balance itself stays
                    // unconverted.
                    var (guncelKur, tlKarsilik) = CariDovizHesabi.GuncelKurla(dovizBakiyesi, cins, kur);
                    liste[k] = cari with
                    {
                        DovizKuru = guncelKur,
                        DovizKurTarihi = guncelKur.HasValue ? kur!.Tarih : null,
                        DovizTlKarsilik = tlKarsilik is { } nt
                            ? PatronHesapHesabi.Yuvarla(nt + irsNetler[k])
                            : null,
                    };
                }
            }
        }

        // Rows replaced through with-expressions sit at the same index, so the SQL order by title
        // is kept.
        return liste;
    }

    /// <summary>
    /// Returns the lines of one document of one account, keyed by evrak type and sequence with an
    /// optional series and responsibility-centre filter. Each line carries a running balance.
    /// </summary>
    public async Task<IReadOnlyList<CariHareketKalemDto>> GetHareketDetayAsync(string kod, int evrakTip, int sira, string? seri, string? srmrkKodu)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // The payment-order join matches on reference number among non-cancelled orders. The
        // chart-of-accounts join supplies the counter-account name. Both are LEFT JOINs, so lines
        // without a match keep NULL columns. Stored series are trimmed and NULL is read as ''
        // before comparing.
        await using var cmd = new SqlCommand(@"
            SELECT
                h.cha_Guid,
                h.cha_tarihi,
                h.cha_evrak_tip,
                h.cha_evrakno_seri,
                h.cha_evrakno_sira,
                h.cha_belge_no,
                h.cha_belge_tarih,
                h.cha_aciklama,
                h.cha_cinsi,
                h.cha_trefno,
                h.cha_satici_kodu,
                h.cha_vade,
                h.cha_d_cins,
                h.cha_d_kur,
                h.cha_meblag,
                h.cha_tip,
                sck.sck_borclu,
                sck.sck_banka_adres1,
                sck.sck_sube_adres2,
                sck.sck_no,
                sck.sck_vade,
                -- Karşı hesap adı: POS/KK'da banka (cha_kasa_hizkod = 102.xx muhasebe kodu),
                -- nakitte kasa (100.xx). Makbuzun ""Pos Bankası"" kolonu buradan dolar.
                muh.muh_hesap_isim1 AS karsi_hesap_adi
            FROM dbo.CARI_HESAP_HAREKETLERI h
            LEFT JOIN dbo.ODEME_EMIRLERI sck
                ON sck.sck_refno = h.cha_trefno
               AND sck.sck_iptal = 0
            LEFT JOIN dbo.MUHASEBE_HESAP_PLANI muh
                ON muh.muh_hesap_kod = h.cha_kasa_hizkod
            WHERE h.cha_kod = @kod
              AND h.cha_evrak_tip = @evrakTip
              AND h.cha_evrakno_sira = @sira
              -- ⚠ NULL ile BOŞ DİZE FARKLI ANLAMA GELİR — NULLIF ile birleştirmeyin:
              --   @seri IS NULL  → seri filtresi YOK, tüm seriler (Sales kolaylığı; parametre
              --                    hiç gönderilmediğinde ASP.NET null bağlar).
              --   @seri = ''     → serisi BOŞ olan evrak (ofis makbuzları; Mikro'da seri
              --                    kolonu boş ya da NULL bırakılıyor).
              -- Eskiden koşul `NULLIF(@seri,'') IS NULL OR ...` idi ve ikisini AYNI sayıyordu:
              -- boş seri filtreyi tamamen kapatıyor, aynı (cari, evrakTip, sıra) üçlüsündeki
              -- normal makbuz ile YEVMİYE DIŞI (gizli seri) makbuz TEK sonuç kümesinde
              -- birleşiyordu. O yüzden Portal'da boş seri topyekûn yasaklanmıştı ve ofis
              -- makbuzlarının PDF'i hiç indirilemiyordu. Ayrım yapılınca yasak gereksizleşti.
              AND (@seri IS NULL
                   OR LTRIM(RTRIM(ISNULL(h.cha_evrakno_seri, N''))) = LTRIM(RTRIM(@seri)))
              AND h.cha_iptal = 0
              AND " + MusteriSrmrkSuzgeci.ParametreliSuzgec("h.cha_srmrkkodu") + @"
            ORDER BY h.cha_belge_no, h.cha_aciklama", conn);

        cmd.Parameters.AddWithValue("@kod", kod);
        cmd.Parameters.AddWithValue("@evrakTip", evrakTip);
        cmd.Parameters.AddWithValue("@sira", sira);
        // The cast to object lets ?? combine a string with DBNull. A null seri then reaches SQL as
        // NULL and takes the no-series-filter branch.
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        // Bound for the fragment produced by MusteriSrmrkSuzgeci.ParametreliSuzgec, which reads
        // @srmrkSuzgec. A null code is passed as NULL.
        cmd.Parameters.AddWithValue("@srmrkSuzgec", (object?)srmrkKodu ?? DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<CariHareketKalemDto>();
        // Totals run in the SQL order (belge_no, then aciklama) and use raw cha_meblag without
        // rate conversion. Example: a 500 debit line and then a 200 credit line show Bakiye 500
        // and then 300.
        decimal toplamBorc = 0, toplamAlacak = 0;
        while (await reader.ReadAsync())
        {
            var meblag = SqlDataReaderExtensions.GetDecimalOrZero(reader, "cha_meblag");
            var tip = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_tip");
            // Only tip 0 and tip 1 produce amounts. Any other tip counts as neither debit nor
            // credit and leaves the running balance unchanged.
            var borc = tip == 0 ? meblag : 0;
            var alacak = tip == 1 ? meblag : 0;
            toplamBorc += borc;
            toplamAlacak += alacak;
            list.Add(new CariHareketKalemDto
            {
                Guid = reader["cha_Guid"].ToString(),
                Tarih = reader["cha_tarihi"],
                EvrakTip = reader["cha_evrak_tip"],
                Seri = reader["cha_evrakno_seri"]?.ToString(),
                Sira = reader["cha_evrakno_sira"],
                BelgeNo = reader["cha_belge_no"]?.ToString(),
                BelgeTarihi = reader["cha_belge_tarih"] != DBNull.Value ? Convert.ToDateTime(reader["cha_belge_tarih"]) : null,
                Aciklama = reader["cha_aciklama"]?.ToString(),
                Cinsi = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_cinsi"),
                RefNo = reader["cha_trefno"]?.ToString(),
                SaticiKodu = reader["cha_satici_kodu"]?.ToString(),
                KarsiHesapAdi = reader["karsi_hesap_adi"]?.ToString(),
                Vade = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_vade"),
                DovizCinsi = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_d_cins"),
                DovizKuru = SqlDataReaderExtensions.GetDecimalOrZero(reader, "cha_d_kur"),
                Borc = borc,
                Alacak = alacak,
                Bakiye = toplamBorc - toplamAlacak,
                Tip = tip,
                CekSenetBorclu = reader["sck_borclu"]?.ToString(),
                CekSenetBanka = reader["sck_banka_adres1"]?.ToString(),
                CekSenetSube = reader["sck_sube_adres2"]?.ToString(),
                CekSenetNo = reader["sck_no"]?.ToString(),
                CekSenetVade = reader["sck_vade"] != DBNull.Value ? Convert.ToDateTime(reader["sck_vade"]) : null,
            });
        }
        // Empty when the key matches nothing or every line is cancelled.
        return list;
    }

    /// <summary>
    /// Taslak belgelerin hedef güne kadarki etkisi; tarihsiz taslaklar yalnız son gün sayılır.
    /// </summary>
    internal static decimal TaslakDuzeltmesi(IReadOnlyList<(DateOnly? Tarih, decimal Tutar)> taslaklar, DateOnly hedefGun, bool sonGunMu)
    {
        decimal toplam = 0;
        foreach (var (tarih, tutar) in taslaklar)
        {
            // Example: a draft dated day 5 for 100 and an undated draft for 40. Target day 4 sums
            // to 0, day 5 that is not the last day sums to 100, and the last day sums to 140.
            var dahil = tarih is { } gun ? gun <= hedefGun : sonGunMu;
            if (dahil)
                toplam += tutar;
        }
        // Returns 0 for an empty list.
        return toplam;
    }

    /// <summary>
    /// Builds gun daily totals ending today. It reads each account's current balance once, plus the
    /// movement deltas inside the window, then rebuilds past days by undoing the deltas dated after
    /// each day. Balances use the current rate from the gkur CTE when one exists, otherwise the
    /// movement's own rate.
    /// </summary>
    public async Task<CariTrendDto> GetOzetTrendAsync(string? temsilciKodu, int gun, IReadOnlyList<TaslakBakiyeEtkisi> taslakEtkileri, CariGrupSuzgeci? grupSuzgeci = null, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Same comma splitting as the other methods. The resulting list feeds every representative
        // filter in both queries.
        var kodlar = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
        // One shared IN list. The four fragments below embed it with different table aliases, and
        // all of them use the same @tk parameters bound on each command.
        var inListesi = kodlar.Count > 0
            ? "(" + string.Join(", ", kodlar.Select((_, i) => $"@tk{i} COLLATE Turkish_CI_AI")) + ")"
            : null;
        var temsilciFiltreCari = inListesi == null ? string.Empty : "AND c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN " + inListesi;
        // The movement and dispatch rows carry no representative, so these EXISTS filters find the
        // account row to test its representative code.
        var temsilciFiltreHareket = inListesi == null ? string.Empty : @"AND EXISTS (
                    SELECT 1 FROM dbo.CARI_HESAPLAR c2
                    WHERE c2.cari_kod = h.cha_kod
                      AND c2.cari_temsilci_kodu COLLATE Turkish_CI_AI IN " + inListesi + @"
                  )";
        var temsilciFiltreStok = inListesi == null ? string.Empty : @"AND EXISTS (
                    SELECT 1 FROM dbo.CARI_HESAPLAR c2
                    WHERE c2.cari_kod = sth.sth_cari_kodu
                      AND c2.cari_temsilci_kodu COLLATE Turkish_CI_AI IN " + inListesi + @"
                  )";
        var temsilciFiltreStokIade = inListesi == null ? string.Empty : @"AND EXISTS (
                    SELECT 1 FROM dbo.CARI_HESAPLAR c3
                    WHERE c3.cari_kod = sthi.sth_cari_kodu
                      AND c3.cari_temsilci_kodu COLLATE Turkish_CI_AI IN " + inListesi + @"
                  )";

        // When grupSuzgeci is given, accounts must either have one of the listed group codes or,
        // with BosDahil, have a NULL or blank group code. The two conditions are ORed. The filter
        // only appears in the balance query, and the delta query does not use it.
        var grupFiltre = string.Empty;
        if (grupSuzgeci != null)
        {
            var kosullar = new List<string>(2);
            if (grupSuzgeci.Kodlar.Count > 0)
            {
                var gkIn = string.Join(", ", grupSuzgeci.Kodlar.Select((_, i) => $"@gk{i} COLLATE Turkish_CI_AI"));
                kosullar.Add("c.cari_grup_kodu COLLATE Turkish_CI_AI IN (" + gkIn + ")");
            }
            if (grupSuzgeci.BosDahil)
                kosullar.Add("(c.cari_grup_kodu IS NULL OR LTRIM(RTRIM(c.cari_grup_kodu)) = '')");
            grupFiltre = "AND (" + string.Join(" OR ", kosullar) + ")";
        }

        // A correlated subquery that gives each account's pending returns, or 0. It is subtracted
        // in bakiyeSql.
        var bekleyenIadeBakiye = $@"
                       (SELECT ISNULL(SUM({BekleyenIadeSql.NetTutar("sthg")}), 0)
                          FROM dbo.STOK_HAREKETLERI sthg
                          WHERE sthg.sth_cari_kodu = c.cari_kod
                            AND {BekleyenIadeSql.Kosul("sthg")})";

        // Computes, per active non-GR account: movement net at the current rate, or at the
        // movement's own rate when gkur gives nothing above zero, plus pending dispatch, minus
        // pending returns. With the LEFT JOIN, an account without movements still gets one row,
        // with balance 0 plus any pending amounts.
        var bakiyeSql = $@"
            WITH {CariGuncelKur.Cte("")}
            SELECT c.cari_kod,
                   ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)
                                   WHEN h.cha_tip = 1 THEN -h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)
                                   ELSE 0 END), 0)
                   + 
                       (SELECT ISNULL(SUM(sth_tutar
                               - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                               - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                               + ISNULL(sth_vergi, 0)), 0)
                          FROM dbo.STOK_HAREKETLERI
                          WHERE sth_cari_kodu = c.cari_kod
                            AND sth_iptal = 0
                            AND sth_evraktip = 1
                            AND sth_tip = 1
                            AND sth_fat_uid = '00000000-0000-0000-0000-000000000000')
                   - {bekleyenIadeBakiye} AS bakiye,
                   c.cari_kaydagiristarihi
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h
                ON c.cari_kod = h.cha_kod AND h.cha_iptal = 0
            LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
            WHERE c.cari_iptal = 0 AND c.cari_hidden = 0
              AND c.cari_kod NOT LIKE '120.20.0001%'
              {temsilciFiltreCari}
              {grupFiltre}
            GROUP BY c.cari_kod, c.cari_kaydagiristarihi";

        // 10,000 is only the initial list capacity, not a limit.
        var bakiyeler = new List<(string Kod, decimal Bakiye, DateTime? KayitTarihi)>(10000);
        await using (var cmd = new SqlCommand(bakiyeSql, conn))
        {
            // Adds whatever the gkur CTE needs using the same open connection, and must run before
            // the command executes. The delta query repeats this on its own command.
            await CariGuncelKur.BaglaAsync(cmd, conn, ct);
            for (var i = 0; i < kodlar.Count; i++)
                cmd.Parameters.AddWithValue($"@tk{i}", kodlar[i]);
            if (grupSuzgeci != null)
            {
                for (var i = 0; i < grupSuzgeci.Kodlar.Count; i++)
                    cmd.Parameters.AddWithValue($"@gk{i}", grupSuzgeci.Kodlar[i]);
            }
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The reads assume column 0 is non-null. Column 1 NULL becomes 0, and column 2
                // NULL means the account has no registration date.
                var kod = reader.GetString(0);
                var bakiye = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1));
                DateTime? kayitTarihi = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
                bakiyeler.Add((kod, bakiye, kayitTarihi));
            }
        }

        // Each of the three arms gives per-account, per-day amounts inside the window: movements
        // with the same rate rule as the balance, pending dispatch as positive and pending returns
        // as negative. The window starts gun − 1 days before the database server's current date.
        // Example: gun 30 covers today and the 29 days before it.
        var deltaSql = $@"
            WITH {CariGuncelKur.Cte("")}
            SELECT h.cha_kod,
                   CAST(h.cha_tarihi AS date) AS gun,
                   SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)
                            WHEN h.cha_tip = 1 THEN -h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END)
                            ELSE 0 END) AS delta
            FROM dbo.CARI_HESAP_HAREKETLERI h
            LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
            WHERE h.cha_iptal = 0
              AND h.cha_tarihi >= DATEADD(day, -(@gun - 1), CAST(GETDATE() AS date))
              {temsilciFiltreHareket}
            GROUP BY h.cha_kod, CAST(h.cha_tarihi AS date)

            UNION ALL

            SELECT sth.sth_cari_kodu,
                   CAST(sth.sth_tarih AS date) AS gun,
                   SUM(sth.sth_tutar
                     - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                     - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                     + ISNULL(sth.sth_vergi, 0)) AS delta
            FROM dbo.STOK_HAREKETLERI sth
            WHERE sth.sth_iptal    = 0
              AND sth.sth_evraktip = 1
              AND sth.sth_tip      = 1
              AND sth.sth_fat_uid  = '00000000-0000-0000-0000-000000000000'
              AND sth.sth_tarih   >= DATEADD(day, -(@gun - 1), CAST(GETDATE() AS date))
              {temsilciFiltreStok}
            GROUP BY sth.sth_cari_kodu, CAST(sth.sth_tarih AS date)

            UNION ALL

            -- ÜÇÜNCÜ kol: bekleyen satış İADESİ irsaliyeleri (ALACAK).
            -- ⚠ İŞARET BURADA ELLE VERİLİR: bu sorguda cha_tip kolonu yoktur, delta doğrudan
            --   toplanır. Ekstre kolunda kural TERSİDİR (orada tutar pozitif kalır, yönü cha_tip=1
            --   taşır). İki kolun kuralını birbirine benzetmeye çalışmak işareti ters çevirir.
            SELECT sthi.sth_cari_kodu,
                   CAST(sthi.sth_tarih AS date) AS gun,
                   -SUM({BekleyenIadeSql.NetTutar("sthi")}) AS delta
            FROM dbo.STOK_HAREKETLERI sthi
            WHERE {BekleyenIadeSql.Kosul("sthi")}
              AND sthi.sth_tarih >= DATEADD(day, -(@gun - 1), CAST(GETDATE() AS date))
              {temsilciFiltreStokIade}
            GROUP BY sthi.sth_cari_kodu, CAST(sthi.sth_tarih AS date)";

        // Lookups here are case-sensitive, while the draft dictionary below ignores case. Deltas
        // for accounts absent from bakiyeler are simply never read.
        var deltalar = new Dictionary<string, List<(DateTime Gun, decimal Delta)>>(StringComparer.Ordinal);
        await using (var cmd = new SqlCommand(deltaSql, conn))
        {
            await CariGuncelKur.BaglaAsync(cmd, conn, ct);
            cmd.Parameters.AddWithValue("@gun", gun);
            for (var i = 0; i < kodlar.Count; i++)
                cmd.Parameters.AddWithValue($"@tk{i}", kodlar[i]);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var kod = reader.GetString(0);
                // The date is truncated so it can be compared with the loop's day values, which
                // are also midnight dates.
                var hareketGunu = reader.GetDateTime(1).Date;
                var delta = reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2));
                if (!deltalar.TryGetValue(kod, out var kayitlar))
                {
                    kayitlar = new List<(DateTime Gun, decimal Delta)>(4);
                    deltalar[kod] = kayitlar;
                }
                kayitlar.Add((hareketGunu, delta));
            }
        }

        var bugun = DateTime.Today;
        var noktalar = new List<CariTrendNoktasiDto>(gun);
        // Drafts are grouped per account code case-insensitively, so codes differing only in case
        // share one draft list.
        var taslaklar = taslakEtkileri
            .GroupBy(e => e.CariKod, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(e => (e.Tarih, e.Tutar)).ToList(), StringComparer.OrdinalIgnoreCase);

        // Hareketi ve taslağı olmayan cariler dönem boyunca sabit bakiyeli.
        var sabitler = bakiyeler.Where(b => !deltalar.ContainsKey(b.Kod) && !taslaklar.ContainsKey(b.Kod)).ToList();
        var degisenler = bakiyeler.Where(b => deltalar.ContainsKey(b.Kod) || taslaklar.ContainsKey(b.Kod)).ToList();

        // Runs from the oldest day to today, so the points come out in chronological order. A gun
        // of 0 or below produces no points.
        for (var geri = gun - 1; geri >= 0; geri--)
        {
            var tarih = bugun.AddDays(-geri);
            decimal toplamBorc = 0;
            decimal toplamAlacak = 0;
            var cariSayisi = 0;

            foreach (var (_, bakiye, kayitTarihi) in sabitler)
            {
                // An account registered after the day being built is neither counted nor summed
                // for that day. One without a registration date counts on every day.
                if (kayitTarihi.HasValue && kayitTarihi.Value.Date > tarih)
                    continue;
                cariSayisi++;
                // Positive balances add to ToplamBorc, negative ones add their absolute value to
                // ToplamAlacak, and a zero balance only raises CariSayisi.
                if (bakiye > 0)
                    toplamBorc += bakiye;
                else if (bakiye < 0)
                    toplamAlacak += -bakiye;
            }

            var hedefGun = DateOnly.FromDateTime(tarih);
            foreach (var (kod, bakiye, kayitTarihi) in degisenler)
            {
                if (kayitTarihi.HasValue && kayitTarihi.Value.Date > tarih)
                    continue;
                cariSayisi++;
                // Example: current balance 1,000, with deltas +300 on day 8 and −100 on day 10.
                // Day 9 gives 1,000 + 100 = 1,100 and day 7 gives 1,000 − 300 + 100 = 800.
                var oGunku = bakiye;
                if (deltalar.TryGetValue(kod, out var hareketler))
                {
                    foreach (var (hareketGunu, delta) in hareketler)
                    {
                        if (hareketGunu > tarih)
                            oGunku -= delta;
                    }
                }
                if (taslaklar.TryGetValue(kod, out var cariTaslaklari))
                    oGunku -= TaslakDuzeltmesi(cariTaslaklari, hedefGun, tarih == bugun);
                if (oGunku > 0)
                    toplamBorc += oGunku;
                else if (oGunku < 0)
                    toplamAlacak += -oGunku;
            }

            noktalar.Add(new CariTrendNoktasiDto
            {
                Gun = tarih,
                CariSayisi = cariSayisi,
                ToplamBorc = toplamBorc,
                ToplamAlacak = toplamAlacak,
            });
        }

        // Holds exactly gun points when gun is positive, with the last point always today.
        return new CariTrendDto { Noktalar = noktalar };
    }

    /// <summary>
    /// Returns one account's statement: movements grouped per document, optionally with pending
    /// dispatch and return groups, each with a running TL balance and a currency mirror. Rows come
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<CariHareketDto>> GetHareketlerAsync(string kod, int? limit, bool bekleyenIrsaliyeleriEkle, string? srmrkKodu)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        // A null limit means 2,000 rows, and zero or a negative value means no TOP at all. The
        // value is an int, so only digits reach the SQL text.
        var satirLimiti = limit ?? 2000;
        var top = satirLimiti > 0 ? $"TOP {satirLimiti}" : "";

        // Folds each pending dispatch (series, sequence) into one row shaped like a statement
        // group, using evrak type 13, tip 0 so it adds to the balance, rate 1 and currency 0.
        // UNION ALL matches columns by position, so this column order must stay aligned with
        // gruplar. dc is NULL so the window MIN/MAX ignore these rows.
        var bekleyenIrsaliyeler = bekleyenIrsaliyeleriEkle ? $@"
                UNION ALL

                SELECT
                    MIN(sth.sth_Guid)                                AS cha_Guid,
                    MIN(sth.sth_tarih)                               AS cha_tarihi,
                    CAST(13 AS smallint) AS cha_evrak_tip,
                    sth.sth_evrakno_seri                             AS cha_evrakno_seri,
                    sth.sth_evrakno_sira                             AS cha_evrakno_sira,
                    MIN(sth.sth_belge_no)                            AS cha_belge_no,
                    {IrsaliyeEvrakNotuSql.Aciklama("sth", "evraknot")}                AS cha_aciklama,
                    MIN(sth.sth_tarih)                               AS cha_belge_tarih,
                    CAST(0 AS smallint)                              AS cha_vade,
                    CAST(0 AS smallint)                              AS cha_d_cins,
                    CAST(1 AS float)                                 AS cha_d_kur,
                    SUM(sth.sth_tutar
                      - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                      - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                      + ISNULL(sth.sth_vergi, 0))                    AS cha_meblag,
                    CAST(0 AS smallint)                              AS cha_tip,
                    CAST(NULL AS uniqueidentifier)                   AS faturaGuid,
                    CAST(NULL AS nvarchar(50))                       AS mikroSpecial1,
                    CAST(NULL AS int)                                AS fiyatOnayli,
                    CAST(NULL AS tinyint)                            AS cha_cinsi,
                    CAST(NULL AS float)                              AS dovizMeblag,
                    CAST(NULL AS int)                                AS dc
                FROM dbo.STOK_HAREKETLERI sth{IrsaliyeEvrakNotuSql.Apply("sth", "evraknot")}
                WHERE sth.sth_iptal     = 0
                  AND sth.sth_evraktip  = 1
                  AND sth.sth_tip       = 1
                  AND sth.sth_fat_uid   = '00000000-0000-0000-0000-000000000000'
                  AND sth.sth_cari_kodu = @kod
                  -- Bu kolun SM kolonu cha tarafındakinden FARKLI (sth_cari_srm_merkezi).
                  -- Atlanırsa GR hesabının bakiyesine başka merkezlerin bekleyen irsaliyeleri
                  -- eklenir ve ekstre toplamı ile satırlar tutmaz.
                  AND {MusteriSrmrkSuzgeci.ParametreliSuzgec("sth.sth_cari_srm_merkezi")}
                GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira" : "";

        // Mirrors the dispatch arm for pending returns, with evrak type 901 and tip 1 so the
        // running balance subtracts them. It uses the same responsibility-centre column and
        // filter.
        var bekleyenIadeler = bekleyenIrsaliyeleriEkle ? $@"
                UNION ALL

                SELECT
                    MIN(sth.sth_Guid)                                AS cha_Guid,
                    MIN(sth.sth_tarih)                               AS cha_tarihi,
                    CAST(901 AS smallint) AS cha_evrak_tip,
                    sth.sth_evrakno_seri                             AS cha_evrakno_seri,
                    sth.sth_evrakno_sira                             AS cha_evrakno_sira,
                    MIN(sth.sth_belge_no)                            AS cha_belge_no,
                    {IrsaliyeEvrakNotuSql.Aciklama("sth", "evraknot")}                AS cha_aciklama,
                    MIN(sth.sth_tarih)                               AS cha_belge_tarih,
                    CAST(0 AS smallint)                              AS cha_vade,
                    CAST(0 AS smallint)                              AS cha_d_cins,
                    CAST(1 AS float)                                 AS cha_d_kur,
                    SUM({BekleyenIadeSql.NetTutar("sth")})           AS cha_meblag,
                    CAST(1 AS smallint)                              AS cha_tip,
                    CAST(NULL AS uniqueidentifier)                   AS faturaGuid,
                    CAST(NULL AS nvarchar(50))                       AS mikroSpecial1,
                    CAST(NULL AS int)                                AS fiyatOnayli,
                    CAST(NULL AS tinyint)                            AS cha_cinsi,
                    CAST(NULL AS float)                              AS dovizMeblag,
                    CAST(NULL AS int)                                AS dc
                FROM dbo.STOK_HAREKETLERI sth{IrsaliyeEvrakNotuSql.Apply("sth", "evraknot")}
                WHERE {BekleyenIadeSql.Kosul("sth")}
                  AND sth.sth_cari_kodu = @kod
                  AND {MusteriSrmrkSuzgeci.ParametreliSuzgec("sth.sth_cari_srm_merkezi")}
                GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira" : "";

        // gruplar sums rate-converted amounts per (evrak type, series, sequence, document number,
        // tip). bakiyeli then runs the balance over the whole group set from oldest to newest, and
        // the outer SELECT reverses the order. Because TOP applies after the window, limiting rows
        // never changes the balances shown.
        await using var cmd = new SqlCommand($@"
            WITH gruplar AS (
                SELECT
                    MIN(cha.cha_Guid)        AS cha_Guid,
                    MIN(cha.cha_tarihi)      AS cha_tarihi,
                    cha.cha_evrak_tip,
                    cha.cha_evrakno_seri,
                    cha.cha_evrakno_sira,
                    cha.cha_belge_no,
                    MIN(cha.cha_aciklama)    AS cha_aciklama,
                    MIN(cha.cha_belge_tarih) AS cha_belge_tarih,
                    MIN(cha.cha_vade)        AS cha_vade,
                    MIN(cha.cha_d_cins)      AS cha_d_cins,
                    MIN(cha.cha_d_kur)       AS cha_d_kur,
                    SUM(cha.cha_meblag * cha.cha_d_kur) AS cha_meblag,
                    cha.cha_tip,
                    -- faturaGuid: sadece cha_evrak_tip=0 (Alış Faturası) ve 63 (Satış Faturası) olanlarda dolu gelir.
                    -- Tahsilat, virman, çek, senet vb. tüm diğer tipler NULL döner.
                    CASE WHEN cha.cha_evrak_tip IN (0, 63)
                        THEN MIN(cha.cha_Guid)
                        ELSE NULL
                    END AS faturaGuid,
                    -- mikroSpecial1='EFR' ise fatura e-fatura/e-arşiv sistemine iletilmiş demektir.
                    -- TASLAK kontrolü sadece son 30 gün içindeki Satış Faturalarında (evrakTip=63) anlamlı;
                    -- daha eski faturalar veya alış faturaları için NULL döner.
                    CASE WHEN cha.cha_evrak_tip = 63
                              AND MIN(cha.cha_tarihi) >= DATEADD(day, -30, CAST(GETDATE() AS date))
                        THEN MAX(cha.cha_MikroSpecial1)
                        ELSE NULL
                    END AS mikroSpecial1,
                    -- fiyatOnayli: TASLAK faturanın fiyatları Fatura Fiyatlandır'da onaylandı mı
                    -- (durum GONDERILDI = listedeki yeşil ""Onaylandı""). mikroSpecial1 ile AYNI kapsam
                    -- (63 + son 30 gün): taslak rozeti yalnız orada çizilir. NULL = bu satır için anlamsız.
                    CASE WHEN cha.cha_evrak_tip = 63
                              AND MIN(cha.cha_tarihi) >= DATEADD(day, -30, CAST(GETDATE() AS date))
                        THEN MAX(CASE WHEN fyt.durum = N'GONDERILDI' THEN 1 ELSE 0 END)
                        ELSE NULL
                    END AS fiyatOnayli,
                    -- cha_cinsi yalnız fatura tiplerinde içerik türüdür (6 stok, 8 masraf,
                    -- 14 demirbaş, 15 fiyat farkı); diğer tiplerde ödeme türüdür, bu yüzden
                    -- NULL döneriz. Karışık faturada (stok+masraf) MIN=6 → fiyat farkı sayılmaz.
                    CASE WHEN cha.cha_evrak_tip IN (0, 63)
                        THEN MIN(cha.cha_cinsi)
                        ELSE NULL
                    END AS cha_cinsi,
                    -- DOVIZLI EKSTRE (30.10.2026): satirin KENDI dovizindeki tutari (ham; /*doviz*/ isareti
                    -- CariDovizTlCevrimiTests korumasinin bu satiri atlamasi icin). Grup tek ve TL-disi doviz cinsindeyse dolar.
                    -- dc: grubun doviz cinsi, karisiksa -1 (pencerede MIN<>MAX olur → doviz gosterilmez).
                    CASE WHEN MIN(cha.cha_d_cins) = MAX(cha.cha_d_cins) AND MIN(cha.cha_d_cins) <> 0
                        THEN SUM(/*doviz*/ cha.cha_meblag)
                        ELSE NULL
                    END AS dovizMeblag,
                    CAST(CASE WHEN MIN(cha.cha_d_cins) = MAX(cha.cha_d_cins) THEN MIN(cha.cha_d_cins) ELSE -1 END AS int) AS dc
                FROM dbo.CARI_HESAP_HAREKETLERI cha
                -- App kaydı ÇIPA bacağının cha_Guid'iyle bağlanır (fatura_guid tekil indeksli → satır
                -- ÇOĞALTMAZ; dörtlü anahtar bayatlayabildiği için kullanılmaz, bkz. IrsaliyeFiyatlamaRepository).
                LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA fyt
                       ON fyt.fatura_guid = cha.cha_Guid AND cha.cha_evrak_tip = 63
                WHERE cha.cha_kod = @kod AND cha.cha_iptal = 0
                  -- GR Portal hesabı: yalnız kendi sorumluluk merkezi. Süzgeç CTE'nin İÇİNDE
                  -- olmak zorunda — dışarıda uygulansaydı yürüyen bakiye (cha_bakiye penceresi)
                  -- yine tüm merkezler üzerinden hesaplanır ve müşteri kendi satırlarıyla
                  -- tutmayan bir bakiye görürdü.
                  AND {MusteriSrmrkSuzgeci.ParametreliSuzgec("cha.cha_srmrkkodu")}
                GROUP BY
                    cha.cha_kod,
                    cha.cha_evrak_tip,
                    cha.cha_evrakno_seri,
                    cha.cha_evrakno_sira,
                    cha.cha_belge_no,
                    cha.cha_tip
                {bekleyenIrsaliyeler}{bekleyenIadeler}
            ),
            bakiyeli AS (
                SELECT
                    g.*,
                    SUM(CASE WHEN g.cha_tip = 0 THEN g.cha_meblag
                             WHEN g.cha_tip = 1 THEN -g.cha_meblag
                             ELSE 0 END)
                        OVER (ORDER BY g.cha_tarihi, g.cha_evrakno_sira, g.cha_evrak_tip,
                                       g.cha_evrakno_seri, g.cha_belge_no, g.cha_tip
                              ROWS UNBOUNDED PRECEDING) AS cha_bakiye,
                    -- Doviz aynasi: ayni pencere, ham doviz tutarlariyla (irsaliye satirlari 0 katar).
                    SUM(CASE WHEN g.cha_tip = 0 THEN ISNULL(g.dovizMeblag, 0)
                             WHEN g.cha_tip = 1 THEN -ISNULL(g.dovizMeblag, 0)
                             ELSE 0 END)
                        OVER (ORDER BY g.cha_tarihi, g.cha_evrakno_sira, g.cha_evrak_tip,
                                       g.cha_evrakno_seri, g.cha_belge_no, g.cha_tip
                              ROWS UNBOUNDED PRECEDING) AS doviz_bakiye,
                    MIN(g.dc) OVER () AS dc_min,
                    MAX(g.dc) OVER () AS dc_max
                FROM gruplar g
            )
            SELECT {top}
                cha_Guid,
                cha_tarihi,
                cha_evrak_tip,
                cha_evrakno_seri,
                cha_evrakno_sira,
                cha_belge_no,
                cha_aciklama,
                cha_belge_tarih,
                cha_vade,
                cha_d_cins,
                cha_d_kur,
                cha_meblag,
                cha_tip,
                faturaGuid,
                mikroSpecial1,
                fiyatOnayli,
                cha_cinsi,
                cha_bakiye,
                dovizMeblag,
                doviz_bakiye,
                dc_min,
                dc_max,
                (SELECT CAST(k.cari_doviz_cinsi AS int) FROM dbo.CARI_HESAPLAR k WHERE k.cari_kod = @kod) AS cari_dc
            FROM bakiyeli
            ORDER BY cha_tarihi DESC, cha_evrakno_sira DESC, cha_evrak_tip DESC,
                     cha_evrakno_seri DESC, cha_belge_no DESC, cha_tip DESC", conn);

        cmd.Parameters.AddWithValue("@kod", kod);
        // The @srmrkSuzgec value is used both by the movement arm and by the dispatch and return
        // arms when they are included.
        cmd.Parameters.AddWithValue("@srmrkSuzgec", (object?)srmrkKodu ?? DBNull.Value);

        await using var reader = await cmd.ExecuteReaderAsync();
        var liste = new List<CariHareketDto>();
        // Resolved once from the first row, because dc_min, dc_max and cari_dc are identical on
        // every row: the first two come from OVER () and the last from a scalar subquery.
        var dovizCinsi = 0;
        int? dcMin = null;
        int? dcMax = null;
        while (await reader.ReadAsync())
        {
            bool? eBelgeGonderildi = null;
            // Null outside the SQL scope (type 63 within 30 days). Otherwise true only when the
            // trimmed value equals "EFR".
            if (reader["mikroSpecial1"] != DBNull.Value)
                eBelgeGonderildi = reader["mikroSpecial1"]?.ToString()?.Trim() == "EFR";
            bool? fiyatOnayli = reader["fiyatOnayli"] != DBNull.Value
                ? Convert.ToInt32(reader["fiyatOnayli"]) == 1
                : null;
            var evrakTipHam = reader["cha_evrak_tip"];
            // A NULL type becomes 0 for IadeNotu.EkstreGosterim, while EvrakTip in the DTO keeps
            // the raw reader value.
            var evrakTip = evrakTipHam == DBNull.Value ? 0 : Convert.ToInt32(evrakTipHam);

            if (liste.Count == 0)
            {
                dcMin = SqlDataReaderExtensions.GetInt32OrNull(reader, "dc_min");
                dcMax = SqlDataReaderExtensions.GetInt32OrNull(reader, "dc_max");
                dovizCinsi = CariDovizHesabi.TekDovizCinsi(SqlDataReaderExtensions.GetInt32OrNull(reader, "cari_dc"), dcMin, dcMax);
            }

            // DovizMeblag and DovizBakiye are filled only when the account resolved to a single
            // currency, and are rounded with Yuvarla.
            liste.Add(new CariHareketDto
            {
                Guid = reader["cha_Guid"].ToString(),
                Tarih = reader["cha_tarihi"],
                EvrakTip = evrakTipHam,
                Seri = reader["cha_evrakno_seri"]?.ToString(),
                Sira = reader["cha_evrakno_sira"],
                BelgeNo = reader["cha_belge_no"]?.ToString(),
                BelgeTarihi = reader["cha_belge_tarih"] != DBNull.Value ? Convert.ToDateTime(reader["cha_belge_tarih"]) : null,
                Aciklama = IadeNotu.EkstreGosterim(evrakTip, reader["cha_aciklama"]?.ToString()),
                Vade = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_vade"),
                DovizCinsi = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_d_cins"),
                DovizKuru = SqlDataReaderExtensions.GetDecimalOrZero(reader, "cha_d_kur"),
                Meblag = SqlDataReaderExtensions.GetDecimalOrZero(reader, "cha_meblag"),
                Bakiye = SqlDataReaderExtensions.GetDecimalOrNull(reader, "cha_bakiye"),
                Tip = reader["cha_tip"],
                FaturaGuid = SqlDataReaderExtensions.GetStringOrNull(reader, "faturaGuid"),
                Cinsi = SqlDataReaderExtensions.GetInt32OrNull(reader, "cha_cinsi"),
                EBelgeGonderildi = eBelgeGonderildi,
                FiyatOnayli = fiyatOnayli,
                DovizKodu = dovizCinsi > 0 ? PatronKrediHesabi.DovizKodu(dovizCinsi) : null,
                DovizMeblag = dovizCinsi > 0 && SqlDataReaderExtensions.GetDecimalOrNull(reader, "dovizMeblag") is { } dovizMeblag
                    ? PatronHesapHesabi.Yuvarla(dovizMeblag)
                    : null,
                DovizBakiye = dovizCinsi > 0
                    ? PatronHesapHesabi.Yuvarla(SqlDataReaderExtensions.GetDecimalOrZero(reader, "doviz_bakiye"))
                    : null,
            });
        }
        // The connection is needed again for the rate lookup and for the mixed-currency query, so
        // the reader must be closed first.
        await reader.CloseAsync();

        // Karışık cari: kart TL ama hareketlerde döviz de var.
        var karisik = dovizCinsi == 0 && (dcMax > 0 || dcMin < 0);
        // An empty statement or a pure TL account skips all rate work.
        if (liste.Count > 0 && (dovizCinsi > 0 || karisik))
        {
            PatronDovizKuru? kur = null;
            try { kur = await PatronRepository.DovizKuruOkuAsync(conn); }
            catch (SqlException) { }

            if (dovizCinsi > 0)
            {
                // The first row is the newest one, so its doviz_bakiye covers every group. Only
                // the returned rate is kept and copied to every row.
                var guncelKur = CariDovizHesabi.GuncelKurla(liste[0].DovizBakiye.GetValueOrDefault(), dovizCinsi, kur).Item1;
                if (guncelKur.HasValue)
                {
                    for (var i = 0; i < liste.Count; i++)
                        liste[i] = liste[i] with { DovizGuncelKur = guncelKur, DovizKurTarihi = kur!.Tarih };
                }
            }
            else
            {
                // Mixed accounts need separate per-currency sums, so a second query on the same
                // connection computes the difference at current rates.
                var fark = await KarisikGuncelKurFarkiAsync(conn, kod, srmrkKodu, kur);
                if (fark.HasValue)
                {
                    for (var i = 0; i < liste.Count; i++)
                        liste[i] = liste[i] with { GuncelKurFarki = fark };
                }
            }
        }

        return liste;
    }

    /// <summary>
    /// Returns null at once without a rate. Otherwise it sums, per currency code 1 and 2, the
    /// signed raw amount and the signed TL at the transaction rate, under the same
    /// responsibility-centre filter as the statement.
    /// </summary>
    private static async Task<decimal?> KarisikGuncelKurFarkiAsync(SqlConnection conn, string kod, string? srmrkKodu, PatronDovizKuru? kur)
    {
        if (kur == null)
            return null;

        await using var cmd = new SqlCommand(@"
            SELECT cha.cha_d_cins AS cins,
                   SUM(CASE WHEN cha.cha_tip = 0 THEN 1.0 ELSE -1.0 END * /*doviz*/ cha.cha_meblag) AS doviz,
                   SUM(CASE WHEN cha.cha_tip = 0 THEN cha.cha_meblag * cha.cha_d_kur ELSE -cha.cha_meblag * cha.cha_d_kur END) AS tl
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            WHERE cha.cha_kod = @kod AND cha.cha_iptal = 0 AND cha.cha_d_cins IN (1, 2)
              AND " + MusteriSrmrkSuzgeci.ParametreliSuzgec("cha.cha_srmrkkodu") + @"
            GROUP BY cha.cha_d_cins", conn);

        cmd.Parameters.AddWithValue("@kod", kod);
        cmd.Parameters.AddWithValue("@srmrkSuzgec", (object?)srmrkKodu ?? DBNull.Value);

        decimal? usd = null, usdTl = null, eur = null, eurTl = null;
        await using var reader = await cmd.ExecuteReaderAsync();
        // A row with code 1 fills the USD pair. Any other row can only be code 2 because of the IN
        // filter, and fills the EUR pair. Without movements in either currency all four stay null.
        while (await reader.ReadAsync())
            if (SqlDataReaderExtensions.GetInt32OrNull(reader, "cins") == 1)
                { usd = SqlDataReaderExtensions.GetDecimalOrNull(reader, "doviz"); usdTl = SqlDataReaderExtensions.GetDecimalOrNull(reader, "tl"); }
            else
                { eur = SqlDataReaderExtensions.GetDecimalOrNull(reader, "doviz"); eurTl = SqlDataReaderExtensions.GetDecimalOrNull(reader, "tl"); }
        return CariDovizHesabi.KarisikFark(usd, usdTl, eur, eurTl, kur);
    }

    /// <summary>
    /// Lists an account's lines for one series and sequence across all evrak types, without a
    /// running balance or line Guid.
    /// </summary>
    public async Task<IReadOnlyList<CariHareketKalemDto>> GetHareketKalemleriAsync(string kod, string seri, int sira)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // The series is compared as given, without trimming. A stored NULL series never equals
        // @seri, so such lines are not returned.
        await using var cmd = new SqlCommand(@"
            SELECT
                cha_tarihi,
                cha_evrak_tip,
                cha_evrakno_seri,
                cha_evrakno_sira,
                cha_belge_no,
                cha_aciklama,
                cha_cinsi,
                cha_meblag,
                cha_tip
            FROM dbo.CARI_HESAP_HAREKETLERI
            WHERE cha_kod = @kod
              AND cha_evrakno_seri = @seri
              AND cha_evrakno_sira = @sira
              AND cha_iptal = 0
            ORDER BY cha_belge_no, cha_aciklama", conn);

        cmd.Parameters.AddWithValue("@kod", kod);
        cmd.Parameters.AddWithValue("@seri", seri);
        cmd.Parameters.AddWithValue("@sira", sira);

        await using var reader = await cmd.ExecuteReaderAsync();
        var list = new List<CariHareketKalemDto>();
        while (await reader.ReadAsync())
        {
            var meblag = SqlDataReaderExtensions.GetDecimalOrZero(reader, "cha_meblag");
            var tip = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_tip");
            // Amounts are raw cha_meblag with no rate conversion, split into Borc for tip 0 and
            // Alacak for tip 1.
            list.Add(new CariHareketKalemDto
            {
                Tarih = reader["cha_tarihi"],
                EvrakTip = reader["cha_evrak_tip"],
                Seri = reader["cha_evrakno_seri"]?.ToString(),
                Sira = reader["cha_evrakno_sira"],
                BelgeNo = reader["cha_belge_no"]?.ToString(),
                Aciklama = reader["cha_aciklama"]?.ToString(),
                Cinsi = SqlDataReaderExtensions.GetInt32OrZero(reader, "cha_cinsi"),
                Borc = tip == 0 ? meblag : 0,
                Alacak = tip == 1 ? meblag : 0,
                Tip = tip,
            });
        }
        return list;
    }

    /// <summary>
    /// Returns a non-cancelled account by code with its billing address, or null if there is none.
    /// Hidden accounts are returned as well.
    /// </summary>
    public async Task<CariSummaryDto?> GetCariByKodAsync(string kod)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // The address is built from street, neighbourhood, lane and "No:" number, skipping blank
        // parts. Example: "A Cad", "B", "", "5" gives "A Cad B No:5". Every part is wrapped in
        // ISNULL, so a missing address row yields "" rather than NULL.
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1
                c.cari_Guid, c.cari_kod, c.cari_unvan1, c.cari_unvan2,
                c.cari_EMail, c.cari_CepTel, c.cari_VergiKimlikNo,
                c.cari_vdaire_adi, c.cari_vdaire_no, c.cari_sicil_no,
                c.cari_temsilci_kodu,
                LTRIM(RTRIM(
                    ISNULL(a.adr_cadde, '') +
                    CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                    CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                    CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                )) AS adres,
                a.adr_ilce AS ilce, a.adr_il AS il
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no AND a.adr_iptal = 0
            WHERE c.cari_kod = @kod AND c.cari_iptal = 0", conn);

        cmd.Parameters.AddWithValue("@kod", kod);

        await using var reader = await cmd.ExecuteReaderAsync();
        // Null signals that no active account has this code.
        if (!await reader.ReadAsync()) return null;

        return new CariSummaryDto
        {
            Guid = reader["cari_Guid"]?.ToString(),
            Kod = reader["cari_kod"]?.ToString(),
            Unvan = reader["cari_unvan1"]?.ToString(),
            Unvan2 = reader["cari_unvan2"]?.ToString(),
            Email = reader["cari_EMail"]?.ToString(),
            CepTel = reader["cari_CepTel"]?.ToString(),
            VergiNo = reader["cari_VergiKimlikNo"]?.ToString(),
            VergiDairesi = reader["cari_vdaire_adi"]?.ToString(),
            VergiDaireNo = reader["cari_vdaire_no"]?.ToString(),
            SicilNo = reader["cari_sicil_no"]?.ToString(),
            Plasiyer = reader["cari_temsilci_kodu"]?.ToString(),
            Adres = reader["adres"] == DBNull.Value ? null : reader["adres"]?.ToString(),
            Ilce = reader["ilce"] == DBNull.Value ? null : reader["ilce"]?.ToString(),
            Il = reader["il"] == DBNull.Value ? null : reader["il"]?.ToString()
        };
    }

    /// <summary>
    /// Same account and address lookup as GetCariByKodAsync, plus raw phone columns, identity
    /// fields and the account's text record. Every value passes through Dolu.
    /// </summary>
    public async Task<CariIletisimDto?> GetCariIletisimAsync(string kod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1
                c.cari_kod, c.cari_unvan1,
                LTRIM(RTRIM(
                    ISNULL(a.adr_cadde, '') +
                    CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                    CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                    CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                )) AS adres,
                a.adr_ilce AS ilce, a.adr_il AS il,
                -- Telefon HAM kolonlar olarak okunur; tek numaraya indirgeme C# tarafında
                -- (CariTelefonu.TamNumara: no1, boşsa cari_CepTel). Eski kural — yalnız adr_tel_no1,
                -- alan kodu (adr_tel_bolge_kodu) yok sayılır — alan kodunu ayrı sütunda tutan eski
                -- Mikro kayıtlarında (≈540 cari, no1 yalnız 7 hane) alan kodsuz numara döndürüyordu
                -- ve istemci o numarayı arama ekranına olduğu gibi veriyordu (21.10.2026).
                a.adr_tel_no1 AS tel_no1, a.adr_tel_bolge_kodu AS tel_bolge, a.adr_tel_ulke_kodu AS tel_ulke,
                -- Künye (27.09.2026, EK alanlar — bkz. CariIletisimDto): liste sorgusuyla
                -- (CariRepository.GetCarilerAsync) AYNI kolonlar; ayrışırsa aynı cari listede ve
                -- ekstre künyesinde farklı görünür.
                c.cari_unvan2, c.cari_CepTel, c.cari_EMail, c.cari_grup_kodu,
                c.cari_temsilci_kodu, c.cari_vdaire_adi, c.cari_VergiKimlikNo, c.cari_vdaire_no,
                -- Liste ucunun `detay` CTE'siyle aynı kaynak ve aynı MAX koruması (çift kayıt
                -- bir gün oluşursa tek satır kalsın).
                (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                 WHERE td.TableID = 31 AND td.Record_uid = c.cari_Guid) AS cariDetay
            FROM dbo.CARI_HESAPLAR c
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                ON a.adr_cari_kod = c.cari_kod AND a.adr_adres_no = c.cari_fatura_adres_no AND a.adr_iptal = 0
            WHERE c.cari_kod = @kod AND c.cari_iptal = 0", conn);
        cmd.Parameters.AddWithValue("@kod", kod);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        // Blank or NULL values all become null through Dolu. Telefon is assembled from the address
        // phone parts and the mobile number by CariTelefonu.TamNumara.
        return new CariIletisimDto
        {
            Kod = Dolu(reader["cari_kod"]),
            Unvan = Dolu(reader["cari_unvan1"]),
            Adres = Dolu(reader["adres"]),
            Ilce = Dolu(reader["ilce"]),
            Il = Dolu(reader["il"]),
            Telefon = Common.CariTelefonu.TamNumara(
                Dolu(reader["tel_no1"]), Dolu(reader["tel_bolge"]), Dolu(reader["tel_ulke"]), Dolu(reader["cari_CepTel"])),
            Unvan2 = Dolu(reader["cari_unvan2"]),
            CepTel = Dolu(reader["cari_CepTel"]),
            Email = Dolu(reader["cari_EMail"]),
            GrupKodu = Dolu(reader["cari_grup_kodu"]),
            Plasiyer = Dolu(reader["cari_temsilci_kodu"]),
            VergiDairesi = Dolu(reader["cari_vdaire_adi"]),
            VergiNo = Dolu(reader["cari_VergiKimlikNo"]),
            VergiDaireNo = Dolu(reader["cari_vdaire_no"]),
            CariDetay = Dolu(reader["cariDetay"])
        };
    }

    /// <summary>
    /// DBNull, null and whitespace-only values give null, and any other value comes back trimmed.
    /// Example: "  ABC " gives "ABC".
    /// </summary>
    internal static string? Dolu(object deger)
        => deger != DBNull.Value && (deger?.ToString()?.Trim()) is { Length: > 0 } s ? s : null;

    /// <summary>GR araması: temsilci kodlarını @tk{i} parametrelerine bağlar.</summary>
    private static void OperatorParam(SqlCommand komut, List<string> kodlar)
    {
        // The names must match the @tk{i} placeholders written into temsilciIn, using the same
        // list and index order.
        for (var i = 0; i < kodlar.Count; i++)
            komut.Parameters.AddWithValue($"@tk{i}", kodlar[i]);
    }
}
