using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// NestPay sanal POS servislerini cagiran ve 3D Secure formunu ureten client.
/// </summary>
public interface INestPayClient
{
    /// <summary>3D Pay Hosting formu - tarayiciyi bankaya yonlendirecek HTML formu.</summary>
    string Build3dPayHostingForm(NestPay3dHostingIstek istek);

    /// <summary>3D Pay formu.</summary>
    string Build3dPayForm(NestPay3dPayIstek istek);

    /// <summary>3D Secure donus formunun hash'ini dogrular.</summary>
    bool Verify3dCallbackHash(IReadOnlyDictionary<string, string> formData, string storeKey);

    /// <summary>Satis (provizyon).</summary>
    Task<NestPayCevap> AuthAsync(NestPayAuthIstek istek, CancellationToken ct = default);

    /// <summary>Iptal.</summary>
    Task<NestPayCevap> VoidAsync(NestPayVoidIstek istek, CancellationToken ct = default);

    /// <summary>Iade.</summary>
    Task<NestPayCevap> RefundAsync(NestPayRefundIstek istek, CancellationToken ct = default);

    /// <summary>Siparis durumu sorgula.</summary>
    Task<NestPayDurumCevap> OrderStatusAsync(NestPayDurumIstek istek, CancellationToken ct = default);
}
