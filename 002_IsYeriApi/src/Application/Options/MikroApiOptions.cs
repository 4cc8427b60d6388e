/*
 * Connection, timeout and caching settings for the Mikro API, bound from the "MikroApi" section
 * through init-only properties with built-in defaults.
 */
namespace IsYeriApi.Application.Options;
public sealed class MikroApiOptions
{
    public const string SectionName = "MikroApi";
    public bool Aktif { get; init; }
    public string BaseUrl { get; init; } = "";
    public string ApiKey { get; init; } = "";
    public string FirmaKodu { get; init; } = "";
    public string CalismaYili { get; init; } = "";
    public int? FirmaNo { get; init; }
    public string KullaniciKodu { get; init; } = "";
    public string Sifre { get; init; } = "";
    public int HttpTimeoutSeconds { get; init; } = 60;
    public string OnbellekKlasoru { get; init; } = "";
    public int OzetButcesiSaniye { get; init; } = 8;
    public int ListeOnbellekSaniye { get; init; } = 300;
    /// <summary>
    /// True only when Aktif is set and all six text settings are non-blank. FirmaNo, the timeout
    /// and the cache values are not checked here.
    /// </summary>
    public bool YapilandirilmisMi() =>
        Aktif
        && !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(ApiKey)
        && !string.IsNullOrWhiteSpace(FirmaKodu)
        && !string.IsNullOrWhiteSpace(CalismaYili)
        && !string.IsNullOrWhiteSpace(KullaniciKodu)
        && !string.IsNullOrWhiteSpace(Sifre);
}
