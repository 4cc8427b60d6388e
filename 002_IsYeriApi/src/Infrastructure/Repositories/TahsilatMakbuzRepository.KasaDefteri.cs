/*
 * Reads and writes one user's cash ledger in SQL Server: open expenses (MASRAF), handovers
 * (TESLIM), signed carry-overs (DEVIR), issued receipts, and the closings (KAPATMA) that group
 * them. A row counts as open while its kapatma_id is NULL. The list and delete methods here only
 * touch open rows, so once a closing stamps kapatma_id, a row can be seen only through
 * KapatmaDetayAsync. Each method opens its own connection and command from the factory and
 * disposes both before returning. The ledger and closing-detail queries share one four-branch
 * UNION ALL shape read by OkuHareketlerAsync, while closing summaries are mapped row by row by
 * OkuKapatma.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    /// <summary>
    /// Portal (müşteri) — Tahsilat Makbuzu slice'ı, ek sorgular.
    /// </summary>
    public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
    {
        // ---------------------------------------------------------------
        // Masraf (açık masraf kayıtları)
        // ---------------------------------------------------------------

        public async Task<Contracts.Pos.MasrafListeDto> MasrafListeAsync(int kullaniciId, CancellationToken ct = default)
        {
            // Connection and command are disposed by await using when the method returns, so
            // nothing stays open between calls.
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // When masraf_tarihi is NULL the row sorts by the date part of tarih, and id DESC
            // orders rows that fall on the same day.
            const string sql = @"
SELECT id, tutar, aciklama, tarih, kategori, masraf_tarihi FROM dbo.APP_TAHSILAT_MASRAF
WHERE kullanici_id=@uid AND kapatma_id IS NULL
ORDER BY COALESCE(masraf_tarihi, CONVERT(date, tarih)) DESC, id DESC;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);

            // The total is built in the same pass as the list, so Toplam always equals the sum of
            // the returned rows; with no open rows the result is 0 and an empty list.
            var list = new List<Contracts.Pos.MasrafDto>();
            decimal toplam = 0m;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Ordinals follow the SELECT list, so reordering columns in the SQL means changing
                // every index below.
                var tutar = r.GetDecimal(1);
                toplam += tutar;
                list.Add(new Contracts.Pos.MasrafDto
                {
                    Id = r.GetInt64(0),
                    Tutar = tutar,
                    Aciklama = r.IsDBNull(2) ? null : r.GetString(2),
                    Tarih = r.GetDateTime(3),
                    Kategori = r.IsDBNull(4) ? null : r.GetString(4),
                    MasrafTarihi = r.IsDBNull(5) ? null : DateOnly.FromDateTime(r.GetDateTime(5))
                });
            }
            // For example, open rows of 150.00 and 49.90 give Toplam 199.90 and two Kayitlar.
            return new Contracts.Pos.MasrafListeDto { Toplam = toplam, Kayitlar = list };
        }

        public async Task<long> MasrafEkleAsync(int kullaniciId, string? kullaniciAdi, decimal tutar, string? aciklama, string? kategori, DateOnly masrafTarihi, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // SCOPE_IDENTITY returns the identity created by the INSERT in this batch. It is cast
            // to bigint so the scalar converts to long directly.
            const string sql = @"
INSERT INTO dbo.APP_TAHSILAT_MASRAF (kullanici_id, kullanici_adi, tutar, aciklama, kategori, masraf_tarihi)
VALUES (@uid, @adi, @tutar, @aciklama, @kategori, @masrafTarihi);
SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            // A null from Kirp is sent as DBNull.Value, because AddWithValue needs DBNull to write
            // SQL NULL. The (object) cast lets ?? mix string and DBNull.
            cmd.Parameters.AddWithValue("@adi", Kirp(kullaniciAdi, 64) ?? (object)DBNull.Value);
            // The amount is typed explicitly as decimal(18,2) instead of going through
            // AddWithValue, which would infer precision and scale from each value.
            cmd.Parameters.Add("@tutar", SqlDbType.Decimal).Value = tutar;
            cmd.Parameters["@tutar"]!.Precision = 18;
            cmd.Parameters["@tutar"]!.Scale = 2;
            cmd.Parameters.AddWithValue("@aciklama", Kirp(aciklama, 200) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@kategori", Kirp(kategori, 20) ?? (object)DBNull.Value);
            // The DateOnly becomes a DateTime at midnight, and SqlDbType.Date keeps only the day.
            cmd.Parameters.Add("@masrafTarihi", SqlDbType.Date).Value = masrafTarihi.ToDateTime(TimeOnly.MinValue);
            var scalar = await cmd.ExecuteScalarAsync(ct);
            // 0 means no identity value came back; otherwise the new row id is returned.
            return scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
        }

        public async Task<bool> MasrafSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            const string sql = "DELETE FROM dbo.APP_TAHSILAT_MASRAF WHERE id=@id AND (@uid IS NULL OR kullanici_id=@uid) AND kapatma_id IS NULL;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@id", id);
            // Casting to object? lets ?? choose between the boxed int and DBNull.Value.
            cmd.Parameters.AddWithValue("@uid", (object?)kullaniciIdKisit ?? DBNull.Value);
            var affected = await cmd.ExecuteNonQueryAsync(ct);
            // False covers a missing id, another user's row and an already closed row alike; the
            // caller cannot tell these apart.
            return affected > 0;
        }

        // ---------------------------------------------------------------
        // Tahsilat Teslim
        // ---------------------------------------------------------------

        /// <inheritdoc />
        public async Task<long> TeslimEkleAsync(int kullaniciId, string? kullaniciAdi, decimal tutar, string? yontem, string? aciklama, DateOnly teslimTarihi, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            const string sql = @"
INSERT INTO dbo.APP_TAHSILAT_TESLIM (kullanici_id, kullanici_adi, tutar, yontem, aciklama, teslim_tarihi)
VALUES (@uid, @adi, @tutar, @yontem, @aciklama, @teslimTarihi);
SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            cmd.Parameters.AddWithValue("@adi", Kirp(kullaniciAdi, 64) ?? (object)DBNull.Value);
            cmd.Parameters.Add("@tutar", SqlDbType.Decimal).Value = tutar;
            cmd.Parameters["@tutar"]!.Precision = 18;
            cmd.Parameters["@tutar"]!.Scale = 2;
            // When Kirp returns null the method stores "NAKIT", so this insert never writes NULL
            // into yontem.
            cmd.Parameters.AddWithValue("@yontem", Kirp(yontem, 10) ?? "NAKIT");
            cmd.Parameters.AddWithValue("@aciklama", Kirp(aciklama, 200) ?? (object)DBNull.Value);
            cmd.Parameters.Add("@teslimTarihi", SqlDbType.Date).Value = teslimTarihi.ToDateTime(TimeOnly.MinValue);
            var scalar = await cmd.ExecuteScalarAsync(ct);
            return scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
        }

        /// <summary>TESLIM silme — yalnızca açık kayıt; kısıt verilirse yalnızca o kullanıcının kaydı.</summary>
        public async Task<bool> TeslimSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // Same matching rule as MasrafSilAsync, against the TESLIM table.
            const string sql = "DELETE FROM dbo.APP_TAHSILAT_TESLIM WHERE id=@id AND (@uid IS NULL OR kullanici_id=@uid) AND kapatma_id IS NULL;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@uid", (object?)kullaniciIdKisit ?? DBNull.Value);
            var affected = await cmd.ExecuteNonQueryAsync(ct);
            return affected > 0;
        }

        /// <summary>Devir ekleme — tutar işaretlidir; ekleyen ayrıca kaydedilir.</summary>
        public async Task<long> DevirEkleAsync(int kullaniciId, string? kullaniciAdi, decimal tutar, string? aciklama, DateOnly devirTarihi, int ekleyenId, string? ekleyenAdi, CancellationToken ct = default)
        {
            // The sign of tutar is stored as given. A negative amount is later shown as an outflow
            // (CIKIS) by the ledger query.
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            const string sql = @"
INSERT INTO dbo.APP_TAHSILAT_DEVIR (kullanici_id, kullanici_adi, tutar, aciklama, devir_tarihi, ekleyen_id, ekleyen_adi)
VALUES (@uid, @adi, @tutar, @aciklama, @devirTarihi, @ekleyenId, @ekleyenAdi);
SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            cmd.Parameters.AddWithValue("@adi", Kirp(kullaniciAdi, 64) ?? (object)DBNull.Value);
            // A signed value uses the same decimal(18,2) typing; only the magnitude is limited by
            // the precision.
            cmd.Parameters.Add("@tutar", SqlDbType.Decimal).Value = tutar;
            cmd.Parameters["@tutar"]!.Precision = 18;
            cmd.Parameters["@tutar"]!.Scale = 2;
            cmd.Parameters.AddWithValue("@aciklama", Kirp(aciklama, 200) ?? (object)DBNull.Value);
            cmd.Parameters.Add("@devirTarihi", SqlDbType.Date).Value = devirTarihi.ToDateTime(TimeOnly.MinValue);
            // ekleyenId records who added the row and is kept separate from kullaniciId, whose
            // ledger the row belongs to.
            cmd.Parameters.AddWithValue("@ekleyenId", ekleyenId);
            cmd.Parameters.AddWithValue("@ekleyenAdi", Kirp(ekleyenAdi, 64) ?? (object)DBNull.Value);
            var scalar = await cmd.ExecuteScalarAsync(ct);
            return scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
        }

        /// <summary>
        /// Unlike the other deletes, there is no user restriction here. Any open DEVIR row with
        /// this id is removed, and closed rows stay.
        /// </summary>
        public async Task<bool> DevirSilAsync(long id, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            const string sql = "DELETE FROM dbo.APP_TAHSILAT_DEVIR WHERE id=@id AND kapatma_id IS NULL;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@id", id);
            var affected = await cmd.ExecuteNonQueryAsync(ct);
            return affected > 0;
        }

        // ---------------------------------------------------------------
        // Kasa Defteri hareketleri
        // ---------------------------------------------------------------

        public async Task<IReadOnlyList<Contracts.Pos.KasaHareketDto>> KasaDefteriHareketlerAsync(int kullaniciId, CancellationToken ct = default)
        {
            // The ledger is what is currently in the user's cash: open rows from four tables
            // stacked with UNION ALL.
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // Every branch emits the same twelve columns in the same order, with typed NULL casts
            // filling the ones a source lacks, so UNION ALL lines up. Receipts count only when
            // issued by this user (olusturan_id), in state KESILDI and with teslim_durumu
            // BEKLIYOR. Dated branches fall back to the date part of tarih and are cast to
            // datetime2(0) to sort alongside olusturma_t. A blank aciklama becomes NULL via
            // NULLIF, so the MASRAF title falls back to kategori and then to 'MASRAF'. A DEVIR of
            // -250 appears as tutar 250 with yon CIKIS, and a DEVIR of 0 shows as GIRIS.
            const string sql = @"
SELECT * FROM (
    SELECT N'TAHSILAT' AS tip, id, olusturma_t AS tarih, COALESCE(cari_unvan, cari_kod) AS baslik,
           tutar, N'GIRIS' AS yon, CAST(makbuz_tip AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, cari_unvan, srmrk_kodu, cari_kod,
           CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_MAKBUZ
    WHERE olusturan_id=@uid AND durum=N'KESILDI' AND teslim_durumu=N'BEKLIYOR' AND kapatma_id IS NULL
    UNION ALL
    SELECT N'MASRAF' AS tip, id, CAST(COALESCE(masraf_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), kategori, N'MASRAF') AS baslik,
           tutar, N'CIKIS' AS yon, CAST(NULL AS int) AS makbuz_tip,
           kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan, CAST(NULL AS nvarchar(25)) AS srmrk_kodu,
           CAST(NULL AS nvarchar(40)) AS cari_kod, CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_MASRAF
    WHERE kullanici_id=@uid AND kapatma_id IS NULL
    UNION ALL
    SELECT N'TESLIM' AS tip, id, CAST(COALESCE(teslim_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), N'') AS baslik,
           tutar, N'CIKIS' AS yon, CAST(NULL AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan,
           CAST(NULL AS nvarchar(25)) AS srmrk_kodu, CAST(NULL AS nvarchar(40)) AS cari_kod, yontem
    FROM dbo.APP_TAHSILAT_TESLIM
    WHERE kullanici_id=@uid AND kapatma_id IS NULL
    UNION ALL
    -- Devir İŞARETLİDİR: yön işaretten türer, tutar mutlak değer olarak taşınır.
    SELECT N'DEVIR' AS tip, id, CAST(COALESCE(devir_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), N'') AS baslik,
           ABS(tutar), CASE WHEN tutar < 0 THEN N'CIKIS' ELSE N'GIRIS' END AS yon, CAST(NULL AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan,
           CAST(NULL AS nvarchar(25)) AS srmrk_kodu, CAST(NULL AS nvarchar(40)) AS cari_kod,
           CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_DEVIR
    WHERE kullanici_id=@uid AND kapatma_id IS NULL
) q
ORDER BY tarih DESC, id DESC;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            // Ids come from four tables, so two rows can share both tarih and id; their relative
            // order is then not fixed by the ORDER BY.
            return await OkuHareketlerAsync(cmd, ct);
        }

        // ---------------------------------------------------------------
        // Kapatma (kasa sıfırlama) — tarihçe
        // ---------------------------------------------------------------

        public async Task<IReadOnlyList<Contracts.Pos.KapatmaOzetDto>> KapatmaListeAsync(int kullaniciId, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // Returns every closing recorded for the user, newest first, including closings made
            // by someone else (kapatan_id).
            const string sql = @"
SELECT id, kullanici_id, kullanici_adi, kapatan_id, kapatan_adi, kapatma_t,
       nakit_toplam, cek_adet, cek_toplam, senet_adet, senet_toplam, masraf_toplam, net_nakit,
       teslim_toplam, devir_toplam
FROM dbo.APP_TAHSILAT_KASA_KAPATMA
WHERE kullanici_id=@uid ORDER BY kapatma_t DESC, id DESC;";
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            var list = new List<Contracts.Pos.KapatmaOzetDto>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(OkuKapatma(r));
            return list;
        }

        /// <summary>
        /// Runs two queries one after the other on the same connection: the summary first, then the
        /// movements that closing stamped.
        /// </summary>
        public async Task<Contracts.Pos.KapatmaDetayDto?> KapatmaDetayAsync(long kapatmaId, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            const string ozetSql = @"
SELECT id, kullanici_id, kullanici_adi, kapatan_id, kapatan_adi, kapatma_t,
       nakit_toplam, cek_adet, cek_toplam, senet_adet, senet_toplam, masraf_toplam, net_nakit,
       teslim_toplam, devir_toplam
FROM dbo.APP_TAHSILAT_KASA_KAPATMA WHERE id=@kid;";
            Contracts.Pos.KapatmaOzetDto? ozet = null;
            // The summary reader is disposed at the end of this block, before cmd2 runs. With a
            // reader still open, SqlClient refuses a second command on the connection unless MARS
            // is enabled.
            await using (var cmd1 = new SqlCommand(ozetSql, conn) { CommandTimeout = 30 })
            {
                cmd1.Parameters.AddWithValue("@kid", kapatmaId);
                await using var r1 = await cmd1.ExecuteReaderAsync(ct);
                if (await r1.ReadAsync(ct)) ozet = OkuKapatma(r1);
            }
            // An unknown kapatmaId returns null without running the movement query.
            if (ozet is null) return null;

            // This has the same shape as the ledger query but is filtered only by kapatma_id.
            // Receipts need only durum KESILDI, with no user or teslim_durumu check, so every row
            // the closing stamped appears.
            const string hareketSql = @"
SELECT * FROM (
    SELECT N'TAHSILAT' AS tip, id, olusturma_t AS tarih, COALESCE(cari_unvan, cari_kod) AS baslik,
           tutar, N'GIRIS' AS yon, CAST(makbuz_tip AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, cari_unvan, srmrk_kodu, cari_kod,
           CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_MAKBUZ
    WHERE kapatma_id=@kid AND durum=N'KESILDI'
    UNION ALL
    SELECT N'MASRAF' AS tip, id, CAST(COALESCE(masraf_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), kategori, N'MASRAF') AS baslik,
           tutar, N'CIKIS' AS yon, CAST(NULL AS int) AS makbuz_tip,
           kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan, CAST(NULL AS nvarchar(25)) AS srmrk_kodu,
           CAST(NULL AS nvarchar(40)) AS cari_kod, CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_MASRAF
    WHERE kapatma_id=@kid
    UNION ALL
    SELECT N'TESLIM' AS tip, id, CAST(COALESCE(teslim_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), N'') AS baslik,
           tutar, N'CIKIS' AS yon, CAST(NULL AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan,
           CAST(NULL AS nvarchar(25)) AS srmrk_kodu, CAST(NULL AS nvarchar(40)) AS cari_kod, yontem
    FROM dbo.APP_TAHSILAT_TESLIM
    WHERE kapatma_id=@kid
    UNION ALL
    SELECT N'DEVIR' AS tip, id, CAST(COALESCE(devir_tarihi, CONVERT(date, tarih)) AS datetime2(0)) AS tarih,
           COALESCE(NULLIF(LTRIM(RTRIM(aciklama)), N''), N'') AS baslik,
           ABS(tutar), CASE WHEN tutar < 0 THEN N'CIKIS' ELSE N'GIRIS' END AS yon, CAST(NULL AS int) AS makbuz_tip,
           CAST(NULL AS nvarchar(20)) AS kategori, CAST(NULL AS nvarchar(120)) AS cari_unvan,
           CAST(NULL AS nvarchar(25)) AS srmrk_kodu, CAST(NULL AS nvarchar(40)) AS cari_kod,
           CAST(NULL AS nvarchar(10)) AS yontem
    FROM dbo.APP_TAHSILAT_DEVIR
    WHERE kapatma_id=@kid
) q
ORDER BY tarih DESC, id DESC;";
            await using var cmd2 = new SqlCommand(hareketSql, conn) { CommandTimeout = 30 };
            cmd2.Parameters.AddWithValue("@kid", kapatmaId);
            // Hareketler may be empty when a closing stamped no rows; Ozet is still returned.
            var hareketler = await OkuHareketlerAsync(cmd2, ct);
            return new Contracts.Pos.KapatmaDetayDto { Ozet = ozet, Hareketler = hareketler };
        }

        /// <summary>
        /// Kasa Sıfırla: kapatma özetini döner; satır gelmezse ya da kapatma oluşmazsa null döner.
        /// </summary>
        public async Task<Contracts.Pos.KapatmaOzetDto?> KasaSifirlaAsync(int kullaniciId, string? kullaniciAdi, int kapatanId, string? kapatanAdi, CancellationToken ct = default)
        {
            await using var conn = await factory.CreateOpenConnectionAsync(ct);
            // The closing batch SifirlaSql gets 60 seconds, where every other command in this file
            // gets 30.
            await using var cmd = new SqlCommand(SifirlaSql, conn) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@uid", kullaniciId);
            // Names pass through Kirp with a limit of 64, as in the inserts, and null becomes SQL
            // NULL.
            cmd.Parameters.AddWithValue("@kullaniciAdi", Kirp(kullaniciAdi, 64) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@kapatanId", kapatanId);
            cmd.Parameters.AddWithValue("@kapatanAdi", Kirp(kapatanAdi, 64) ?? (object)DBNull.Value);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // No result row at all is reported as null.
            if (!await r.ReadAsync(ct)) return null;
            // A one-column row, or a NULL in the first column, is also treated as no closing
            // created and returns null. Only a full summary row reaches OkuKapatma.
            if (r.FieldCount == 1 || r.IsDBNull(0)) return null;
            return OkuKapatma(r);
        }
    }
}
