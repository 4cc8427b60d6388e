/*
 * Inserts usage log records and deletes records older than a cutoff, capping each deletion pass at
 * chunkSize rows.
 */
namespace IsYeriApi.Application.Interfaces;

public interface IApiKullanimLogRepository
{
    Task InsertAsync(ApiKullanimLogKayit kayit, CancellationToken ct = default);

    /// <returns>Etkilenen (silinen) satır sayısı.</returns>
    Task<int> DeleteOlderThanAsync(DateTime oncesi, int chunkSize, CancellationToken ct = default);
}
