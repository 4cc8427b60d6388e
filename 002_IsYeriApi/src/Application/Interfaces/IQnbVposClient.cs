using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// QNB NestPay VPOS ödeme alt-yapısı (FAZ 6.5). Kimlik bilgileri istekle birlikte
/// DIŞARIDAN gelir.
/// </summary>
public interface IQnbVposClient
{
    /// <summary>
    /// 3D_PAY_HOSTING başlangıç formunu oluşturur. Tüketici (tarayıcı) bu formu POST
    /// etmeli; banka 3D adımını yapar, sonucu aynı formdaki
    /// <c>successUrl</c>/<c>failUrl</c>'e geri döndürür.
    /// </summary>
    string Build3dHostForm(QnbVpos3dHostIstek istek);

    /// <summary>3D ödeme akışını başlatır.</summary>
    Task<Qnb3dPayBaslatSonuc> Initiate3dPayAsync(
        QnbVpos3dPayIstek istek,
        CancellationToken ct = default);

    /// <summary>
    /// successUrl/failUrl'e gelen POST form alanlarındaki hash'i doğrular.
    /// </summary>
    bool Verify3dResponseHash(
        IReadOnlyDictionary<string, string> formData,
        QnbVpos3dKimlik kimlik,
        string orderId);

    /// <summary>OrderId'ye göre işlem durum sorgusu.</summary>
    Task<NestPayDurumCevap> OrderStatusAsync(
        QnbVposKimlik kimlik,
        string orderId,
        CancellationToken ct = default);

    /// <summary>İşlemi iptal eder.</summary>
    Task<QnbVposCevap> VoidAsync(QnbVposVoidIstek istek, CancellationToken ct = default);

    /// <summary>İşlemi iade eder.</summary>
    Task<QnbVposCevap> RefundAsync(QnbVposRefundIstek istek, CancellationToken ct = default);
}
