namespace IsYeriApi.Application.Interfaces;

public interface IEventLogRepository
{
    /// <returns>Yazılan satır sayısı.</returns>
    Task<int> InsertBatchAsync(IEnumerable<EventLogKayit> kayitlar, CancellationToken ct = default);

    /// <returns>Etkilenen (silinen) satır sayısı.</returns>
    Task<int> DeleteOlderThanAsync(DateTime oncesi, int chunkSize, CancellationToken ct = default);
}
