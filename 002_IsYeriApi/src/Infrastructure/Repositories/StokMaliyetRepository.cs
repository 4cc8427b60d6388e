/*
 * Reads stock movement rows from STOK_HAREKETLERI, stores one dollar-cost snapshot per stock code
 * in STOK_DOLAR_MALIYET, and keeps a per-movement log in STOK_MALIYET_HAREKET_LOG. Both movement
 * readers share one filtered SELECT. Callers extend it either with a date-and-Guid keyset for
 * paging or with a NOT EXISTS against the log for incremental work, so writing log rows is what
 * moves the incremental reader forward. Snapshots go through a temp staging table and a single
 * MERGE inside one transaction. Each method opens and disposes its own connection, so no
 * transaction spans two calls.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.StokMaliyet;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class StokMaliyetRepository : IStokMaliyetRepository
{
    /// <summary>
    /// Every method asks this factory for a fresh open connection and disposes it before returning;
    /// nothing here keeps a connection or transaction between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    private const int OluKilitOrnekAdedi = 10;

    public StokMaliyetRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // ----- Mikro okuma -----

    // Ortak hareket filtresi:
    //   1. sth_iptal = 0  (iptal edilmiş hareket maliyete/loga girmez)
    //   2. sth_cins <> 9  (yıl-sonu sayım / fiili stok düzeltme — gerçek alış/satış DEĞİL)
    //   3. faturalanmamış giriş irsaliyesi dışarıda
    //   4. hareket deposu (giris/cikis depo) dahilDepolar listesinde olmalı.
    // dahilDepolar yalnız int[] olduğu için SQL metnine doğrudan yazılır.
    // ReadHareketlerAsync aşağıdaki 19 kolonu bu SIRAYLA bekler:
    // [0]=guid [1]=stok_kod [2]=tarih [3]=tip [4]=evraktip [5]=normal_iade
    // [6]=miktar [7]=birimfiyat [8]=tutar [9]=iskonto1 [10]=iskonto2
    // [11]=iskonto3 [12]=iskonto4 [13]=iskonto5 [14]=iskonto6
    // [15]=evrakno_seri [16]=evrakno_sira [17]=create_date [18]=cari_kodu
    private static string BuildHareketSelectSql(int[] dahilDepolar)
    {
        // An empty list would render as "IN ()", which is invalid SQL, so it is rejected here
        // rather than failing at execution.
        if (dahilDepolar.Length == 0)
            throw new ArgumentException("DahilDepolar listesi boş — en az 1 depo gerekli.", nameof(dahilDepolar));
        // The list is joined with commas for each IN list; for example { 1, 3 } becomes "1,3",
        // which is repeated into all five IN clauses below.
        var depoKume = string.Join(",", dahilDepolar);
        // The text deliberately ends inside the WHERE clause with no ORDER BY or semicolon,
        // because both callers append further AND conditions and their own ORDER BY. Every caller
        // must also bind @batch for the TOP.
        return $"""
        SELECT TOP (@batch)
            sth_Guid, sth_stok_kod, sth_tarih,
            sth_tip, sth_evraktip, sth_normal_iade,
            sth_miktar, sth_birimfiyat, sth_tutar,
            sth_iskonto1, sth_iskonto2, sth_iskonto3,
            sth_iskonto4, sth_iskonto5, sth_iskonto6,
            sth_evrakno_seri, sth_evrakno_sira,
            sth_create_date,
            sth_cari_kodu
        FROM dbo.STOK_HAREKETLERI
        WHERE sth_iptal = 0
          -- sth_cins = 9: yıl-sonu sayım / fiili stok düzeltme kaydı (gerçek alış/satış DEĞİL).
          -- Bu kayıtların sth_tutar'ı toplam stok değeridir, miktar genelde 1 → birim alış
          -- olarak okunursa kilitli dolar maliyetini patlatır (örn. B029 bahçe musluğu: 1 adet
          -- @ 118.351 TL → 2.566 USD kilitlendi, Haziran kâr/zararını tek başına -%43'e çekti).
          -- Maliyet ve kâr/zarar dışında tutulur. ([[mikro_eldeki_cins9]] eldeki fix'iyle aynı tuzak.)
          AND sth_cins <> 9
          -- Faturalanmamis GIRIS irsaliyesi (sth_fat_uid = 0-guid) maliyeti KILITLEMEZ.
          -- Mikro'da irsaliye fiyati gecicidir, fatura kesilirken duzeltilebilir (A1202:
          -- 29.06 + 07.07.2026 irsaliyeleri 148,01 iken faturalanmis son giris 162,50) ve
          -- degisen DALREZA degeri snapshot'a OTOMATIK yansimaz (bkz. ReconcileSatisLoglariAsync).
          -- Satir log'a da yazilmaz: fatura gelince sth_fat_uid dolar, NOT EXISTS(log) onu
          -- islenmemis sayar ve incremental sync gercek fiyatla kilitler (kendi kendine duzelir).
          -- YALNIZ giris irsaliyesi: satis irsaliyeleri faturalanmadan da kar/zarara girmeli.
          AND NOT (sth_tip = 0 AND sth_evraktip = 13 AND sth_normal_iade = 0
                   AND sth_fat_uid = '00000000-0000-0000-0000-000000000000')
          AND (
                (sth_tip = 0 AND sth_giris_depo_no IN ({depoKume}))
             OR (sth_tip = 1 AND sth_cikis_depo_no IN ({depoKume}))
             OR (sth_tip = 2 AND (sth_giris_depo_no IN ({depoKume}) OR sth_cikis_depo_no IN ({depoKume})))
          )
        """;
    }

    /// <summary>
    /// Keyset paging over the filtered movements: the caller passes the date and Guid of the last
    /// row from the previous batch and gets the next batchSize rows in (sth_tarih, sth_Guid) order.
    /// </summary>
    public async Task<IReadOnlyList<StokHareketHam>> GetHareketlerBatchAsync(
        DateOnly? sonTarih,
        Guid? sonGuid,
        int batchSize,
        int[] dahilDepolar,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // The date-then-Guid predicate matches the ORDER BY exactly, so rows sharing a date are
        // neither skipped nor repeated across pages. For example, if the last page ended at date D
        // with Guid G, the next page starts with the remaining D rows whose Guid sorts after G,
        // then moves on to later dates.
        var sql = BuildHareketSelectSql(dahilDepolar) + """

          AND (
               sth_tarih > @sonTarih
            OR (sth_tarih = @sonTarih AND sth_Guid > @sonGuid)
          )
          ORDER BY sth_tarih, sth_Guid
        """;

        await using var cmd = new SqlCommand(sql, conn)
            { CommandTimeout = 120 };
        cmd.Parameters.AddWithValue("@batch", batchSize);
        // Without a cursor, a fixed early date stands in, so the first call uses the same
        // predicate as later ones. Typing the parameter as Date keeps the comparison on the date
        // column without a time part.
        cmd.Parameters.Add("@sonTarih", SqlDbType.Date).Value = (sonTarih ?? new DateOnly(1900, 1, 1)).ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.Add("@sonGuid", SqlDbType.UniqueIdentifier).Value = sonGuid ?? Guid.Empty;

        return await ReadHareketlerAsync(cmd, ct);
    }

    /// <summary>
    /// Returns up to limit filtered movements that have no row yet in the log table, excluding
    /// sth_tip 2. It takes no cursor: progress comes only from InsertLogBulkAsync, so until the
    /// processed rows are logged the same rows come back on every call.
    /// </summary>
    public async Task<IReadOnlyList<StokHareketHam>> GetIslenmemisHareketlerAsync(
        int limit,
        int[] dahilDepolar,
        CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var sql = BuildHareketSelectSql(dahilDepolar) + """

          AND sth_tip <> 2
          AND NOT EXISTS (
                SELECT 1 FROM dbo.STOK_MALIYET_HAREKET_LOG l
                WHERE l.sth_guid = STOK_HAREKETLERI.sth_Guid
          )
          ORDER BY sth_tarih, sth_Guid
        """;

        // A shorter timeout than the keyset query, which is given 120 seconds.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@batch", limit);

        return await ReadHareketlerAsync(cmd, ct);
    }

    /// <summary>
    /// Maps the 19 columns by ordinal, so it depends on the exact column order of
    /// BuildHareketSelectSql. GetByte on ordinals 3 to 5 requires those columns to come back as
    /// single-byte integers, otherwise the cast fails at read time.
    /// </summary>
    private static async Task<IReadOnlyList<StokHareketHam>> ReadHareketlerAsync(
        SqlCommand cmd, CancellationToken ct)
    {
        var list = new List<StokHareketHam>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A NULL quantity becomes 0, while NULL price, amount and discount values stay null. A
            // NULL create date becomes DateTime.MinValue, and the char-padded text columns are
            // right-trimmed so codes compare equal to trimmed keys elsewhere.
            list.Add(new StokHareketHam(
                reader.GetGuid(0),
                reader.GetString(1).TrimEnd(),
                DateOnly.FromDateTime(reader.GetDateTime(2)),
                reader.GetByte(3),
                reader.GetByte(4),
                reader.GetByte(5),
                AsDecimal(reader, 6) ?? 0m,
                AsDecimal(reader, 7),
                AsDecimal(reader, 8),
                AsDecimal(reader, 9),
                AsDecimal(reader, 10),
                AsDecimal(reader, 11),
                AsDecimal(reader, 12),
                AsDecimal(reader, 13),
                AsDecimal(reader, 14),
                reader.IsDBNull(15) ? null : reader.GetString(15).TrimEnd(),
                reader.IsDBNull(16) ? null : reader.GetInt32(16),
                reader.IsDBNull(17) ? DateTime.MinValue : reader.GetDateTime(17),
                reader.IsDBNull(18) ? null : reader.GetString(18).TrimEnd()));
        }
        return list;
    }

    /// <summary>
    /// Uses Convert.ToDecimal on the boxed value instead of GetDecimal, so a column returned as
    /// float or another numeric type still reads; for example, a float 12.5 becomes 12.5m.
    /// </summary>
    private static decimal? AsDecimal(SqlDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal));

    // ----- Snapshot -----

    public async Task<IReadOnlyDictionary<string, StokDolarMaliyetSnapshot>> GetAllSnapshotsAsync(CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand("""
            SELECT stok_kodu, dolar_maliyeti,
                   son_giris_tarihi, son_giris_sth_guid,
                   son_giris_seri, son_giris_sira,
                   son_giris_net_dalreza_tl, son_giris_kur
            FROM STOK_DOLAR_MALIYET
            """, conn);

        // Keys use the comparer from DbCollation rather than the default string comparer, so
        // lookups follow whatever matching rules it defines. The indexer assignment below lets a
        // later duplicate key overwrite an earlier one instead of throwing.
        var dict = new Dictionary<string, StokDolarMaliyetSnapshot>(Common.DbCollation.Comparer);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // TrimEnd: CHAR kolonların sağdaki boşluk dolgusu anahtar karşılaştırmalarını bozmasın.
            var snap = new StokDolarMaliyetSnapshot(
                StokKodu: reader.GetString(0).TrimEnd(),
                DolarMaliyeti: reader.GetDecimal(1),
                SonGirisTarihi: DateOnly.FromDateTime(reader.GetDateTime(2)),
                SonGirisSthGuid: reader.IsDBNull(3) ? null : reader.GetGuid(3),
                SonGirisSeri: reader.IsDBNull(4) ? null : reader.GetString(4).TrimEnd(),
                SonGirisSira: reader.IsDBNull(5) ? null : reader.GetInt32(5),
                SonGirisNetDalrezaTl: reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                SonGirisKur: reader.IsDBNull(7) ? null : reader.GetDecimal(7));
            dict[snap.StokKodu] = snap;
        }
        return dict;
    }

    /// <summary>
    /// Single-row version of GetAllSnapshotsAsync with the same column mapping, so a change to
    /// either mapping must be made in both. Returns null when no row matches, and only the first
    /// matching row is read.
    /// </summary>
    public async Task<StokDolarMaliyetSnapshot?> GetSnapshotAsync(string stokKodu, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT stok_kodu, dolar_maliyeti,
                   son_giris_tarihi, son_giris_sth_guid,
                   son_giris_seri, son_giris_sira,
                   son_giris_net_dalreza_tl, son_giris_kur
            FROM STOK_DOLAR_MALIYET
            WHERE stok_kodu = @kod
            """, conn);
        cmd.Parameters.AddWithValue("@kod", stokKodu);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return null;

        return new StokDolarMaliyetSnapshot(
            StokKodu: reader.GetString(0).TrimEnd(),
            DolarMaliyeti: reader.GetDecimal(1),
            SonGirisTarihi: DateOnly.FromDateTime(reader.GetDateTime(2)),
            SonGirisSthGuid: reader.IsDBNull(3) ? null : reader.GetGuid(3),
            SonGirisSeri: reader.IsDBNull(4) ? null : reader.GetString(4).TrimEnd(),
            SonGirisSira: reader.IsDBNull(5) ? null : reader.GetInt32(5),
            SonGirisNetDalrezaTl: reader.IsDBNull(6) ? null : reader.GetDecimal(6),
            SonGirisKur: reader.IsDBNull(7) ? null : reader.GetDecimal(7));
    }

    /// <summary>
    /// Writes all snapshots in one transaction and returns the MERGE row count, which covers
    /// inserted, updated and, when bayatSil is set, deleted rows.
    /// </summary>
    public async Task<int> UpsertSnapshotsAsync(
        IReadOnlyList<StokDolarMaliyetSnapshot> snapshots, bool bayatSil, CancellationToken ct)
    {
        // Returning before any SQL runs means an empty list never reaches the MERGE, so even with
        // bayatSil an empty call cannot delete the whole table.
        if (snapshots.Count == 0) return 0;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Snapshot'lar tek transaction içinde: geçici staging tablosuna bulk copy,
        // ardından tek MERGE ile hedef tabloya yazılır.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The # table exists only for this session, so the bulk copy and the MERGE must run on
            // this same connection and transaction. COLLATE DATABASE_DEFAULT makes the text
            // columns use the database collation instead of tempdb's, so the join with the target
            // table can compare them.
            await using (var cmd = new SqlCommand("""
                CREATE TABLE #stok_dolar_maliyet_stg (
                    _sira                 INT              NOT NULL,
                    stok_kodu             NVARCHAR(25)     COLLATE DATABASE_DEFAULT NOT NULL,
                    dolar_maliyeti        DECIMAL(18,10)   NOT NULL,
                    son_giris_tarihi      DATE             NOT NULL,
                    son_giris_sth_guid    UNIQUEIDENTIFIER NULL,
                    son_giris_seri        NVARCHAR(20)     COLLATE DATABASE_DEFAULT NULL,
                    son_giris_sira        INT              NULL,
                    son_giris_net_dalreza_tl DECIMAL(18,6)    NULL,
                    son_giris_kur         DECIMAL(18,6)    NULL
                );
                """, conn, tx))
            {
                await cmd.ExecuteNonQueryAsync(ct);
            }

            using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx)
            {
                DestinationTableName = "#stok_dolar_maliyet_stg",
                BatchSize = 5000,
                BulkCopyTimeout = 300,
            })
            {
                // Mappings are by name, so each name here must match both a BuildSnapshotDataTable
                // column and a staging column; the order of the DataTable columns does not matter.
                bulk.ColumnMappings.Add("_sira", "_sira");
                bulk.ColumnMappings.Add("stok_kodu", "stok_kodu");
                bulk.ColumnMappings.Add("dolar_maliyeti", "dolar_maliyeti");
                bulk.ColumnMappings.Add("son_giris_tarihi", "son_giris_tarihi");
                bulk.ColumnMappings.Add("son_giris_sth_guid", "son_giris_sth_guid");
                bulk.ColumnMappings.Add("son_giris_seri", "son_giris_seri");
                bulk.ColumnMappings.Add("son_giris_sira", "son_giris_sira");
                bulk.ColumnMappings.Add("son_giris_net_dalreza_tl", "son_giris_net_dalreza_tl");
                bulk.ColumnMappings.Add("son_giris_kur", "son_giris_kur");

                using var dt = BuildSnapshotDataTable(snapshots);
                await bulk.WriteToServerAsync(dt, ct);
            }

            // With bayatSil, target rows whose stok_kodu is missing from this batch are deleted.
            // This means only a complete set of snapshots should be passed with it, or stocks left
            // out of the list lose their row.
            var mergeWhenNotMatchedBySource = bayatSil ? """

                WHEN NOT MATCHED BY SOURCE THEN DELETE
                """ : string.Empty;
            // Aynı stok_kodu staging'de birden çok kez varsa ROW_NUMBER ile
            // en büyük _sira'lı (en son eklenen) satır seçilir.
            await using var cmdMerge = new SqlCommand(
                $"""
                MERGE STOK_DOLAR_MALIYET AS hedef
                USING (
                    SELECT stok_kodu, dolar_maliyeti, son_giris_tarihi, son_giris_sth_guid,
                           son_giris_seri, son_giris_sira, son_giris_net_dalreza_tl, son_giris_kur
                    FROM (
                        SELECT *,
                               ROW_NUMBER() OVER (PARTITION BY stok_kodu ORDER BY _sira DESC) AS _rn
                        FROM #stok_dolar_maliyet_stg
                    ) d
                    WHERE d._rn = 1
                ) AS kaynak ON hedef.stok_kodu = kaynak.stok_kodu
                WHEN MATCHED THEN UPDATE SET
                    dolar_maliyeti         = kaynak.dolar_maliyeti,
                    son_giris_tarihi       = kaynak.son_giris_tarihi,
                    son_giris_sth_guid     = kaynak.son_giris_sth_guid,
                    son_giris_seri         = kaynak.son_giris_seri,
                    son_giris_sira         = kaynak.son_giris_sira,
                    son_giris_net_dalreza_tl  = kaynak.son_giris_net_dalreza_tl,
                    son_giris_kur          = kaynak.son_giris_kur,
                    guncellenme_zamani     = GETUTCDATE()
                WHEN NOT MATCHED THEN
                    INSERT (stok_kodu, dolar_maliyeti,
                            son_giris_tarihi, son_giris_sth_guid,
                            son_giris_seri, son_giris_sira,
                            son_giris_net_dalreza_tl, son_giris_kur)
                    VALUES (kaynak.stok_kodu, kaynak.dolar_maliyeti,
                            kaynak.son_giris_tarihi, kaynak.son_giris_sth_guid,
                            kaynak.son_giris_seri, kaynak.son_giris_sira,
                            kaynak.son_giris_net_dalreza_tl, kaynak.son_giris_kur){mergeWhenNotMatchedBySource};
                """, conn, tx) { CommandTimeout = 300 };

            // The row count is read before Commit; if Commit throws, the catch below rolls back
            // and the count is never returned.
            var yazilan = await cmdMerge.ExecuteNonQueryAsync(ct);
            await tx.CommitAsync(ct);
            return yazilan;
        }
        catch
        {
            // Rollback hatası asıl hatayı gizlemesin.
            try
            {
                // Failures from the rollback itself are swallowed so that the rethrow below
                // carries the original exception.
                await tx.RollbackAsync(ct);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Snapshot kayıtlarından SqlBulkCopy için DataTable oluştur.
    /// </summary>
    private static DataTable BuildSnapshotDataTable(
        IReadOnlyList<StokDolarMaliyetSnapshot> snapshots)
    {
        // Builds the rows that the bulk copy sends into the staging table.
        var dt = new DataTable();
        dt.Columns.Add("_sira", typeof(int));
        dt.Columns.Add("stok_kodu", typeof(string));
        dt.Columns.Add("dolar_maliyeti", typeof(decimal));
        // DateOnly values are stored as midnight DateTime because the DataTable column is DateTime
        // and the staging column is DATE, which drops the time part again.
        dt.Columns.Add("son_giris_tarihi", typeof(DateTime));
        dt.Columns.Add("son_giris_sth_guid", typeof(Guid));
        dt.Columns.Add("son_giris_seri", typeof(string));
        dt.Columns.Add("son_giris_sira", typeof(int));
        dt.Columns.Add("son_giris_net_dalreza_tl", typeof(decimal));
        dt.Columns.Add("son_giris_kur", typeof(decimal));

        // The loop index becomes _sira, which the MERGE uses to keep the last entry for a repeated
        // stock code.
        for (var i = 0; i < snapshots.Count; i++)
        {
            var snap = snapshots[i];
            dt.Rows.Add(
                i,
                snap.StokKodu,
                snap.DolarMaliyeti,
                snap.SonGirisTarihi.ToDateTime(TimeOnly.MinValue),
                (object?)snap.SonGirisSthGuid ?? DBNull.Value,
                (object?)snap.SonGirisSeri ?? DBNull.Value,
                (object?)snap.SonGirisSira ?? DBNull.Value,
                (object?)snap.SonGirisNetDalrezaTl ?? DBNull.Value,
                (object?)snap.SonGirisKur ?? DBNull.Value);
        }

        return dt;
    }

    /// <summary>
    /// Appends processed movements to the log with no transaction. Once rows are written here,
    /// GetIslenmemisHareketlerAsync stops returning those movements. The return value is the input
    /// count, not a count reported by the server.
    /// </summary>
    public async Task<int> InsertLogBulkAsync(
        IReadOnlyList<StokMaliyetLogKayit> kayitlar, CancellationToken ct)
    {
        if (kayitlar.Count == 0) return 0;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var bulk = new SqlBulkCopy(conn)
        {
            DestinationTableName = "dbo.STOK_MALIYET_HAREKET_LOG",
            BatchSize = 5000,
            BulkCopyTimeout = 300,
        };
        // Name-based mappings, so a column renamed in BuildLogDataTable or in the log table must
        // be changed here too.
        bulk.ColumnMappings.Add("sth_guid", "sth_guid");
        bulk.ColumnMappings.Add("stok_kodu", "stok_kodu");
        bulk.ColumnMappings.Add("tarih", "tarih");
        bulk.ColumnMappings.Add("hareket_tipi", "hareket_tipi");
        bulk.ColumnMappings.Add("miktar", "miktar");
        bulk.ColumnMappings.Add("net_dalreza_tl", "net_dalreza_tl");
        bulk.ColumnMappings.Add("net_satis_tl", "net_satis_tl");
        bulk.ColumnMappings.Add("kur", "kur");
        bulk.ColumnMappings.Add("hesaplanan_dolar", "hesaplanan_dolar");
        bulk.ColumnMappings.Add("kilitli_dolar_sonrasi", "kilitli_dolar_sonrasi");
        bulk.ColumnMappings.Add("tl_maliyeti_aninda", "tl_maliyeti_aninda");

        using var dt = BuildLogDataTable(kayitlar);
        await bulk.WriteToServerAsync(dt, ct);
        return kayitlar.Count;
    }

    /// <summary>
    /// Builds one row per log record, turning the DateOnly into a midnight DateTime and null values
    /// into DBNull.
    /// </summary>
    private static DataTable BuildLogDataTable(IReadOnlyList<StokMaliyetLogKayit> kayitlar)
    {
        var dt = new DataTable();
        dt.Columns.Add("sth_guid", typeof(Guid));
        dt.Columns.Add("stok_kodu", typeof(string));
        dt.Columns.Add("tarih", typeof(DateTime));
        dt.Columns.Add("hareket_tipi", typeof(string));
        dt.Columns.Add("miktar", typeof(decimal));
        dt.Columns.Add("net_dalreza_tl", typeof(decimal));
        dt.Columns.Add("net_satis_tl", typeof(decimal));
        dt.Columns.Add("kur", typeof(decimal));
        dt.Columns.Add("hesaplanan_dolar", typeof(decimal));
        dt.Columns.Add("kilitli_dolar_sonrasi", typeof(decimal));
        dt.Columns.Add("tl_maliyeti_aninda", typeof(decimal));

        foreach (var k in kayitlar)
        {
            dt.Rows.Add(
                k.SthGuid,
                k.StokKodu,
                k.Tarih.ToDateTime(TimeOnly.MinValue),
                k.HareketTipi,
                k.Miktar,
                (object?)k.NetDalrezaTl ?? DBNull.Value,
                (object?)k.NetSatisTl ?? DBNull.Value,
                (object?)k.Kur ?? DBNull.Value,
                (object?)k.HesaplananDolar ?? DBNull.Value,
                (object?)k.KilitliDolarSonrasi ?? DBNull.Value,
                (object?)k.TlMaliyetiAninda ?? DBNull.Value);
        }
        return dt;
    }

    // Geri-dönüş penceresindeki satış log'larından bayat olanları siler:
    // (a) Mikro'da artık yok (silinmiş/renumber)
    // (b) Mikro'da iptal edilmiş (sth_iptal=1)
    // (c) değer değişmiş (miktar * net_satis_tl, tutar - iskontolar'dan 0,10'dan fazla sapıyor)
    // Silinen hareketler sonraki incremental sync'te yeniden işlenir.
    public async Task<int> DeleteBayatSatisLoglariAsync(int geriDonusGun, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // LEFT JOIN keeps log rows whose movement is gone, so the NULL check in (a) can catch
        // them. In (c), a log row with quantity 2 and net sale 50 gives 100. Against tutar 110
        // with iskonto1 10 that is also 100, so the row is kept. If tutar later becomes 120, the
        // difference is 10, which exceeds 0.10, so the row is deleted.
        await using var cmd = new SqlCommand("""
            DELETE l
            FROM dbo.STOK_MALIYET_HAREKET_LOG l
            LEFT JOIN dbo.STOK_HAREKETLERI h ON h.sth_Guid = l.sth_guid
            WHERE l.hareket_tipi IN
                  ('cikis_fatura','cikis_irsaliye','satis_iade_iptal','satis_iade')
              AND l.tarih >= DATEADD(DAY, -@gun, CAST(GETDATE() AS date))
              AND (
                    h.sth_Guid IS NULL                        -- (a) Mikro'da yok (silinmiş/renumber)
                 OR h.sth_iptal = 1                           -- (b) iptal edilmiş
                 OR ABS(                                       -- (c) değer (tutar/iskonto/miktar) değişmiş
                        CAST(l.miktar * ISNULL(l.net_satis_tl, 0) AS float)
                      - ( CAST(h.sth_tutar AS float)
                          - (ISNULL(h.sth_iskonto1,0)+ISNULL(h.sth_iskonto2,0)+ISNULL(h.sth_iskonto3,0)
                            +ISNULL(h.sth_iskonto4,0)+ISNULL(h.sth_iskonto5,0)+ISNULL(h.sth_iskonto6,0)) )
                    ) > 0.10
              );
            """, conn);
        cmd.CommandTimeout = 180;
        cmd.Parameters.AddWithValue("@gun", geriDonusGun);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    // Giriş tarafı anomali özeti:
    // - degisen: geri-dönüş penceresinde log'daki alış değeri Mikro'daki güncel değerden sapan giriş hareketleri
    // - oluToplam / ornekler: kilitli son girişi Mikro'da artık olmayan ya da iptal edilmiş snapshot'lar
    public async Task<GirisAnomaliOzeti> GirisAnomaliOzetiAsync(int geriDonusGun, CancellationToken ct)
    {
        // Only counts and samples; nothing is changed. Both queries run one after another on the
        // same connection.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // INNER JOIN with sth_iptal = 0 limits this count to live movements whose logged input
        // value differs from the current one by more than 0.10. Missing or cancelled movements are
        // covered by the second query instead.
        await using var girisCmd = new SqlCommand("""
            SELECT COUNT(*)
            FROM dbo.STOK_MALIYET_HAREKET_LOG l
            INNER JOIN dbo.STOK_HAREKETLERI h ON h.sth_Guid = l.sth_guid
            WHERE l.hareket_tipi IN ('giris_fatura','giris_irsaliye')
              AND l.tarih >= DATEADD(DAY, -@gun, CAST(GETDATE() AS date))
              AND h.sth_iptal = 0
              AND ABS(
                    CAST(l.miktar * ISNULL(l.net_dalreza_tl, 0) AS float)
                  - ( CAST(h.sth_tutar AS float)
                      - (ISNULL(h.sth_iskonto1,0)+ISNULL(h.sth_iskonto2,0)+ISNULL(h.sth_iskonto3,0)
                        +ISNULL(h.sth_iskonto4,0)+ISNULL(h.sth_iskonto5,0)+ISNULL(h.sth_iskonto6,0)) )
                  ) > 0.10;
            """, conn);
        girisCmd.CommandTimeout = 180;
        girisCmd.Parameters.AddWithValue("@gun", geriDonusGun);
        var degisen = Convert.ToInt32(await girisCmd.ExecuteScalarAsync(ct));

        // COUNT(*) OVER () is computed before TOP applies, so every returned row carries the full
        // number of matching snapshots even though at most @ornek codes come back. Ordering by
        // son_giris_tarihi DESC makes the samples the most recent ones.
        await using var oluCmd = new SqlCommand("""
            SELECT TOP (@ornek) dm.stok_kodu, COUNT(*) OVER () AS toplam
            FROM dbo.STOK_DOLAR_MALIYET dm
            LEFT JOIN dbo.STOK_HAREKETLERI h ON h.sth_Guid = dm.son_giris_sth_guid
            WHERE dm.son_giris_sth_guid IS NOT NULL
              AND dm.son_giris_sth_guid <> '00000000-0000-0000-0000-000000000000'
              AND (h.sth_Guid IS NULL OR h.sth_iptal = 1)
            ORDER BY dm.son_giris_tarihi DESC;
            """, conn);
        oluCmd.CommandTimeout = 180;
        oluCmd.Parameters.AddWithValue("@ornek", OluKilitOrnekAdedi);

        // If no row matches, the loop never runs, so the total stays 0 and the sample list stays
        // empty.
        var oluToplam = 0;
        var ornekler = new List<string>(OluKilitOrnekAdedi);
        await using (var rd = await oluCmd.ExecuteReaderAsync(ct))
        {
            while (await rd.ReadAsync(ct))
            {
                ornekler.Add(rd.GetString(0).TrimEnd());
                // Every row holds the same total, so overwriting it on each iteration leaves the
                // correct value.
                oluToplam = rd.GetInt32(1);
            }
        }

        return new GirisAnomaliOzeti(degisen, oluToplam, ornekler);
    }

    /// <summary>
    /// Removes every log row. After this, GetIslenmemisHareketlerAsync treats every movement that
    /// passes the shared filter as unprocessed again.
    /// </summary>
    public async Task TruncateLogForBootstrapAsync(CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        await using var cmd = new SqlCommand("""
            DELETE FROM STOK_MALIYET_HAREKET_LOG;
            """, conn);
        // Allows up to 600 seconds, since the statement deletes the entire log table in one
        // command.
        cmd.CommandTimeout = 600;
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
