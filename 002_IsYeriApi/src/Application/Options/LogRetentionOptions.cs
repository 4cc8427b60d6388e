namespace IsYeriApi.Application.Options;

/// Eski log kayıtlarını silme zamanlayıcısının ayarları.
public sealed class LogRetentionOptions
{
    public const string SectionName = "LogRetention";

    /// <summary>
    /// By default cleanup first runs 5 minutes after start, then every 24 hours, deleting 5000 rows
    /// per batch.
    /// </summary>
    public int Days { get; init; } = 90;
    public int StartupDelayMinutes { get; init; } = 5;
    public int IntervalHours { get; init; } = 24;

    /// Toplu silmede parça boyutu (satır sayısı).
    public int ChunkSize { get; init; } = 5000;
}
