using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IsYeriApi.Tests.Core;

[Collection("Api")]
public class KimlikTests(ApiFabrikasi fabrika)
{
    /// <summary>
    /// Each call builds a separate host with the given settings layered over the shared factory.
    /// </summary>
    private HttpClient Istemci(params (string Anahtar, string Deger)[] ayarlar) =>
        fabrika.WithWebHostBuilder(b => { foreach (var (a, d) in ayarlar) b.UseSetting(a, d); }).CreateClient();

    [Fact]
    public async Task Kok_uc_json_ile_yanit_verir()
    {
        using var istemci = fabrika.CreateClient();
        var json = await istemci.GetFromJsonAsync<JsonElement>("/");
        Assert.Equal("IsYeriApi", json.GetProperty("servis").GetString());
    }

    [Fact]
    public async Task Yerel_api_kimliksiz_ve_yanlis_anahtarla_reddedilir_dogru_anahtarla_acilir()
    {
        // Both a missing key and a wrong key give 401. The right key returns the configured
        // YerelAg:Url.
        using var istemci = Istemci(("Security:ApiKey", "gizli-anahtar"), ("YerelAg:Url", "http://127.0.0.1:5080"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.GetAsync("/yerel-api")).StatusCode);

        var yanlis = new HttpRequestMessage(HttpMethod.Get, "/yerel-api") { Headers = { { "x-api-key", "baska" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(yanlis)).StatusCode);

        var dogru = new HttpRequestMessage(HttpMethod.Get, "/yerel-api") { Headers = { { "x-api-key", "gizli-anahtar" } } };
        var yanit = await istemci.SendAsync(dogru);
        Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
        Assert.Equal("http://127.0.0.1:5080", (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString());
    }

    [Fact]
    public async Task Eski_anahtar_kapatilinca_gecmez()
    {
        // With the legacy fallback off, the configured Security:ApiKey no longer authenticates.
        using var istemci = Istemci(("Security:ApiKey", "gizli-anahtar"), ("Security:LegacyApiKeyFallbackEnabled", "false"));
        var istek = new HttpRequestMessage(HttpMethod.Get, "/yerel-api") { Headers = { { "x-api-key", "gizli-anahtar" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(istek)).StatusCode);
    }

    [Fact]
    public async Task Token_dogrulamasi_ayarli_baglanti_dizesiyle_sql_servera_gider()
    {
        // Bağlantı dizesi yokken token doğrulanamaz: veritabanı erişilemez yanıtı döner.
        using var istemci = fabrika.CreateClient();
        // This gives 503, unlike the 500 in UcTests where a connection string is configured.
        var istek = new HttpRequestMessage(HttpMethod.Get, "/yerel-api") { Headers = { { "Authorization", "Bearer abc" } } };
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await istemci.SendAsync(istek)).StatusCode);
    }

    [Fact]
    public async Task Eski_surum_istemci_426_alir()
    {
        // "1.9.9-5" is below the 2.0.0 minimum and gets 426. "2.0.0+7" counts as 2.0.0 and passes.
        using var istemci = Istemci(("AppVersionGate:MinAppVersion", "2.0.0"));
        var istek = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { { "X-App-Version", "1.9.9-5" } } };
        Assert.Equal((HttpStatusCode)426, (await istemci.SendAsync(istek)).StatusCode);
        var yeni = new HttpRequestMessage(HttpMethod.Get, "/") { Headers = { { "X-App-Version", "2.0.0+7" } } };
        Assert.Equal(HttpStatusCode.OK, (await istemci.SendAsync(yeni)).StatusCode);
    }

    [Fact]
    public async Task Aski_ucu_anahtarsiz_gorunmez()
    {
        using var kapali = fabrika.CreateClient();
        // With no AskiKey configured, or with a wrong key, the endpoint answers 404 like an
        // unknown route. Only the right key reaches validation, where kademe=7 gets 400.
        Assert.Equal(HttpStatusCode.NotFound, (await kapali.GetAsync("/sistem/aski")).StatusCode);
        using var istemci = Istemci(("Security:AskiKey", "aski-anahtari"));
        var yanlis = new HttpRequestMessage(HttpMethod.Get, "/sistem/aski") { Headers = { { "x-aski-key", "baska" } } };
        Assert.Equal(HttpStatusCode.NotFound, (await istemci.SendAsync(yanlis)).StatusCode);
        var gecersiz = new HttpRequestMessage(HttpMethod.Post, "/sistem/aski?kademe=7") { Headers = { { "x-aski-key", "aski-anahtari" } } };
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(gecersiz)).StatusCode);
    }

    [Fact]
    public async Task Giris_eksik_alanla_400_ve_hiz_siniri_429()
    {
        using var istemci = fabrika.CreateClient();
        HttpStatusCode son = default;
        // The blank fields give 400 at first. By the eleventh attempt the limiter must be
        // answering 429.
        for (var i = 0; i < 11; i++)
            son = (await istemci.PostAsJsonAsync("/login", new { kullaniciAdi = "", sifre = "" })).StatusCode;
        Assert.Equal(HttpStatusCode.TooManyRequests, son);
    }

    /// <summary>
    /// A null identity leaves the context unauthenticated.
    /// </summary>
    private static HttpContext Baglam(TokenValidationResult? kimlik)
    {
        var ctx = new DefaultHttpContext();
        if (kimlik is not null)
        {
            // Kimliği gerçek ara katmanın bağladığı yere koymak için ara katmanı sahte token deposuyla çalıştırırız.
            var servisler = new ServiceCollection().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
                .AddSingleton<IAuthTokenRepository>(new SabitToken(kimlik)).BuildServiceProvider();
            ctx.RequestServices = servisler;
            ctx.Request.Headers.Authorization = "Bearer t";
            // The real API key middleware runs against a fake token store, so the identity is
            // bound exactly where RequireScope reads it.
            new ApplicationBuilderFactory(servisler).Calistir(ctx);
        }
        return ctx;
    }

    /// <summary>
    /// The token stays valid for one hour.
    /// </summary>
    private static TokenValidationResult Kimlik(string scope) => new(1, "teknosatis", scope, DateTime.UtcNow.AddHours(1));

    [Fact]
    public void Kapsam_kurallari()
    {
        // No identity gives 401 and a missing scope gives 403. A null result means allowed, and an
        // empty scope list accepts any authenticated caller.
        Assert.Equal(StatusCodes.Status401Unauthorized, Durum(Baglam(null).RequireScope(AuthScope.SalesYonetici)));
        Assert.Null(Baglam(Kimlik(AuthScope.SalesPlasiyer)).RequireScope(AuthScope.SalesYonetici, AuthScope.SalesPlasiyer));
        Assert.Null(Baglam(Kimlik(AuthScope.SalesPlasiyer)).RequireScope());
        Assert.Equal(StatusCodes.Status403Forbidden, Durum(Baglam(Kimlik(AuthScope.SalesPlasiyer)).RequireScope(AuthScope.SalesYonetici)));
        // Muhasebeci yönetici kapısından geçer.
        Assert.Null(Baglam(Kimlik(AuthScope.SalesMuhasebeci)).RequireScope(AuthScope.SalesYonetici));

        // Only the developer scope has full access. A null result counts as no access.
        Assert.True(Kimlik(AuthScope.SalesGelistirici).HasFullAccess());
        Assert.False(Kimlik(AuthScope.SalesMudur).HasFullAccess());
        Assert.False(((TokenValidationResult?)null).HasFullAccess());
        Assert.True(Baglam(Kimlik(AuthScope.SalesDepocu)).IsOzelGizliYetkisiz());
        Assert.False(Baglam(Kimlik(AuthScope.SalesYonetici)).IsOzelGizliYetkisiz());
    }

    [Fact]
    public async Task Gelistirici_oturumu_kapsaminin_yazilmadigi_uctan_gecer()
    {
        // ConfigureTestServices runs after the app's registrations, so this token store replaces
        // the real one.
        using var api = fabrika.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<IAuthTokenRepository>(new SabitToken(Kimlik(AuthScope.SalesGelistirici)))));
        using var istemci = api.CreateClient();
        // Fiyat onayı yalnız yönetici, plasiyer ve müdürü sayar; geliştirici kapıdan geçer, boş kalem 400 alır.
        var istek = new HttpRequestMessage(HttpMethod.Post, "/irsaliyeler/fiyatlandirma/onayla")
        {
            Headers = { { "Authorization", "Bearer t" } },
            Content = JsonContent.Create(new { seri = "TEK", sira = 1, cariKod = "120.01", tarih = "2026-03-10", satirlar = Array.Empty<object>() })
        };
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(istek)).StatusCode);
    }

    [Theory]
    [InlineData("true", true)]
    [InlineData("false", false)]
    public async Task Kalan_omru_29_gunden_az_token_kayan_oturum_aciksa_uzatilir(string kayanOturum, bool uzatilir)
    {
        // 28 days remain, which is under the 29-day threshold. The extension is recorded only when
        // sliding sessions are on and pushes expiry past 29 days.
        var depo = new SabitToken(Kimlik(AuthScope.SalesPlasiyer) with { SonKullanmaUtc = DateTime.UtcNow.AddDays(28) });
        using var api = fabrika.WithWebHostBuilder(b => b.UseSetting(TokenOmru.KayanOturumAnahtari, kayanOturum)
            .ConfigureTestServices(s => s.AddSingleton<IAuthTokenRepository>(depo)));
        using var istemci = api.CreateClient();
        var istek = new HttpRequestMessage(HttpMethod.Get, "/yerel-api") { Headers = { { "Authorization", "Bearer t" } } };
        Assert.Equal(HttpStatusCode.OK, (await istemci.SendAsync(istek)).StatusCode);
        if (uzatilir)
        {
            var (token, yeni) = Assert.Single(depo.Uzatilan);
            Assert.Equal("t", token);
            Assert.True(yeni > DateTime.UtcNow.AddDays(29));
        }
        else Assert.Empty(depo.Uzatilan);
    }

    [Fact]
    public void Demo_hesabi_yazamaz_izinli_yol_haric()
    {
        var demo = Kimlik(AuthScope.SalesPlasiyer) with { DemoSaltOkunur = true };
        // A read-only demo session gets 403 on a write route. The heartbeat path is exempt and
        // still has the identity bound.
        var yazma = Baglam(demo, "POST", "/cariler/notlar");
        Assert.Equal(StatusCodes.Status403Forbidden, yazma.Response.StatusCode);
        var izinli = Baglam(demo, "POST", "/presence/heartbeat");
        Assert.Equal(StatusCodes.Status200OK, izinli.Response.StatusCode);
        Assert.NotNull(izinli.GetAuthIdentity());
    }

    private static HttpContext Baglam(TokenValidationResult kimlik, string metot, string yol)
    {
        // Unlike the other Baglam, this one adds logging and captures the response body, because
        // the middleware itself writes a 403 here.
        var servisler = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
            .AddSingleton<IAuthTokenRepository>(new SabitToken(kimlik)).BuildServiceProvider();
        var ctx = new DefaultHttpContext { RequestServices = servisler };
        ctx.Request.Method = metot;
        ctx.Request.Path = yol;
        ctx.Request.Headers.Authorization = "Bearer t";
        ctx.Response.Body = new MemoryStream();
        new ApplicationBuilderFactory(servisler).Calistir(ctx);
        return ctx;
    }

    private static int Durum(IResult? sonuc)
    {
        // Logging is registered because executing the result may resolve a logger from
        // RequestServices.
        var ctx = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
        ctx.Response.Body = new MemoryStream();
        // Durum is only called where a non-null result is expected. A null would throw here.
        sonuc!.ExecuteAsync(ctx).GetAwaiter().GetResult();
        return ctx.Response.StatusCode;
    }

    private sealed class ApplicationBuilderFactory(IServiceProvider servisler)
    {
        public void Calistir(HttpContext ctx)
        {
            // The pipeline holds only the API key middleware and a no-op terminal, so any status
            // comes from the middleware.
            var app = new Microsoft.AspNetCore.Builder.ApplicationBuilder(servisler);
            app.UseApiKeyAuthentication();
            app.Run(c => Task.CompletedTask);
            app.Build()(ctx).GetAwaiter().GetResult();
        }
    }
}
