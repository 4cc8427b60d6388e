/*
 * Reads, soft-deletes and restores cash count (sayım) records, and reads the movement list and
 * audit log of the cash ledger. Each write opens its own connection and transaction, changes the
 * row, and writes an audit entry through LogYazAsync inside the same transaction before
 * committing. Any exception rolls the transaction back and is rethrown. Helpers find the ledger
 * sequence point for a new count, and map reader rows to count DTOs. Paged movement queries return
 * a totals result set followed by the page rows.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>Kasa defteri — bakiye = Σ net.</summary>
public sealed partial class KasaRepository : IKasaRepository
{
    public async Task<bool> SayimSilAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The old row is read inside the transaction before the update, so the audit entry can
            // record the values as they were just before deletion. If the row is not found, the
            // method rolls back and returns false.
            var eski = await SayimOkuAsync(conn, tx, id, ct);
            if (eski is null) { await tx.RollbackAsync(ct); return false; }

            const string sql = """
                UPDATE dbo.APP_KASA_SAYIM
                SET silindi = 1, silen_id = @kid, silen_adi = @kad, silme_t = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;
                """;
            await using var cmd = new SqlCommand(sql, conn, tx);
            cmd.CommandTimeout = 15;
            KullaniciParam(cmd, kullanici);
            cmd.Parameters.AddWithValue("@id", id);
            // The `silindi = 0` guard makes a second delete of the same id touch zero rows. That
            // case rolls back and returns false, so no duplicate SIL log entry is written.
            if (await cmd.ExecuteNonQueryAsync(ct) == 0)
            { await tx.RollbackAsync(ct); return false; }

            // Only the old-value fields are filled. The new side stays null because a deletion has
            // no new values.
            await LogYazAsync(conn, tx, "SAYIM", id, "SIL",
                new LogAlanlari
                {
                    EskiTarih = TarihCoz(eski.Tarih),
                    EskiMetin2 = eski.Notu,
                    EskiTutar1 = eski.Sayilan,
                    EskiIlgiliId = LogIlgili(eski.DefterSira),
                },
                kullanici, ct);
            await tx.CommitAsync(ct);
            return true;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    public async Task<KasaGeriAlSonuc> SayimGeriAlAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // Passes one query that reads the flag and one guarded update to GeriAlUygulaAsync.
            // Any result other than GeriAlindi rolls back and is returned to the caller unchanged.
            var sonuc = await GeriAlUygulaAsync(conn, tx,
                "SELECT silindi FROM dbo.APP_KASA_SAYIM WHERE id = @id;",
                """
                UPDATE dbo.APP_KASA_SAYIM
                  SET silindi = 0, silen_id = NULL, silen_adi = NULL, silme_t = NULL
                  WHERE id = @id AND silindi = 1;
                """,
                id, ct);
            if (sonuc != KasaGeriAlSonuc.GeriAlindi)
            { await tx.RollbackAsync(ct); return sonuc; }
            // The restored row is read back after the update so the GERIAL entry can record its
            // values. If the read returns null, every new-value field is logged as null.
            var g = await SayimOkuAsync(conn, tx, id, ct);
            await LogYazAsync(conn, tx, "SAYIM", id, "GERIAL",
                new LogAlanlari
                {
                    YeniTarih = g is null ? null : TarihCoz(g.Tarih),
                    YeniMetin2 = g?.Notu,
                    YeniTutar1 = g?.Sayilan,
                    YeniIlgiliId = g is null ? null : LogIlgili(g.DefterSira),
                },
                kullanici, ct);
            await tx.CommitAsync(ct);
            return sonuc;
        }
        catch { await tx.RollbackAsync(ct); throw; }
    }

    /// <summary>
    /// Runs outside any transaction. It counts a movement row with this sequence number whether or
    /// not that row is soft-deleted, because the query has no `silindi` filter.
    /// </summary>
    public async Task<bool> DefterSirasiVarMiAsync(long defterSira, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql =
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.APP_KASA_HAREKET WHERE defter_sira = @ds) THEN 1 ELSE 0 END;";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 15 };
        cmd.Parameters.Add("@ds", System.Data.SqlDbType.BigInt).Value = defterSira;
        var s = await cmd.ExecuteScalarAsync(ct);
        // EXISTS always yields one row holding 1 or 0, so the scalar is never null here.
        return Convert.ToInt32(s) == 1;
    }

    /// <summary>Yeni sayım noktasının defter sırası: aynı gün hareket
    /// varsa o günün en büyük defter sırası, yoksa önceki günlerin en
    /// büyüğü (hiç hareket yoksa 0).</summary>
    private static async Task<long> SayimNoktasiTuretAsync(
        SqlConnection conn, SqlTransaction tx, DateOnly tarih, CancellationToken ct)
    {
        // Only non-deleted movements are considered. For example, with a same-day maximum of 57
        // the result is 57. With no rows on that day and an earlier maximum of 40, the result is
        // 40. With no movements at all, the result is 0.
        const string sql = """
            SELECT ISNULL(
                (SELECT MAX(defter_sira) FROM dbo.APP_KASA_HAREKET
                  WHERE silindi = 0 AND tarih = @tarih),
                ISNULL((SELECT MAX(defter_sira) FROM dbo.APP_KASA_HAREKET
                         WHERE silindi = 0 AND tarih < @tarih), 0));
            """;
        await using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 };
        TarihParam(cmd, "@tarih", tarih);
        var s = await cmd.ExecuteScalarAsync(ct);
        // The outer ISNULL always produces a value, so the conversion does not receive DBNull.
        return Convert.ToInt64(s);
    }

    /// <summary>Denetim kaydının ilgili kimliği int'tir; int aralığı
    /// dışındaki defter sıraları daraltılmadan NULL yazılır.</summary>
    private static int? LogIlgili(long defterSira)
        => defterSira is >= int.MinValue and <= int.MaxValue
            ? (int)defterSira : null;


    /// <summary>Sayım okuyucusu: defter bakiyesi anlık hesaplanır,
    /// fark buradan türetilir; ayrıca noktanın aynı defter sırasındaki
    /// sayımlar arasındaki sırası ve adedi okunur.</summary>
    private static async Task<KasaSayimDto?> SayimOkuAsync(
        SqlConnection conn, SqlTransaction tx, long id, CancellationToken ct)
    {
        // Runs within the caller's transaction, so it sees rows that the same transaction has just
        // changed.
        await using var cmd = new SqlCommand(SqlSayimTek, conn, tx)
        { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is mapped. No row gives null, which the delete and restore paths
        // treat as "not found".
        if (!await r.ReadAsync(ct)) return null;
        return SayimOku(r);
    }

    private static async Task<decimal> NoktaBakiyesiAsync(
        SqlConnection conn, SqlTransaction tx, long defterSira, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(SqlNoktaBakiyesi, conn, tx)
        { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@ds", defterSira);
        var b = await cmd.ExecuteScalarAsync(ct);
        // The ledger balance at the given sequence point comes back as a single scalar from
        // SqlNoktaBakiyesi.
        return Convert.ToDecimal(b);
    }

    private static KasaSayimDto SayimOku(SqlDataReader r)
    {
        // Reads by fixed column ordinals, so the SELECT list in SqlSayimTek must keep columns 0–10
        // in this order.
        var defterBakiye = r.GetDecimal(3);
        var sayilan = r.GetDecimal(4);
        var snapshot = r.IsDBNull(8) ? (decimal?)null : r.GetDecimal(8);
        return new KasaSayimDto
        {
            Id = r.GetInt64(0),
            Tarih = TarihMetni(r.GetDateTime(1)),
            DefterSira = r.GetInt64(2),
            DefterBakiye = defterBakiye,
            Sayilan = sayilan,
            Fark = sayilan - defterBakiye,
            Notu = r.IsDBNull(5) ? null : r.GetString(5),
            Kaynak = r.GetString(6),
            OlusturanAdi = r.IsDBNull(7) ? null : r.GetString(7),
            DefterBakiyeSnapshot = snapshot,
            SnapshotSapmasi = snapshot is not null && snapshot.Value != defterBakiye,
            NoktaSira = r.GetInt32(9),
            NoktaAdet = r.GetInt32(10),
        };
    }

    /// <summary>
    /// Carries paired old/new values for an audit entry. Callers set only the fields relevant to
    /// the operation.
    /// </summary>
    private sealed class LogAlanlari
    {
        public DateOnly? EskiTarih;
        public DateOnly? YeniTarih;
        public string? EskiMetin1;
        public string? YeniMetin1;
        public string? EskiMetin2;
        public string? YeniMetin2;
        public decimal? EskiTutar1;
        public decimal? YeniTutar1;
        public decimal? EskiTutar2;
        public decimal? YeniTutar2;
        public int? EskiIlgiliId;
        public int? YeniIlgiliId;
        /// <summary>
        /// True only when every old and new field is null, meaning there are no values to record.
        /// </summary>
        public bool Bos =>
            EskiTarih is null && YeniTarih is null &&
            EskiMetin1 is null && YeniMetin1 is null &&
            EskiMetin2 is null && YeniMetin2 is null &&
            EskiTutar1 is null && YeniTutar1 is null &&
            EskiTutar2 is null && YeniTutar2 is null &&
            EskiIlgiliId is null && YeniIlgiliId is null;
    }

    /// <summary>Kasa hareketleri — liste ve rapor sorgusu.
    /// İki sonuç kümesi: toplamlar + sayfa satırları.</summary>
    public async Task<KasaHareketSayfaDto> GetHareketlerAsync(
        KasaHareketFiltre filtre, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(SqlHareketSayfa, conn)
        { CommandTimeout = 15 };
        FiltreBagla(cmd, filtre);
        // Binds the requested page, the limit and the last-page flag, which are the inputs the
        // paging query uses.
        SayfaBagla(cmd, filtre.Sayfa, filtre.Limit, filtre.SonSayfa);

        var toplamKayit = 0;
        var sayfa = filtre.Sayfa;
        // These defaults survive only if the first result set returns no row. In that case the
        // requested page number is also kept.
        decimal donemGiren = 0, donemCikan = 0, acilis = 0, kapanis = 0;
        var satirlar = new List<KasaHareketDto>();

        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (await r.ReadAsync(ct))
        {
            toplamKayit = r.GetInt32(0);
            donemGiren = r.GetDecimal(1);
            donemCikan = r.GetDecimal(2);
            acilis = r.GetDecimal(3);
            kapanis = r.GetDecimal(4);
            // The page number comes back from the query and replaces the requested one, so the DTO
            // reports the page that was actually returned.
            sayfa = r.GetInt32(5);
        }
        // The reader is advanced to the second result set, which holds the page rows. Each row is
        // mapped by HareketOku.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct)) satirlar.Add(HareketOku(r));

        // Açılış ve kapanış bakiyesi yalnız filtresiz dönem dökümünde
        // verilir; filtreli sonuçta boş bırakılır.
        var donemDokumu = filtre.KategoriId is null && filtre.PersonelId is null
                          && !filtre.Belirsiz && !filtre.Supheli
                          && string.IsNullOrEmpty(filtre.Arama);
        // ToplamSayfa is derived from the record total and the limit by KasaKurallari.ToplamSayfa.
        return new KasaHareketSayfaDto
        {
            ToplamKayit = toplamKayit,
            Sayfa = sayfa,
            Limit = filtre.Limit,
            ToplamSayfa = KasaKurallari.ToplamSayfa(toplamKayit, filtre.Limit),
            DonemGiren = donemGiren,
            DonemCikan = donemCikan,
            AcilisBakiye = donemDokumu ? acilis : null,
            KapanisBakiye = donemDokumu
                ? KasaKurallari.KapanisTuret(acilis, donemGiren, donemCikan) : null,
            GuncelBakiye = kapanis,
            Satirlar = satirlar,
        };
    }

    /// <summary>Denetim kaydı okuyucusu: liste, salt okunur.</summary>
    public async Task<IReadOnlyList<KasaLogDto>> LogListeleAsync(
        string tablo, long kayitId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT l.id, l.tablo_adi, l.kayit_id, l.log_islem, l.alan_adi,
                   l.eski_deger, l.yeni_deger, l.kayit_t, l.kullanici_adi, l.firma_id
            FROM dbo.APP_KASA_LOG l
            WHERE l.tablo_adi = @tablo AND l.kayit_id = @id
            ORDER BY l.kayit_t DESC, l.id DESC;
            """;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(sql, conn)
        { CommandTimeout = 15 };
        // Matches the table name and record id exactly. A record with no log entries yields an
        // empty list, not null.
        cmd.Parameters.AddWithValue("@tablo", tablo);
        cmd.Parameters.AddWithValue("@id", kayitId);
        var satirlar = new List<KasaLogDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            satirlar.Add(new KasaLogDto
            {
                Id = r.GetInt64(0),
                TabloAdi = r.GetString(1),
                KayitId = r.GetInt64(2),
                LogIslem = r.GetString(3),
                AlanAdi = r.IsDBNull(4) ? null : r.GetString(4),
                EskiDeger = r.IsDBNull(5) ? null : r.GetString(5),
                YeniDeger = r.IsDBNull(6) ? null : r.GetString(6),
                KayitT = IsoTarih(r.GetDateTime(7)),
                KullaniciAdi = r.GetString(8),
                FirmaId = r.GetInt32(9),
            });
        }
        return satirlar;
    }
}
