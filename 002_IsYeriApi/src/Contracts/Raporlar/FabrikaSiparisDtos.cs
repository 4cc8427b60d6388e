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

/// <summary>Öneri satırı: ürün grubunun aylık ortalama satışı, eldeki ve açık miktarı, önerilen sipariş ve son 12 ayı.</summary>
public sealed record FabrikaSiparisSatirDto
{
    public string GrupAnahtari { get; init; } = "";
    public string GrupAd { get; init; } = "";
    public string Birim { get; init; } = "";
    /// <summary>Grupta birimi farklı kartlar var; toplam miktar karışık birimlidir.</summary>
    public bool BirimTutarsiz { get; init; }
    public decimal AylikOrt { get; init; }
    public decimal Eldeki { get; init; }
    public decimal OnayliAcik { get; init; }
    public decimal NetEldeki { get; init; }
    public decimal OnerilenSiparis { get; init; }
    public decimal BirimMaliyet { get; init; }
    /// <summary>En eskisi başta 12 ayın net satışı; satışsız ay 0.</summary>
    public IReadOnlyList<decimal> Son12Ay { get; init; } = [];
}

/// <summary>Öneri listesinden gizlenen ürün grubu.</summary>
public sealed class FabrikaEngelDto
{
    public string GrupAnahtari { get; init; } = "";
    public string GrupAd { get; init; } = "";
    public DateTime OlusturmaT { get; init; }
}
