/*
 * Stores and reads device tokens in the APP_DEVICE_TOKENS table, where each row ties a token to a
 * user id, platform, optional app id, device name and OS version. Every method opens its own
 * connection from the injected factory, runs one parameterized command with a short timeout, and
 * disposes both before returning. The only shared state is the factory and logger. Writes are
 * keyed by token or row id, and reads are keyed by user or app id.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

public class DeviceTokenRepository : IDeviceTokenRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    private readonly ILogger<DeviceTokenRepository> _logger;

    public DeviceTokenRepository(SqlConnectionFactory connectionFactory, ILogger<DeviceTokenRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _logger = logger;
    }

    /// <summary>
    /// The MERGE matches on token alone, so registering a token that already exists under another
    /// user moves that row to the new user instead of adding a second row. The user id and platform
    /// are always overwritten. Null optional fields keep their stored values through COALESCE: a
    /// row with app_id 'x' updated with appId null still has 'x'. A new row gets the same UTC time
    /// in both timestamp columns.
    /// </summary>
    public async Task UpsertAsync(int kullaniciId, string token, string platform, string? appId, string? cihazAdi, string? osSurum, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        const string sql = @"
            MERGE APP_DEVICE_TOKENS AS t
            USING (SELECT @kullaniciId AS kullanici_id, @token AS token, @platform AS platform, @appId AS app_id, @cihazAdi AS cihaz_adi, @osSurum AS os_surum) AS s
                ON t.token = s.token
            WHEN MATCHED THEN
                UPDATE SET kullanici_id   = s.kullanici_id,
                           platform       = s.platform,
                           app_id         = COALESCE(s.app_id, t.app_id),
                           cihaz_adi      = COALESCE(s.cihaz_adi, t.cihaz_adi),
                           os_surum       = COALESCE(s.os_surum, t.os_surum),
                           son_guncelleme = GETUTCDATE()
            WHEN NOT MATCHED THEN
                INSERT (kullanici_id, token, platform, app_id, cihaz_adi, os_surum, olusturma_tarihi, son_guncelleme)
                VALUES (s.kullanici_id, s.token, s.platform, s.app_id, s.cihaz_adi, s.os_surum, GETUTCDATE(), GETUTCDATE());";

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@platform", platform);
        // A C# null would leave the parameter without a value, so DBNull is sent to produce SQL
        // NULL. The MERGE then reads that NULL as "keep the existing value".
        cmd.Parameters.AddWithValue("@appId", appId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cihazAdi", cihazAdi ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@osSurum", osSurum ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogInformation(
            "Device token kaydedildi — kullaniciId: {KullaniciId}, platform: {Platform}, app: {App}, cihaz: {Cihaz}, os: {Os}",
            kullaniciId, platform, appId ?? "(yok)", cihazAdi ?? "(yok)", osSurum ?? "(yok)");
    }

    /// <summary>
    /// This removes the token whatever user owns it. Nothing is returned, so an unknown token
    /// passes silently, and the log line is written only when a row was actually deleted.
    /// </summary>
    public async Task DeleteAsync(string token, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "DELETE FROM APP_DEVICE_TOKENS WHERE token = @token";

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@token", token);
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        if (rows > 0)
            _logger.LogInformation("Device token silindi");
    }

    /// <summary>
    /// The extra user-id condition means a user can remove only their own token. The method returns
    /// false both when the token is absent and when it belongs to someone else.
    /// </summary>
    public async Task<bool> DeleteForKullaniciAsync(string token, int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "DELETE FROM APP_DEVICE_TOKENS WHERE token = @token AND kullanici_id = @kullaniciId";

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    /// <summary>
    /// This deletes by primary key rather than by token. It returns true only if that row existed.
    /// </summary>
    public async Task<bool> DeleteByIdAsync(int id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "DELETE FROM APP_DEVICE_TOKENS WHERE id = @id";

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@id", id);
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        if (rows > 0)
            _logger.LogInformation("Device token silindi (geliştirici) — id: {Id}", id);
        return rows > 0;
    }

    /// <summary>
    /// Returns every token for the user, or an empty list if there are none. Column 0 is read with
    /// GetString, which assumes token is never NULL. The "as string" cast turns a NULL app_id into
    /// a C# null.
    /// </summary>
    public async Task<IReadOnlyList<CihazPushHedefi>> GetTokensByKullaniciAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = "SELECT token, app_id FROM APP_DEVICE_TOKENS WHERE kullanici_id = @id";

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@id", kullaniciId);

        var hedefler = new List<CihazPushHedefi>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            hedefler.Add(new CihazPushHedefi(reader.GetString(0), reader["app_id"] as string));

        return hedefler;
    }

    public async Task<IReadOnlyList<DeviceTokenKaydi>> GetTokensByAppAsync(string? appId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        const string sql = @"
            SELECT d.id, d.kullanici_id, d.token, d.platform, d.app_id, d.cihaz_adi, k.kullanici_adi
            FROM APP_DEVICE_TOKENS d
            LEFT JOIN APP_KULLANICILAR k ON k.id = d.kullanici_id
            WHERE (@appId IS NULL OR d.app_id = @appId)
            ORDER BY d.kullanici_id, d.id";

        // This query allows 10 seconds, where the other commands here allow 5.
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@appId", appId ?? (object)DBNull.Value);

        var kayitlar = new List<DeviceTokenKaydi>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Id, user id, token and platform are read by ordinal and must be non-NULL. The three
        // nullable columns are read by name and cast to null when empty.
        while (await reader.ReadAsync(ct))
            kayitlar.Add(new DeviceTokenKaydi(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader["app_id"] as string,
                reader["cihaz_adi"] as string,
                reader["kullanici_adi"] as string));

        return kayitlar;
    }
}
