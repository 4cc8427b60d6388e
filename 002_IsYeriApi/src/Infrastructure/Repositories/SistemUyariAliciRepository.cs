/*
 * Looks up the users who receive system warnings: users with aktif = 1 and demo_salt_okunur = 0
 * whose role is among the given roles, returned in id order. The roles are deduplicated
 * case-insensitively and passed to AddInParameters with the "@r" prefix. The text it returns is
 * placed inside the IN clause.
 */
using System.Data.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Sistem uyarısı alıcıları için kullanıcı sorgusu: verilen rollerdeki aktif,
/// demo salt-okunur olmayan kullanıcılar (bkz. <see cref="ISistemUyariAliciRepository"/>).
/// </summary>
public class SistemUyariAliciRepository : ISistemUyariAliciRepository
{
    private readonly SqlConnectionFactory _db;
    /// <summary>
    /// Command timeout in seconds for the lookup.
    /// </summary>
    private const int ZamanAsimi = 10;

    public SistemUyariAliciRepository(SqlConnectionFactory connectionFactory)
    {
        _db = connectionFactory;
    }

    public async Task<IReadOnlyList<SistemUyariAlicisi>> AlicilarAsync(
        IReadOnlyCollection<string> roller,
        CancellationToken ct = default)
    {
        // With no roles, an empty list is returned without opening a connection.
        if (roller.Count == 0) return Array.Empty<SistemUyariAlicisi>();

        await using var conn = await _db.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand { Connection = conn, CommandTimeout = ZamanAsimi };
        var rolListesi = cmd.AddInParameters("@r", roller.Distinct(StringComparer.OrdinalIgnoreCase));
        // The name falls back to kullanici_adi when ad_soyad is NULL or blank: "  " trims to '',
        // NULLIF turns that into NULL, and ISNULL picks kullanici_adi. rol is trimmed, and NULL
        // becomes an empty string.
        cmd.CommandText = $@"
            SELECT id,
                   ISNULL(NULLIF(LTRIM(RTRIM(ad_soyad)), N''), kullanici_adi) AS ad,
                   LTRIM(RTRIM(ISNULL(rol, N'')))                             AS rol
            FROM dbo.APP_KULLANICILAR
            WHERE aktif = 1
              AND demo_salt_okunur = 0
              AND rol IN ({rolListesi})
            ORDER BY id;";

        var liste = new List<SistemUyariAlicisi>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            liste.Add(new SistemUyariAlicisi(reader.GetInt32(0), reader.GetString(1), reader.GetString(2)));
        return liste;
    }
}
