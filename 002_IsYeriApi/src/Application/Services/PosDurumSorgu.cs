/*
 * Queries one order's status at the bank gateway. It picks the client by the bank's Altyapi value,
 * compared without regard to case, and decrypts the stored secret with the record's nonce and tag.
 * It then builds that client's credential and returns the client's answer.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Security;

namespace IsYeriApi.Application.Services;

/// <summary>Banka altyapısına göre tek bir siparişin gateway durumunu sorgular.</summary>
public static class PosDurumSorgu
{
    /// <summary>
    /// Returns null when Altyapi is none of the three known values; no client is called in that
    /// case.
    /// </summary>
    public static async Task<NestPayDurumCevap?> SorgulaAsync(
        BankaPosAyarRow banka,
        CardEncryptionService encryption,
        INestPayClient nestPay,
        IQnbVposClient qnb,
        IAkbankPosClient akbank,
        string orderId,
        CancellationToken ct)
    {
        if (string.Equals(banka.Altyapi, "NESTPAY", StringComparison.OrdinalIgnoreCase))
        {
            var sifre = encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag);
            var kimlik = new NestPayKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, sifre);
            return await nestPay.OrderStatusAsync(new NestPayDurumIstek(kimlik, orderId), ct);
        }

        if (string.Equals(banka.Altyapi, "QNB_VPOS", StringComparison.OrdinalIgnoreCase))
        {
            var sifre = encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag);
            // The stored GatewayUrl may point at the 3DHost.aspx page, so it is rewritten to
            // XMLGate.aspx for the status call. The last credential field is passed empty.
            var kimlik = new QnbVposKimlik(PosGatewayUrl.QnbXmlGate(banka.GatewayUrl), banka.ClientId, banka.ApiUser, sifre, "");
            return await qnb.OrderStatusAsync(kimlik, orderId, ct);
        }

        if (string.Equals(banka.Altyapi, "AKBANK_POS", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike NestPay and QNB, Akbank's credential uses the decrypted store key, not the
            // API password.
            var key = encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
            var kimlik = new AkbankPosKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, key);
            // The S2S endpoint is derived from GatewayUrl: a URL containing "gatewaypre" or
            // "pre.akbank" selects the test host.
            return await akbank.OrderStatusAsync(kimlik, PosGatewayUrl.AkbankS2s(banka.GatewayUrl), orderId, ct);
        }

        return null;
    }
}
