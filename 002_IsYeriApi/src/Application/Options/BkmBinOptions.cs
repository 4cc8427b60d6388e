/*
 * Holds values bound from the BkmBin section: an on/off switch, a base address and client
 * credentials, an HTTP timeout, and scheduling and threshold numbers.
 */
namespace IsYeriApi.Application.Options;

public sealed class BkmBinOptions
{
    public const string SectionName = "BkmBin";

    public bool Aktif { get; init; }

    public string BaseUrl { get; init; } = "https://api-prod.bkm.com.tr";

    public string ClientId { get; init; } = "";

    public string ClientSecret { get; init; } = "";

    public int HttpTimeoutSeconds { get; init; } = 60;

    public int DailyRunHourTr { get; init; } = 4;

    public int StartupDelayMinutes { get; init; } = 5;

    public int MinKayitSayisi { get; init; } = 500;

    public int MinSenkronAraligiSaat { get; init; } = 4;

    /// <summary>
    /// Counts as configured only when Aktif is true and both ClientId and ClientSecret are
    /// non-blank.
    /// </summary>
    public bool YapilandirilmisMi() =>
        Aktif && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}
