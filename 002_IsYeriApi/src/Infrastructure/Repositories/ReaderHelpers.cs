using System.Globalization;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Satır sözlüğünden okunan ham değerleri çevirir; null ya da DBNull sıfır, boş metin ya da null olur.
/// </summary>
public static class ReaderHelpers
{
    private static object? Ham(object? v) => v is DBNull ? null : v;

    public static decimal AsDecimal(object? v) =>
        Ham(v) is { } d ? Convert.ToDecimal(d, CultureInfo.InvariantCulture) : 0m;

    public static int AsInt(object? v) =>
        Ham(v) is { } d ? Convert.ToInt32(d, CultureInfo.InvariantCulture) : 0;

    public static string AsString(object? v) => AsNullableString(v) ?? string.Empty;

    public static string? AsNullableString(object? v) =>
        Ham(v) is { } d ? Convert.ToString(d, CultureInfo.InvariantCulture) : null;

    public static DateTime? AsDateTime(object? v) =>
        Ham(v) is { } d ? Convert.ToDateTime(d, CultureInfo.InvariantCulture) : null;
}
