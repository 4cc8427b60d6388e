using System.Security.Cryptography;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Uzak-ayar imzası: <c>ayar|kod|surum|ayar</c> düz metninin API anahtarıyla HMAC-SHA256
/// özeti, küçük harfli hex olarak.
/// </summary>
public static class UzakAyarImzasi
{
    /// <summary>İmzalanan düz metin.</summary>
    public static string Imzalanan(string kod, string surum, string ayar) =>
        $"ayar|{kod}|{surum}|{ayar}";

    /// <summary>
    /// The signature uses the whole API key as HMAC key, UTF-8 encoded. The same inputs always give
    /// the same 64 lowercase hex characters.
    /// </summary>
    public static string Hesapla(string apiAnahtari, string kod, string surum, string ayar) =>
        Convert.ToHexStringLower(
            HMACSHA256.HashData(
                Encoding.UTF8.GetBytes(apiAnahtari),
                Encoding.UTF8.GetBytes(Imzalanan(kod, surum, ayar))));

    /// <summary>Kriptografik olarak güvenli eşitlik (timing saldırılarına karşı).</summary>
    public static bool Dogru(string apiAnahtari, string kod, string surum, string ayar, string imza)
    {
        // A missing key or signature always fails, and no HMAC is computed.
        if (string.IsNullOrEmpty(apiAnahtari) || string.IsNullOrEmpty(imza)) return false;
        var beklenen = Encoding.UTF8.GetBytes(Hesapla(apiAnahtari, kod, surum, ayar));
        // Surrounding whitespace and case differences in the given signature are ignored, because
        // the expected value is lowercase hex.
        var verilen  = Encoding.UTF8.GetBytes(imza.Trim().ToLowerInvariant());
        // Not: imza uzunlukları farklıysa FixedTimeEquals hemen false döner (beklenen imzanın
        // uzunluğu sabit 64 hex karakter).
        return CryptographicOperations.FixedTimeEquals(beklenen, verilen);
    }
}
