namespace IsYeriApi.Contracts.CekSenet;

/// <summary>
/// Yeni çek karnesi isteği; doğrulama CekKarneKurallari.EkleDogrula'dadır.
/// </summary>
public sealed record CekKarneEkleIstekDto
{
    public string? Firma { get; init; }
    public string? Banka { get; init; }
    public string? Onek { get; init; }
    public long IlkNo { get; init; }
    public int Adet { get; init; }
    /// <summary>
    /// Verilmezse açık sayılır.
    /// </summary>
    public bool? MikroIzle { get; init; }
    public string? BorcluOneki { get; init; }
    public string? Aciklama { get; init; }
}

/// <summary>
/// Yaprak işareti: Durum IPTAL, EKSIK ya da boş; Not serbest metin.
/// </summary>
public sealed record CekKarneYaprakIsaretiIstekDto
{
    public string? Durum { get; init; }
    public string? Not { get; init; }
}
