using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IsYeriApi.Common;

public enum GelistiriciHesapKarari
{
    /// <summary>Destek hesabı yok: açılır.</summary>
    Olustur,
    /// <summary>Hesap var, şifre özeti farklı: yenilenir, oturumları kapatılır.</summary>
    SifreYenile,
    /// <summary>Hesap aynı özetle zaten var: dokunulmaz.</summary>
    Degismedi,
    /// <summary>Bu adı geliştirici olmayan bir hesap tutuyor: dokunulmaz.</summary>
    Cakisma,
}

public sealed record GelistiriciHesapSatiri(int Id, string Rol, bool Aktif, string? SifreHash);

/// <summary>
/// Lisans panelinin destek (geliştirici) hesabı emrinin kuralları. Emir yalnız panelin açık anahtarlarından
/// biriyle imzalıysa uygulanır; bu kurulumda açık anahtar tanımlı değilse hiçbir emir geçerli sayılmaz.
/// </summary>
public static class GelistiriciHesabi
{
    public const string KullaniciAdi = "destek.gelistirici";

    /// <summary>Panelin imza doğrulama açık anahtarları (PEM, ECDSA P-256).</summary>
    public static readonly IReadOnlyList<string> AcikAnahtarlar = [];

    /// <summary>İmzalanan özet: kullanıcı adı, şifre özeti ve zaman, '|' ile.</summary>
    public static bool EmirGecerliMi(string? kullaniciAdi, string? sifreHash, string? zaman, string? imza,
        IReadOnlyList<string> anahtarlar)
    {
        if (kullaniciAdi != KullaniciAdi || string.IsNullOrEmpty(sifreHash) || string.IsNullOrEmpty(zaman)
            || string.IsNullOrEmpty(imza))
            return false;
        byte[] imzaBaytlari;
        try { imzaBaytlari = Convert.FromBase64String(imza); }
        catch (FormatException) { return false; }
        var ozet = Encoding.UTF8.GetBytes(kullaniciAdi + "|" + sifreHash + "|" + zaman);
        foreach (var anahtar in anahtarlar)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(anahtar);
            if (ecdsa.VerifyData(ozet, imzaBaytlari, HashAlgorithmName.SHA256)) return true;
        }
        return false;
    }

    public static GelistiriciHesapKarari Karar(GelistiriciHesapSatiri? mevcut, string sifreHash) =>
        mevcut is null ? GelistiriciHesapKarari.Olustur
        : !string.Equals(mevcut.Rol, "gelistirici", StringComparison.OrdinalIgnoreCase) ? GelistiriciHesapKarari.Cakisma
        : mevcut.SifreHash == sifreHash ? GelistiriciHesapKarari.Degismedi
        : GelistiriciHesapKarari.SifreYenile;

    /// <summary>Kurulumda açılan destek Mikro kullanıcısının numarası (Kurulum:DestekMikroNo); yoksa null.</summary>
    public static short? DestekMikroNo(JsonObject? ayarlar) =>
        short.TryParse(ayarlar?["Kurulum"]?["DestekMikroNo"]?.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var no)
        && no > 0 ? no : null;

    /// <summary>Panele bildirilen sonuç kodu.</summary>
    public static string SonucKodu(GelistiriciHesapKarari karar) => karar switch
    {
        GelistiriciHesapKarari.Olustur => "olusturuldu",
        GelistiriciHesapKarari.SifreYenile => "sifre_yenilendi",
        GelistiriciHesapKarari.Degismedi => "degismedi",
        _ => "cakisma",
    };
}
