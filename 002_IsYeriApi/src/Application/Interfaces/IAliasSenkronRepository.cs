/*
 * Storage boundary for the alias sync. It reads the cards, writes alias values and flags as
 * eski/yeni pairs, and appends log rows in batches. It also reads a cursor string and records each
 * run with its last VKN, UTC start and end times, and a summary text.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Alias senkronu persistans sınırı; salt okuma/yazma.
/// </summary>
public interface IAliasSenkronRepository
{
    Task<IReadOnlyList<AliasSenkronKarti>> KartlariOkuAsync(CancellationToken ct = default);

    /// <summary>
    /// Both eski and yeni are nullable, so one call can set, change or clear an alias; the result
    /// is an int.
    /// </summary>
    Task<int> AliasYazAsync(Guid adresGuid, AliasTipi tip, string? eski, string? yeni, CancellationToken ct = default);

    Task<int> BayrakYazAsync(Guid cariGuid, AliasTipi tip, bool eski, bool yeni, bool baslangicYaz, CancellationToken ct = default);

    Task LogYazAsync(IReadOnlyList<AliasSenkronLogSatiri> satirlar, CancellationToken ct = default);

    Task<string> ImlecOkuAsync(CancellationToken ct = default);

    Task KosuKaydetAsync(string sonVkn, DateTime baslangicUtc, DateTime bitisUtc, string ozet, CancellationToken ct = default);
}
