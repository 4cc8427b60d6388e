using IsYeriApi.Contracts.Tcmb;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// TCMB döviz kurlarını çeker ve saklar.
/// </summary>
public interface ITcmbKurService
{
    /// <summary>
    /// Null when no rate record is returned for that date.
    /// </summary>
    Task<TcmbKurKayit?> FetchFromTcmbAsync(DateOnly tarih, CancellationToken ct = default);
    /// <summary>
    /// Fetches and stores rates for every day from start to end.
    /// </summary>
    Task<TcmbKurBootstrapSonuc> BootstrapRangeAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default);

    /// <summary>Bugünün kurunu çekip kaydeder.</summary>
    Task<bool> UpsertBugunAsync(CancellationToken ct = default);

    /// <summary>Verilen tarihin ya da öncesindeki en yakın günün kurunu döndürür.</summary>
    Task<TcmbKurOkumaSonuc?> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default);

    /// <summary>
    /// Null when no rate has been stored.
    /// </summary>
    Task<TcmbKurOkumaSonuc?> GetLatestAsync(CancellationToken ct = default);

    /// <summary>GBP kurunun durumunu (Olmali, Tarih) olarak döndürür.</summary>
    Task<(bool Olmali, DateOnly? Tarih)> GetGbpDurumuAsync(CancellationToken ct = default);
}
