namespace IsYeriApi.Contracts.Firma;

/// <summary>
/// Device icin bir dosya turunun firma bazli durumu.
/// Hedef: Yol/firmalar/{firmaKodu}/kasedosyalari/{tur}.{uzanti}
/// </summary>
public sealed record FirmaKaseDurumDto
{
    /// <summary>
    /// Tur is the file name part of the target path, so it must be valid in a file name.
    /// </summary>
    public string Tur { get; init; } = "";
    public string Aciklama { get; init; } = "";
    public bool Var { get; init; }
    /// <summary>
    /// Uzanti and Boyut are nullable because a type with no file yet has no extension or size.
    /// </summary>
    public string? Uzanti { get; init; }
    public long? Boyut { get; init; }
    public string? Surum { get; init; }
    public bool FirmaBazli { get; init; }
}

/// <summary>
/// Belirli bir firma icin Patron / plasiyer dosyalarinin yerel Firmalar klasorune gore durumu.
/// </summary>
public sealed record FirmaKaseListesiDto
{
    public string Firma { get; init; } = "";
    public IReadOnlyList<FirmaKaseDurumDto> Turler { get; init; } = [];
}

/// <summary>
/// Uyari is always set, defaulting to empty, so the client can show it without a null check.
/// </summary>
public sealed record FirmaKaseYuklemeDto
{
    public string Tur { get; init; } = "";
    public string Firma { get; init; } = "";
    public string Uzanti { get; init; } = "";
    public long Boyut { get; init; }
    public string Surum { get; init; } = "";
    /// <summary>Yanilgi riski: varsayilan dosya yukleme akisi firma bazli hedef kullanir; bu uyari client icin bilgilendirici.</summary>
    public string Uyari { get; init; } = "";
}

/// <summary>
/// Silindi is false both when nothing was removed and when the delete did not happen.
/// </summary>
public sealed record FirmaKaseSilmeDto
{
    public string Tur { get; init; } = "";
    public string Firma { get; init; } = "";
    public bool Silindi { get; init; }
}
