using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

public class CariVirmanHesabiTests
{
    /// <summary>
    /// A null direction means "otomatik". Values are trimmed and lowercased, and anything not
    /// recognised yields null.
    /// </summary>
    [Theory]
    [InlineData(null, "otomatik")]
    [InlineData(" Musteri-Alacak ", "musteri-alacak")]
    [InlineData("musteri-borc", "musteri-borc")]
    [InlineData("alacak", null)]
    public void Yon_bos_ise_otomatik_gecersizse_null(string? yon, string? beklenen) =>
        Assert.Equal(beklenen, CariVirmanHesabi.YonuCoz(yon));

    [Fact]
    public void Otomatik_yon_ve_netlestirme_karsit_bakiyeden_kurusa_asagi()
    {
        // A direction exists only when the balances have opposite signs. A zero on either side
        // gives null.
        Assert.True(CariVirmanHesabi.OtomatikYon(1000m, -600m));
        Assert.False(CariVirmanHesabi.OtomatikYon(-5m, 5m));
        Assert.Null(CariVirmanHesabi.OtomatikYon(10m, 0m));

        // The amount is the smaller absolute balance, truncated to kuruş rather than rounded:
        // 150.567 becomes 150.56, not 150.57. Same-signed balances give 0.
        Assert.Equal(150.56m, CariVirmanHesabi.NetlestirmeTutari(150.567m, -200m, musteriAlacak: true));
        Assert.Equal(0m, CariVirmanHesabi.NetlestirmeTutari(150m, 200m, musteriAlacak: true));
    }

    [Fact]
    public void Istisna_nedenleri_http_koduna_eslenir()
    {
        // Failure reasons map to 404 (not found), 400 (bad request) and 409 (conflict or code
        // mismatch).
        Assert.Equal(404, new CariVirmanException(CariVirmanNeden.Bulunamadi, "").HttpKodu);
        Assert.Equal(400, new CariVirmanException(CariVirmanNeden.GecersizIstek, "").HttpKodu);
        Assert.Equal(409, new CariVirmanException(CariVirmanNeden.ZatenVar, "").HttpKodu);
        Assert.Equal(404, new BelgeCariTasimaException(BelgeCariTasimaNeden.Bulunamadi, "").HttpKodu);
        Assert.Equal(409, new BelgeCariTasimaException(BelgeCariTasimaNeden.MuhKoduUyusmuyor, "").HttpKodu);
    }
}

public class CariMetinKurallariTests
{
    /// <summary>
    /// "0212" loses its leading zero and is joined only for country "+90" when the result is 10
    /// digits ("212" + "4441234"). A blank number falls back to the trimmed mobile. A number
    /// containing spaces is left as is.
    /// </summary>
    [Theory]
    [InlineData("4441234", "0212", "+90", null, "2124441234")]
    [InlineData("4441234", "0212", "49", null, "4441234")]
    [InlineData(" ", null, null, " 5321234567 ", "5321234567")]
    [InlineData("444 12 34", "", null, null, "444 12 34")]
    public void Telefon_alan_koduyla_yalniz_ulusal_uzunlukta_birlesir(string? no, string? bolge, string? ulke, string? cep, string? beklenen) =>
        Assert.Equal(beklenen, CariTelefonu.TamNumara(no, bolge, ulke, cep));

    [Fact]
    public void Not_satir_sonlari_indirgenir_bos_not_null()
    {
        // CRLF and lone CR become LF, and the ends are trimmed. A whitespace-only note becomes
        // null. Esit compares after this cleanup, and MikroBicimi turns LF back into CRLF.
        Assert.Equal("a\nb\nc", CariNotKurali.Temizle(" a\r\nb\rc "));
        Assert.Null(CariNotKurali.Temizle(" \r\n "));
        Assert.True(CariNotKurali.Esit("a\r\nb", "a\nb "));
        Assert.Equal("a\r\nb", CariNotKurali.MikroBicimi("a\nb"));
    }

    /// <summary>
    /// The role check is case-sensitive: "Plasiyer" is rejected.
    /// </summary>
    [Theory]
    [InlineData("plasiyer", true)]
    [InlineData("muhasebeci", true)]
    [InlineData("Plasiyer", false)]
    [InlineData("", false)]
    [InlineData("musteri", false)]
    public void Mesaj_alabilen_roller(string? rol, bool beklenen) =>
        Assert.Equal(beklenen, MesajlasmaErisimi.MesajAlabilir(rol));
}

public class PushHedefiTests
{
    /// <summary>
    /// Only https with host notify.windows.com or one of its subdomains passes. "evilnotify" is not
    /// a subdomain, and user info in the URI is rejected.
    /// </summary>
    [Theory]
    [InlineData("https://db5p.notify.windows.com/w/?token=abc", true)]
    [InlineData("https://notify.windows.com/x", true)]
    [InlineData("http://db5p.notify.windows.com/w/", false)]
    [InlineData("https://evilnotify.windows.com/w/", false)]
    [InlineData("https://user@db5p.notify.windows.com/w/", false)]
    [InlineData("fcm-token-123", false)]
    public void Wns_kanali_yalniz_https_notify_windows_com(string hedef, bool beklenen) =>
        Assert.Equal(beklenen, WnsKanalUri.Gecerli(hedef));
}

public class PortalKullaniciAdiTests
{
    [Fact]
    public void Unvandan_ad_adaylar_ve_anahtar()
    {
        // The title is transliterated to lowercase ASCII with legal-form words dropped: "ÖZTÜRK
        // YAPI SAN. TİC. LTD. ŞTİ." becomes "ozturkyapi".
        var taban = PortalKullaniciAdi.Uret("ÖZTÜRK YAPI SAN. TİC. LTD. ŞTİ.", "120.48.0265");
        Assert.Equal("ozturkyapi", taban);
        // Candidates start with the base and end with base + "." + the account code without dots:
        // "120.48.0265" becomes "120480265".
        var adaylar = PortalKullaniciAdi.Adaylar(taban, "120.48.0265").ToList();
        Assert.Equal("ozturkyapi", adaylar[0]);
        Assert.Equal("ozturkyapi.120480265", adaylar[^1]);
        Assert.Equal(PortalKullaniciAdi.KarsilastirmaAnahtari("ÖzTürk"), PortalKullaniciAdi.KarsilastirmaAnahtari("ozturk"));
    }

    [Fact]
    public void Elle_girilen_ad_kurallari()
    {
        // Trims, lowercases and transliterates, and drops characters such as "!". Dots are kept.
        Assert.Equal("ozturk.yapi", PortalKullaniciAdi.Normalize(" Öztürk.Yapı! "));
        // "ab" is too short and "admin" is reserved.
        Assert.False(PortalKullaniciAdi.Gecerli("ab"));
        Assert.False(PortalKullaniciAdi.Gecerli("admin"));
        Assert.True(PortalKullaniciAdi.UnvanlaUyumlu("ozturk.yapi", "ÖZTÜRK YAPI LTD."));
        Assert.False(PortalKullaniciAdi.UnvanlaUyumlu("kaya", "ÖZTÜRK YAPI LTD."));
    }
}
