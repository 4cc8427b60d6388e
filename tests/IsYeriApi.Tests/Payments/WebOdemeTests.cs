using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>Web sitesi kart ödemesi: giriş kapısı, imzalı banka dönüşü ve defter.</summary>
[Collection("Api")]
public sealed class WebOdemeTests(ApiFabrikasi fabrika) : IDisposable
{
    private const string Anahtar = "gizli-anahtar";
    /// <summary>
    /// Each test gets its own content root so the ledger under data/ is never shared between tests.
    /// Dispose removes it.
    /// </summary>
    private readonly string _kok = Directory.CreateTempSubdirectory("webodeme").FullName;

    public void Dispose() => Directory.Delete(_kok, recursive: true);

    private HttpClient Istemci(bool yapilandir) => fabrika.WithWebHostBuilder(b =>
    {
        b.UseContentRoot(_kok);
        // Without the WebOdeme settings the login stays closed.
        if (!yapilandir) return;
        b.UseSetting("WebOdeme:KullaniciAdi", "uye");
        b.UseSetting("WebOdeme:Sifre", "parola");
        b.UseSetting("WebOdeme:SecretKey", Anahtar);
    }).CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    private static FormUrlEncodedContent Form(params (string, string)[] alanlar)
        => new(alanlar.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2)));

    [Fact]
    public async Task Giris_yapilandirilmadan_kapali_kart_sayfasi_girise_doner()
    {
        using var istemci = Istemci(yapilandir: false);
        var kart = await istemci.GetAsync("/odeme/kart");
        Assert.Equal(HttpStatusCode.Redirect, kart.StatusCode);
        Assert.Equal("/odeme/giris", kart.Headers.Location!.OriginalString);

        // With no credentials configured, even an empty user name and password must fail.
        var giris = await istemci.PostAsync("/odeme/api/giris", Form(("kullanici", ""), ("sifre", "")));
        Assert.Equal("/odeme/giris?hata=1", giris.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Imzali_donus_deftere_yazilir_imzasizi_reddedilir()
    {
        // İade edilmiş bir ödemenin imzalı dönüşü yeniden gelse de defter iade olarak kalır.
        Directory.CreateDirectory(Path.Combine(_kok, "data"));
        // WEB3 is seeded as IADE in the ledger that the app reads from the content root.
        File.WriteAllText(Path.Combine(_kok, "data", "web-odemeler.json"), """[{"orderId":"WEB3","tutar":5,"durum":"IADE"}]""");
        using var istemci = Istemci(yapilandir: true);

        var yanlis = await istemci.PostAsync("/odeme/api/giris", Form(("kullanici", "uye"), ("sifre", "yanlis")));
        Assert.Equal("/odeme/giris?hata=1", yanlis.Headers.Location!.OriginalString);
        // The user name matches without regard to case, so UYE logs in as uye.
        var giris = await istemci.PostAsync("/odeme/api/giris", Form(("kullanici", "UYE"), ("sifre", "parola")));
        Assert.Equal("/odeme/kart", giris.Headers.Location!.OriginalString);
        // Only the name=value part of the first cookie is kept so it can be replayed by hand.
        var cerez = giris.Headers.GetValues("Set-Cookie").First().Split(';')[0];

        var imzasiz = await istemci.PostAsync("/odeme/api/donus",
            Form(("orderId", "WEB1"), ("amount", "10.00"), ("responseCode", "VPS-0000")));
        Assert.Contains("durum=hata", imzasiz.Headers.Location!.OriginalString);

        foreach (var siparis in new[] { "WEB2", "WEB3" })
        {
            (string, string)[] alanlar = [("orderId", siparis), ("amount", "12.50"), ("responseCode", "VPS-0000")];
            // HMAC-SHA512 keyed with SecretKey over the values joined in hashParams order, then
            // Base64. For WEB2 the signed text is "WEB212.50VPS-0000".
            var hash = Convert.ToBase64String(HMACSHA512.HashData(Encoding.UTF8.GetBytes(Anahtar),
                Encoding.UTF8.GetBytes(string.Concat(alanlar.Select(a => a.Item2)))));
            var imzali = await istemci.PostAsync("/odeme/api/donus",
                Form([.. alanlar, ("hashParams", "orderId+amount+responseCode"), ("hash", hash)]));
            Assert.Contains("durum=basarili", imzali.Headers.Location!.OriginalString);
        }

        using var istek = new HttpRequestMessage(HttpMethod.Get, "/odeme/kayitlar");
        istek.Headers.Add("Cookie", cerez);
        var kayitlar = await (await istemci.SendAsync(istek)).Content.ReadAsStringAsync();
        Assert.Contains("WEB2", kayitlar);
        // The unsigned WEB1 return must never reach the ledger.
        Assert.DoesNotContain("WEB1", kayitlar);
        Assert.Contains("durum iade", kayitlar);
    }
}
