/*
 * Builds the text messages that give a customer new or reset portal credentials. Both public
 * builders first check the credentials. They then put together the lines: greeting, brand
 * sentence, copy-to-login block and credentials. Kur joins these lines with newlines and rejects
 * any message whose anchor, label order or length breaks the rules it checks.
 */
namespace IsYeriApi.Common;

public static class PortalDavetMesaji
{
    public const string CapaParcasi = "musteri-portali.example/portal";

    public const string PortalAdresi = "https://" + CapaParcasi;

    /// <summary>
    /// This limit applies to the title and to each brand name after cleaning, and longer values are
    /// cut.
    /// </summary>
    public const int UnvanMaxUzunluk = 60;

    /// <summary>
    /// Only titles and brand names are capped, so an overlong username makes Kur throw instead of
    /// truncating the message.
    /// </summary>
    public const int MesajMaxUzunluk = 1200;

    private const string UnvanYedek = "Müşterimiz";

    private const string KullaniciEtiketi = "Kullanıcı Adı:";

    public static string YeniHesap(
        string? cariUnvan,
        string kullaniciAdi,
        string sifre,
        PortalDavetMarkasi? marka = null)
    {
        Dogrula(kullaniciAdi, sifre);

        var satirlar = new List<string>
        {
            "Sayın " + Kisalt(cariUnvan) + ",",
            HesapAcildiSatiri(marka),
            ""
        };
        KolayGirisBloguEkle(satirlar);
        // This literal must keep containing KullaniciEtiketi and must come after
        // KolayGirisBloguEkle, which adds the anchor; Kur checks that order.
        satirlar.Add("Kullanıcı Adı: " + kullaniciAdi);
        satirlar.Add("Şifre: " + sifre);

        return Kur(satirlar);
    }

    public static string SifreYenilendi(
        string? cariUnvan,
        string kullaniciAdi,
        string sifre,
        PortalDavetMarkasi? marka = null)
    {
        Dogrula(kullaniciAdi, sifre);

        var satirlar = new List<string>
        {
            "Sayın " + Kisalt(cariUnvan) + ",",
            (UygulamaAdi(marka) ?? "Müşteri uygulaması") + " şifreniz yenilendi. Eski şifreniz artık geçerli değil.",
            ""
        };
        KolayGirisBloguEkle(satirlar);
        satirlar.Add("Kullanıcı Adı: " + kullaniciAdi);
        satirlar.Add("Şifre: " + sifre);
        satirlar.Add("");
        satirlar.Add("Uygulamada oturumunuz açık kalmışsa önce Çıkış Yap deyin.");

        return Kur(satirlar);
    }

    /// <summary>
    /// The wording depends on which brand parts survive cleaning: both parts, only the app name,
    /// only the company, or neither.
    /// </summary>
    private static string HesapAcildiSatiri(PortalDavetMarkasi? marka)
    {
        var firma = MarkaParcasi(marka?.FirmaAdi);
        var uygulama = UygulamaAdi(marka);
        return (firma, uygulama) switch
        {
            ({ } f, { } u) => $"{f} müşteri uygulaması {u}{BulunmaEki(u)} hesabınız açıldı.",
            (_, { } us)    => $"Müşteri uygulaması {us}{BulunmaEki(us)} hesabınız açıldı.",
            ({ } f, _)     => f + " müşteri uygulamasında hesabınız açıldı.",
            _              => "Müşteri uygulamasında hesabınız açıldı."
        };
    }

    private static string? UygulamaAdi(PortalDavetMarkasi? marka)
        => MarkaParcasi(marka?.UygulamaAdi);

    private static string? MarkaParcasi(string? ad) => TemizAd(ad);

    /// <summary>
    /// Returns the Turkish locative suffix for a name by scanning backwards. The last letter
    /// decides d or t, where a voiceless consonant gives t. The last vowel decides a or e, and a
    /// name with no vowel gets a. Example: "Portal" gives "'da" and "Cep" gives "'te".
    /// </summary>
    internal static string BulunmaEki(string ad)
    {
        char? son = null;
        char? ilkHarf = null;
        for (var i = ad.Length - 1; i >= 0 && ilkHarf is null; i--)
        {
            var ch = ad[i];
            if (!char.IsLetter(ch)) continue;
            son ??= ch;
            if ("aeıioöuüAEIİOÖUÜ".Contains(ch))
                ilkHarf = ch;
        }

        // Dotted İ is in the vowel set but not in the back-vowel set, so it yields e.
        var kalin = ilkHarf is null || "aıouAIOU".Contains(ilkHarf.Value);
        var sert  = son.HasValue && "fstkçşhpFSTKÇŞHP".Contains(son.Value);
        return "'" + (sert ? "t" : "d") + (kalin ? "a" : "e");
    }

    private static string Kisalt(string? unvan)
        => TemizAd(unvan) ?? UnvanYedek;

    /// <summary>
    /// Drops markdown-like characters and collapses runs of whitespace or control characters into
    /// one space, then trims. It returns null when nothing is left, so callers fall back to their
    /// defaults. Example: "  Ak*me \t Ltd " becomes "Akme Ltd". Results over 60 characters are cut
    /// and trimmed at the end.
    /// </summary>
    private static string? TemizAd(string? unvan)
    {
        if (string.IsNullOrWhiteSpace(unvan))
            return null;

        var cariAd = new System.Text.StringBuilder(unvan.Length);
        var bosluk = false;
        foreach (var ch in unvan)
        {
            if (ch is '*' or '_' or '`' or '~')
                continue;
            if (char.IsControl(ch) || char.IsWhiteSpace(ch))
            {
                if (cariAd.Length > 0 && !bosluk)
                {
                    cariAd.Append(' ');
                    bosluk = true;
                }
                continue;
            }
            cariAd.Append(ch);
            bosluk = false;
        }

        var sonuc = cariAd.ToString().Trim();
        if (sonuc.Length == 0)
            return null;

        if (sonuc.Length > UnvanMaxUzunluk)
            return sonuc[..UnvanMaxUzunluk].TrimEnd();

        return sonuc;
    }

    private static void KolayGirisBloguEkle(List<string> satirlar)
    {
        satirlar.Add("Kolay giriş için bu mesajı kopyalayınız.");
        satirlar.Add("");
        satirlar.Add("İndirme linki:");
        satirlar.Add(PortalAdresi);
        satirlar.Add("");
    }

    /// <summary>
    /// The anchor is searched case-insensitively and the label ordinally. The anchor must appear
    /// before the username label, and the whole message may not exceed 1200 characters.
    /// </summary>
    private static string Kur(List<string> satirlar)
    {
        var mesaj = string.Join('\n', satirlar);

        var capa   = mesaj.IndexOf(CapaParcasi, StringComparison.OrdinalIgnoreCase);
        var kullan = mesaj.IndexOf(KullaniciEtiketi, StringComparison.Ordinal);
        if (capa < 0)
            throw new InvalidOperationException(
                $"Portal davet mesajı pano çapasını ({CapaParcasi}) taşımıyor.");
        if (kullan < 0 || capa > kullan)
            throw new InvalidOperationException(
                $"Portal davet mesajında çapa ({CapaParcasi}) '{KullaniciEtiketi}' satırından sonra kalmış; ayrıştırıcı çapayı kullanıcı adının SOLUNDA arıyor.");

        if (mesaj.Length > MesajMaxUzunluk)
            throw new InvalidOperationException(
                $"Portal davet mesajı sözleşme tavanını aştı ({mesaj.Length} > {MesajMaxUzunluk}).");

        return mesaj;
    }

    /// <summary>
    /// The username must be non-blank and contain no whitespace. The password must be exactly six
    /// ASCII digits, so a null password or full-width digits throw ArgumentException.
    /// </summary>
    private static void Dogrula(string kullaniciAdi, string sifre)
    {
        if (string.IsNullOrWhiteSpace(kullaniciAdi))
            throw new ArgumentException("Kullanıcı adı boş olamaz.", nameof(kullaniciAdi));
        foreach (var ch in kullaniciAdi)
            if (char.IsWhiteSpace(ch))
                throw new ArgumentException("Kullanıcı adı boşluk içeremez.", nameof(kullaniciAdi));

        if (sifre is null || sifre.Length != 6)
            throw new ArgumentException("Şifre tam 6 haneli olmalı.", nameof(sifre));
        foreach (var ch in sifre)
            if (!char.IsAsciiDigit(ch))
                throw new ArgumentException("Şifre yalnız ASCII rakamlardan oluşmalı.", nameof(sifre));
    }
}

/// <summary>
/// When the brand options are null, both parts are null and the messages use the generic wording.
/// </summary>
public sealed record PortalDavetMarkasi(string? FirmaAdi, string? UygulamaAdi)
{
    public static PortalDavetMarkasi Coz(IsYeriApi.Application.Options.MarkaOptions? marka)
        => new(marka?.KisaAdCoz(), marka?.PortalUygulamaAdi);
}
