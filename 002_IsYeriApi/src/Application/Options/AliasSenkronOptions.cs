namespace IsYeriApi.Application.Options;

public sealed class AliasSenkronOptions
{
    public const string SectionName = "AliasSenkron";

    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Hour of day for the daily run, read as Turkish local time.
    /// </summary>
    public int DailyRunHourTr { get; init; } = 3;
    public int StartupDelayMinutes { get; init; } = 5;
    /// <summary>
    /// MaksYazma, MaksSureDakika and ArdisikHataSiniri are per-run limits on writes, minutes and
    /// consecutive errors.
    /// </summary>
    public int MaksYazma { get; init; } = 500;
    public int MaksSureDakika { get; init; } = 180;
    public int ArdisikHataSiniri { get; init; } = 25;

    /// <summary>Salt-okunur çalışma: yalnız rapor üretir. Varsayılan kapalı.</summary>
    public bool SaltRapor { get; init; }

    /// <summary>Senkronu zamanı beklemeden koşturma bayrağı. Varsayılan kapalı.</summary>
    public bool HemenKos { get; init; }

    /// <summary>Varsayılan kapalı.</summary>
    public bool BayrakGeriAlmaYaz { get; init; }
}
