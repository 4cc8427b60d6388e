namespace IsYeriApi.Contracts.CekSenet;

/// <summary>
/// Bir çek/senet satırı (ODEME_EMIRLERI). Sonpoz 0 = portföyde.
/// </summary>
public sealed record CekSenetDto
{
    public string? Guid { get; init; }
    public int Tip { get; init; }
    public int Sonpoz { get; init; }
    public string? RefNo { get; init; }
    public string? BelgeNo { get; init; }
    public string? Borclu { get; init; }
    public decimal Tutar { get; init; }
    public DateTime? VadeTarihi { get; init; }
    public DateTime? DuzenlemeTarihi { get; init; }
    public DateTime? SonHareketTarihi { get; init; }
    public string? SahipCariKodu { get; init; }
    public string? SahipCariUnvan { get; init; }
    public string? NeredeKodu { get; init; }
    public string? NeredeUnvan { get; init; }
    public int? KaynakEvrakTip { get; init; }
    public string? KaynakSeri { get; init; }
    public int? KaynakSira { get; init; }
    public int? TediyeEvrakTip { get; init; }
    public string? TediyeSeri { get; init; }
    public int? TediyeSira { get; init; }
    /// <summary>
    /// Makbuzu teslim edilmemiş çek; yalnız portföy listesinde dolar.
    /// </summary>
    public bool TeslimBekliyor { get; init; }
    public string? TeslimBekleyenAdi { get; init; }
    /// <summary>
    /// Satıra yüklenmiş görsel adedi.
    /// </summary>
    public int GorselSayisi { get; init; }
}

/// <summary>
/// Portföydeki, vadesi gelmemiş çek ve senetlerin adet ve tutarları.
/// </summary>
public sealed record CekSenetOzetDto
{
    public int CekAdet { get; init; }
    public decimal CekTutar { get; init; }
    public int SenetAdet { get; init; }
    public decimal SenetTutar { get; init; }
}
