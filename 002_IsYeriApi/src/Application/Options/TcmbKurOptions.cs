/*
 * Init-only TcmbKur settings: a URL template with {yyyymm} and {ddmmyyyy} placeholders, a run
 * hour, delays, a timeout, and a text bootstrap start date with a concurrency cap.
 */
namespace IsYeriApi.Application.Options;

public sealed class TcmbKurOptions
{
    public const string SectionName = "TcmbKur";

    public string XmlUrlFormat { get; init; } = "https://www.tcmb.gov.tr/kurlar/{yyyymm}/{ddmmyyyy}.xml";
    public int DailyRunHourTr { get; init; } = 17;
    public int StartupDelayMinutes { get; init; } = 2;
    public int HttpTimeoutSeconds { get; init; } = 15;

    public string BootstrapStartDate { get; init; } = "2020-01-01";

    public int BootstrapMaxConcurrency { get; init; } = 8;
}
