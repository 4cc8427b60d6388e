using IsYeriApi.Contracts.StokMaliyet;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Builds and maintains dollar-based stock costs from movement history.
/// </summary>
public interface IStokMaliyetService
{
    /// <summary>Tüm stok hareket geçmişini oku, kura çevir, maliyeti hesapla, snapshot'ı oluştur.</summary>
    Task<StokMaliyetBootstrapSonuc> BootstrapAsync(bool reset, CancellationToken ct);

    /// <summary>Son snapshot'tan sonraki yeni hareketleri oku, maliyeti güncelle.</summary>
    Task<int> IncrementalSyncAsync(int maxHareket, CancellationToken ct);

    /// <summary>Satış maliyet loglarını uzlaştırır.</summary>
    Task<int> ReconcileSatisLoglariAsync(bool arkaPlan, CancellationToken ct);

    /// <summary>Tek stok kodunun maliyeti.</summary>
    Task<StokMaliyetOkuma> GetMaliyetAsync(string stokKodu, bool plasiyerMi, CancellationToken ct);

    /// <summary>Tüm stok maliyetleri.</summary>
    Task<IReadOnlyList<StokMaliyetOkuma>> GetTumMaliyetlerAsync(bool plasiyerMi, CancellationToken ct);
}
