namespace IsYeriApi.Contracts.Bildirim;

/// <summary>
/// Onaylanan bir sipariş evrakı: onay kaydının zamanı, onaylayan ve siparişin carisi ile
/// plasiyeri; onaylanan satır sayısı evrak başına toplanır.
/// </summary>
public sealed record OnayBildirimDto
{
    public long LogId { get; init; }
    public DateTime Zaman { get; init; }
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public int SatirSayisi { get; init; }
    public string? OnaylayanAdi { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    public string? SaticiKodu { get; init; }
}

/// <summary>Sipariş onayı bildirimlerinin listesi.</summary>
public sealed record OnayBildirimListesi
{
    public IReadOnlyList<OnayBildirimDto> Kayitlar { get; init; } = [];

    public int OkunmamisSayi { get; init; }

    /// <summary>Son görülen zaman hiç yazılmadıysa null.</summary>
    public DateTime? SonGorulenZaman { get; init; }
}
