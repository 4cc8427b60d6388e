/*
 * Reads non-cancelled bank accounts from dbo.BANKALAR and maps them to BankaDto lists. Both public
 * queries open their own connection, build a command and hand it to one shared reader method that
 * maps every row. Neither query takes a cancellation token.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Banka;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories
{
    public class BankaRepository : IBankaRepository
    {
        private readonly SqlConnectionFactory _connectionFactory;

        public BankaRepository(SqlConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public async Task<IReadOnlyList<BankaDto>> GetBankalarAsync()
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            // Returns at most 50 rows ordered by bank name, so any further rows are not returned.
            const string sql = @"
            SELECT TOP 50
                ban_kod,
                ban_ismi,
                ban_sube,
                ban_hesapno
            FROM dbo.BANKALAR
            WHERE ban_iptal = 0
            ORDER BY ban_ismi";

            await using var cmd = new SqlCommand(sql, conn);
            return await ReadBankalarAsync(cmd);
        }

        /// <summary>
        /// Returns a list rather than one item. It is empty when no active row has the code and
        /// holds every match if the code repeats.
        /// </summary>
        public async Task<IReadOnlyList<BankaDto>> GetBankaByKodAsync(string kod)
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();

            const string sql = @"
            SELECT
                ban_kod,
                ban_ismi,
                ban_sube,
                ban_hesapno
            FROM dbo.BANKALAR
            WHERE ban_kod = @kod AND ban_iptal = 0";

            await using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@kod", kod);
            return await ReadBankalarAsync(cmd);
        }

        /// <summary>
        /// The caller owns and disposes the command, and the reader is disposed here before that
        /// happens. Because the indexer returns DBNull for SQL NULL and DBNull.ToString() yields an
        /// empty string, NULL columns map to "" rather than null.
        /// </summary>
        private static async Task<IReadOnlyList<BankaDto>> ReadBankalarAsync(SqlCommand cmd)
        {
            await using var reader = await cmd.ExecuteReaderAsync();

            var list = new List<BankaDto>();
            while (await reader.ReadAsync())
            {
                list.Add(new BankaDto
                {
                    Kod = reader["ban_kod"]?.ToString(),
                    Isim = reader["ban_ismi"]?.ToString(),
                    Sube = reader["ban_sube"]?.ToString(),
                    HesapNo = reader["ban_hesapno"]?.ToString()
                });
            }

            return list;
        }
    }
}
