namespace IsYeriApi.Contracts.SiparisAksiyon;

/// <summary>Tek bir sipariş satırının yalnız Miktar kadarını kapatma isteği.</summary>
public record KismiKapatRequest
{
    public string Seri { get; init; } = "";
    public int Sira { get; init; }
    public int SatirNo { get; init; }
    public decimal Miktar { get; init; }
    public Guid? Uid { get; init; }
}

/// <summary>
/// Durum kısmi kapatma betiğinin döndürdüğü sonuçtur ("bulunamadi" satır yoksa ya da kapsam
/// dışıysa); YeniSatirNo yalnız satır bölündüğünde dolar.
/// </summary>
public record KismiKapatResponse
{
    public string Durum { get; init; } = "";
    public decimal KapatilanMiktar { get; init; }
    public decimal KalanMiktar { get; init; }
    public int? YeniSatirNo { get; init; }
}
