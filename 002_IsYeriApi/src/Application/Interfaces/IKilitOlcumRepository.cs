using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>Kilit teshis olcumleri.</summary>
public interface IKilitOlcumRepository
{
    /// <summary>Sistemdeki kilit ve bekleme durumunu olcer.</summary>
    Task<KilitOlcumu> OlcAsync(CancellationToken ct = default);

    /// <summary>Mikro API'nin acik kalan transaction'larini olcer.</summary>
    Task<AcikTransactionOlcumu> MikroApiAcikTransactionAsync(CancellationToken ct = default);
}
