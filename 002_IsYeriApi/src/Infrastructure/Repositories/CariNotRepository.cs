/*
 * Writes a customer's note text into a shared text-data table, records each change in a log table,
 * and reads that log back. YazAsync runs in one transaction. It resolves the customer code to a
 * GUID and reads the current note under a held update lock. It then compares that note with the
 * caller's expected text and, if they match, logs the change and either updates or inserts the row
 * before committing. A missing customer, an expected-text mismatch or an unchanged text rolls back
 * and returns a status instead of writing. SonKayitlarAsync separately lists the newest log
 * entries for one customer code.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Bulut ID'li (GUID) müşterinin cari notu mye_TextData tablosuna TableID = 31,
/// Record_uid = cari_Guid, Data = metin olarak yazılır.
/// Eşzamanlı yazımı korumak için: mevcut değer satır kilidiyle (UPDLOCK) okunur,
/// DB ile node'un bilinen sürümü (beklenen) karşılaştırılır, ancak eşleşirse
/// değiştirilir — aksi halde çakışma bildirilir (optimistik eşzamanlılık).
/// </summary>
public sealed class CariNotRepository : ICariNotRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    /// <summary>
    /// These are SQL Server error numbers: 208 means an invalid object name, and 229 and 230 are
    /// permission denials on an object or a column. The catch blocks turn them into status results
    /// instead of exceptions.
    /// </summary>
    private const int SqlNesneYok = 208;
    private const int SqlIzinYok = 229;
    private const int SqlKolonIzinYok = 230;
    // cari_Guid bulunamaz veya iptal ise null döner (okundu-ama-silinmiş durumu):
    // aksi halde aşağıdaki UPDATE/INSERT sessizce 0 satır etkiler ve API yanlış
    // biçimde "kaydedildi" derdi.
    internal const string CariGuidSql =
        "SELECT cari_Guid FROM dbo.CARI_HESAPLAR WHERE cari_kod = @cari AND cari_iptal = 0;";
    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the lock until the transaction ends, including on the key range
    /// of a row that does not exist yet. A second writer for the same GUID waits here and then sees
    /// the committed text, so two writers cannot both pass the expected-text check or both insert.
    /// </summary>
    internal const string MevcutSql = @"
SELECT Data FROM dbo.mye_TextData WITH (UPDLOCK, HOLDLOCK)
WHERE TableID = 31 AND Record_uid = @guid;";

    internal const string LogEkleSql = @"
INSERT INTO dbo.APP_CARI_NOT_LOG (kullanici_id, kullanici_adi, cari_kod, islem, eski_metin, yeni_metin)
VALUES (@uid, NULLIF(@ad, N''), @cari, @islem, @eski, @yeni);";

    internal const string GuncelleSql = @"
UPDATE dbo.mye_TextData SET Data = @data
WHERE TableID = 31 AND Record_uid = @guid;";

    internal const string EkleSql = @"
INSERT INTO dbo.mye_TextData (TableID, Record_uid, Data)
VALUES (31, @guid, @data);";

    internal const string SonKayitlarSql = @"
SELECT TOP (@adet) l.zaman, l.kullanici_id, l.kullanici_adi, k.ad_soyad, k.rol, l.islem
FROM dbo.APP_CARI_NOT_LOG l
LEFT JOIN dbo.APP_KULLANICILAR k ON k.id = l.kullanici_id
WHERE l.cari_kod = @cari
ORDER BY l.zaman DESC, l.id DESC;";

    /// <summary>
    /// Each command must carry the open transaction, because SqlClient rejects commands on a
    /// connection with a pending transaction unless they are enlisted in it.
    /// </summary>
    private static SqlCommand Komut(string sql, SqlConnection conn, SqlTransaction tx)
    {
        var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 };
        return cmd;
    }

    public CariNotRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<CariNotYazSonuc> YazAsync(CariNotYazParam p, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            Guid? guid;
            await using (var gk = Komut(CariGuidSql, conn, (SqlTransaction)tx))
            {
                gk.Parameters.Add("@cari", SqlDbType.NVarChar, 40).Value = p.CariKod;
                // ExecuteScalarAsync yields null when no active row matches, and the as-cast keeps
                // that null, so an unknown code ends in the branch below.
                guid = await gk.ExecuteScalarAsync(ct) as Guid?;
            }
            if (guid is null)
            {
                await tx.RollbackAsync(ct);
                return new CariNotYazSonuc(CariNotYazDurumu.CariYok, null);
            }

            string? onceki = null;
            bool kayitVar = false;
            await using (var sk = Komut(MevcutSql, conn, (SqlTransaction)tx))
            {
                sk.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = guid.Value;
                await using var r = await sk.ExecuteReaderAsync(ct);
                // Row existence is tracked separately from the text, because a row whose Data is
                // NULL still needs UPDATE rather than INSERT.
                kayitVar = await r.ReadAsync(ct);
                onceki = kayitVar && !r.IsDBNull(0) ? r.GetString(0) : null;
            }

            string? suanki = CariNotKurali.Temizle(onceki);
            // The expected text is the version the caller last saw. If it differs from the locked
            // current value, that current value is returned so the caller can reconcile.
            if (!CariNotKurali.Esit(suanki, p.BeklenenMetin))
            {
                await tx.RollbackAsync(ct);
                return new CariNotYazSonuc(CariNotYazDurumu.Cakisma, suanki);
            }

            // Writing the same text again is skipped, so neither a log row nor an update is
            // produced.
            if (CariNotKurali.Esit(suanki, p.YeniMetin))
            {
                await tx.RollbackAsync(ct);
                return new CariNotYazSonuc(CariNotYazDurumu.DegisiklikYok, suanki);
            }

            bool temizleme = p.YeniMetin is null;
            // For example, current null and new "a" gives EKLENDI; current "a" and new null gives
            // TEMIZLENDI; current "a" and new "b" gives DEGISTI.
            string islemKodu = temizleme ? "TEMIZLENDI" :
                               suanki is null ? "EKLENDI" : "DEGISTI";
            // The log is written before the data in the same transaction, so both commit or
            // neither does.
            await using (var lk = Komut(LogEkleSql, conn, (SqlTransaction)tx))
            {
                lk.Parameters.Add("@uid", SqlDbType.Int).Value = p.KullaniciId;
                // A blank name becomes an empty string here, and NULLIF in the SQL stores it as
                // NULL.
                lk.Parameters.Add("@ad", SqlDbType.NVarChar, 100).Value = Kirp(p.KullaniciAdi, 100) ?? "";
                lk.Parameters.Add("@cari", SqlDbType.NVarChar, 50).Value = p.CariKod;
                lk.Parameters.Add("@islem", SqlDbType.VarChar, 12).Value = islemKodu;
                lk.Parameters.Add("@eski", SqlDbType.NVarChar, -1).Value = (object?)suanki ?? DBNull.Value;
                lk.Parameters.Add("@yeni", SqlDbType.NVarChar, -1).Value = (object?)p.YeniMetin ?? DBNull.Value;
                await lk.ExecuteNonQueryAsync(ct);
            }

            // A cleared note is stored as an empty string rather than by deleting the row.
            string data = CariNotKurali.MikroBicimi(p.YeniMetin) ?? "";
            string sql = kayitVar ? GuncelleSql : EkleSql;
            await using (var k = Komut(sql, conn, (SqlTransaction)tx))
            {
                k.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = guid.Value;
                k.Parameters.Add("@data", SqlDbType.NVarChar, -1).Value = data;
                await k.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            // The result carries the caller's new text, not the value produced for storage.
            return new CariNotYazSonuc(temizleme ? CariNotYazDurumu.Silindi : CariNotYazDurumu.Kaydedildi, p.YeniMetin);
        }
        catch (SqlException ex) when (ex.Number == SqlNesneYok)
        {
            return new CariNotYazSonuc(CariNotYazDurumu.TabloYok, null);
        }
        catch (SqlException ex) when (ex.Number is SqlIzinYok or SqlKolonIzinYok)
        {
            return new CariNotYazSonuc(CariNotYazDurumu.YetkiYok, null);
        }
    }

    public async Task<IReadOnlyList<CariNotKayit>> SonKayitlarAsync(string cariKod, int adet, CancellationToken ct = default)
    {
        var liste = new List<CariNotKayit>();
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            // This is a read-only query, so no transaction or lock is taken.
            await using var cmd = new SqlCommand(SonKayitlarSql, conn) { CommandTimeout = 15 };
            cmd.Parameters.Add("@adet", SqlDbType.Int).Value = adet;
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 50).Value = cariKod;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // The stored time is only marked as UTC, not shifted. Columns 3 and 4 come through
                // the LEFT JOIN and are null when the user row is missing.
                liste.Add(new CariNotKayit(
                    DateTime.SpecifyKind(r.GetDateTime(0), DateTimeKind.Utc),
                    r.GetInt32(1),
                    r.IsDBNull(2) ? null : r.GetString(2),
                    r.IsDBNull(3) ? null : r.GetString(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetString(5)));
            }
        }
        catch (SqlException ex) when (ex.Number == SqlNesneYok)
        {
            // A missing log table yields an empty list instead of an error.
            return Array.Empty<CariNotKayit>();
        }
        return liste;
    }

    private static string? Kirp(string? s, int azami)
    {
        // For example, a 150-character name returns its first 100 characters, while null or
        // whitespace returns null.
        if (string.IsNullOrWhiteSpace(s)) return null;
        return s.Length > azami ? s[..azami] : s;
    }
}
