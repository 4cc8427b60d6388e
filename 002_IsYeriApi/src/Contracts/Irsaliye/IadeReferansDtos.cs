namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// İade faturasına iade edilen faturanın numarası ve tarihi. Numara boşsa kayıtlı referans
/// temizlenir.
/// </summary>
public record IadeReferansRequest
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public string CariKod { get; init; } = string.Empty;
    public DateTime Tarih { get; init; }
    public string? IadeFaturaNo { get; init; }
    public DateTime? IadeFaturaTarihi { get; init; }
}

/// <summary>Yazılan (ya da zaten kayıtlı olan) iade referansı.</summary>
public record IadeReferansYanit
{
    public string? IadeFaturaNo { get; init; }
    public DateTime? IadeFaturaTarihi { get; init; }
    public string? Mesaj { get; init; }
}

/// <summary>İade edilen fatura olarak seçilebilecek, carinin normal faturası.</summary>
public record IadeFaturaAdayi
{
    public string BelgeNo { get; init; } = string.Empty;
    public DateTime Tarih { get; init; }
    public decimal Tutar { get; init; }
    /// <summary>Evrak seri-sıra (ör. "TEK26-120").</summary>
    public string Evrak { get; init; } = string.Empty;
    public string? Tur { get; init; }
    /// <summary>İade faturasıyla ortak stok kodu sayısı.</summary>
    public int OrtakKalem { get; init; }
}

public record IadeFaturaAdaylariYanit
{
    public IReadOnlyList<IadeFaturaAdayi> Adaylar { get; init; } = [];
    /// <summary>İade faturasındaki ayrı stok kodu sayısı.</summary>
    public int IadeKalemSayisi { get; init; }
    /// <summary>Aday listesi sınırda kesildiyse true.</summary>
    public bool Kesildi { get; init; }
}
