namespace IsYeriApi.Application.Options;

/// Lisans sunucusu doğrulamasının ayarları.
public sealed class LisansOptions
{
    public const string SectionName = "Lisans";

    /// Lisans sunucusunun temel adresi (sonunda / yok).
    public string BaseUrl { get; set; } = "https://lisans.example";

    /// <summary>
    /// Kod and ApiAnahtari start empty, so validation counts as unconfigured until both are set.
    /// </summary>
    public string Kod { get; set; } = "";

    public string ApiAnahtari { get; set; } = "";

    public bool Aktif { get; set; }

    public bool Uygula { get; set; }

    public int DailyRunHourTr { get; set; } = 6;

    public int StartupDelayMinutes { get; set; } = 1;

    public int HttpTimeoutSeconds { get; set; } = 20;

    public int PayGunu { get; set; } = 14;

    public int MinDogrulamaAraligiDakika { get; set; } = 5;

    /// Aktif ve BaseUrl, Kod, ApiAnahtari dolu ise yapılandırılmış sayılır.
    public bool YapilandirilmisMi() =>
        Aktif
        && !string.IsNullOrWhiteSpace(BaseUrl)
        && !string.IsNullOrWhiteSpace(Kod)
        && !string.IsNullOrWhiteSpace(ApiAnahtari);
}
