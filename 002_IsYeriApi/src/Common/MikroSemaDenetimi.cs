/*
 * Reads which objects and columns exist in a Mikro database on an already open connection, then
 * passes both to MikroSemaKatalogu.Denetle for comparison. Object names are read first. Columns
 * are read only for catalogued tables that list expected columns and were found by the first
 * query.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Common;

/// <summary>
/// Bir Mikro veritabanında açık modüllerin okuduğu ve yazdığı nesneleri ve kolonları yoklar;
/// karşılaştırmayı <see cref="MikroSemaKatalogu.Denetle"/> yapar.
/// </summary>
public static class MikroSemaDenetimi
{
    /// <summary>
    /// <paramref name="mikroVeritabani"/> boşsa bağlantının o anki veritabanı denetlenir. Katalog
    /// okunamazsa hiçbir şey denetlenmemiş (0 nesne) bir rapor döner.
    /// </summary>
    public static async Task<MikroSemaRaporu> DenetleAsync(SqlConnection conn, string? mikroVeritabani,
        IReadOnlySet<string> acikModuller, ILogger logger, CancellationToken ct)
    {
        // An empty name is passed to the query builders, and the log message then shows
        // conn.Database instead.
        var mikro = mikroVeritabani ?? "";
        var nesneler = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kolonlar = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using (var cmd = new SqlCommand(VeritabaniKimligi.SemaDenetimNesneSorgusu(mikro), conn) { CommandTimeout = 30 })
            await using (var okuyucu = await cmd.ExecuteReaderAsync(ct))
            {
                while (await okuyucu.ReadAsync(ct))
                    nesneler.Add(okuyucu.GetString(0));
            }

            // Filtering on found objects keeps absent tables out of the column query. Distinct
            // avoids passing the same table twice.
            string[] tablolar = [.. SemaKatalogu.MikroYetkileri
                .Where(y => y.Kolonlar is { Length: > 0 } && nesneler.Contains(y.Tablo))
                .Select(y => y.Tablo)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            if (tablolar.Length > 0)
            {
                await using var cmd = new SqlCommand(VeritabaniKimligi.SemaDenetimKolonSorgusu(mikro, tablolar.Length), conn) { CommandTimeout = 30 };
                // Adds one parameter per table, @t0 to @tN-1, matching the count given to the
                // query builder.
                for (var i = 0; i < tablolar.Length; i++)
                    cmd.Parameters.AddWithValue("@t" + i, tablolar[i]);
                await using var okuyucu = await cmd.ExecuteReaderAsync(ct);
                while (await okuyucu.ReadAsync(ct))
                {
                    // Column rows are grouped per table name, case-insensitively. The stored set
                    // is cast back to HashSet so it can be added to.
                    if (!kolonlar.TryGetValue(okuyucu.GetString(0), out var set))
                        kolonlar[okuyucu.GetString(0)] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    ((HashSet<string>)set).Add(okuyucu.GetString(1));
                }
            }
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Mikro şema denetimi koşamadı ({Mikro})", mikro.Length == 0 ? conn.Database : mikro);
            // Returns an empty report with zero counts, whose Temiz is true.
            return new MikroSemaRaporu([], [], 0, 0);
        }

        return MikroSemaKatalogu.Denetle(acikModuller, nesneler, kolonlar);
    }
}
