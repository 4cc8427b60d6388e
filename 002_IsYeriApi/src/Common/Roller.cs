namespace IsYeriApi.Common;

/// <summary>Kapsam ile APP_KULLANICILAR.rol arasındaki eşleme.</summary>
public static class Roller
{
    /// <summary>"sales:plasiyer" → "plasiyer", "customer:self" → "musteri"; başka kapsam ya da null → null.</summary>
    public static string? ScopedanRol(string? scope) => scope switch
    {
        "customer:self" => "musteri",
        { } s when s.StartsWith("sales:", StringComparison.Ordinal) => s["sales:".Length..],
        _ => null,
    };

    /// <summary>Yönetici ve geliştirici yönetici düzeyindedir.</summary>
    public static bool YoneticiDuzeyi(string? rol) =>
        string.Equals(rol, "yonetici", StringComparison.OrdinalIgnoreCase)
        || string.Equals(rol, "gelistirici", StringComparison.OrdinalIgnoreCase);
}
