/*
 * Keeps an app user event log table in SQL Server and deletes its old rows. InsertBatchAsync
 * writes records one parameterized INSERT at a time inside a single transaction, so a batch is
 * stored whole or not at all. DeleteOlderThanAsync removes rows whose server timestamp is before a
 * cutoff, using repeated capped DELETEs on one connection without a transaction. Each method opens
 * its own connection from the injected factory.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class EventLogRepository : IEventLogRepository
{
    private readonly SqlConnectionFactory _factory;

    public EventLogRepository(SqlConnectionFactory connectionFactory)
    {
        _factory = connectionFactory;
    }

    public async Task<int> InsertBatchAsync(IEnumerable<EventLogKayit> kayitlar, CancellationToken ct = default)
    {
        // Uses the caller's collection directly when it is already a list, so the input is
        // enumerated only once. An empty batch returns 0 without opening a connection.
        IList<EventLogKayit> list = kayitlar as IList<EventLogKayit> ?? kayitlar.ToList();
        if (list.Count == 0) return 0;

        await using Microsoft.Data.SqlClient.SqlConnection conn = await _factory.CreateOpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            int eklenen = 0;
            foreach (EventLogKayit r in list)
            {
                var sql = @"
                    INSERT INTO APP_KULLANICI_EVENT_LOG (
                        zaman_client, kullanici_id, oturum_id, app_id,
                        tip, ekran, hedef, sure_ms, ek_veri,
                        app_version, platform)
                    VALUES (
                        @zc, @kid, @ot, @appid,
                        @tip, @ek, @hd, @sm, @ev,
                        @ver, @plat);";

                // The command must join tx, because SqlClient requires this when the connection
                // has a pending transaction.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn, (Microsoft.Data.SqlClient.SqlTransaction?)tx);
                cmd.CommandTimeout = 10;

                cmd.AddNullable("@zc", r.ZamanClientUtc);
                cmd.Parameters.AddWithValue("@kid", r.KullaniciId);
                cmd.AddNullable("@ot", r.OturumId);
                cmd.AddNullable("@appid", r.AppId);
                cmd.Parameters.AddWithValue("@tip", r.Tip);
                cmd.AddNullable("@ek", r.Ekran);
                cmd.AddNullable("@hd", r.Hedef);
                cmd.AddNullable("@sm", r.SureMs);
                cmd.AddNullable("@ev", r.EkVeriJson);
                cmd.AddNullable("@ver", r.AppVersion);
                cmd.AddNullable("@plat", r.Platform);

                // Adds up the row counts each INSERT reports, so a three-record batch normally
                // returns 3.
                eklenen += await cmd.ExecuteNonQueryAsync(ct);
            }

            await tx.CommitAsync(ct);
            return eklenen;
        }
        catch
        {
            // Any failure undoes the whole batch, and the original exception is then rethrown.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<int> DeleteOlderThanAsync(DateTime oncesi, int chunkSize, CancellationToken ct = default)
    {
        // A zero or negative chunk size falls back to 5000.
        if (chunkSize <= 0) chunkSize = 5000;
        int toplam = 0;

        await using Microsoft.Data.SqlClient.SqlConnection conn = await _factory.CreateOpenConnectionAsync(ct);
        // Cancellation is checked between chunks. Chunks that were already deleted stay deleted.
        while (!ct.IsCancellationRequested)
        {
            var sql = @"
                DELETE TOP (@chunk) FROM APP_KULLANICI_EVENT_LOG
                WHERE zaman_server < @oncesi;";

            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn);
            cmd.CommandTimeout = 60;
            cmd.Parameters.AddWithValue("@chunk", chunkSize);
            cmd.Parameters.AddWithValue("@oncesi", oncesi);

            int etk = await cmd.ExecuteNonQueryAsync(ct);
            toplam += etk;
            // A chunk smaller than the cap means no matching rows are left. For example, with a
            // cap of 5000 and 12000 old rows, the loop deletes 5000, then 5000, then 2000, stops,
            // and returns 12000.
            if (etk < chunkSize) break;  // kalan yok
        }
        return toplam;
    }
}
