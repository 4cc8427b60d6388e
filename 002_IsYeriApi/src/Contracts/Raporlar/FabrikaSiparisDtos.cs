namespace IsYeriApi.Contracts.Raporlar;

/// <summary>Fabrika sipariş önerisi: istenen hedef ay sayısı (1–4) ve öneri satırları.</summary>
public sealed class FabrikaSiparisRaporDto
{
    public int HedefAy { get; init; }
    public IReadOnlyList<FabrikaSiparisSatirDto> Satirlar { get; init; } = [];
}

/// <summary>Öneri listesinden bir ürün grubunu gizleme isteği.</summary>
public sealed class FabrikaEngelleIstekDto
{
    public string GrupAnahtari { get; init; } = "";
    public string? GrupAd { get; init; }
}

/// <summary>Gizlenen ürün grubunu geri alma isteği.</summary>
public sealed class FabrikaEngelKaldirIstekDto
{
    public string GrupAnahtari { get; init; } = "";
}
