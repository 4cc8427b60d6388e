namespace IsYeriApi.Application.Options;

/// İstemci kimliğine göre hız sınırları.
public sealed class IstemciHizLimitiOptions
{
    public const string SectionName = "IstemciHizLimiti";

    /// Varsayılan açıktır.
    public bool Aktif { get; init; } = true;

    /// İstemci anahtarı → istek tavanı (anahtarlar büyük/küçük harf duyarsız).
    public Dictionary<string, int> Limitler { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
