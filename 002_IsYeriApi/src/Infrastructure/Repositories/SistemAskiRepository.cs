/*
 * Reads and writes the state (a kademe level plus an optional mesaj) kept in the single row with
 * id 1 of dbo.APP_SISTEM_ASKI, using plain ADO.NET commands on a connection opened for each call.
 * Reading returns the Normal state when that row is absent. Writing creates the row if needed and
 * updates it in the same batch.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Sistem Askı (tek satır) — dapper yok, ham ADO.NET.
/// Okuma: id=1 satırı. Satır yoksa Normal döner.
/// </summary>
public class SistemAskiRepository : ISistemAskiRepository
{
    private readonly SqlConnectionFactory _db;

    public SistemAskiRepository(SqlConnectionFactory connectionFactory)
    {
        _db = connectionFactory;
    }

    public async Task<SistemAskiDurumu> DurumGetirAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT TOP 1 kademe, mesaj FROM dbo.APP_SISTEM_ASKI WHERE id = 1", conn);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
            return SistemAskiDurumu.Normal;
        // kademe is read as a byte. If the stored value has no matching SistemAskiKademe member
        // (for example 9, when 9 is undefined), the member with value 0 is returned instead of an
        // undefined enum value.
        var k = r.GetByte(0);
        var kademe = Enum.IsDefined(typeof(SistemAskiKademe), (int)k)
            ? (SistemAskiKademe)k : (SistemAskiKademe)0;
        // A NULL mesaj column becomes a null message.
        return new SistemAskiDurumu(kademe,
            r.IsDBNull(1) ? null : r.GetString(1));
    }

    /// <summary>
    /// COALESCE in the UPDATE keeps the stored text when mesaj or neden is null, so this method can
    /// replace those columns but never clear them. kademe and degistiren are always overwritten,
    /// and both timestamps get the server's UTC time.
    /// </summary>
    public async Task AyarlaAsync(SistemAskiKademe kademe, string? mesaj, string? neden,
        string degistiren, CancellationToken ct = default)
    {
        await using var conn = await _db.CreateOpenConnectionAsync(ct);
        // The IF NOT EXISTS insert seeds id 1 with level 0, so on an empty table the UPDATE that
        // follows still finds a row to change.
        await using var cmd = new SqlCommand(@"
            IF NOT EXISTS (SELECT 1 FROM dbo.APP_SISTEM_ASKI WHERE id = 1)
                INSERT INTO dbo.APP_SISTEM_ASKI (id, kademe) VALUES (1, 0);

            UPDATE dbo.APP_SISTEM_ASKI
               SET kademe       = @kademe,
                   mesaj        = COALESCE(@mesaj, mesaj),
                   neden        = COALESCE(@neden, neden),
                   degistiren   = @degistiren,
                   degistirme_t = SYSUTCDATETIME(),
                   lastup_t     = SYSUTCDATETIME()
             WHERE id = 1;", conn);
        // The level is sent as a byte, matching the GetByte read in DurumGetirAsync.
        cmd.Parameters.AddWithValue("@kademe", (byte)kademe);
        cmd.Parameters.AddWithValue("@mesaj", (object?)mesaj ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@neden", (object?)neden ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@degistiren", (object?)degistiren ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
