namespace IsYeriApi.Contracts.Pos;

/// <summary>
/// Request to create a receipt. With Kalemler empty or missing, the flat fields form a single
/// item.
/// </summary>
public sealed class TahsilatMakbuzOlusturIstekDto
{
    public string CariKod { get; set; } = "";
    public string? CariUnvan { get; set; }
    public string? SrmrkKodu { get; set; }
    public string? Aciklama { get; set; }
    public List<TahsilatMakbuzKalemIstekDto>? Kalemler { get; set; }
    public int Tip { get; set; }
    public decimal Tutar { get; set; }
    public DateTime? Vade { get; set; }
    public string? CekSenetNo { get; set; }
    public string? Banka { get; set; }
    public string? Sube { get; set; }
    public string? Borclu { get; set; }
    public string? Kesideyeri { get; set; }
    public string? VergiDairesi { get; set; }
    public string? Sehir { get; set; }
}
