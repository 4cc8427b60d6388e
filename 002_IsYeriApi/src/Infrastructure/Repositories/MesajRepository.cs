/*
 * Reads and writes workplace messaging data in SQL Server: conversations, their members, messages,
 * read positions and user presence. Each public method opens its own connection through the
 * factory, runs parameterized commands with short timeouts, and maps the rows to contract DTOs.
 * Creating a conversation and sending a message each run in a transaction, so the conversation and
 * its members, or the message and the conversation's last-message time, are written together. The
 * list and detail reads work out the last-message preview and the unread count in SQL, then load
 * active participants through one shared helper on the same connection. Leaving a conversation
 * only sets a flag, and most membership lookups filter on that flag.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Messaging;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Implements the messaging repository contract directly with ADO.NET commands and no ORM, so every
/// column index in the readers below must match the order of its SELECT list.
/// </summary>
public class MesajRepository : IMesajRepository
{
    /// <summary>
    /// Supplies already-open connections. Every method takes a fresh one and disposes it through
    /// await using when it returns.
    /// </summary>
    private readonly SqlConnectionFactory _conn;
    private readonly ILogger<MesajRepository> _logger;
    /// <summary>
    /// Character cap for text previews in conversation lists. BuildOnizleme applies it.
    /// </summary>
    private const int OnizlemeMaxLen = 80;
    private const int PresenceTtlSaniye = 90;

    public MesajRepository(SqlConnectionFactory connectionFactory, ILogger<MesajRepository> logger)
    {
        _conn = connectionFactory;
        _logger = logger;
    }

    // ──────────────── KONUSMA ────────────────────────────────

    public async Task<long> KonusmaOlusturAsync(
        string tip, string? ad, int olusturanKullaniciId,
        IReadOnlyList<int> uyeIdleri, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        // The conversation insert and every member batch share this transaction, so a failed
        // member insert also removes the new conversation row.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

        try
        {
            // 1) Konuşma satırı
            await using (var cmd = new SqlCommand(@"
                INSERT INTO APP_MESAJ_KONUSMA (tip, ad, olusturan_kullanici_id)
                OUTPUT INSERTED.id
                VALUES (@tip, @ad, @olusturan);", conn, tx))
            {
                cmd.CommandTimeout = 5;
                cmd.Parameters.AddWithValue("@tip", tip);
                cmd.Parameters.AddWithValue("@ad", (object?)ad ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@olusturan", olusturanKullaniciId);
                // OUTPUT INSERTED.id makes the insert return the new identity value, which is read
                // here as the scalar result and reused as @k in every member batch.
                var konusmaId = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));

                // 2) Üyeler — oluşturan grup ve duyuruda 'admin', diğer herkes 'uye'
                var uyeler = uyeIdleri.Distinct().ToList();
                // Batch insert — geniş grup atamalarında (500+ üye) tek tek insert pahalı
                const int batchSize = 500;
                // Members are inserted in slices of 500 rows. Each slice uses 1 + 2×500 = 1001
                // parameters, which stays under SQL Server's 2100-parameter limit and its 1000-row
                // limit for a VALUES list.
                for (int i = 0; i < uyeler.Count; i += batchSize)
                {
                    // For example, 1200 distinct members give slices starting at 0, 500 and 1000,
                    // with sizes 500, 500 and 200.
                    var bucket = uyeler.GetRange(i, Math.Min(batchSize, uyeler.Count - i));
                    await using var insCmd = new SqlCommand
                    {
                        Connection = conn,
                        Transaction = tx,
                        CommandTimeout = 5,
                    };
                    insCmd.Parameters.AddWithValue("@k", konusmaId);

                    var values = new List<string>(bucket.Count);
                    for (int j = 0; j < bucket.Count; j++)
                    {
                        var uid = bucket[j];
                        // The creator becomes 'admin' only in 'duyuru' and 'grup' conversations,
                        // and everyone else becomes 'uye'. The creator gets a row only if their id
                        // is in uyeIdleri.
                        var rol = (tip == "duyuru" && uid == olusturanKullaniciId) ? "admin"
                                : (tip == "grup" && uid == olusturanKullaniciId) ? "admin"
                                : "uye";
                        // The placeholder suffix j restarts at 0 for each slice, which is safe
                        // because every slice builds a new command with its own parameter set.
                        values.Add($"(@k, @u{j}, @r{j})");
                        insCmd.Parameters.AddWithValue($"@u{j}", uid);
                        insCmd.Parameters.AddWithValue($"@r{j}", rol);
                    }
                    // Only generated placeholder names are joined into the SQL text. All values
                    // travel as parameters.
                    insCmd.CommandText =
                        "INSERT INTO APP_MESAJ_KONUSMA_UYE (konusma_id, kullanici_id, rol) VALUES " +
                        string.Join(",", values) + ";";
                    await insCmd.ExecuteNonQueryAsync(ct);
                }

                // The commit happens only after every slice has been inserted. An empty member
                // list commits the conversation without any members.
                await tx.CommitAsync(ct);
                // The logged count is the size of the incoming list, so it includes any duplicate
                // ids that Distinct removed.
                _logger.LogInformation(
                    "Konuşma oluşturuldu — id: {Id}, tip: {Tip}, üye sayısı: {N}",
                    konusmaId, tip, uyeIdleri.Count);
                return konusmaId;
            }
        }
        catch
        {
            // Any failure, including cancellation, rolls back the conversation row and any member
            // slices written so far, and then rethrows the original exception.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Looks up an existing one-to-one conversation in which both users are still active members.
    /// It returns null when there is none, so the caller can decide whether to create one.
    /// </summary>
    public async Task<long?> BireBirKonusmaBulAsync(int kullaniciA, int kullaniciB, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        // Both users must be ACTIVE members of the same bire_bir conversation
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 k.id
            FROM APP_MESAJ_KONUSMA k
            INNER JOIN APP_MESAJ_KONUSMA_UYE ua ON ua.konusma_id = k.id AND ua.kullanici_id = @a AND ua.ayrildi_mi = 0
            INNER JOIN APP_MESAJ_KONUSMA_UYE ub ON ub.konusma_id = k.id AND ub.kullanici_id = @b AND ub.ayrildi_mi = 0
            WHERE k.tip = 'bire_bir';", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@a", kullaniciA);
        cmd.Parameters.AddWithValue("@b", kullaniciB);
        var got = await cmd.ExecuteScalarAsync(ct);
        // ExecuteScalar returns null when no row matches, and the DBNull check also covers a NULL
        // value. When the two ids are equal, both joins can match the same membership row.
        return got is null || got is DBNull ? null : Convert.ToInt64(got);
    }

    /// <summary>
    /// Returns the user's active conversations, newest activity first. The order is
    /// son_mesaj_tarihi DESC and then id DESC, and SQL Server puts NULL dates last in a DESC sort.
    /// The unread count covers messages that are not deleted, not sent by this user, and have an id
    /// above the last-read id, with NULL treated as 0. For example, with last-read 40 and messages
    /// 41 and 42 from others plus 43 from the user, the count is 2.
    /// </summary>
    public async Task<IReadOnlyList<KonusmaDto>> KullaniciKonusmalariniListeleAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);

        // Single-pass: for each conversation the user belongs to, compute last message preview + unread count.
        const string sql = @"
            WITH son_mesaj AS (
                SELECT m.konusma_id,
                       m.id AS son_mesaj_id,
                       m.icerik,
                       m.tip AS mesaj_tip,
                       m.gonderen_kullanici_id,
                       m.silindi_mi,
                       ROW_NUMBER() OVER (PARTITION BY m.konusma_id ORDER BY m.id DESC) AS rn
                FROM APP_MESAJ m
            ),
            uyem AS (
                SELECT u.konusma_id, u.son_okunan_mesaj_id
                FROM APP_MESAJ_KONUSMA_UYE u
                WHERE u.kullanici_id = @kid AND u.ayrildi_mi = 0
            )
            SELECT k.id, k.tip, k.ad, k.olusturan_kullanici_id, k.olusturma_tarihi, k.son_mesaj_tarihi,
                   sm.icerik, sm.mesaj_tip, sm.silindi_mi,
                   gk.ad_soyad AS son_gonderen_ad,
                   uyem.son_okunan_mesaj_id,
                   (SELECT COUNT(*)
                      FROM APP_MESAJ m2
                     WHERE m2.konusma_id = k.id
                       AND m2.silindi_mi = 0
                       AND m2.gonderen_kullanici_id <> @kid
                       AND m2.id > ISNULL(uyem.son_okunan_mesaj_id, 0)) AS okunmamis,
                   k.durum
            FROM APP_MESAJ_KONUSMA k
            INNER JOIN uyem ON uyem.konusma_id = k.id
            LEFT JOIN son_mesaj sm ON sm.konusma_id = k.id AND sm.rn = 1
            LEFT JOIN APP_KULLANICILAR gk ON gk.id = sm.gonderen_kullanici_id
            ORDER BY k.son_mesaj_tarihi DESC, k.id DESC;";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 15;
        cmd.Parameters.AddWithValue("@kid", kullaniciId);

        // Rows are buffered into tuples first, because the participant query has to run on this
        // same connection after the reader is closed.
        var konusmalar = new List<(long Id, string Tip, string? Ad, int OlusturanId,
            DateTime OlusturmaTarihi, DateTime? SonMesajTarihi,
            string? Onizleme, string? SonMesajGonderenAd, long? SonOkunan, int Okunmamis, string Durum)>();

        // This block closes the reader before KonusmaUyeleriBatchGetirAsync runs, since one
        // connection cannot normally have two readers open at once.
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // The LEFT JOIN leaves the message columns NULL for conversations with no
                // messages. Type then defaults to 'metin' and deleted to false, so BuildOnizleme
                // returns null. A NULL durum becomes 'acik'.
                konusmalar.Add((
                    Id: reader.GetInt64(0),
                    Tip: reader.GetString(1),
                    Ad: reader.IsDBNull(2) ? null : reader.GetString(2),
                    OlusturanId: reader.GetInt32(3),
                    OlusturmaTarihi: reader.GetDateTime(4),
                    SonMesajTarihi: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                    Onizleme: BuildOnizleme(
                        reader.IsDBNull(6) ? null : reader.GetString(6),
                        reader.IsDBNull(7) ? "metin" : reader.GetString(7),
                        !reader.IsDBNull(8) && reader.GetBoolean(8)),
                    SonMesajGonderenAd: reader.IsDBNull(9) ? null : reader.GetString(9),
                    SonOkunan: reader.IsDBNull(10) ? null : reader.GetInt64(10),
                    Okunmamis: reader.GetInt32(11),
                    Durum: reader.IsDBNull(12) ? "acik" : reader.GetString(12)
                ));
            }
        }

        // With no conversations, this returns early and skips the participant query.
        if (konusmalar.Count == 0) return Array.Empty<KonusmaDto>();

        // Batch load all participants in one round-trip instead of N+1
        var ids = konusmalar.Select(k => k.Id).ToList();
        // One IN query loads the active participants of all listed conversations, keyed by
        // conversation id.
        var katilimcilarBatch = await KonusmaUyeleriBatchGetirAsync(conn, ids, ct);

        var result = new List<KonusmaDto>(konusmalar.Count);
        foreach (var k in konusmalar)
        {
            // A conversation with no active participant rows is missing from the map and gets an
            // empty list.
            var katilimcilar = katilimcilarBatch.TryGetValue(k.Id, out var lst) ? lst : Array.Empty<KonusmaKatilimciDto>();
            // For 'bire_bir' conversations, the other party is the first active participant who is
            // not the caller. It stays null if no such participant is left.
            var digerKatilimci = k.Tip == "bire_bir"
                ? katilimcilar.FirstOrDefault(u => u.KullaniciId != kullaniciId)
                : null;

            result.Add(new KonusmaDto(
                k.Id, k.Tip, k.Ad,
                k.OlusturanId, k.OlusturmaTarihi,
                k.SonMesajTarihi,
                k.Onizleme, k.SonMesajGonderenAd,
                k.Okunmamis,
                digerKatilimci,
                katilimcilar,
                k.Durum));
        }

        return result;
    }

    /// <summary>
    /// Returns a single conversation in the same shape as one list entry. It returns null both when
    /// the caller is not an active member and when the id does not exist, so the two cases look the
    /// same to the caller.
    /// </summary>
    public async Task<KonusmaDto?> KonusmaGetirAsync(long konusmaId, int kullaniciId, CancellationToken ct = default)
    {
        // The membership check opens and closes its own connection before this method opens its
        // second one.
        if (!await KullaniciKonusmadaMiAsync(konusmaId, kullaniciId, ct)) return null;
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);

        // Same shape as the list query, but scoped to one conversation.
        const string sql = @"
            WITH son_mesaj AS (
                SELECT TOP 1 icerik, tip AS mesaj_tip, silindi_mi, gonderen_kullanici_id
                FROM APP_MESAJ
                WHERE konusma_id = @k
                ORDER BY id DESC
            ),
            uyem AS (
                SELECT son_okunan_mesaj_id
                FROM APP_MESAJ_KONUSMA_UYE
                WHERE konusma_id = @k AND kullanici_id = @kid
            )
            SELECT k.id, k.tip, k.ad, k.olusturan_kullanici_id, k.olusturma_tarihi, k.son_mesaj_tarihi,
                   sm.icerik, sm.mesaj_tip, sm.silindi_mi,
                   gk.ad_soyad,
                   (SELECT son_okunan_mesaj_id FROM uyem),
                   (SELECT COUNT(*) FROM APP_MESAJ m
                     WHERE m.konusma_id = k.id
                       AND m.silindi_mi = 0
                       AND m.gonderen_kullanici_id <> @kid
                       AND m.id > ISNULL((SELECT son_okunan_mesaj_id FROM uyem), 0)),
                   k.durum
            FROM APP_MESAJ_KONUSMA k
            LEFT JOIN son_mesaj sm ON 1=1
            LEFT JOIN APP_KULLANICILAR gk ON gk.id = sm.gonderen_kullanici_id
            WHERE k.id = @k;";

        (long Id, string Tip, string? Ad, int OlusturanId,
         DateTime OlusturmaTarihi, DateTime? SonMesajTarihi,
         string? Onizleme, string? SonMesajGonderenAd, long? SonOkunan, int Okunmamis, string Durum)? row = null;

        await using (var cmd = new SqlCommand(sql, conn))
        {
            cmd.CommandTimeout = 5;
            cmd.Parameters.AddWithValue("@k", konusmaId);
            cmd.Parameters.AddWithValue("@kid", kullaniciId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // The query's WHERE clause on k.id returns at most one row. The LEFT JOIN with 1=1
            // keeps the conversation row when son_mesaj has no message.
            if (await reader.ReadAsync(ct))
            {
                row = (
                    Id: reader.GetInt64(0),
                    Tip: reader.GetString(1),
                    Ad: reader.IsDBNull(2) ? null : reader.GetString(2),
                    OlusturanId: reader.GetInt32(3),
                    OlusturmaTarihi: reader.GetDateTime(4),
                    SonMesajTarihi: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                    Onizleme: BuildOnizleme(
                        reader.IsDBNull(6) ? null : reader.GetString(6),
                        reader.IsDBNull(7) ? "metin" : reader.GetString(7),
                        !reader.IsDBNull(8) && reader.GetBoolean(8)),
                    SonMesajGonderenAd: reader.IsDBNull(9) ? null : reader.GetString(9),
                    SonOkunan: reader.IsDBNull(10) ? null : reader.GetInt64(10),
                    Okunmamis: reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                    Durum: reader.IsDBNull(12) ? "acik" : reader.GetString(12)
                );
            }
        }
        // Covers a conversation that was removed between the membership check and this query.
        if (row is null) return null;

        // The reader was disposed when the block above ended, so the helper can reuse this
        // connection. TryGetValue leaves katilimcilar null when no rows came back, and the next
        // line replaces that with an empty array.
        var batch = await KonusmaUyeleriBatchGetirAsync(conn, new[] { konusmaId }, ct);
        batch.TryGetValue(konusmaId, out var katilimcilar);
        katilimcilar ??= Array.Empty<KonusmaKatilimciDto>();
        var digerKatilimci = row.Value.Tip == "bire_bir"
            ? katilimcilar.FirstOrDefault(u => u.KullaniciId != kullaniciId)
            : null;

        return new KonusmaDto(
            row.Value.Id, row.Value.Tip, row.Value.Ad,
            row.Value.OlusturanId, row.Value.OlusturmaTarihi,
            row.Value.SonMesajTarihi,
            row.Value.Onizleme, row.Value.SonMesajGonderenAd,
            row.Value.Okunmamis,
            digerKatilimci,
            katilimcilar,
            row.Value.Durum);
    }

    /// <summary>
    /// Sets the conversation status value without checking the affected row count, so an unknown id
    /// passes silently.
    /// </summary>
    public async Task KonusmaDurumGuncelleAsync(long konusmaId, string durum, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "UPDATE APP_MESAJ_KONUSMA SET durum = @durum WHERE id = @k;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@durum", durum);
        cmd.Parameters.AddWithValue("@k", konusmaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Only active members count, so a member who left gets false. SELECT 1 produces no row, and
    /// therefore a null scalar, when there is no match.
    /// </summary>
    public async Task<bool> KullaniciKonusmadaMiAsync(long konusmaId, int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT 1 FROM APP_MESAJ_KONUSMA_UYE
            WHERE konusma_id = @k AND kullanici_id = @u AND ayrildi_mi = 0;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        cmd.Parameters.AddWithValue("@u", kullaniciId);
        var got = await cmd.ExecuteScalarAsync(ct);
        return got is not null && got is not DBNull;
    }

    /// <summary>
    /// Returns the stored role of an active member, or null when the user is not a member or has
    /// left.
    /// </summary>
    public async Task<string?> KullaniciKonusmadakiRolAsync(long konusmaId, int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT rol FROM APP_MESAJ_KONUSMA_UYE
            WHERE konusma_id = @k AND kullanici_id = @u AND ayrildi_mi = 0;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        cmd.Parameters.AddWithValue("@u", kullaniciId);
        var got = await cmd.ExecuteScalarAsync(ct);
        return got is null || got is DBNull ? null : (string)got!;
    }

    /// <summary>
    /// Lists the user ids of active members, in whatever order the server returns them.
    /// </summary>
    public async Task<IReadOnlyList<int>> KonusmaUyeIdleriniGetirAsync(long konusmaId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT kullanici_id FROM APP_MESAJ_KONUSMA_UYE
            WHERE konusma_id = @k AND ayrildi_mi = 0;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        var ids = new List<int>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            ids.Add(reader.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Adds or re-activates members one MERGE at a time, without a transaction. If the fourth id
    /// fails, the first three stay written. A returning member gets ayrildi_mi reset but keeps the
    /// rol stored earlier, and a new member gets 'uye'.
    /// </summary>
    public async Task UyeEkleAsync(long konusmaId, IReadOnlyList<int> kullaniciIdleri, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);

        // Re-add support: re-add marks ayrildi_mi=0 for previously left members
        await using var cmd = new SqlCommand(@"
            MERGE APP_MESAJ_KONUSMA_UYE AS t
            USING (SELECT @k AS konusma_id, @u AS kullanici_id) AS s
                ON t.konusma_id = s.konusma_id AND t.kullanici_id = s.kullanici_id
            WHEN MATCHED THEN
                UPDATE SET ayrildi_mi = 0
            WHEN NOT MATCHED THEN
                INSERT (konusma_id, kullanici_id, rol)
                VALUES (s.konusma_id, s.kullanici_id, 'uye');", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        // A single typed parameter is created once and its Value is swapped on each loop pass, so
        // the same command text runs for every user.
        var uParam = cmd.Parameters.Add("@u", System.Data.SqlDbType.Int);

        // Distinct prevents running the MERGE twice for the same id in one call.
        foreach (var uid in kullaniciIdleri.Distinct())
        {
            uParam.Value = uid;
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Leaving is a soft flag: the row and its role stay so that UyeEkleAsync can revive it. An id
    /// that is not a member changes nothing.
    /// </summary>
    public async Task UyeCikarAsync(long konusmaId, int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            UPDATE APP_MESAJ_KONUSMA_UYE
               SET ayrildi_mi = 1
             WHERE konusma_id = @k AND kullanici_id = @u;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        cmd.Parameters.AddWithValue("@u", kullaniciId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ──────────────── MESAJ ───────────────────────────────────

    public async Task<long> MesajEkleAsync(
        long konusmaId, int gonderenKullaniciId, string tip, string? icerik,
        string? ekUrl, string? ekMime, int? ekBoyut, long? cevapMesajId,
        CancellationToken ct = default)
    {
        // The message insert and the conversation's son_mesaj_tarihi update share one transaction,
        // so the conversation list order always reflects a message that was actually stored. This
        // method does not check membership.
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

        try
        {
            long mesajId;
            await using (var cmd = new SqlCommand(@"
                INSERT INTO APP_MESAJ (konusma_id, gonderen_kullanici_id, tip, icerik, ek_url, ek_mime, ek_boyut, cevap_mesaj_id)
                OUTPUT INSERTED.id
                VALUES (@k, @g, @t, @i, @url, @mime, @bo, @c);", conn, tx))
            {
                cmd.CommandTimeout = 5;
                cmd.Parameters.AddWithValue("@k", konusmaId);
                cmd.Parameters.AddWithValue("@g", gonderenKullaniciId);
                cmd.Parameters.AddWithValue("@t", tip);
                cmd.Parameters.AddWithValue("@i", (object?)icerik ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@url", (object?)ekUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@mime", (object?)ekMime ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@bo", (object?)ekBoyut ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", (object?)cevapMesajId ?? DBNull.Value);
                mesajId = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            }

            // Update conversation last-message timestamp
            await using (var cmd = new SqlCommand(@"
                UPDATE APP_MESAJ_KONUSMA SET son_mesaj_tarihi = GETUTCDATE() WHERE id = @k;", conn, tx))
            {
                cmd.CommandTimeout = 5;
                cmd.Parameters.AddWithValue("@k", konusmaId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Both commands must succeed before this commit. Any exception rolls back both and
            // rethrows.
            await tx.CommitAsync(ct);
            return mesajId;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Pages through a conversation's messages in one of three modes. The 'since' mode returns
    /// newer messages in ascending id order for polling. The 'before' mode returns older messages
    /// in descending order for scrolling back. The default returns the latest messages in
    /// descending order.
    /// </summary>
    public async Task<MesajListResponse> MesajlariListeleAsync(
        long konusmaId, long? sinceId, long? beforeId, int take, CancellationToken ct = default)
    {
        // Out-of-range page sizes fall back to 50. For example, 0 or 250 becomes 50, while 200 is
        // kept.
        if (take <= 0 || take > 200) take = 50;

        await using var conn = await _conn.CreateOpenConnectionAsync(ct);

        // since poll → id ASC (chronological new); pagination backward → id DESC; default → id DESC (latest first)
        string sql;
        // When both sinceId and beforeId are given, sinceId wins and beforeId is ignored.
        if (sinceId.HasValue)
        {
            sql = @"SELECT TOP (@take) m.id, m.konusma_id, m.gonderen_kullanici_id, k.ad_soyad,
                        m.tip, m.icerik, m.ek_url, m.ek_mime, m.ek_boyut, m.cevap_mesaj_id,
                        m.olusturma_tarihi, m.duzenleme_tarihi, m.silindi_mi
                 FROM APP_MESAJ m
                 INNER JOIN APP_KULLANICILAR k ON k.id = m.gonderen_kullanici_id
                 WHERE m.konusma_id = @k AND m.id > @since
                 ORDER BY m.id ASC;";
        }
        else if (beforeId.HasValue)
        {
            sql = @"SELECT TOP (@take) m.id, m.konusma_id, m.gonderen_kullanici_id, k.ad_soyad,
                        m.tip, m.icerik, m.ek_url, m.ek_mime, m.ek_boyut, m.cevap_mesaj_id,
                        m.olusturma_tarihi, m.duzenleme_tarihi, m.silindi_mi
                 FROM APP_MESAJ m
                 INNER JOIN APP_KULLANICILAR k ON k.id = m.gonderen_kullanici_id
                 WHERE m.konusma_id = @k AND m.id < @before
                 ORDER BY m.id DESC;";
        }
        else
        {
            sql = @"SELECT TOP (@take) m.id, m.konusma_id, m.gonderen_kullanici_id, k.ad_soyad,
                        m.tip, m.icerik, m.ek_url, m.ek_mime, m.ek_boyut, m.cevap_mesaj_id,
                        m.olusturma_tarihi, m.duzenleme_tarihi, m.silindi_mi
                 FROM APP_MESAJ m
                 INNER JOIN APP_KULLANICILAR k ON k.id = m.gonderen_kullanici_id
                 WHERE m.konusma_id = @k
                 ORDER BY m.id DESC;";
        }

        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 10;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        // One extra row is requested so the method can tell whether more rows exist without
        // running a COUNT.
        cmd.Parameters.AddWithValue("@take", take + 1); // fetch 1 extra to check hasMore
        if (sinceId.HasValue) cmd.Parameters.AddWithValue("@since", sinceId.Value);
        if (beforeId.HasValue) cmd.Parameters.AddWithValue("@before", beforeId.Value);

        var mesajlar = new List<MesajDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            mesajlar.Add(ReadMesaj(reader));
        }

        // With take 50 and 51 rows read, hasMore is true and the 51st row is dropped. In the since
        // mode that is the newest row beyond the page, and in the other modes it is the oldest.
        bool hasMore = mesajlar.Count > take;
        if (hasMore) mesajlar.RemoveAt(mesajlar.Count - 1);

        return new MesajListResponse(mesajlar, hasMore);
    }

    /// <summary>
    /// Fetches a single message by id, including soft-deleted ones, which come back with their flag
    /// set and their content cleared. The INNER JOIN drops any message whose sender has no user
    /// row.
    /// </summary>
    public async Task<MesajDto?> MesajGetirAsync(long mesajId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT m.id, m.konusma_id, m.gonderen_kullanici_id, k.ad_soyad,
                   m.tip, m.icerik, m.ek_url, m.ek_mime, m.ek_boyut, m.cevap_mesaj_id,
                   m.olusturma_tarihi, m.duzenleme_tarihi, m.silindi_mi
            FROM APP_MESAJ m
            INNER JOIN APP_KULLANICILAR k ON k.id = m.gonderen_kullanici_id
            WHERE m.id = @id;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@id", mesajId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? ReadMesaj(reader) : null;
    }

    /// <summary>
    /// Edits are allowed only for the sender, only on messages that are not deleted, and only
    /// within 1440 minutes of creation. DATEDIFF counts minute boundaries crossed, so a message
    /// created 1441 minutes ago is rejected.
    /// </summary>
    public async Task<bool> MesajDuzenleAsync(long mesajId, int gonderenKullaniciId, string yeniIcerik, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            UPDATE APP_MESAJ
               SET icerik = @i, duzenleme_tarihi = GETUTCDATE()
             WHERE id = @id
               AND gonderen_kullanici_id = @g
               AND silindi_mi = 0
               AND DATEDIFF(MINUTE, olusturma_tarihi, GETUTCDATE()) <= 1440;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@i", yeniIcerik);
        cmd.Parameters.AddWithValue("@id", mesajId);
        cmd.Parameters.AddWithValue("@g", gonderenKullaniciId);
        // False covers every rejection reason together, whether a missing message, the wrong
        // sender, a deleted message or an expired time window.
        var n = await cmd.ExecuteNonQueryAsync(ct);
        return n > 0;
    }

    /// <summary>
    /// Only the sender can delete. A deleted message no longer counts toward unread totals and
    /// shows as '(silindi)' in previews.
    /// </summary>
    public async Task<bool> MesajSilAsync(long mesajId, int gonderenKullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        // Soft delete — content removed, row stays for read receipt alignment
        await using var cmd = new SqlCommand(@"
            UPDATE APP_MESAJ
               SET silindi_mi = 1, icerik = NULL, ek_url = NULL, ek_mime = NULL, ek_boyut = NULL
             WHERE id = @id AND gonderen_kullanici_id = @g;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@id", mesajId);
        cmd.Parameters.AddWithValue("@g", gonderenKullaniciId);
        // The WHERE clause does not test silindi_mi, so deleting the same message again still
        // returns true.
        var n = await cmd.ExecuteNonQueryAsync(ct);
        return n > 0;
    }

    /// <summary>
    /// Moves the member's read marker forward only. For example, with 40 stored, a call with 35
    /// keeps 40 and a call with 45 stores 45. NULL counts as nothing read.
    /// </summary>
    public async Task OkunduIsaretleAsync(long konusmaId, int kullaniciId, long sonOkunanMesajId, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        // Monotone update: yalnız ileri doğru günceller (geri dönüş yok)
        await using var cmd = new SqlCommand(@"
            UPDATE APP_MESAJ_KONUSMA_UYE
               SET son_okunan_mesaj_id = CASE
                       WHEN son_okunan_mesaj_id IS NULL OR son_okunan_mesaj_id < @m THEN @m
                       ELSE son_okunan_mesaj_id
                   END
             WHERE konusma_id = @k AND kullanici_id = @u;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@k", konusmaId);
        cmd.Parameters.AddWithValue("@u", kullaniciId);
        cmd.Parameters.AddWithValue("@m", sonOkunanMesajId);
        // Users with no membership row match nothing, and the command has no effect. The filter
        // ignores ayrildi_mi, so members who left are updated too.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns the ids of active users, optionally limited to some roles and excluding some ids. A
    /// null or empty list adds no condition for that filter.
    /// </summary>
    public async Task<IReadOnlyList<int>> AktifKullaniciIdleriniGetirAsync(
        IReadOnlyList<string>? roller, IReadOnlyList<int>? haricKullaniciIdleri, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        cmd.CommandTimeout = 10;

        var where = new List<string> { "aktif = 1" };
        // Roles are de-duplicated without regard to case before their IN placeholders are built.
        // For example, 'admin' and 'Admin' produce one parameter.
        if (roller is { Count: > 0 })
            where.Add("rol IN (" + cmd.AddInParameters("@r", roller.Distinct(StringComparer.OrdinalIgnoreCase)) + ")");
        if (haricKullaniciIdleri is { Count: > 0 })
            where.Add("id NOT IN (" + cmd.AddInParameters("@h", haricKullaniciIdleri.Distinct()) + ")");

        // The WHERE clause always contains at least 'aktif = 1', so the joined text is always
        // valid SQL.
        cmd.CommandText = "SELECT id FROM APP_KULLANICILAR WHERE " + string.Join(" AND ", where) + ";";

        var result = new List<int>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(reader.GetInt32(0));
        return result;
    }

    /// <summary>Verilen kullanici id'lerinden yalnızca AKTİF olanları döner (hızlı doğrulama için).</summary>
    public async Task<IReadOnlyDictionary<int, string>> AktifKullaniciRolleriniGetirAsync(
        IReadOnlyCollection<int> kullaniciIdleri, CancellationToken ct = default)
    {
        var sonuc = new Dictionary<int, string>();
        // An empty input returns an empty map without opening a connection.
        if (kullaniciIdleri.Count == 0) return sonuc;

        var kimlikler = kullaniciIdleri.Distinct().ToList();

        await using var conn = await _conn.CreateOpenConnectionAsync(ct);

        // Büyük listelerde 2100 parametre limitine takılmamak için chunk'la
        const int chunkSize = 1000;
        // For example, 2500 distinct ids run as three queries of 1000, 1000 and 500 ids on the
        // same connection.
        for (var i = 0; i < kimlikler.Count; i += chunkSize)
        {
            var chunk = kimlikler.GetRange(i, Math.Min(chunkSize, kimlikler.Count - i));
            await using var cmd = new SqlCommand();
            cmd.Connection = conn;
            cmd.CommandTimeout = 5;
            var inClause = cmd.AddInParameters("@k", chunk);
            cmd.CommandText = "SELECT id, rol FROM APP_KULLANICILAR WHERE aktif = 1 AND id IN (" + inClause + ");";

            // The reader is scoped to one loop pass and disposed before the next chunk's command
            // runs on this connection. Ids that are missing or inactive simply never appear in the
            // result.
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                sonuc[reader.GetInt32(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
        }
        return sonuc;
    }

    /// <summary>
    /// Lists every active user except the caller, sorted by name, together with a presence state
    /// computed at read time.
    /// </summary>
    public async Task<IReadOnlyList<MesajlasilabilirKullaniciDto>> MesajlasilabilirKullanicilariGetirAsync(
        int isleyenKullaniciId, int presenceTtlSaniye, CancellationToken ct = default)
    {
        await using var conn = await _conn.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT id, kullanici_adi, ad_soyad, rol, son_aktiflik_tarihi, presence_durum
            FROM APP_KULLANICILAR
            WHERE aktif = 1 AND id <> @me
            ORDER BY ad_soyad;", conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@me", isleyenKullaniciId);

        var result = new List<MesajlasilabilirKullaniciDto>();
        // A single timestamp is taken once, so every user in this response is judged against the
        // same moment.
        var nowUtc = DateTime.UtcNow;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            DateTime? lastSeen = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
            string? dstPreference = reader.IsDBNull(5) ? null : reader.GetString(5);
            // TTL + 'gizli' kontrolü — her istekte repo taraflı hesaplanır
            bool gercektenAktif = dstPreference != "gizli"
                && lastSeen.HasValue
                && (nowUtc - lastSeen.Value).TotalSeconds < presenceTtlSaniye;
            // With a 90-second window, a user last seen 60 seconds ago is online and one seen 90
            // seconds ago is not, because the test is strict. Users with the 'gizli' presence
            // setting are never online, and their last-seen time is returned as null.
            result.Add(new MesajlasilabilirKullaniciDto(
                Id: reader.GetInt32(0),
                KullaniciAdi: reader.GetString(1),
                AdSoyad: reader.GetString(2),
                Rol: reader.GetString(3),
                Online: gercektenAktif,
                SonGorulme: dstPreference == "gizli" ? null : lastSeen));
        }
        return result;
    }

    // ──────────────── HELPERS ─────────────────────────────────

    private async Task<Dictionary<long, IReadOnlyList<KonusmaKatilimciDto>>> KonusmaUyeleriBatchGetirAsync(
        SqlConnection conn, IReadOnlyCollection<long> konusmaIdleri, CancellationToken ct)
    {
        // Loads the active participants of the given conversations in one round trip. The caller's
        // connection must have no open reader.
        if (konusmaIdleri.Count == 0) return new();

        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        cmd.CommandTimeout = 10;
        // The conversation ids go into IN placeholders, and the returned placeholder list is
        // spliced into the SQL text below.
        var inClause = cmd.AddInParameters("@k", konusmaIdleri);
        cmd.CommandText = $@"
            SELECT u.konusma_id, u.kullanici_id, k.kullanici_adi, k.ad_soyad, u.rol,
                   k.son_aktiflik_tarihi, k.presence_durum
            FROM APP_MESAJ_KONUSMA_UYE u
            INNER JOIN APP_KULLANICILAR k ON k.id = u.kullanici_id
            WHERE u.konusma_id IN ({inClause}) AND u.ayrildi_mi = 0;";

        var map = new Dictionary<long, List<KonusmaKatilimciDto>>();
        var nowUtc = DateTime.UtcNow;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var konusmaId = reader.GetInt64(0);
            DateTime? lastSeen = reader.IsDBNull(5) ? null : reader.GetDateTime(5);
            string? dstPreference = reader.IsDBNull(6) ? null : reader.GetString(6);
            // This uses the same presence rule as the messageable-user list, with the window fixed
            // at 90 seconds instead of passed in.
            bool gercektenAktif = dstPreference != "gizli"
                && lastSeen.HasValue
                && (nowUtc - lastSeen.Value).TotalSeconds < 90;
            var dto = new KonusmaKatilimciDto(
                KullaniciId: reader.GetInt32(1),
                KullaniciAdi: reader.GetString(2),
                AdSoyad: reader.GetString(3),
                Rol: reader.GetString(4),
                Online: gercektenAktif,
                SonGorulme: dstPreference == "gizli" ? null : lastSeen);
            // Rows are grouped by conversation id, and each list is created the first time its id
            // appears.
            if (!map.TryGetValue(konusmaId, out var list))
            {
                list = new List<KonusmaKatilimciDto>();
                map[konusmaId] = list;
            }
            list.Add(dto);
        }
        // Each inner list is exposed through IReadOnlyList without copying its contents.
        return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<KonusmaKatilimciDto>)kv.Value);
    }

    /// <summary>
    /// Maps one message row by column position. The column order must stay the same in the three
    /// page queries of MesajlariListeleAsync and in MesajGetirAsync.
    /// </summary>
    private static MesajDto ReadMesaj(SqlDataReader reader)
    {
        long id = reader.GetInt64(0);
        long konusmaId = reader.GetInt64(1);
        int gonderenId = reader.GetInt32(2);
        string gonderenAdi = reader.GetString(3);
        string tip = reader.GetString(4);
        string? icerik = reader.IsDBNull(5) ? null : reader.GetString(5);
        string? ekUrl = reader.IsDBNull(6) ? null : reader.GetString(6);
        string? ekMime = reader.IsDBNull(7) ? null : reader.GetString(7);
        int? ekBoyut = reader.IsDBNull(8) ? null : reader.GetInt32(8);
        long? cevapId = reader.IsDBNull(9) ? null : reader.GetInt64(9);
        DateTime olusturma = reader.GetDateTime(10);
        DateTime? duzenleme = reader.IsDBNull(11) ? null : reader.GetDateTime(11);
        bool silindi = reader.GetBoolean(12);

        return new MesajDto(id, konusmaId, gonderenId, gonderenAdi, tip, icerik,
            ekUrl, ekMime, ekBoyut, cevapId, olusturma, duzenleme, silindi);
    }

    /// <summary>
    /// Builds a list preview. The deleted flag is checked first, then the photo and file types get
    /// fixed labels, then text is returned as is or cut short.
    /// </summary>
    private static string? BuildOnizleme(string? icerik, string mesajTip, bool silindi)
    {
        if (silindi) return "(silindi)";
        if (mesajTip == "foto") return "📷 Fotoğraf";
        if (mesajTip == "dosya") return "📎 Dosya";
        if (string.IsNullOrEmpty(icerik)) return null;
        // For example, a 100-character text becomes its first 80 characters followed by '…', which
        // is 81 characters in total.
        return icerik.Length <= OnizlemeMaxLen ? icerik : icerik[..OnizlemeMaxLen] + "…";
    }
}
