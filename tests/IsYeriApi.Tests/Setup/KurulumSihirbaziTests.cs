using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IsYeriApi.Tests.Setup;

/// <summary>Sihirbaz, derin sağlık ve lisans ucu programın kendi başlangıcıyla, bu makineden gelen istek gibi.</summary>
[Collection("Api")]
public sealed class KurulumSihirbaziTests(ApiFabrikasi fabrika) : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, deleted in Dispose, so key files do not carry over
    /// between tests.
    /// </summary>
    private readonly string klasor = Directory.CreateTempSubdirectory("kurulum-test").FullName;

    /// <summary>Test sunucusunun isteklerinde uzak adres yoktur; bu filtre onları bu makineden gelmiş yapar.</summary>
    private sealed class YerelIstek : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> sonraki) => app =>
        {
            // Set before sonraki(app) runs, so the program's own pipeline already sees a loopback
            // caller.
            app.Use((ctx, next) => { ctx.Connection.RemoteIpAddress = IPAddress.Loopback; return next(); });
            sonraki(app);
        };
    }

    private WebApplicationFactory<Program> Yerel() => fabrika.WithWebHostBuilder(b =>
    {
        // Points the license client at a loopback address where the license calls below get no
        // answer.
        b.UseSetting("Lisans:BaseUrl", "http://127.0.0.1:1");
        b.UseSetting("Security:AskiKey", "aski-test");
        b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
        b.ConfigureServices(s =>
        {
            s.AddSingleton(new KurulumDizini(klasor));
            s.AddSingleton<IStartupFilter, YerelIstek>();
        });
    });

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Sihirbaz_yalniz_bu_makineden_anahtarla_acilir_ve_lisans_denetimi_surer()
    {
        // A client without the loopback filter gets 404, the same as an unknown path.
        using (var uzak = fabrika.CreateClient())
            Assert.Equal(HttpStatusCode.NotFound, (await uzak.GetAsync("/kurulum")).StatusCode);

        // Bağlantı dizesi boş: sihirbaz açık, ama anahtarsız istek yine 404.
        using var yerel = Yerel().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:DefaultConnection", ""))
            .CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });
        // Without the key, even a local caller gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await yerel.GetAsync("/kurulum")).StatusCode);
        // The app writes the key under the test folder. A key with only its last character changed
        // must still give 404.
        var anahtar = File.ReadAllText(Kurulum.AnahtarDosyaYolu(klasor)).Trim();
        Assert.Equal(HttpStatusCode.NotFound, (await yerel.GetAsync("/kurulum?anahtar=" + anahtar[..^1] + "x")).StatusCode);
        // Redirects are off so the 302 itself is seen. Cookies are kept so later wizard calls
        // carry whatever this response set.
        Assert.Equal(HttpStatusCode.Redirect, (await yerel.GetAsync("/kurulum?anahtar=" + anahtar)).StatusCode);

        var durum = await yerel.GetFromJsonAsync<JsonElement>("/kurulum/durum");
        Assert.False(durum.GetProperty("lisansTamam").GetBoolean());

        // Without the x-kurulum-istek header, a POST is refused with 403 even after the key was
        // accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await yerel.PostAsync("/kurulum/lisans", Json("{\"kod\":\"abc-K7M2Q9\"}"))).StatusCode);
        yerel.DefaultRequestHeaders.Add("x-kurulum-istek", "1");
        var bicim = await yerel.PostAsync("/kurulum/lisans", Json("{\"kod\":\"bozuk\"}"));
        Assert.Equal("kod_bicimi", (await bicim.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hata").GetString());
        // Lisans sunucusu yanıt vermez: kod etkinleştirilmez, hiçbir şey yazılmaz.
        var ret = await yerel.PostAsync("/kurulum/lisans", Json("{\"kod\":\"abcticaret-K7M2Q9\"}"));
        Assert.Equal(HttpStatusCode.BadRequest, ret.StatusCode);
        Assert.Equal("etkinlestirilemedi", (await ret.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("hata").GetString());
        // A failed activation must leave no setup file behind.
        Assert.False(File.Exists(Kurulum.DosyaYolu(klasor)));

        // Önizleme lisans sunucusuna ulaşamazsa koddan türetilen, doğrulanmamış önizlemeyi verir.
        var onizleme = await (await yerel.PostAsync("/kurulum/lisans-onizle", Json("{\"kod\":\"AbcTicaret-K7M2Q9\"}"))).Content.ReadFromJsonAsync<JsonElement>();
        // When the server cannot be reached, the preview lowercases the code's prefix and marks it
        // unverified.
        Assert.Equal(("abcticaret", false), (onizleme.GetProperty("kod").GetString(), onizleme.GetProperty("dogrulandi").GetBoolean()));

        // Sonraki adımlar öncekiler bitmeden reddedilir; DBA betiği gömülü şemayı taşır.
        Assert.Equal(HttpStatusCode.BadRequest, (await yerel.PostAsync("/kurulum/veritabani", Json("{}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await yerel.PostAsync("/kurulum/yonetici", Json("{}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await yerel.PostAsync("/kurulum/tamamla", Json("{}"))).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await yerel.GetAsync("/kurulum/mikro-kullanicilari")).StatusCode);
        var dba = await yerel.GetStringAsync("/kurulum/dba-betigi?veritabani=MikroDB_F1");
        Assert.Contains("CREATE TABLE dbo.APP_KULLANICILAR", dba);
        // The script switches to the database named in the query.
        Assert.Contains("USE [MikroDB_F1];", dba);

        // SQL denemesi gerçek SqlConnection'a gider ve teşhisle döner.
        var sql = await (await yerel.PostAsync("/kurulum/sql-dene", Json("{\"sunucu\":\"127.0.0.1,1\",\"kullanici\":\"sa\",\"sifre\":\"x\"}")))
            .Content.ReadFromJsonAsync<JsonElement>();
        // A failed attempt still returns a teshis object for the user to read.
        Assert.False(sql.GetProperty("basarili").GetBoolean());
        Assert.Equal(JsonValueKind.Object, sql.GetProperty("teshis").ValueKind);
    }

    [Fact]
    public async Task Derin_saglik_bu_makineden_anahtarla_veritabanina_gider()
    {
        using (var uzak = fabrika.CreateClient())
            Assert.Equal(HttpStatusCode.NotFound, (await uzak.GetAsync("/saglik/derin")).StatusCode);

        using var yerel = Yerel().CreateClient();
        // A wrong health key gives 404, the same as no key, so the endpoint stays hidden.
        yerel.DefaultRequestHeaders.Add(IsYeriApi.Endpoints.DerinSaglikEndpoints.SaglikAnahtariBasligi, "yanlis");
        Assert.Equal(HttpStatusCode.NotFound, (await yerel.GetAsync("/saglik/derin")).StatusCode);
        yerel.DefaultRequestHeaders.Remove(IsYeriApi.Endpoints.DerinSaglikEndpoints.SaglikAnahtariBasligi);
        yerel.DefaultRequestHeaders.Add(IsYeriApi.Endpoints.DerinSaglikEndpoints.SaglikAnahtariBasligi,
            File.ReadAllText(Path.Combine(klasor, "secrets", "saglik-anahtari.txt")).Trim());
        var d = await yerel.GetFromJsonAsync<JsonElement>("/saglik/derin");
        // With the key, the check reaches the database step and reports it as kapali.
        Assert.Equal("kapali", d.GetProperty("veritabani").GetProperty("durum").GetString());
    }

    [Fact]
    public async Task Lisans_ve_aski_yonetimi_anahtarsiz_gorunmez_anahtarla_veritabanina_gider()
    {
        using var istemci = Yerel().CreateClient();
        // Both endpoints stay hidden (404) until the x-aski-key header is sent.
        Assert.Equal(HttpStatusCode.NotFound, (await istemci.GetAsync("/sistem/lisans")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await istemci.GetAsync("/sistem/aski")).StatusCode);
        istemci.DefaultRequestHeaders.Add("x-aski-key", "aski-test");
        foreach (var yol in new[] { "/sistem/lisans", "/sistem/aski" })
        {
            var yanit = await istemci.GetAsync(yol);
            // A 5xx shows the request passed the key check and failed at the database.
            Assert.True((int)yanit.StatusCode >= 500, yol + ": " + yanit.StatusCode);
        }
        // An unaccepted kademe value is rejected with 400.
        var kademe = await istemci.PostAsync("/sistem/aski?kademe=7", null);
        Assert.Equal(HttpStatusCode.BadRequest, kademe.StatusCode);
    }

    [Theory]
    [InlineData("/gelistirici/nabiz")]
    [InlineData("/gelistirici/sql/kapsam")]
    [InlineData("/gelistirici/guncelleme")]
    [InlineData("/gelistirici/yetki")]
    public async Task Gelistirici_uclari_girissiz_reddedilir(string yol)
    {
        // Developer endpoints answer 401 rather than 404.
        using var istemci = fabrika.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.GetAsync(yol)).StatusCode);
    }

    public void Dispose() => Directory.Delete(klasor, true);
}
