/*
 * Request body for editing one kalem; it carries no Tip field, and its Vade is a non-nullable
 * DateTime.
 */
namespace IsYeriApi.Contracts.Pos;

public sealed class MakbuzKalemDuzeltIstekDto
{
    public DateTime Vade { get; set; }
    public decimal Tutar { get; set; }
    public string? CekSenetNo { get; set; }
    public string? Banka { get; set; }
    public string? Sube { get; set; }
    public string? Borclu { get; set; }
    public string? Kesideyeri { get; set; }
}
