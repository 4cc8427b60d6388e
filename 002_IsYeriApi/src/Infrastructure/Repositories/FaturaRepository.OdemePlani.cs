/*
 * Looks up an uncancelled payment plan by number and reads the leading digits of its name as a
 * maturity in days. It returns null if the plan is missing, the name has no leading number, the
 * value falls outside 1 to 3650, or the query throws a SqlException.
 */
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class FaturaRepository : IFaturaRepository
{
    public async Task<int?> GetOrderPlanMaturityDaysAsync(int planNo)
    {
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
            const string sql = "SELECT TOP 1 odp_adi FROM dbo.ODEME_PLANLARI WHERE odp_no = @no AND odp_iptal = 0";
            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@no", planNo);
            var o = await cmd.ExecuteScalarAsync();
            var name = o?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return null;
            // For example, " 30 abc" trims to "30 abc" and yields 30, while "abc 30" does not
            // match.
            var m = Regex.Match(name.TrimStart(), @"^\d+");
            // TryParse also rejects digit runs too long for an int, such as "99999999999", which
            // gives null.
            return m.Success && int.TryParse(m.Value, out var d) && d > 0 && d <= 3650 ? d : null;
        }
        catch (SqlException)
        {
            return null;
        }
    }
}
