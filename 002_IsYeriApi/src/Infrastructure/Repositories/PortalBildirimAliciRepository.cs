/*
 * Reads notification recipients from the active, non-demo plasiyer and yonetici users who have a
 * non-blank representative code. AlicilarKomutu builds the query without a connection.
 * AlicilarAsync opens a connection from the factory, attaches it to the command and turns each
 * row's comma-separated code column into a deduplicated list.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Portal bildirimi alici adaylarini APP_KULLANICILAR'dan okur. Durumsuz: tek bir SELECT.
/// </summary>
public class PortalBildirimAliciRepository : IPortalBildirimAliciRepository
{
    internal static readonly IReadOnlyList<string> AliciRolleri = new[] { "plasiyer", "yonetici" };
    /// <summary>
    /// CommandTimeout is in seconds.
    /// </summary>
    private const int ZamanAsimi = 10;

    private readonly SqlConnectionFactory _connectionFactory;

    public PortalBildirimAliciRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// The command has no connection, so the caller must assign one before executing it.
    /// </summary>
    internal static SqlCommand AlicilarKomutu()
    {
        var cmd = new SqlCommand { CommandTimeout = ZamanAsimi };
        // Whatever text AddInParameters returns for the role list is spliced into the IN clause
        // below.
        var rolParam = cmd.AddInParameters("@rol", AliciRolleri);
        // A blank or whitespace-only ad_soyad becomes NULL through NULLIF, so the name falls back
        // to kullanici_adi. A NULL code is turned into an empty string, and the WHERE clause drops
        // it.
        cmd.CommandText = "\n" +
                          "            SELECT id,\n" +
                          "                   ISNULL(NULLIF(LTRIM(RTRIM(ad_soyad)), N''), kullanici_adi) AS ad,\n" +
                          "                   ISNULL(temsilci_kodu, N'')                                 AS temsilci_kodu\n" +
                          "            FROM dbo.APP_KULLANICILAR\n" +
                          "            WHERE aktif = 1\n" +
                          "              AND demo_salt_okunur = 0\n" +
                          "              AND rol IN (" + rolParam + ")\n" +
                          "              AND LTRIM(RTRIM(ISNULL(temsilci_kodu, N''))) <> N'';";
        return cmd;
    }

    public async Task<IReadOnlyList<PortalBildirimAlicisi>> AlicilarAsync(CancellationToken ct = default)
    {
        var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The connection is disposed after the command and reader, which are disposed first by the
        // inner using blocks.
        await using (conn)
        using (var cmd = AlicilarKomutu())
        {
            cmd.Connection = conn;
            var liste = new List<PortalBildirimAlicisi>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Ayni kullanicinin tekrar eden/bos kodlari burada elenir.
                var kodlar = reader.GetString(2).Split(',')
                    .Select(k => k.Trim())
                    .Where(k => k.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // A code such as " , " passes the SQL filter but gives no codes here, so that row
                // is skipped. Likewise "A1, a1,,B2" gives ["A1","B2"].
                if (kodlar.Count == 0) continue;
                liste.Add(new PortalBildirimAlicisi(reader.GetInt32(0), reader.GetString(1), kodlar));
            }
            return liste;
        }
    }
}
