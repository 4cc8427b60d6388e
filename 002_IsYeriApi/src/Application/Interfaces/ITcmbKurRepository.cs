/*
 * Contract for storing and reading exchange-rate records: bulk and single upserts, reads by date
 * or latest, the set of dates already stored in a range, and the full USD sell-rate series.
 */
using IsYeriApi.Contracts.Tcmb;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// TCMB kur kayıtlarının saklanması ve okunması.
/// </summary>
public interface ITcmbKurRepository
{
    Task<int> UpsertManyAsync(IReadOnlyList<TcmbKurKayit> kayitlar, CancellationToken ct = default);

    Task UpsertAsync(TcmbKurKayit kayit, CancellationToken ct = default);

    Task<TcmbKurOkumaSonuc> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default);

    Task<TcmbKurOkumaSonuc> GetLatestAsync(CancellationToken ct = default);

    Task<IReadOnlySet<DateOnly>> GetExistingDatesAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default);

    Task<IReadOnlyList<(DateOnly Tarih, decimal UsdSatis)>> GetAllUsdSatisAsync(CancellationToken ct = default);

    /// <summary>
    /// Default implementation, so implementers that don't override it report (false, null) without
    /// any storage access.
    /// </summary>
    public Task<(bool SemaHazir, DateOnly? EnYeniTarihliGbpVarTarih)> GbpDurumuAsync(CancellationToken ct = default) =>
        Task.FromResult<(bool, DateOnly?)>((false, null));
}
