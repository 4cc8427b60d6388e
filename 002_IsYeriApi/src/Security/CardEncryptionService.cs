using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Security;

/// <summary>
/// Kredi kartı gibi hassas alanları AES-256-GCM ile şifreler.
/// Anahtar: 32 byte AES-256 anahtarı, Windows DPAPI (LocalMachine) ile korunur — anahtar
/// makineye özeldir. İlk çalıştırmada anahtar üretilip korunur ve anahtar dosyasının
/// klasöründe <c>card_key.YEDEK.txt</c> dosyasına (hex) yedeği yazılır — bu dosyayı
/// ELLE güvenli bir yere kopyalayıp sonra silin; anahtar kaybedilirse mevcut kart kayıtları
/// çözülemez. Path <c>CardEncryption:KeyFilePath</c> ayarından okunur,
/// yoksa <c>{AppContext.BaseDirectory}/secrets/card_key.bin</c> kullanılır.
/// Nonce her şifrelemede rastgele üretilir (12 byte).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CardEncryptionService
{
    /// <summary>DPAPI entropisi — DEĞİŞMEZ; değişirse mevcut şifreli kart anahtarı çözülemez.</summary>
    private static readonly byte[] DpapiEntropy =
        "MineDor.CardKey.v1"u8.ToArray();

    public const int KeySizeBytes = 32;
    public const int NonceSizeBytes = 12;
    public const int TagSizeBytes = 16;

    private readonly byte[] _key;
    private readonly ILogger<CardEncryptionService> _logger;

    public CardEncryptionService(IConfiguration configuration, ILogger<CardEncryptionService> logger)
    {
        _logger = logger;
        var path = configuration["CardEncryption:KeyFilePath"]
            ?? Path.Combine(AppContext.BaseDirectory, "secrets", "card_key.bin");

        _key = LoadOrCreateKey(path);
    }

    public EncryptedField Encrypt(byte[] plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);

        // Each call draws a fresh random 12-byte nonce, since GCM must never reuse a nonce with
        // the same key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        // GCM adds no padding, so the ciphertext is the same length as the plaintext.
        var cipherText = new byte[plainText.Length];
        var tag = new byte[TagSizeBytes];

        using var aesGcm = new AesGcm(_key, TagSizeBytes);
        aesGcm.Encrypt(nonce, plainText, cipherText, tag);

        return new EncryptedField(cipherText, nonce, tag);
    }

    public EncryptedField EncryptString(string plain)
        => Encrypt(Encoding.UTF8.GetBytes(plain));

    /// <summary>
    /// Decrypt throws if the tag does not match, so a changed ciphertext, nonce or tag never yields
    /// plaintext.
    /// </summary>
    public byte[] Decrypt(byte[] cipherText, byte[] nonce, byte[] tag)
    {
        ArgumentNullException.ThrowIfNull(cipherText);
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(tag);

        var plainText = new byte[cipherText.Length];
        using var aesGcm = new AesGcm(_key, TagSizeBytes);
        aesGcm.Decrypt(nonce, cipherText, tag, plainText);

        return plainText;
    }

    public string DecryptToString(byte[] cipherText, byte[] nonce, byte[] tag)
        => Encoding.UTF8.GetString(Decrypt(cipherText, nonce, tag));

    private byte[] LoadOrCreateKey(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // The key directory is created when missing; a bare file name has no directory part and is
        // skipped.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Anahtar diskte DPAPI ile korunmuş olarak durur.
        if (File.Exists(path))
        {
            try
            {
                var korunan = File.ReadAllBytes(path);
                var acik = ProtectedData.Unprotect(korunan, DpapiEntropy, DataProtectionScope.LocalMachine);
                // A key that unprotects but is not 32 bytes is treated the same as a corrupt file.
                if (acik.Length != KeySizeBytes)
                {
                    throw new CryptographicException(
                        $"Beklenmedik anahtar uzunluğu: {acik.Length} byte (beklenen {KeySizeBytes}).");
                }

                return acik;
            }
            catch (CryptographicException ex)
            {
                // Anahtar başka bir makineden geldi veya dosya bozuldu; hata yukarı iletilir.
                _logger.LogCritical(ex,
                    "Kart şifreleme anahtarı çözülemedi (DPAPI fail). Dosya farklı bir makineden geldi veya bozuldu olabilir. POS yapılandırması bu anahtar olmadan okunamaz. Path: {Path}",
                    path);
                // The exception is rethrown rather than replaced with a new key, since a new key
                // would make existing card records unreadable.
                throw;
            }
        }

        // İlk çalıştırma: yeni anahtar üret, DPAPI ile koru, offline yedeği yaz.
        var newKey = RandomNumberGenerator.GetBytes(KeySizeBytes);

        // LocalMachine scope ties the key file to this machine; copying it to another machine
        // makes it unusable.
        var protectedBytes = ProtectedData.Protect(newKey, DpapiEntropy, DataProtectionScope.LocalMachine);
        // The protected key is written before the backup, so a failed backup never leaves the
        // service without a key.
        File.WriteAllBytes(path, protectedBytes);

        var backupPath = Path.Combine(
            Path.GetDirectoryName(path) ?? ".",
            YedekDosyaAdi);

        var yedekYazildi = true;
        try
        {
            // The backup holds the raw key in hex next to the key file.
            File.WriteAllText(backupPath,
                "Kart sifreleme anahtari (AES-256, hex). BU DOSYAYI OFFLINE BIR YERE KOPYALAYIN VE SONRA SILIN." + Environment.NewLine +
                "Anahtar kaybedilirse mevcut kart kayitlari COZULEMEZ." + Environment.NewLine +
                Convert.ToHexString(newKey) + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Yedek dosyası yazılamasa da servis çalışmaya devam eder (sadece uyarı).
            yedekYazildi = false;
            _logger.LogCritical(ex,
                "Kart sifreleme anahtarinin OFFLINE YEDEGI YAZILAMADI ({Yedek}). Anahtar uretildi ve {Path} dosyasinda DPAPI ile duruyor, ama YEDEGI YOK: bu makine kaybedilirse mevcut kart kayitlari kalici olarak cozulemez.",
                backupPath, path);
        }

        _logger.LogCritical(
            "Yeni kart sifreleme anahtari uretildi, {Path} dosyasina DPAPI ile yazildi. " +
            "Parmak izi (SHA-256 ilk 8 hane): {ParmakIzi}. " +
            "Offline yedek: {Yedek} -- guvenli bir yere KOPYALAYIN ve o dosyayi SILIN.",
            path, ParmakIzi(newKey), yedekYazildi ? backupPath : "YAZILAMADI");

        return newKey;
    }

    /// <summary>Kart şifreleme anahtarı offline yedek dosyasının adı.</summary>
    public const string YedekDosyaAdi = "card_key.YEDEK.txt";

    /// <summary>
    /// Anahtarın parmak izi — SHA-256'nın <b>yalnız ilk 4 byte</b>ı, hex (8 hane).
    /// </summary>
    public static string ParmakIzi(byte[] anahtar)
    {
        ArgumentNullException.ThrowIfNull(anahtar);
        // Only the first 4 bytes of the SHA-256 hash are shown, giving 8 hex characters that
        // identify the key without revealing it.
        return Convert.ToHexString(SHA256.HashData(anahtar).AsSpan(0, 4));
    }
}

public readonly record struct EncryptedField(byte[] CipherText, byte[] Nonce, byte[] Tag);
