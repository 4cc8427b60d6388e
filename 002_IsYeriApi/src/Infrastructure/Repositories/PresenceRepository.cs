/*
 * Records and reads user presence in APP_KULLANICILAR, using a fresh connection from the injected
 * factory for each call. Both writes set son_aktiflik_tarihi on the database's UTC clock; going
 * offline backdates it instead of clearing it. The batch read then derives online status from how
 * old that timestamp is, measured against a caller-supplied TTL.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Presence;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class PresenceRepository : IPresenceRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public PresenceRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task SonAktifligiGuncelleAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            UPDATE APP_KULLANICILAR
               SET son_aktiflik_tarihi = GETUTCDATE()
             WHERE id = @id;", conn);
        // The short timeout keeps a heartbeat write from stalling the caller; an unknown id
        // updates zero rows without error.
        cmd.CommandTimeout = 3;
        cmd.Parameters.AddWithValue("@id", kullaniciId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task OfflineYapAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Backdating by ten minutes reads as offline only when the TTL is below 600 seconds; with
        // a TTL of 900, the user still shows online for five more minutes.
        await using var cmd = new SqlCommand(@"
            UPDATE APP_KULLANICILAR
               SET son_aktiflik_tarihi = DATEADD(MINUTE, -10, GETUTCDATE())
             WHERE id = @id;", conn);
        cmd.CommandTimeout = 3;
        cmd.Parameters.AddWithValue("@id", kullaniciId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<PresenceDto>> ToplamaPresenceGetirAsync(
        IReadOnlyList<int> kullaniciIdleri,
        int ttlSaniye,
        CancellationToken ct = default)
    {
        // Returning early avoids building an empty IN () list, which SQL Server rejects.
        if (kullaniciIdleri.Count == 0)
            return Array.Empty<PresenceDto>();

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand();
        cmd.Connection = conn;
        cmd.CommandTimeout = 5;

        // Duplicate ids are removed, and ids that are not found are absent from the result, so the
        // result can be shorter than the input.
        var paramNames = cmd.AddInParameters("@u", kullaniciIdleri.Distinct());
        cmd.CommandText = $@"
            SELECT id, son_aktiflik_tarihi, presence_durum
            FROM APP_KULLANICILAR
            WHERE id IN ({paramNames});";

        var result = new List<PresenceDto>(kullaniciIdleri.Count);
        var nowUtc = DateTime.UtcNow;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt32(0);
            var sonAktiflik = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1);
            var durum = reader.IsDBNull(2) ? null : reader.GetString(2);

            // 'gizli' kullanıcı her zaman offline gibi davranır.
            var isOnline = durum != "gizli"
                && sonAktiflik.HasValue
                && (nowUtc - sonAktiflik.Value).TotalSeconds < ttlSaniye;

            result.Add(new PresenceDto(
                id,
                isOnline,
                durum == "gizli" ? null : sonAktiflik));
        }

        return result;
    }
}
