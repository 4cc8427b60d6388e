namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// Foreign-currency customers in their own currency. TlKarsilik sums only the currencies whose
/// every row could be converted, and is null when none could.
/// </summary>
public sealed class PatronCariDovizliDto
{
    public IReadOnlyList<PatronCariDovizToplamiDto> Toplamlar { get; set; } = Array.Empty<PatronCariDovizToplamiDto>();
    public IReadOnlyList<PatronCariDovizSatiriDto> Satirlar { get; set; } = Array.Empty<PatronCariDovizSatiriDto>();
    public int CariSayisi { get; set; }
    public decimal? TlKarsilik { get; set; }
    public string? KurNotu { get; set; }
    public string Not { get; set; } = "";
}

/// <summary>Totals of one currency; Net is Alacagimiz minus Borcumuz in that currency.</summary>
public sealed class PatronCariDovizToplamiDto
{
    public int DovizCinsi { get; set; }
    public string DovizKodu { get; set; } = "";
    public decimal Alacagimiz { get; set; }
    public int BorcluSayisi { get; set; }
    public decimal Borcumuz { get; set; }
    public int AlacakliSayisi { get; set; }
    public decimal Net { get; set; }
    public decimal? TlKarsilik { get; set; }
}

/// <summary>
/// One foreign-currency customer: DovizBakiye in its own currency, TlBakiye as booked and
/// TlKarsilik at the current rate (null when no rate applies).
/// </summary>
public sealed class PatronCariDovizSatiriDto
{
    public string FirmaKod { get; set; } = "";
    public string Kod { get; set; } = "";
    public string? Unvan { get; set; }
    public int DovizCinsi { get; set; }
    public string DovizKodu { get; set; } = "";
    public decimal DovizBakiye { get; set; }
    public decimal TlBakiye { get; set; }
    public decimal? TlKarsilik { get; set; }
}
