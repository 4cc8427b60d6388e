using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>SQL Server hata numaralarının okunması.</summary>
public static class SqlHatalari
{
    /// <summary>"Too many parameters": a request over SQL Server's 2,100 parameter limit.</summary>
    public const int ParametreSiniriNo = 8003;

    /// <summary>The number of the first SqlException in the chain, or null when there is none.</summary>
    public static int? Numara(Exception? ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is SqlException sql) return sql.Number;
        return null;
    }

    public static bool ParametreSiniri(SqlException ex) => ParametreSiniri(ex.Number);

    public static bool ParametreSiniri(int? numara) => numara == ParametreSiniriNo;
}
