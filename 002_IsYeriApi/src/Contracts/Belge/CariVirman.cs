namespace IsYeriApi.Contracts.Belge;

/// <summary>
/// Müşteri (120) ile tedarikçi (320) kartı arasında virman isteği. Yön boşsa otomatik; uygulamada
/// yön ve tutar önizlemede gösterilen değerlerle açıkça verilir.
/// </summary>
public sealed record CariVirmanIstek(
    string MusteriKod,
    string TedarikciKod,
    string? Yon = null,
    decimal? Tutar = null,
    DateTime? Tarih = null,
    string? Aciklama = null);

/// <summary>
/// Virman önizlemesi: iki kartın önceki ve sonraki bakiyeleri, engel ya da uyarılar.
/// </summary>
public sealed record CariVirmanOnizleme
{
    public string MusteriKod { get; init; } = string.Empty;
    public string? MusteriUnvan { get; init; }
    public string TedarikciKod { get; init; } = string.Empty;
    public string? TedarikciUnvan { get; init; }
    public bool MusteriAlacak { get; init; }
    public decimal MusteriBakiyeOnce { get; init; }
    public decimal TedarikciBakiyeOnce { get; init; }
    public decimal MusteriBakiyeSonra { get; init; }
    public decimal TedarikciBakiyeSonra { get; init; }
    public decimal Tutar { get; init; }
    public DateTime? Tarih { get; init; }
    public string Aciklama { get; init; } = string.Empty;
    public bool Uygulanabilir { get; init; }
    public string? EngelNedeni { get; init; }
    public IReadOnlyList<string> Uyarilar { get; init; } = [];
    public string? MevcutVirman { get; init; }
}

/// <summary>
/// Yazılan virman evrağı ve iki kartın sonraki bakiyeleri.
/// </summary>
public sealed record CariVirmanSonuc
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public DateTime Tarih { get; init; }
    public decimal Tutar { get; init; }
    public string Aciklama { get; init; } = string.Empty;
    public string MusteriKod { get; init; } = string.Empty;
    public string TedarikciKod { get; init; } = string.Empty;
    public bool MusteriAlacak { get; init; }
    public decimal MusteriBakiyeSonra { get; init; }
    public decimal TedarikciBakiyeSonra { get; init; }
}
