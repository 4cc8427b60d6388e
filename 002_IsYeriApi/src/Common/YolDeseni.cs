namespace IsYeriApi.Common;

/// <summary>
/// Yol desenlerini '/' ile ayrılmış parçalar halinde, büyük/küçük harf duyarsız eşler;
/// desendeki '*' parçası yolun aynı sıradaki herhangi bir parçasını karşılar.
/// </summary>
public static class YolDeseni
{
    public static bool Esler(string desen, string yol)
    {
        // An empty or null path never matches, even the pattern "/".
        if (string.IsNullOrEmpty(yol)) return false;
        // Empty segments are dropped, so "/a//b/" and "a/b" compare as the same two segments.
        var d = desen.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var y = yol.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (d.Length != y.Length) return false;
        for (var i = 0; i < d.Length; i++)
            if (d[i] != "*" && !string.Equals(d[i], y[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    public static bool HerhangiBiriEsler(IReadOnlyList<string> desenler, string yol)
    {
        // Stops at the first match; an empty list always returns false.
        for (var i = 0; i < desenler.Count; i++)
            if (Esler(desenler[i], yol)) return true;
        return false;
    }
}
