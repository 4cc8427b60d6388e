/*
 * Request and reply shapes for creating a tahsilat makbuz: each request object holds one item's
 * fields, and the reply carries Id, Seri, Sira, Tip, Tutar, CariKod and Mesaj.
 */
namespace IsYeriApi.Contracts.Pos;

public sealed class TahsilatMakbuzKalemIstekDto
{
    public int Tip { get; set; }
    public decimal Tutar { get; set; }
    /// <summary>
    /// Vade is nullable here, unlike in MakbuzKalemDuzeltIstekDto, so an item may leave it out.
    /// </summary>
    public DateTime? Vade { get; set; }
    public string? CekSenetNo { get; set; }
    public string? Banka { get; set; }
    public string? Sube { get; set; }
    public string? Borclu { get; set; }
    public string? Kesideyeri { get; set; }
    public string? VergiDairesi { get; set; }
    public string? Sehir { get; set; }
}

public sealed class TahsilatMakbuzOlusturYanitDto
{
    public long Id { get; set; }
    public string Seri { get; set; } = "";
    public int Sira { get; set; }
    public int Tip { get; set; }
    public decimal Tutar { get; set; }
    public string CariKod { get; set; } = "";
    public string Mesaj { get; set; } = "";
}
