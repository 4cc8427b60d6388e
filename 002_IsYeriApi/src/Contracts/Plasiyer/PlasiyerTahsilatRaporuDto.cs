namespace IsYeriApi.Contracts.Plasiyer;

/// <summary>
/// Bir plasiyerin dönem satışı, tahsilatları, aylık hedefleri ve hedeften kalanları. Grup hedefi
/// yalnız lider satırında dolu gelir.
/// </summary>
public record PlasiyerTahsilatRaporuDto
{
    public string? PlasiyerKodu { get; init; }
    public string? PlasiyerAdi { get; init; }
    public decimal NetSatisTutari { get; init; }
    public decimal NakitTahsilat { get; init; }
    public decimal KrediKartiTahsilat { get; init; }
    public decimal MailOrderTahsilat { get; init; }
    public decimal CekTahsilat { get; init; }
    public decimal SenetTahsilat { get; init; }
    public decimal NakitKkHedef { get; init; }
    public decimal CekHedef { get; init; }
    public decimal SenetHedef { get; init; }
    public decimal NakitKkKalan { get; init; }
    public decimal CekKalan { get; init; }
    public decimal SenetKalan { get; init; }
    public string? GrupKodu { get; init; }
}
