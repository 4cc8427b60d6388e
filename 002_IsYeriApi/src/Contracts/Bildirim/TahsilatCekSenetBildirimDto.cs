namespace IsYeriApi.Contracts.Bildirim;

/// <summary>
/// Çek ya da senetle alınmış bir tahsilat makbuzu: makbuzun zamanı, türü, tutarı ve vadesi,
/// carisi ve plasiyeri (müdür kapsamı plasiyer koduyla süzülür), makbuzu kesen.
/// </summary>
public sealed record TahsilatCekSenetBildirimDto
{
    public long MakbuzId { get; init; }
    public DateTime Zaman { get; init; }
    public string Seri { get; init; } = string.Empty;
    public int? Sira { get; init; }
    public int Tip { get; init; } // 1 = Çek, 2 = Senet/Emniyetli
    public decimal Tutar { get; init; }
    public DateTime? Vade { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    public string? SaticiKodu { get; init; }
    public string? OlusturanAdi { get; init; }
}
