namespace IsYeriApi.Contracts.Belge;

/// <summary>KDV indirimi dekontu kesilecek satış faturası.</summary>
public sealed record KdvIndirimiIstek(string Seri, int Sira);

/// <summary>Dekont kesilmeden önceki plan; engel varsa <see cref="EngelNedeni"/> dolu.</summary>
public sealed class KdvIndirimiOnizleme
{
    public string? FaturaSeri { get; init; }
    public int FaturaSira { get; init; }
    public DateTime? FaturaTarihi { get; init; }
    /// <summary>
    /// FaturaKdv is the invoice's VAT. DekontTutar is the amount the voucher would carry. They are
    /// kept as separate fields.
    /// </summary>
    public decimal FaturaKdv { get; init; }
    public decimal DekontTutar { get; init; }
    public DateTime? DekontTarihi { get; init; }
    public string? CariKod { get; init; }
    public string? CariUnvan { get; init; }
    public string? SorumlulukMerkezi { get; init; }
    /// <summary>
    /// When Uygulanabilir is false, EngelNedeni explains why. MevcutDekont points at an earlier
    /// voucher for the same invoice.
    /// </summary>
    public bool Uygulanabilir { get; init; }
    public string? EngelNedeni { get; init; }
    public IReadOnlyList<string> Uyarilar { get; init; } = [];
    /// <summary>Aynı fatura için daha önce kesilmiş dekontun numarası.</summary>
    public string? MevcutDekont { get; init; }
}

/// <summary>Kesilen dekont.</summary>
public sealed class KdvIndirimiSonuc
{
    public string? FaturaSeri { get; init; }
    public int FaturaSira { get; init; }
    public decimal FaturaKdv { get; init; }
    /// <summary>
    /// DekontSeri defaults to an empty string rather than null, unlike FaturaSeri.
    /// </summary>
    public string DekontSeri { get; init; } = "";
    public int DekontSira { get; init; }
    public DateTime DekontTarihi { get; init; }
    public decimal Tutar { get; init; }
    public string? CariKod { get; init; }
    public string? SorumlulukMerkezi { get; init; }
}
