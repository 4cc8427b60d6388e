using QRCoder;

namespace IsYeriApi.Common;

/// <summary>Belgelere basılan QR kodu.</summary>
public static class QrCodeHelper
{
    /// <summary>Metnin QR kodunu PNG olarak üretir (modül başına 20 piksel, orta düzey hata düzeltme).</summary>
    public static byte[] GeneratePng(string icerik)
    {
        using var uretici = new QRCodeGenerator();
        using var veri = uretici.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(veri).GetGraphic(20);
    }
}
