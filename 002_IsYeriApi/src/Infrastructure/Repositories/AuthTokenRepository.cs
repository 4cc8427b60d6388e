/*
 * Issues, checks, extends and revokes opaque access tokens stored in APP_TOKENS, each row tied to
 * a user, an app, a scope and a UTC expiry. IssueAsync reuses the newest unexpired token for the
 * same user, app and scope, or else writes a new random one, and either path leaves one row for
 * that user and app. ValidateAsync joins the token to its user row and returns that user's
 * details, or null when the token is unusable. UzatAsync only moves an expiry forward, while
 * RevokeAsync, RevokeAllForUserAsync and PurgeExpiredAsync delete rows.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace IsYeriApi.Infrastructure.Repositories
{
    // Tablo:
    //   APP_TOKENS (token PK, kullanici_id, app_id, scope, son_kullanma)
    // APP_KULLANICILAR.demo_salt_okunur eski DB'de bulunmayabilir; NULL = bayrak yok.

    public class AuthTokenRepository : IAuthTokenRepository
    {
        private readonly SqlConnectionFactory _connectionFactory;
        /// <summary>
        /// Read through CurrentValue on each validation, so a changed setting applies to the next
        /// ValidateAsync without rebuilding the repository.
        /// </summary>
        private readonly IOptionsMonitor<MikroDamgaKurali> _damga;

        public AuthTokenRepository(
            SqlConnectionFactory connectionFactory,
            IOptionsMonitor<MikroDamgaKurali> damga)
        {
            _connectionFactory = connectionFactory;
            _damga = damga;
        }

        public async Task<string> IssueAsync(
            int kullaniciId,
            string appId,
            string scope,
            DateTime sonKullanmaUtc,
            CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            // Gecerli bir satir varsa yeniden kullan.
            const string findSql = @"
            SELECT TOP 1 token FROM APP_TOKENS
            WHERE kullanici_id = @kullaniciId
              AND app_id       = @appId
              AND scope        = @scope
              AND son_kullanma > GETUTCDATE()
            ORDER BY son_kullanma DESC";

            await using (var findCmd = new SqlCommand(findSql, conn))
            {
                findCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
                findCmd.Parameters.AddWithValue("@appId", appId);
                findCmd.Parameters.AddWithValue("@scope", scope);
                // A null result means no matching row is still valid, so control falls through to
                // issuing a new token.
                var mevcut = (string?)await findCmd.ExecuteScalarAsync(ct);
                if (mevcut != null)
                {
                    // The reused token's expiry is overwritten with the passed value, whether
                    // later or earlier. The DELETE is not filtered by scope, so tokens for the
                    // same user and app under other scopes are removed as well.
                    const string refreshSql = @"
                    UPDATE APP_TOKENS
                    SET son_kullanma = @sonKullanma
                    WHERE token = @token;

                    DELETE FROM APP_TOKENS
                    WHERE kullanici_id = @kullaniciId
                      AND app_id       = @appId
                      AND token       <> @token;";
                    await using var refreshCmd = new SqlCommand(refreshSql, conn);
                    refreshCmd.Parameters.AddWithValue("@token", mevcut);
                    refreshCmd.Parameters.AddWithValue("@sonKullanma", sonKullanmaUtc);
                    refreshCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
                    refreshCmd.Parameters.AddWithValue("@appId", appId);
                    await refreshCmd.ExecuteNonQueryAsync(ct);
                    return mevcut;
                }
            }

            // The new-token path clears every row for the user and app before inserting, so an
            // expired token or one with a different scope never sits beside the new one.
            var token = GenerateToken();
            const string issueSql = @"
            DELETE FROM APP_TOKENS
            WHERE kullanici_id = @kullaniciId AND app_id = @appId;

            INSERT INTO APP_TOKENS (token, kullanici_id, app_id, scope, son_kullanma)
            VALUES (@token, @kullaniciId, @appId, @scope, @sonKullanma);";

            await using var issueCmd = new SqlCommand(issueSql, conn);
            issueCmd.Parameters.AddWithValue("@token", token);
            issueCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            issueCmd.Parameters.AddWithValue("@appId", appId);
            issueCmd.Parameters.AddWithValue("@scope", scope);
            issueCmd.Parameters.AddWithValue("@sonKullanma", sonKullanmaUtc);
            await issueCmd.ExecuteNonQueryAsync(ct);
            return token;
        }

        public async Task<TokenValidationResult?> ValidateAsync(
            string token,
            CancellationToken ct = default)
        {
            // Null, empty or whitespace input returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(token)) return null;

            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

            var demoVar = await DemoKolonuVarMiAsync(conn, ct);
            // Only one of two fixed SQL fragments is spliced into the query, so no caller input
            // reaches the text. When the column is absent the flag is always false.
            var demoSec = demoVar ? "ISNULL(k.demo_salt_okunur, 0)" : "CAST(0 AS bit)";

            // Because both joins are LEFT JOINs, a token whose user row is missing still matches
            // (ISNULL makes aktif count as 1) and comes back with null user fields. An inactive
            // user, an unknown token or one at or past its expiry yields no row.
            var sql =
                @"
            SELECT t.kullanici_id, t.app_id, t.scope, t.son_kullanma,
                   k.kullanici_adi, k.mikro_kullanici_no,
                   u.KULLANICI_UZUN_ADI AS mikro_kullanici_adi,
                   " + demoSec + @" AS demo_salt_okunur
            FROM APP_TOKENS t
            LEFT JOIN APP_KULLANICILAR k ON k.id = t.kullanici_id
            LEFT JOIN dbo.KULLANICILAR_VIEW u ON u.KULLANICI_NO = k.mikro_kullanici_no
            WHERE t.token = @token AND t.son_kullanma > GETUTCDATE()
              AND ISNULL(k.aktif, 1) = 1";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@token", token);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // Only the first row is read. The token is the primary key, so at most one row can
            // match.
            if (!await reader.ReadAsync(ct)) return null;

            var damgaAyari = _damga.CurrentValue;
            short? mikroNo = reader["mikro_kullanici_no"] != DBNull.Value
                ? Convert.ToInt16(reader["mikro_kullanici_no"])
                : null;

            return new TokenValidationResult(
                KullaniciId: Convert.ToInt32(reader["kullanici_id"]),
                AppId: reader["app_id"].ToString()!,
                Scope: reader["scope"].ToString()!,
                SonKullanmaUtc: Convert.ToDateTime(reader["son_kullanma"]),
                KullaniciAdi: reader["kullanici_adi"] as string,
                MikroKullaniciNo: damgaAyari.Kisi(mikroNo),
                // kullanicinin canli adi
                MikroKullaniciAdi: reader["mikro_kullanici_adi"] as string,
                // kullanici basina demo salt-okunur bayragi
                DemoSaltOkunur: reader["demo_salt_okunur"] != DBNull.Value
                                && Convert.ToBoolean(reader["demo_salt_okunur"])
            );
        }

        /// <summary>
        /// Does nothing when the token is blank, already expired, or already expires at or after
        /// the new time. For example, an expiry of 10:00 with a new value of 09:30 leaves the row
        /// unchanged. Unknown tokens are ignored silently.
        /// </summary>
        public async Task UzatAsync(string token, DateTime yeniSonKullanmaUtc, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(token)) return;

            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            // Yalniz ileri yonde — sure zaten yeni degerdeyse dokunma
            const string sql = @"
            UPDATE APP_TOKENS
            SET son_kullanma = @yeni
            WHERE token = @token AND son_kullanma > GETUTCDATE() AND son_kullanma < @yeni;";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@token", token);
            cmd.Parameters.AddWithValue("@yeni", yeniSonKullanmaUtc);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Kolonun varligi process omru boyunca cache'lenir.
        private static bool? _demoKolonuVar;

        private static async Task<bool> DemoKolonuVarMiAsync(SqlConnection conn, CancellationToken ct)
        {
            // Concurrent first calls can each run the probe, and the last result written is the
            // one kept.
            if (_demoKolonuVar is bool b) return b;
            await using var cmd = new SqlCommand(
                "SELECT " + MikroYetkiYoklamasi.VarMi("APP_KULLANICILAR", "demo_salt_okunur"), conn)
            { CommandTimeout = 5 };
            // The probe's scalar is treated as true only when it converts to exactly 1.
            var c = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
            _demoKolonuVar = c;
            return c;
        }

        /// <summary>
        /// Deleting an unknown token affects no rows and raises no error.
        /// </summary>
        public async Task RevokeAsync(string token, CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand("DELETE FROM APP_TOKENS WHERE token = @token", conn);
            cmd.Parameters.AddWithValue("@token", token);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // verilen baglantida (transaction paylasilir) kullanicinin tum acik oturumlarini sil
        public async Task<int> RevokeAllForUserAsync(
            int kullaniciId, SqlConnection conn, SqlTransaction? tx, CancellationToken ct = default)
        {
            // Runs on the caller's connection and transaction and does not open or dispose either,
            // so the delete commits or rolls back with the caller's other work. The returned count
            // is the number of sessions removed.
            await using var cmd = new SqlCommand(
                "DELETE FROM dbo.APP_TOKENS WHERE kullanici_id = @id", conn, tx) { CommandTimeout = 5 };
            cmd.Parameters.AddWithValue("@id", kullaniciId);
            return await cmd.ExecuteNonQueryAsync(ct);
        }

        public async Task<int> PurgeExpiredAsync(CancellationToken ct = default)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            // A row whose expiry equals the current time survives this purge, but ValidateAsync
            // already rejects it because it requires son_kullanma to be strictly later than now.
            await using var cmd = new SqlCommand("DELETE FROM APP_TOKENS WHERE son_kullanma < GETUTCDATE()", conn);
            return await cmd.ExecuteNonQueryAsync(ct);
        }

        private static string GenerateToken()
        {
            // 32 random bytes encode to a 44-character Base64 string that ends with one '=' pad.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }
    }
}
