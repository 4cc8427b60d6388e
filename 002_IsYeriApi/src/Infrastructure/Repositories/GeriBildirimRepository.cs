using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.GeriBildirim;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Geri bildirim konuları (APP_GERI_BILDIRIM) ve yazışmaları (APP_GERI_BILDIRIM_MESAJ). Her taraf
/// için son okuma zamanı konuda tutulur; okunmamış, karşı tarafın o zamandan sonra yazdığı
/// mesajlardır. Durum: acik → cevaplandi → cozuldu.
/// </summary>
public sealed class GeriBildirimRepository : IGeriBildirimRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public GeriBildirimRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // Listeyi isteyen tarafın okumadığı mesaj sayısı: gelistirici bayrağı karşı tarafınki olanlar.
    private const string OzetSql = """
        SELECT g.id, g.kullanici_id, k.kullanici_adi, g.kategori, g.baslik, g.durum, g.olusturma_t, g.son_mesaj_t,
               (SELECT COUNT(*) FROM dbo.APP_GERI_BILDIRIM_MESAJ m
                WHERE m.geri_bildirim_id = g.id AND m.gelistirici = @karsiTaraf
                  AND m.olusturma_t > ISNULL(CASE WHEN @karsiTaraf = 1 THEN g.kullanici_okudu_t ELSE g.gelistirici_okudu_t END, '19000101'))
               -- Geliştiricinin hiç açmadığı yeni konu da bir okunmamış sayılır.
               + CASE WHEN @karsiTaraf = 0 AND g.gelistirici_okudu_t IS NULL THEN 1 ELSE 0 END AS okunmamis
        FROM dbo.APP_GERI_BILDIRIM g
        LEFT JOIN dbo.APP_KULLANICILAR k ON k.id = g.kullanici_id
        """;

    /// <summary>
    /// The new topic is marked as read by its author at creation, so it never shows as unread to
    /// them. gelistirici_okudu_t stays NULL, so the topic counts as one unread item for developers.
    /// The opening text is stored on the topic itself, not as a message.
    /// </summary>
    public async Task<long> OlusturAsync(int kullaniciId, string kategori, string baslik, string icerik, string? cihazMeta, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.APP_GERI_BILDIRIM
                (kullanici_id, kategori, baslik, icerik, durum, cihaz_meta, olusturma_t, son_mesaj_t, kullanici_okudu_t)
            VALUES (@kid, @kategori, @baslik, @icerik, N'acik', @meta, SYSUTCDATETIME(), SYSUTCDATETIME(), SYSUTCDATETIME());
            SELECT CAST(SCOPE_IDENTITY() AS BIGINT);
            """, conn);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        cmd.Parameters.AddWithValue("@kategori", kategori);
        cmd.Parameters.AddWithValue("@baslik", baslik);
        cmd.Parameters.AddWithValue("@icerik", icerik);
        cmd.Parameters.AddWithValue("@meta", (object?)cihazMeta ?? DBNull.Value);
        // SCOPE_IDENTITY in the same batch returns the id of this insert, not an id created by a
        // trigger.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Geri bildirim kutusunu yöneten aktif geliştirici hesapları.</summary>
    public async Task<IReadOnlyList<int>> GelistiriciIdleriniGetirAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT id FROM dbo.APP_KULLANICILAR WHERE aktif = 1 AND rol = @rol", conn);
        // Only active accounts whose role equals "gelistirici" are returned. The list can be
        // empty.
        cmd.Parameters.AddWithValue("@rol", "gelistirici");
        var liste = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(r.GetInt32(0));
        return liste;
    }

    /// <summary>
    /// With karsiTaraf true, the count is of developer messages the user has not yet read.
    /// </summary>
    public Task<IReadOnlyList<GeriBildirimOzetDto>> KullaniciListesiAsync(int kullaniciId, CancellationToken ct = default)
        => OzetlerAsync(" WHERE g.kullanici_id = @kid ORDER BY g.son_mesaj_t DESC", kullaniciId, karsiTaraf: true, ct);

    public Task<IReadOnlyList<GeriBildirimOzetDto>> YonetimListesiAsync(CancellationToken ct = default)
        => OzetlerAsync(" ORDER BY CASE g.durum WHEN N'cozuldu' THEN 1 ELSE 0 END, g.son_mesaj_t DESC", null, karsiTaraf: false, ct);

    private async Task<IReadOnlyList<GeriBildirimOzetDto>> OzetlerAsync(string kosul, int? kullaniciId, bool karsiTaraf, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // kosul is appended straight to the SQL. It may only be one of the fixed strings passed by
        // the two list methods.
        await using var cmd = new SqlCommand(OzetSql + kosul, conn);
        cmd.Parameters.AddWithValue("@karsiTaraf", karsiTaraf);
        if (kullaniciId is not null)
            cmd.Parameters.AddWithValue("@kid", kullaniciId.Value);
        var liste = new List<GeriBildirimOzetDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // The ordinals follow the OzetSql column order, and index 8 is the okunmamis count.
            // kullanici_adi is null when the LEFT JOIN finds no user row.
            liste.Add(new GeriBildirimOzetDto(
                r.GetInt64(0), r.GetInt32(1), r.IsDBNull(2) ? null : r.GetString(2),
                r.GetString(3), r.GetString(4), r.GetString(5), r.GetDateTime(6), r.GetDateTime(7), r.GetInt32(8)));
        }
        return liste;
    }

    public async Task<GeriBildirimDetayDto?> DetayGetirAsync(long id, bool gelistirici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var mesajlar = new List<GeriBildirimMesajDto>();
        // The message reader is closed at the end of this block, before the next command runs on
        // the same connection.
        await using (var mcmd = new SqlCommand("""
            SELECT id, gonderen_id, gelistirici, icerik, olusturma_t
            FROM dbo.APP_GERI_BILDIRIM_MESAJ WHERE geri_bildirim_id = @id ORDER BY id
            """, conn))
        {
            mcmd.Parameters.AddWithValue("@id", id);
            await using var mr = await mcmd.ExecuteReaderAsync(ct);
            while (await mr.ReadAsync(ct))
                mesajlar.Add(new GeriBildirimMesajDto(mr.GetInt64(0), mr.GetInt32(1), mr.GetBoolean(2), mr.GetString(3), mr.GetDateTime(4)));
        }

        await using var cmd = new SqlCommand("""
            SELECT g.id, g.kullanici_id, k.kullanici_adi, g.kategori, g.baslik, g.icerik, g.durum, g.cihaz_meta,
                   g.olusturma_t, g.cozulme_t
            FROM dbo.APP_GERI_BILDIRIM g
            LEFT JOIN dbo.APP_KULLANICILAR k ON k.id = g.kullanici_id
            WHERE g.id = @id
            """, conn);
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // A missing topic gives null. Its message query has already run by then and returned
        // nothing.
        if (!await r.ReadAsync(ct)) return null;
        return new GeriBildirimDetayDto(
            r.GetInt64(0), r.GetInt32(1), r.IsDBNull(2) ? null : r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetString(5), r.GetString(6), r.IsDBNull(7) ? null : r.GetString(7), r.GetDateTime(8),
            r.IsDBNull(9) ? null : r.GetDateTime(9), mesajlar);
    }

    /// <summary>
    /// An id with no topic updates no rows, and no error is raised.
    /// </summary>
    public async Task OkunduIsaretleAsync(long id, bool gelistirici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(gelistirici
            ? "UPDATE dbo.APP_GERI_BILDIRIM SET gelistirici_okudu_t = SYSUTCDATETIME() WHERE id = @id"
            : "UPDATE dbo.APP_GERI_BILDIRIM SET kullanici_okudu_t = SYSUTCDATETIME() WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<string?> DurumGetirAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("SELECT durum FROM dbo.APP_GERI_BILDIRIM WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        // Both a missing topic and a NULL durum come back as null.
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>Mesajı yazar; konunun son mesaj zamanını ve yazanın okuma zamanını ilerletir.</summary>
    public async Task MesajEkleAsync(long id, int gonderenId, bool gelistirici, string icerik, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The interpolation only picks one of two fixed column names; the message text goes in as
        // a parameter. The writer's read time is set by the later statement, so it is not earlier
        // than the message time. The unread counts use a strict ">", so a sender's own message
        // never counts as unread for them.
        await using var cmd = new SqlCommand($"""
            INSERT INTO dbo.APP_GERI_BILDIRIM_MESAJ (geri_bildirim_id, gonderen_id, gelistirici, icerik, olusturma_t)
            VALUES (@id, @gonderen, @gelistirici, @icerik, SYSUTCDATETIME());
            UPDATE dbo.APP_GERI_BILDIRIM
            SET son_mesaj_t = SYSUTCDATETIME(), {(gelistirici ? "gelistirici_okudu_t" : "kullanici_okudu_t")} = SYSUTCDATETIME()
            WHERE id = @id;
            """, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@gonderen", gonderenId);
        cmd.Parameters.AddWithValue("@gelistirici", gelistirici);
        cmd.Parameters.AddWithValue("@icerik", icerik);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Çözen geliştirici verildiğinde çözülme zamanı da yazılır.</summary>
    public async Task DurumGuncelleAsync(long id, string durum, int? cozenId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // A null cozenId leaves the previous solver and solve time as they were. Moving a topic to
        // another status later keeps the old cozulme_t.
        await using var cmd = new SqlCommand("""
            UPDATE dbo.APP_GERI_BILDIRIM
            SET durum = @durum,
                cozen_kullanici_id = CASE WHEN @cozen IS NULL THEN cozen_kullanici_id ELSE @cozen END,
                cozulme_t = CASE WHEN @cozen IS NULL THEN cozulme_t ELSE SYSUTCDATETIME() END
            WHERE id = @id
            """, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@durum", durum);
        cmd.Parameters.AddWithValue("@cozen", (object?)cozenId ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int?> SahibiGetirAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("SELECT kullanici_id FROM dbo.APP_GERI_BILDIRIM WHERE id = @id", conn);
        cmd.Parameters.AddWithValue("@id", id);
        // A missing row gives null from ExecuteScalar, which fails the int pattern, so the method
        // returns null.
        return await cmd.ExecuteScalarAsync(ct) is int sahip ? sahip : null;
    }

    public Task<int> GelistiriciOkunmamisToplamAsync(CancellationToken ct = default)
        => OkunmamisToplamAsync(null, ct);

    public Task<int> KullaniciOkunmamisToplamAsync(int kullaniciId, CancellationToken ct = default)
        => OkunmamisToplamAsync(kullaniciId, ct);

    /// <summary>
    /// Kullanıcı için geliştiricinin, geliştirici için kullanıcıların okunmamış mesajları ve hiç
    /// açılmamış konular.
    /// </summary>
    private async Task<int> OkunmamisToplamAsync(int? kullaniciId, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The developer total adds one for every topic no developer has opened yet, matching the
        // +1 in the list count. The user total has no such term.
        await using var cmd = new SqlCommand(kullaniciId is null
            ? """
              SELECT (SELECT COUNT(*) FROM dbo.APP_GERI_BILDIRIM_MESAJ m
                      JOIN dbo.APP_GERI_BILDIRIM g ON g.id = m.geri_bildirim_id
                      WHERE m.gelistirici = 0 AND m.olusturma_t > ISNULL(g.gelistirici_okudu_t, '19000101'))
                   + (SELECT COUNT(*) FROM dbo.APP_GERI_BILDIRIM WHERE gelistirici_okudu_t IS NULL)
              """
            : """
              SELECT COUNT(*) FROM dbo.APP_GERI_BILDIRIM_MESAJ m
              JOIN dbo.APP_GERI_BILDIRIM g ON g.id = m.geri_bildirim_id
              WHERE g.kullanici_id = @kid AND m.gelistirici = 1 AND m.olusturma_t > ISNULL(g.kullanici_okudu_t, '19000101')
              """, conn);
        if (kullaniciId is not null)
            cmd.Parameters.AddWithValue("@kid", kullaniciId.Value);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }
}
