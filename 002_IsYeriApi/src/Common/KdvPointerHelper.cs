/*
 * Maps numeric VAT pointer codes to rate percentages, and unknown pointers fall back to
 * VarsayilanOran.
 */
namespace IsYeriApi.Common;

public static class KdvPointerHelper
{
    private static readonly IReadOnlyDictionary<int, decimal> PointerOran = new Dictionary<int, decimal>
    {
        [0] = 0m,
        [1] = 0m,
        [2] = 1m,
        [4] = 18m,
        [8] = 20m,
        [11] = 10m,
    };

    public static decimal OranYuzde(int pointer) =>
        PointerOran.TryGetValue(pointer, out var oran) ? oran : VarsayilanOran;

    public static bool Bilinir(int pointer) => PointerOran.ContainsKey(pointer);

    /// <summary>
    /// Produces a sorted SQL list of known pointers: "(0, 1, 2, 4, 8, 11)".
    /// </summary>
    public static string BilinenPointerSql =>
        "(" + string.Join(", ", PointerOran.Keys.OrderBy(k => k)) + ")";

    /// <summary>
    /// Pointer 0 is skipped, so a 0% rate maps to pointer 1. A rate with no matching pointer
    /// returns null.
    /// </summary>
    public static int? PointerBul(decimal oran)
    {
        foreach (var (k, v) in PointerOran)
            if (k != 0 && v == oran) return k;
        return null;
    }

    public const decimal VarsayilanOran = 20m;
}
