using System.Security.Cryptography;
using System.Text;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Core;

public class KuralTests
{
    [Fact]
    public void Scopedan_rol_ve_yonetici_duzeyi()
    {
        // The role is the part of the scope after the colon. "customer:self" is the exception and
        // maps to "musteri".
        Assert.Equal("plasiyer", Roller.ScopedanRol("sales:plasiyer"));
        Assert.Equal("musteri", Roller.ScopedanRol("customer:self"));
        Assert.Null(Roller.ScopedanRol(null));
        // This check ignores case ("Gelistirici" passes). muhasebeci is not manager-level here,
        // even though it passes the manager scope gate.
        Assert.True(Roller.YoneticiDuzeyi("Gelistirici"));
        Assert.False(Roller.YoneticiDuzeyi("muhasebeci"));
    }

    [Fact]
    public void Aski_karar_tablosu()
    {
        var salt = new SistemAskiDurumu(SistemAskiKademe.SaltOkunur, null);
        // In read-only mode, writes get 403. Login POSTs and GETs still pass but carry a warning
        // header.
        Assert.Equal(AskiKarari.SaltOkunur403, SistemAski.Karar(salt, "POST", "/kasa/hareket"));
        Assert.Equal(AskiKarari.UyariBasligiEkle, SistemAski.Karar(salt, "POST", "/login"));
        Assert.Equal(AskiKarari.UyariBasligiEkle, SistemAski.Karar(salt, "GET", "/kasa"));
        var aski = new SistemAskiDurumu(SistemAskiKademe.Aski, " bakım ");
        // In suspension even "/" gets 503. Only the 3D return POST passes.
        Assert.Equal(AskiKarari.Aski503, SistemAski.Karar(aski, "GET", "/"));
        Assert.Equal(AskiKarari.Gec, SistemAski.Karar(aski, "POST", "/pos/odeme/3d-donus"));
        // The message is trimmed. The header value is percent-encoded UTF-8, so "ı" becomes
        // "%C4%B1".
        Assert.Equal("bakım", SistemAski.Mesaj(aski));
        Assert.True(SistemAski.Siddet(SistemAskiKademe.Aski) > SistemAski.Siddet(SistemAskiKademe.SaltOkunur));
        Assert.Equal("bak%C4%B1m", SistemAski.UyariBasligiDegeri(aski));
    }

    [Fact]
    public void Gelistirici_emri_yalniz_acik_anahtarla_imzaliysa_gecerli()
    {
        // The built-in key list is empty, so a command verifies only against keys passed in.
        Assert.Empty(GelistiriciHesabi.AcikAnahtarlar);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anahtar = ecdsa.ExportSubjectPublicKeyInfoPem();
        // The signed text is the three fields joined with "|". Changing the hash to "h2" breaks
        // verification.
        var imza = Convert.ToBase64String(ecdsa.SignData(Encoding.UTF8.GetBytes("destek.gelistirici|h|2026"), HashAlgorithmName.SHA256));
        Assert.True(GelistiriciHesabi.EmirGecerliMi("destek.gelistirici", "h", "2026", imza, [anahtar]));
        Assert.False(GelistiriciHesabi.EmirGecerliMi("destek.gelistirici", "h2", "2026", imza, [anahtar]));
        Assert.False(GelistiriciHesabi.EmirGecerliMi("destek.gelistirici", "h", "2026", imza, GelistiriciHesabi.AcikAnahtarlar));

        // No account means create. A non-developer role means conflict. The same hash means
        // unchanged. A different hash on a developer account means password reset.
        Assert.Equal(GelistiriciHesapKarari.Olustur, GelistiriciHesabi.Karar(null, "h"));
        Assert.Equal(GelistiriciHesapKarari.Cakisma, GelistiriciHesabi.Karar(new(5, "yonetici", true, "h"), "h2"));
        Assert.Equal(GelistiriciHesapKarari.Degismedi, GelistiriciHesabi.Karar(new(5, "gelistirici", true, "h"), "h"));
        Assert.Equal(GelistiriciHesapKarari.SifreYenile, GelistiriciHesabi.Karar(new(5, "gelistirici", false, "h"), "h2"));
    }
}
