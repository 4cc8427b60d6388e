/*
 * Writes one row per API request into the usage log table and deletes rows older than a cutoff in
 * repeated bounded DELETE statements. Both methods open their own connection from the factory.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public class ApiKullanimLogRepository : IApiKullanimLogRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public ApiKullanimLogRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// This is a single INSERT with a 5-second timeout. Optional fields go through AddNullable, and
    /// the required ones through AddWithValue.
    /// </summary>
    public async Task InsertAsync(ApiKullanimLogKayit kayit, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        const string sql = @"
            INSERT INTO APP_API_KULLANIM_LOG (
                tarih_saat, kullanici_id, kullanici_adi, scope, app_id,
                method, route, path, query_string,
                status_code, sure_ms,
                ip, app_version, platform, user_agent)
            VALUES (
                @tarih, @kid, @kad, @scope, @appid,
                @method, @route, @path, @qs,
                @status, @sure,
                @ip, @ver, @plat, @ua);";

        await using var cmd = new SqlCommand(sql, conn);
        cmd.CommandTimeout = 5;
        cmd.Parameters.AddWithValue("@tarih", kayit.TarihSaatUtc);
        cmd.AddNullable("@kid",     kayit.KullaniciId);
        cmd.AddNullable("@kad",     kayit.KullaniciAdi);
        cmd.AddNullable("@scope",   kayit.Scope);
        cmd.AddNullable("@appid",   kayit.AppId);
        cmd.Parameters.AddWithValue("@method", kayit.Method);
        cmd.Parameters.AddWithValue("@route",  kayit.Route);
        cmd.Parameters.AddWithValue("@path",   kayit.Path);
        cmd.AddNullable("@qs",      kayit.QueryString);
        cmd.Parameters.AddWithValue("@status", kayit.StatusCode);
        cmd.Parameters.AddWithValue("@sure",   kayit.SureMs);
        cmd.AddNullable("@ip",      kayit.Ip);
        cmd.AddNullable("@ver",     kayit.AppVersion);
        cmd.AddNullable("@plat",    kayit.Platform);
        cmd.AddNullable("@ua",      kayit.UserAgent);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> DeleteOlderThanAsync(DateTime oncesi, int chunkSize, CancellationToken ct = default)
    {
        // A zero or negative chunk size falls back to 5000 rows per statement.
        if (chunkSize <= 0) chunkSize = 5000;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Chunked DELETE: büyük tabloda tek tx çok satır kilitler, TOP döngüsüyle parça parça silinir.
        const string sql = @"
                DELETE TOP (@chunk) FROM APP_API_KULLANIM_LOG
                WHERE tarih_saat < @oncesi;";

        var toplam = 0;
        // Each DELETE commits on its own, so chunks already removed stay deleted if a later pass
        // fails or is cancelled. A cancellation seen between passes returns the count so far.
        while (!ct.IsCancellationRequested)
        {
            await using var cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout = 60;
            cmd.Parameters.AddWithValue("@chunk", chunkSize);
            cmd.Parameters.AddWithValue("@oncesi", oncesi);

            var silinen = await cmd.ExecuteNonQueryAsync(ct);
            toplam += silinen;
            // A short chunk means no matching rows remain. For example, 12000 old rows with
            // chunkSize 5000 delete 5000, 5000 and 2000 and return 12000. Exactly 10000 rows need
            // a third pass that deletes 0.
            if (silinen < chunkSize) break;
        }

        return toplam;
    }
}
