/*
 * Reads documents from the stock-movement and current-account tables and shapes them into DTOs for
 * three uses: a list of pending waybills or returns, a list of e-documents in a date range, and
 * one document's header with its lines. Each method opens its own connection from
 * _connectionFactory, builds or takes a fixed SQL text, binds every input as a parameter, and maps
 * the rows with reader helpers such as GetDecimalOrZero. The pending list and the detail query
 * link stock rows to APP_IRSALIYE on the same four columns. Both also turn dates before 1900 into
 * null and blank cost-center values into null.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{
    /// <summary>
    /// Mikro.STOK_HAREKETLERI üzerinden bekleyen irsaliye/iade belgelerini getirir.
    ///
    /// Uygulamadan girilen belgeler (APP_IRSALIYE tablosunda AKTIF kaydedilmis olanlar) isaretlenir;
    /// iade belgelerinde bu isaret her zaman 0'dir.
    ///
    /// Irsaliye filtreleri: iptal=0, evraktip=1, tip=1, sth_fat_uid = boş GUID (henüz faturaya dönüşmemiş).
    /// Iade filtreleri BekleyenIadeSql'den gelir.
    /// </summary>
    /// <param name="temsilciKodu">
    /// Tek temsilci kodu veya virgülle ayrılmış liste; IN(...) ile filtrelenir.
    /// </param>
    public async Task<IReadOnlyList<BekleyenIrsaliyeDto>> GetBekleyenIrsaliyelerAsync(
        string? temsilciKodu, DateTime baslangic, BekleyenIrsaliyeTuru tur)
    {
        // The connection is declared first, so with await using it is disposed last, after the
        // command and the reader declared later in the method.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

        var iadeMi = tur == BekleyenIrsaliyeTuru.Iade;

        // Both branches end with the @baslangic bound, so that parameter is always present
        // whatever the type. The text becomes the start of the WHERE clause, so each branch must
        // be a complete predicate with no trailing AND; the representative filter is appended
        // later as an extra AND.
        var kosul = iadeMi
            ? BekleyenIadeSql.Kosul(TabloAlias) + "\n              AND sth.sth_tarih    >= @baslangic"
            : @"sth.sth_iptal     = 0
              AND sth.sth_evraktip  = 1
              AND sth.sth_tip       = 1
              AND sth.sth_fat_uid   = '00000000-0000-0000-0000-000000000000'
              AND sth.sth_tarih    >= @baslangic";

        // For returns the join text is empty, so the alias ai does not exist in that query;
        // anything that refers to ai must also depend on iadeMi.
        var appJoin = iadeMi
            ? string.Empty
            : @"
            -- Eslesme (seri,sira) DEGIL (seri,sira,cari,tarih): Mikro iptal sonrasi sira'yi BASKA bir
            -- irsaliyeye yeniden kullanabiliyor; eski APP_IRSALIYE kaydi farkli belgeye yesil basiyordu.
            -- cari+tarih ayirt edicidir (olusturmada sth_cari_kodu=@cari, sth_tarih=@gun; duzenleme degistirmez).
            LEFT JOIN dbo.APP_IRSALIYE ai
                ON  ai.seri     = sth.sth_evrakno_seri
                AND ai.sira     = sth.sth_evrakno_sira
                AND ai.cari_kod = sth.sth_cari_kodu
                AND ai.tarih    = CAST(sth.sth_tarih AS DATE)
                AND ai.durum    = N'AKTIF'";

        // Rows are grouped per document, so MAX marks the whole document as app-made when at least
        // one of its lines matched an active APP_IRSALIYE row. The return branch uses a constant
        // because referencing ai.id without the join would make the SQL invalid.
        var uygulamadanMiIfade = iadeMi
            ? "CAST(0 AS INT)"
            : "MAX(CASE WHEN ai.id IS NOT NULL THEN 1 ELSE 0 END)";

        // MIN over header columns picks one value per (seri, sira) group. genelToplam per line is
        // tutar minus the six discounts plus tax, then summed: a line with tutar 100, iskonto1 10
        // and vergi 18 gives iskontoTutar 10, kdvTutar 18 and genelToplam 108. appJoin starts with
        // a newline and is placed right after the cost-center join, before WHERE.
        var sql = $@"
            SELECT
                sth.sth_evrakno_seri              AS seri,
                sth.sth_evrakno_sira              AS sira,
                MIN(sth.sth_tarih)                AS tarih,
                MIN(sth.sth_belge_no)             AS belgeNo,
                MIN(sth.sth_aciklama)             AS aciklama,
                MIN(sth.sth_cari_kodu)            AS cariKodu,
                MIN(c.cari_unvan1)                AS cariUnvan,
                MIN(sth.sth_plasiyer_kodu)        AS plasiyer,
                MIN(sth.sth_cari_srm_merkezi)     AS srmrkKodu,
                MIN(som.som_isim)                 AS srmrkIsim,
                SUM(sth.sth_tutar)                                                                                                AS toplamTutar,
                SUM(ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                  + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))                      AS iskontoTutar,
                SUM(ISNULL(sth.sth_vergi, 0))                                                                                     AS kdvTutar,
                SUM(sth.sth_tutar
                  - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                  - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
                  + ISNULL(sth.sth_vergi, 0))                                                                                     AS genelToplam,
                COUNT(*)                                                                                                          AS satirSayisi,
                -- App'in kestiği (APP_IRSALIYE'de AKTIF) irsaliyeler → UI'da yeşil çerçeve + düzenle/iptal.
                -- İade kovasında sabit 0 (yukarıdaki gerekçe).
                {uygulamadanMiIfade}                                                                                              AS uygulamadanMi
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON som.som_kod = sth.sth_cari_srm_merkezi AND som.som_iptal = 0{appJoin}
            WHERE {kosul}";

        // A null or empty argument means no representative filter. Otherwise the list is split on
        // commas, trimmed and stripped of empty parts, so " A, ,B " yields ["A", "B"]; if every
        // part is blank, the filter is also skipped.
        var temsilciKodlari = string.IsNullOrEmpty(temsilciKodu)
            ? new List<string>()
            : temsilciKodu.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

        // This clause must be appended after WHERE {kosul} and before GROUP BY, which is why GROUP
        // BY is added only afterwards. Each code gets its own numbered parameter, so no value is
        // pasted into the SQL text.
        if (temsilciKodlari.Count > 0)
        {
            // Plasiyer kodlari Turkish_CI_AI ile karsilastirilir (buyuk/kucuk harf ve aksan duyarsiz).
            var paramNames = temsilciKodlari.Select((k, i) => $"@pk{i}").ToList();
            // For the codes "A,B" this produces IN (@pk0 COLLATE Turkish_CI_AI, @pk1 COLLATE
            // Turkish_CI_AI), which sets the comparison collation explicitly instead of relying on
            // the column or database default.
            sql += $"\n              AND sth.sth_plasiyer_kodu COLLATE Turkish_CI_AI IN ({string.Join(", ", paramNames.Select(p => p + " COLLATE Turkish_CI_AI"))})";
        }

        // The grouping makes one result row per document number. Newest documents come first, and
        // documents on the same date are ordered by the higher sira.
        sql += @"
            GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira
            ORDER BY MIN(sth.sth_tarih) DESC, sth.sth_evrakno_sira DESC";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@baslangic", NormalizeDate(baslangic));
        // The index i here must match the names @pk0, @pk1 and so on generated above. Both loops
        // run over the same temsilciKodlari list, so the counts agree.
        for (int i = 0; i < temsilciKodlari.Count; i++)
        {
            cmd.Parameters.AddWithValue($"@pk{i}", temsilciKodlari[i]);
        }

        await using var reader = await cmd.ExecuteReaderAsync();

        var liste = new List<BekleyenIrsaliyeDto>();
        // Each row is one whole document, already aggregated by the query.
        while (await reader.ReadAsync())
        {
            // 1900 oncesi tarihler (orn. 0209 yili) gecersiz sayilip null'a donusturulur.
            DateTime? tarih = null;
            // The DBNull check must come first, because Convert.ToDateTime throws on DBNull.Value.
            if (reader["tarih"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(reader["tarih"]);
                if (t.Year >= 1900) tarih = t;
            }
            // Bos sorumluluk merkezi kodu/ismi null olarak dondurulur.
            var srmrkKodu = reader["srmrkKodu"]?.ToString()?.Trim();
            // Trimming before the emptiness test means a code or name of only spaces is also
            // returned as null.
            var srmrkIsim = reader["srmrkIsim"]?.ToString()?.Trim();
            // Sira is read without a DBNull check because it is one of the GROUP BY keys.
            // UygulamadanMi is true only for the value 1, so the constant 0 of the return query
            // always gives false.
            liste.Add(new BekleyenIrsaliyeDto
            {
                Seri = reader["seri"]?.ToString(),
                Sira = Convert.ToInt32(reader["sira"]),
                Tarih = tarih,
                BelgeNo = reader["belgeNo"]?.ToString(),
                Aciklama = reader["aciklama"]?.ToString(),
                CariKodu = reader["cariKodu"]?.ToString(),
                CariUnvan = reader["cariUnvan"]?.ToString(),
                Plasiyer = reader["plasiyer"]?.ToString(),
                SrmrkKodu = string.IsNullOrEmpty(srmrkKodu) ? null : srmrkKodu,
                SrmrkIsim = string.IsNullOrEmpty(srmrkIsim) ? null : srmrkIsim,
                ToplamTutar = reader.GetDecimalOrZero("toplamTutar"),
                IskontoTutar = reader.GetDecimalOrZero("iskontoTutar"),
                KdvTutar = reader.GetDecimalOrZero("kdvTutar"),
                GenelToplam = reader.GetDecimalOrZero("genelToplam"),
                SatirSayisi = Convert.ToInt32(reader["satirSayisi"]),
                UygulamadanMi = reader["uygulamadanMi"] != DBNull.Value && Convert.ToInt32(reader["uygulamadanMi"]) == 1,
                IadeMi = iadeMi
            });
        }

        // When nothing matches, an empty list is returned, not null.
        return liste;
    }

    /// <summary>
    /// Bir tarih aralığındaki e-belgeleri listeler.
    /// [bas, bit) yarı-açık aralık. İptaller hariç. Yön filtresi: SATIS, DALREZA veya HEPSI.
    /// Alış tarafında (uuid, seri, sıra, cari) başına tek satır döner.
    /// </summary>
    public async Task<IReadOnlyList<EBelgeSatirDto>> GetEBelgelerAsync(
        DateTime baslangic, DateTime bitis, string? yon, int limit)
    {
        // Tarih uclari aynen gecirilir → ≥/<.
        const string sql = @"
            SELECT TOP (@limit) * FROM (
                -- ── SATIŞ: bizim kestiğimiz, GİB'e gitmiş e-Fatura / e-Arşiv ────────────────
                SELECT
                    d.efd_uuid                                        AS uuid,
                    CASE WHEN ISNULL(d.efd_gib_seri, '') = '' THEN NULL
                         ELSE d.efd_gib_seri +
                              RIGHT('000000000' + CAST(d.efd_gib_sira AS VARCHAR(9)), 9)
                    END                                               AS belgeNo,
                    c.cha_evrakno_seri                                AS seri,
                    c.cha_evrakno_sira                                AS sira,
                    c.cha_tarihi                                      AS tarih,
                    c.cha_kod                                         AS cariKod,
                    ch.cari_unvan1                                    AS cariUnvan,
                    ISNULL(t.tutar, 0)                                AS tutar,
                    'SATIS'                                           AS yon,
                    CASE WHEN d.efd_tipi = 2 THEN 'EARSIV' ELSE 'EFATURA' END AS belgeTuru
                FROM dbo.E_FATURA_DETAYLARI d
                JOIN dbo.CARI_HESAP_HAREKETLERI c
                    ON c.cha_Guid = d.efd_fat_uid
                LEFT JOIN dbo.CARI_HESAPLAR ch
                    ON ch.cari_kod = c.cha_kod
                OUTER APPLY (
                    SELECT SUM(x.cha_meblag) AS tutar
                    FROM dbo.CARI_HESAP_HAREKETLERI x
                    WHERE x.cha_evrakno_seri = c.cha_evrakno_seri
                      AND x.cha_evrakno_sira = c.cha_evrakno_sira
                      AND x.cha_evrak_tip    = c.cha_evrak_tip
                      AND x.cha_kod          = c.cha_kod
                      AND x.cha_iptal        = 0
                ) t
                WHERE @yon IN ('SATIS', 'HEPSI')
                  -- ⚠ EVRAK TİPİ ŞART: E_FATURA_DETAYLARI İKİ YÖNÜ DE tutuyor (canlı ölçüm
                  -- 18.08.2026, Haziran-Ağustos: 1.896 satır cha_evrak_tip=63, 653 satır
                  -- cha_evrak_tip=0). Filtre olmadan aynı ALIŞ faturası hem bu koldan SATIS
                  -- diye hem alt koldan DALREZA diye çıkıyor ve dışa aktarma belgeyi İKİ KEZ,
                  -- birini YANLIŞ YÖNLE indiriyordu (ASI2026000000409'da görüldü).
                  AND c.cha_evrak_tip = 63
                  AND d.efd_iptal = 0
                  AND c.cha_iptal = 0
                  AND ISNULL(d.efd_uuid, '') <> ''
                  AND c.cha_tarihi >= @bas
                  AND c.cha_tarihi <  @bit

                UNION ALL

                -- ── ALIŞ: bize kesilen, Mikro'ya İŞLENMİŞ e-fatura (ETTN cha_uuid'de) ───────
                -- Gruplama (uuid, seri, sıra, cari): (seri,sıra) TEK BAŞINA ayırt edici değil,
                -- aynı evrak no farklı caride tekrar edebiliyor.
                SELECT
                    MAX(c.cha_uuid)                                   AS uuid,
                    MAX(NULLIF(c.cha_belge_no, ''))                   AS belgeNo,
                    c.cha_evrakno_seri                                AS seri,
                    c.cha_evrakno_sira                                AS sira,
                    MIN(c.cha_tarihi)                                 AS tarih,
                    c.cha_kod                                         AS cariKod,
                    MIN(ch.cari_unvan1)                               AS cariUnvan,
                    SUM(c.cha_meblag)                                 AS tutar,
                    'DALREZA'                                            AS yon,
                    'EFATURA'                                         AS belgeTuru
                FROM dbo.CARI_HESAP_HAREKETLERI c
                LEFT JOIN dbo.CARI_HESAPLAR ch
                    ON ch.cari_kod = c.cha_kod
                WHERE @yon IN ('DALREZA', 'HEPSI')
                  AND c.cha_evrak_tip = 0
                  AND c.cha_iptal     = 0
                  AND ISNULL(c.cha_uuid, '') NOT IN ('', '00000000-0000-0000-0000-000000000000')
                  AND c.cha_tarihi >= @bas
                  AND c.cha_tarihi <  @bit
                GROUP BY c.cha_uuid, c.cha_evrakno_seri, c.cha_evrakno_sira, c.cha_kod
            ) t
            ORDER BY tarih DESC, belgeNo DESC";

        // The query unions two branches, outgoing e-invoice details and incoming invoices with a
        // uuid, then applies TOP over the combined, ordered result. The @limit value therefore
        // counts rows from both branches together.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        // CommandTimeout is in seconds, so this query may run up to 60 seconds instead of the
        // SqlCommand default of 30.
        await using var cmd = new SqlCommand(sql, conn)
        {
            CommandTimeout = 60
        };
        // @bas is inclusive and @bit is exclusive; to cover one whole day, pass that day's
        // midnight and the next day's midnight. A document stamped exactly at @bit is left out.
        cmd.Parameters.AddWithValue("@bas", baslangic);
        cmd.Parameters.AddWithValue("@bit", bitis);
        // SATIS enables only the first branch, DALREZA only the second, and HEPSI both. Any other
        // value makes both WHERE clauses false and returns an empty list.
        cmd.Parameters.AddWithValue("@yon", yon);
        // A limit of 0 returns no rows. Because TOP follows the outer ORDER BY, the rows kept are
        // the newest ones across both directions.
        cmd.Parameters.AddWithValue("@limit", limit);

        await using var reader = await cmd.ExecuteReaderAsync();
        var liste = new List<EBelgeSatirDto>();
        while (await reader.ReadAsync())
        {
            // In the sales branch belgeNo joins the series with the sequence padded to nine
            // digits, so series "ABC" with sequence 42 gives "ABC000000042", or null when the
            // series is blank. Its tutar is the sum of cha_meblag over the non-cancelled rows
            // sharing series, sequence, document type and account, or 0 when there are none.
            // Unlike the pending list, dates here get no 1900 check.
            liste.Add(new EBelgeSatirDto
            {
                Uuid = reader["uuid"]?.ToString() ?? "",
                BelgeNo = reader.GetStringOrNull("belgeNo"),
                Seri = reader["seri"]?.ToString(),
                Sira = reader.GetInt32OrZero("sira"),
                Tarih = reader["tarih"] == DBNull.Value ? null : Convert.ToDateTime(reader["tarih"]),
                CariKod = reader["cariKod"]?.ToString()?.Trim(),
                CariUnvan = reader["cariUnvan"]?.ToString()?.Trim(),
                Tutar = reader.GetDecimalOrZero("tutar"),
                Yon = reader["yon"]?.ToString() ?? "SATIS",
                BelgeTuru = reader["belgeTuru"]?.ToString() ?? "EFATURA",
            });
        }
        // The list comes back in the query's order, newest date first, then by belgeNo descending.
        return liste;
    }

    /// <summary>
    /// Bir belge başlığı için Mikro satırları + ürün adı + cari ünvan.
    /// Miktar2 dbo.BARKOD_TANIMLARI'dan hesaplanır.
    /// </summary>
    public async Task<FaturaDetayDto?> GetDetayAsync(string seri, int sira)
    {
        // SUM ... OVER () is computed over all rows that match the filter before TOP 1 keeps one.
        // This gives the single returned row document-wide totals without a GROUP BY. appId is
        // non-null only when an active APP_IRSALIYE row matched on all four join columns.
        string mainSql = @"
            SELECT TOP 1
                sth.sth_evrakno_seri           AS seri,
                sth.sth_evrakno_sira           AS sira,
                sth.sth_tarih                  AS tarih,
                sth.sth_belge_no               AS belgeNo,
                sth.sth_aciklama               AS aciklama,
                sth.sth_cari_kodu              AS cariKodu,
                c.cari_unvan1                  AS cariUnvan,
                sth.sth_plasiyer_kodu          AS plasiyer,
                sth.sth_cari_srm_merkezi       AS srmrkKodu,
                som.som_isim                   AS srmrkIsim,
                SUM(sth.sth_tutar) OVER ()     AS toplamTutar,
                SUM(ISNULL(sth.sth_iskonto1,0) + ISNULL(sth.sth_iskonto2,0) + ISNULL(sth.sth_iskonto3,0)
                 + ISNULL(sth.sth_iskonto4,0) + ISNULL(sth.sth_iskonto5,0) + ISNULL(sth.sth_iskonto6,0)) OVER () AS iskontoTutar,
                SUM(ISNULL(sth.sth_vergi,0)) OVER () AS kdvTutar,
                SUM(sth.sth_tutar - ISNULL(sth.sth_iskonto1,0) - ISNULL(sth.sth_iskonto2,0) - ISNULL(sth.sth_iskonto3,0)
                               - ISNULL(sth.sth_iskonto4,0) - ISNULL(sth.sth_iskonto5,0) - ISNULL(sth.sth_iskonto6,0)
                               + ISNULL(sth.sth_vergi,0)) OVER () AS genelToplam,
                ai.id                          AS appId
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON som.som_kod = sth.sth_cari_srm_merkezi AND som.som_iptal = 0
            -- APP_IRSALIYE: bu belgeyi uygulama kaydetmis mi (yoksa Mikro'da manuel acilmis mi?)
            -- Eslesme (seri,sira) DEGIL (seri,sira,cari,tarih) — GetBekleyenIrsaliyelerAsync ile AYNI ipotek
            -- gerekcesi: Mikro iptal sonrasi sira'yi farkli belgeye yeniden kullanabiliyor.
            LEFT JOIN dbo.APP_IRSALIYE ai
                ON  ai.seri     = sth.sth_evrakno_seri
                AND ai.sira     = sth.sth_evrakno_sira
                AND ai.cari_kod = sth.sth_cari_kodu
                AND ai.tarih    = CAST(sth.sth_tarih AS DATE)
                AND ai.durum    = N'AKTIF'
            WHERE sth.sth_evrakno_seri = @seri
              AND sth.sth_evrakno_sira = @sira
              AND sth.sth_iptal = 0
              AND sth.sth_evraktip = 1";

        // One connection serves both queries. Each reader sits inside its own using block, so the
        // first is closed before the second command runs; a connection without multiple active
        // result sets allows only one open reader.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        FaturaDetayDto? baslik = null;

        await using (var cmd = new SqlCommand(mainSql, conn))
        {
            // A null seri is bound as an empty string so the parameter always has a value. The
            // same rule is repeated for the line query.
            cmd.Parameters.AddWithValue("@seri", seri ?? "");
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var rd = await cmd.ExecuteReaderAsync();
            // With no header row the method returns null and the line query never runs. Callers
            // get null for a document that does not exist or does not pass the header filter.
            if (!await rd.ReadAsync()) return null;

            DateTime? tarih = null;
            if (rd["tarih"] != DBNull.Value)
            {
                var t = Convert.ToDateTime(rd["tarih"]);
                if (t.Year >= 1900) tarih = t;
            }
            // Bos sorumluluk merkezi kodu/ismi null olarak dondurulur.
            var srmrkKodu = rd["srmrkKodu"]?.ToString()?.Trim();
            var srmrkIsim = rd["srmrkIsim"]?.ToString()?.Trim();
            // Kalemler starts empty and is filled by the second query. UygulamadanMi is true when
            // a matching APP_IRSALIYE row was joined.
            baslik = new FaturaDetayDto
            {
                Seri = rd["seri"]?.ToString(),
                Sira = Convert.ToInt32(rd["sira"]),
                Tarih = tarih,
                BelgeNo = rd["belgeNo"]?.ToString(),
                Aciklama = rd["aciklama"]?.ToString(),
                CariKodu = rd["cariKodu"]?.ToString(),
                CariUnvan = rd["cariUnvan"]?.ToString(),
                Plasiyer = rd["plasiyer"]?.ToString(),
                SrmrkKodu = string.IsNullOrEmpty(srmrkKodu) ? null : srmrkKodu,
                SrmrkIsim = string.IsNullOrEmpty(srmrkIsim) ? null : srmrkIsim,
                ToplamTutar = rd.GetDecimalOrZero("toplamTutar"),
                IskontoTutar = rd.GetDecimalOrZero("iskontoTutar"),
                KdvTutar = rd.GetDecimalOrZero("kdvTutar"),
                GenelToplam = rd.GetDecimalOrZero("genelToplam"),
                Kalemler = new List<FaturaKalemDto>(),
                UygulamadanMi = rd["appId"] != DBNull.Value
            };
        }

        // stokAdi falls back to the stock code when the name is missing or blank after RTRIM.
        // miktar2 is miktar times bar_uom from the first barcode definition for that stock and
        // unit pointer: miktar 5 with bar_uom 12 gives 60, and no matching definition gives 0.
        // Lines are ordered by sth_satirno, then sth_sip_uid.
        var kalemSql = @"
            SELECT
                sth.sth_stok_kod                            AS stokKodu,
                ISNULL(NULLIF(RTRIM(stk.sto_isim), ''), sth.sth_stok_kod) AS stokAdi,
                sth.sth_miktar                              AS miktar,
                sth.sth_birim_pntr                          AS birim,
                ISNULL(sth.sth_miktar, 0) *
                    ISNULL((SELECT TOP 1 bt.bar_uom
                            FROM dbo.BARKOD_TANIMLARI bt
                            WHERE bt.bar_stokkodu = sth.sth_stok_kod
                              AND bt.bar_uom_tipi = sth.sth_birim_pntr), 0)
                                                            AS miktar2,
                ISNULL(sth.sth_birimfiyat, 0)               AS birimFiyat,
                ISNULL(sth.sth_tutar, 0)                    AS tutar
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR stk ON stk.sto_kod = sth.sth_stok_kod
            WHERE sth.sth_evrakno_seri = @seri
              AND sth.sth_evrakno_sira = @sira
              AND sth.sth_iptal = 0
              AND sth.sth_evraktip = 1
              AND sth.sth_tip = 1
              AND sth.sth_fat_uid = '00000000-0000-0000-0000-000000000000'
            ORDER BY sth.sth_satirno, sth.sth_sip_uid";

        // This block opens the second reader on the same connection only after the header reader's
        // block has ended.
        await using (var cmd = new SqlCommand(kalemSql, conn))
        {
            cmd.Parameters.AddWithValue("@seri", seri ?? "");
            cmd.Parameters.AddWithValue("@sira", sira);
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                // A null unit pointer is mapped to 1; the amounts fall back to 0 through
                // GetDecimalOrZero.
                baslik.Kalemler.Add(new FaturaKalemDto
                {
                    StokKodu = rd["stokKodu"]?.ToString(),
                    StokAdi = rd["stokAdi"]?.ToString(),
                    Miktar = rd.GetDecimalOrZero("miktar"),
                    Birim = Convert.ToInt32(rd["birim"] == DBNull.Value ? 1 : rd["birim"]),
                    Miktar2 = rd.GetDecimalOrZero("miktar2"),
                    BirimFiyat = rd.GetDecimalOrZero("birimFiyat"),
                    Tutar = rd.GetDecimalOrZero("tutar")
                });
            }
        }

        // The header is returned with its lines, and Kalemler is an empty list when the line query
        // matches no rows.
        return baslik;
    }
}
