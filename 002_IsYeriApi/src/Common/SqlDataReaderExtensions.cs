using System.Globalization;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Kolon adıyla okuma: NULL değer sıfır ya da null olur; kolon tipi tam eşleşmese de (tinyint,
/// smallint, float) değer hedef tipe çevrilir.
/// </summary>
public static class SqlDataReaderExtensions
{
    private static object? Deger(SqlDataReader r, string kolon)
    {
        // The indexer throws for an unknown column name. Only a DBNull value becomes null.
        var v = r[kolon];
        return v is DBNull ? null : v;
    }

    public static decimal GetDecimalOrZero(this SqlDataReader r, string kolon) => r.GetDecimalOrNull(kolon) ?? 0m;

    public static decimal? GetDecimalOrNull(this SqlDataReader r, string kolon) =>
        Deger(r, kolon) is { } v ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : null;

    public static int GetInt32OrZero(this SqlDataReader r, string kolon) => r.GetInt32OrNull(kolon) ?? 0;

    /// <summary>
    /// Convert.ToInt32 rounds a decimal or float half to even (2.5 → 2) and throws
    /// OverflowException outside the int range.
    /// </summary>
    public static int? GetInt32OrNull(this SqlDataReader r, string kolon) =>
        Deger(r, kolon) is { } v ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : null;

    public static string? GetStringOrNull(this SqlDataReader r, string kolon) =>
        Deger(r, kolon) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;

    public static DateTime? GetDateTimeOrNull(this SqlDataReader r, string kolon) =>
        Deger(r, kolon) is { } v ? Convert.ToDateTime(v, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// A Guid stored as text is parsed. Text that does not parse gives null instead of throwing.
    /// </summary>
    public static Guid? GetGuidOrNull(this SqlDataReader r, string kolon) => Deger(r, kolon) switch
    {
        null => null,
        Guid g => g,
        var v => Guid.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var g) ? g : null,
    };
}
