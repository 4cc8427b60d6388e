/*
 * Declares data-only records with init-only properties, so each value is set when the object is
 * created and cannot be changed afterwards; none of them holds logic or validation.
 */
namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Positional record: both values are passed in constructor order, and two instances are equal when
/// both strings match.
/// </summary>
public record IrsaliyeSahiplikDto(string CariKod, string SaticiKodu);

public record TeklifBaglaRequest
{
    public string Seri { get; init; } = string.Empty;
    public int Sira { get; init; }
    public string CariKod { get; init; } = string.Empty;
    public DateTime Tarih { get; init; }
    public string SthGuid { get; init; } = string.Empty;
    public string SipGuid { get; init; } = string.Empty;
}

public record TeklifBaglaYanit
{
    /// <summary>
    /// TeklifSeri and Mesaj have no initializer, so they stay null when left unset, unlike the
    /// string.Empty defaults elsewhere.
    /// </summary>
    public string TeklifSeri { get; init; }
    public int TeklifSira { get; init; }
    public decimal Kalan { get; init; }
    public string Mesaj { get; init; }
}

public record TeklifAdayi
{
    public string SipGuid { get; init; } = string.Empty;
    public string Seri { get; init; }
    public int Sira { get; init; }
    public int SatirNo { get; init; }
    public DateTime Tarih { get; init; }
    public decimal Miktar { get; init; }
    public decimal Teslim { get; init; }
    public decimal Kalan { get; init; }
    public decimal BirimFiyat { get; init; }
    public string Plasiyer { get; init; }
    public bool Yeterli { get; init; }
}

public record TeklifAdaylariYanit
{
    /// <summary>
    /// Reading Adaylar without setting it yields an empty list rather than null.
    /// </summary>
    public IReadOnlyList<TeklifAdayi> Adaylar { get; init; } = new List<TeklifAdayi>();
    public string StokKod { get; init; } = string.Empty;
    public string StokIsim { get; init; }
    public decimal SatirMiktari { get; init; }
    public bool Kesildi { get; init; }
    public int TarihNedeniyleElenen { get; init; }
    public string Aciklama { get; init; }
}
