namespace IsYeriApi.Contracts.Patron;

/// <summary>Panelde sütun olarak gösterilen firma.</summary>
public sealed class PatronFirmaDto
{
    public string Kod { get; set; } = string.Empty;
    public string Ad { get; set; } = string.Empty;
}

/// <summary>Bir değerin firma başına payı.</summary>
public sealed class PatronFirmaDegeriDto
{
    public string FirmaKod { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
}

/// <summary>Okunamayan firma ve nedeni; öteki firmaların sonucu yine döner.</summary>
public sealed class PatronFirmaHatasiDto
{
    public string FirmaKod { get; set; } = string.Empty;
    public string Mesaj { get; set; } = string.Empty;
}

public sealed class PatronTutarAdetDto
{
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
}

/// <summary>Şirketler arası (grup içi) sayılıp toplamlardan elenen tutarlar.</summary>
public sealed class PatronGrupIciDto
{
    public IReadOnlyList<string> Onekler { get; set; } = [];
    public IReadOnlyList<PatronGrupIciKalemiDto> Kalemler { get; set; } = [];
    public IReadOnlyList<PatronGrupIciSatiriDto> Satirlar { get; set; } = [];
    /// <summary>Karşılıklı bakiyelerin farkı; hesaplanamadığında null.</summary>
    public decimal? Fark { get; set; }
    public IReadOnlyList<string> Notlar { get; set; } = [];
}

public sealed class PatronGrupIciKalemiDto
{
    public string Anahtar { get; set; } = string.Empty;
    public string Etiket { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
    public int Adet { get; set; }
}

public sealed class PatronGrupIciSatiriDto
{
    public string FirmaKod { get; set; } = string.Empty;
    public string Kod { get; set; } = string.Empty;
    public string? Unvan { get; set; }
    public decimal Tutar { get; set; }
}
