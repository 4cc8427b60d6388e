/*
 * Decides which Mikro user number stamps records written to Mikro, depending on whether the server
 * is a product install. Oku reads the automation user number once from the "Mikro" section and
 * records either a valid number, nothing, or the rejected raw text. The helper methods then choose
 * between that number, a per-person number and a caller-supplied value. Otomasyon, and
 * OtomasyonYaDaTekno on product installs, throw MikroDamgaEksikException when no valid number was
 * read.
 */
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;
public sealed record MikroDamgaKurali(bool UrunKurulumu, short? OtomasyonKullaniciNo)
{
    public const string SectionName = "Mikro";
    public const string OtomasyonKullaniciNoAnahtari = SectionName + ":" + nameof(OtomasyonKullaniciNo);
    public const short TeknoOtomasyonKullaniciNo = 97;

    public const int OtomatikKimlikTabani = 100_000;
    /// <summary>
    /// Mirrors UrunKurulumu and has no setting of its own.
    /// </summary>
    public bool NumaraKimlikle => UrunKurulumu;
    /// <summary>
    /// Keeps the raw text when the configured number failed validation so the error message can
    /// quote it; it is null when the value was absent or valid.
    /// </summary>
    public string? GecersizDeger { get; init; }
    public const string KisiEslemesizMesaji =
        "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.";
    /// <summary>
    /// A shared empty configuration lets a null root go through the same reading path.
    /// </summary>
    private static readonly IConfiguration BosYapilandirma = new ConfigurationBuilder().Build();
    public static MikroDamgaKurali Oku(IConfiguration? kok)
    {
        var yapilandirma = kok ?? BosYapilandirma;
        var urunKurulumu = IsYeriApi.Common.AyarOkuma.UrunKurulumuMu(yapilandirma);
        var bolum = IsYeriApi.Common.AyarBolumu.Ac(yapilandirma, SectionName, urunKurulumu);

        // The default text is handed to the section reader, and a null result means no number is
        // set.
        var deger = bolum.Metin(nameof(OtomasyonKullaniciNo),
            TeknoOtomasyonKullaniciNo.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (deger is null) return new MikroDamgaKurali(urunKurulumu, null);
        // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 12" fail. Values
        // above short.MaxValue fail parsing, and zero is caught by no <= 0.
        if (!short.TryParse(deger, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var no) || no <= 0)
            return new MikroDamgaKurali(urunKurulumu, null) { GecersizDeger = deger };
        return new MikroDamgaKurali(urunKurulumu, no);
    }

    /// <summary>
    /// Throws with the missing or invalid message. That message is non-null exactly when the number
    /// is null.
    /// </summary>
    public short Otomasyon() =>
        OtomasyonKullaniciNo
        ?? throw new MikroDamgaEksikException(OtomasyonEksikMesaji()!);

    /// <summary>
    /// Returns null when a valid number exists, and otherwise tells an absent key apart from an
    /// invalid value.
    /// </summary>
    public string? OtomasyonEksikMesaji() =>
        OtomasyonKullaniciNo is null
            ? GecersizDeger is null
                ? $"{OtomasyonKullaniciNoAnahtari} ayarlanmamış; otomatik işler (senkron, süpürücü, e-İrsaliye kuyruğu) Mikro'ya yazmıyor. Mikro'da uygulama için bir kullanıcı açıp numarasını bu anahtara yazın."
                : $"{OtomasyonKullaniciNoAnahtari} = \"{GecersizDeger}\" geçersiz (1-{short.MaxValue} arası bir Mikro "
                  + "kullanıcı numarası olmalı); otomatik işler Mikro'ya yazmıyor."
            : null;

    /// <summary>
    /// Product installs must use the configured automation number and throw without it, while other
    /// installs return the caller's value unchanged.
    /// </summary>
    public short OtomasyonYaDaTekno(short teknoDegeri) =>
        UrunKurulumu ? Otomasyon() : teknoDegeri;

    /// <summary>
    /// On product installs, zero or negative numbers become null; elsewhere the input passes
    /// through. For example, Kisi(0) gives null on a product install and 0 otherwise.
    /// </summary>
    public short? Kisi(short? kisiNo) =>
        UrunKurulumu ? (kisiNo is > 0 ? kisiNo : null) : kisiNo;
    /// <summary>
    /// True when a product install has no positive person number, null included, and always false
    /// on other installs.
    /// </summary>
    public bool UrundeEslemesiz(short? kisiNo) => UrunKurulumu && kisiNo is not > 0;

    /// <summary>
    /// A positive person number wins. Otherwise product installs get null and other installs get
    /// the automation number, which may itself be null. For example, a null person with 5
    /// configured gives 5 off-product.
    /// </summary>
    public short? KisiYoksaTeknoOtomasyonu(short? kisiNo) =>
        kisiNo is > 0 ? kisiNo : UrunKurulumu ? null : OtomasyonKullaniciNo;
}

/// <summary>
/// Exposes the automation key as Anahtar to meet the IAyarEksikHatasi contract.
/// </summary>
public sealed class MikroDamgaEksikException(string mesaj) : InvalidOperationException(mesaj),
    IsYeriApi.Common.IAyarEksikHatasi
{
    public string Anahtar => MikroDamgaKurali.OtomasyonKullaniciNoAnahtari;
}
