using IsYeriApi.Contracts.StokMaliyet;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Reads stock movements and maintains the dollar cost snapshot and cost log tables.
/// </summary>
public interface IStokMaliyetRepository
{
    // ---- STOK_HAREKET (salt okunur) ----
    Task<IReadOnlyList<StokHareketHam>> GetHareketlerBatchAsync(
        DateOnly? sonTarih, Guid? sonGuid, int batchSize, int[] dahilDepolar, CancellationToken ct);

    /// <summary>
    /// Returns up to limit movements not yet processed, restricted to the included warehouses.
    /// </summary>
    Task<IReadOnlyList<StokHareketHam>> GetIslenmemisHareketlerAsync(
        int limit, int[] dahilDepolar, CancellationToken ct);

    // ---- STOK_DOLAR_MALIYET ----
    Task<IReadOnlyDictionary<string, StokDolarMaliyetSnapshot>> GetAllSnapshotsAsync(CancellationToken ct);
    /// <summary>
    /// Null means no snapshot exists yet for this stock code.
    /// </summary>
    Task<StokDolarMaliyetSnapshot?> GetSnapshotAsync(string stokKodu, CancellationToken ct);
    /// <summary>Snapshot'ları yazar; <paramref name="bayatSil"/> true ise
    /// bu çalıştırmada güncellenmemiş (eskimiş) satırları temizler.</summary>
    Task<int> UpsertSnapshotsAsync(IReadOnlyList<StokDolarMaliyetSnapshot> snapshots, bool bayatSil, CancellationToken ct);

    // ---- STOK_MALIYET_LOG ----
    Task<int> InsertLogBulkAsync(IReadOnlyList<StokMaliyetLogKayit> kayitlar, CancellationToken ct);
    /// <summary>Son <paramref name="geriDonusGun"/> gün içindeki bayat satış loglarını siler.</summary>
    Task<int> DeleteBayatSatisLoglariAsync(int geriDonusGun, CancellationToken ct);
    /// <summary>Son <paramref name="geriDonusGun"/> gün için giriş anomalisi özetini döndürür.</summary>
    Task<GirisAnomaliOzeti> GirisAnomaliOzetiAsync(int geriDonusGun, CancellationToken ct);
    /// <summary>Bootstrap öncesi log tablosunu boşaltır.</summary>
    Task TruncateLogForBootstrapAsync(CancellationToken ct);
}
