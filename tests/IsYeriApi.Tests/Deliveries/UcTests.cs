/*
 * Runs the API in process through the shared ApiFabrikasi factory and checks it from the outside:
 * which routes refuse missing credentials, which reach the unreachable SQL Server and come back as
 * a 500 with a "mesaj" field, which reject bad input first with a 400, how an offer's salesperson
 * limits access, and that background loops and their per-round services are registered. Each
 * customised host from WithWebHostBuilder is collected and disposed when the test instance is
 * disposed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace IsYeriApi.Tests.Deliveries;

/// <summary>
/// Kısmın uçları kendi başlangıcıyla: kimliksiz istek reddedilir; veritabanı isteyen uç, ayarlı
/// bağlantı dizesiyle (bağlantıyı hemen kapatan yerel dinleyici) SQL Server'a gider ve ulaşamaz.
/// </summary>
[Collection("Api")]
public sealed class UcTests(ApiFabrikasi fabrika) : IDisposable
{
    /// <summary>
    /// Every customised host created by a test is added here so that Dispose releases it; the
    /// shared factory itself is left alone.
    /// </summary>
    private readonly List<IDisposable> _apiler = [];

    public void Dispose() => _apiler.ForEach(a => a.Dispose());

    /// <summary>SQL dinleyicisine giden bağlantı dizesi; kimlik olarak ya eski anahtar ya da verilen kapsamlı token.</summary>
    private HttpClient KapaliSqlIle(string? kapsam = null)
    {
        var api = fabrika.WithWebHostBuilder(b =>
        {
            // Points the database at the listener from SqlDizesi and sets the API key that Istek's
            // x-api-key header sends.
            b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
            b.UseSetting("Security:ApiKey", "anahtar");
            // Only when a scope is given, token validation is replaced by SabitToken built with a
            // fixed result for user "ayse" carrying that scope and expiring an hour from now.
            if (kapsam is not null)
                b.ConfigureTestServices(s => s.AddScoped<IAuthTokenRepository>(_ => new SabitToken(
                    new TokenValidationResult(7, "teknosatis", kapsam, DateTime.UtcNow.AddHours(1), "ayse", 12, "AYSE"))));
        });
        _apiler.Add(api);
        return api.CreateClient();
    }

    /// <summary>
    /// The bearer value "t" is arbitrary because validation comes from the replaced repository;
    /// without a token the request sends the configured key "anahtar" instead. A body, when given,
    /// is sent as JSON.
    /// </summary>
    private static HttpRequestMessage Istek(HttpMethod metot, string yol, bool token, object? govde = null)
    {
        var istek = new HttpRequestMessage(metot, yol);
        if (token) istek.Headers.Add("Authorization", "Bearer t");
        else istek.Headers.Add("x-api-key", "anahtar");
        if (govde is not null) istek.Content = JsonContent.Create(govde);
        return istek;
    }

    /// <summary>
    /// A 500 whose "mesaj" begins with "Sunucu şu anda kapalı" is how these tests tell that a
    /// request got as far as the database.
    /// </summary>
    private static async Task SqlServeraGitti(HttpResponseMessage yanit)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        var json = await yanit.Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("Sunucu şu anda kapalı", json.GetProperty("mesaj").GetString());
    }

    /// <summary>
    /// The plain factory client sends no credentials; most routes answer 401, while
    /// bekleyen-siparisler is expected to answer 403.
    /// </summary>
    [Theory]
    [InlineData("GET", "/teklifler", HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/bekleyen-siparisler?temsilciKodu=P1", HttpStatusCode.Forbidden)]
    [InlineData("GET", "/muadil-gruplar", HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/irsaliyeler/fiyatlandirma/liste", HttpStatusCode.Unauthorized)]
    [InlineData("POST", "/siparisler/kapat", HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/irsaliyeler", HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/arac-sevk-raporu/plakalar", HttpStatusCode.Unauthorized)]
    [InlineData("GET", "/irsaliyeler/iade-fiyatlama/bekleyenler", HttpStatusCode.Unauthorized)]
    public async Task Kimliksiz_istek_reddedilir(string metot, string yol, HttpStatusCode beklenen)
    {
        using var istemci = fabrika.CreateClient();
        var istek = new HttpRequestMessage(new HttpMethod(metot), yol);
        // The POST carries a JSON body with empty satirlar, and the expected status still comes
        // from the missing credentials.
        if (metot == "POST") istek.Content = JsonContent.Create(new { satirlar = Array.Empty<object>() });
        Assert.Equal(beklenen, (await istemci.SendAsync(istek)).StatusCode);
    }

    [Theory]
    [InlineData("/teklifler")]
    [InlineData("/muadil-gruplar")]
    [InlineData("/bekleyen-siparisler?temsilciKodu=P1")]
    [InlineData("/irsaliyeler")]
    [InlineData("/arac-sevk-raporu/plakalar")]
    public async Task Anahtarla_okuma_uclari_sql_servera_gider(string yol)
    {
        // Read routes authenticate with the API key alone, with no token.
        using var istemci = KapaliSqlIle();
        await SqlServeraGitti(await istemci.SendAsync(Istek(HttpMethod.Get, yol, token: false)));
    }

    [Fact]
    public async Task Fiyatlandirma_iade_listesi_ve_siparis_kapatma_kimlikle_sql_servera_gider()
    {
        // The sales:yonetici scope is used for the routes that need a token.
        using var istemci = KapaliSqlIle("sales:yonetici");
        await SqlServeraGitti(await istemci.SendAsync(Istek(HttpMethod.Get, "/irsaliyeler/fiyatlandirma/liste", token: true)));

        await SqlServeraGitti(await istemci.SendAsync(Istek(HttpMethod.Get, "/irsaliyeler/iade-fiyatlama/bekleyenler", token: true)));

        // One row with seri SP, sira 5 and satirNo 0 is expected to get through to the database
        // call.
        var kapat = Istek(HttpMethod.Post, "/siparisler/kapat", token: true,
            new { satirlar = new[] { new { seri = "SP", sira = 5, satirNo = 0 } } });
        await SqlServeraGitti(await istemci.SendAsync(kapat));
    }

    [Fact]
    public async Task Fiyat_onayi_ve_irsaliye_bos_kalemle_veritabanina_gitmeden_reddedilir()
    {
        using var istemci = KapaliSqlIle("sales:yonetici");
        // An empty satirlar list gives a 400 even though the database is unreachable; a 500 here
        // would mean validation ran after the database call.
        var onay = await istemci.SendAsync(Istek(HttpMethod.Post, "/irsaliyeler/fiyatlandirma/onayla", token: true,
            new { seri = "TEK", sira = 1, cariKod = "120.01", tarih = "2026-03-10", satirlar = Array.Empty<object>() }));
        Assert.Equal(HttpStatusCode.BadRequest, onay.StatusCode);

        // A quantity of 0 is refused with this exact message, before any stock lookup.
        var irsaliye = await istemci.SendAsync(Istek(HttpMethod.Post, "/irsaliyeler", token: true,
            new { cariKod = "120.01", satirlar = new[] { new { stokKodu = "ST-1", miktar = 0 } } }));
        Assert.Equal(HttpStatusCode.BadRequest, irsaliye.StatusCode);
        Assert.Equal("Miktar 0'dan büyük olmalı.", (await irsaliye.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("mesaj").GetString());
    }

    /// <summary>Temsilci kodu "AYSE" olan kullanıcının plasiyer kapsamı; kapsam sorusu SQL yerine buradan cevaplanır.</summary>
    private sealed class AyseKapsami(IsYeriApi.Infrastructure.Data.SqlConnectionFactory f) : AuthScopeService(f)
    {
        /// <summary>
        /// Only the code "AYSE" counts as owned by the user; every other salesperson code is
        /// refused without any SQL.
        /// </summary>
        protected override Task<bool> IsPlasiyerKoduOwnerAsync(int kullaniciId, string plasiyer, CancellationToken ct)
            => Task.FromResult(plasiyer == "AYSE");
    }

    [Fact]
    public async Task Teklif_kalemleri_ve_pdfi_tam_erisimsiz_kullaniciya_yalniz_kendi_kapsamindaysa_verilir()
    {
        // The fake offer service answers only GetTeklifKalemleriAsync, echoing the requested Sira
        // (argument index 1); Sira 1 belongs to AYSE, any other to MEHMET, and all other methods
        // return null.
        var (teklifler, _) = Payments.Sahte<ITeklifService>.Kur((ad, a) => ad == nameof(ITeklifService.GetTeklifKalemleriAsync)
            ? new IsYeriApi.Contracts.Teklif.TeklifKalemlerResponseDto { Baslik = new() { Seri = "TK", Sira = (int)a[1]!, BelgeNo = "TK-" + a[1], Plasiyer = (int)a[1]! == 1 ? "AYSE" : "MEHMET" } }
            : null);
        // A plasiyer-scoped token for representative AYSE, together with the fake offers and the
        // fixed ownership check, so the outcome depends only on the offer's salesperson.
        var api = fabrika.WithWebHostBuilder(b => b.ConfigureTestServices(s => s
            .AddScoped<IAuthTokenRepository>(_ => new SabitToken(new TokenValidationResult(7, "teknosatis", "sales:plasiyer", DateTime.UtcNow.AddHours(1), "ayse", 12, "AYSE")))
            .AddScoped(_ => teklifler)
            .AddScoped<IAuthScopeService>(sp => new AyseKapsami(sp.GetRequiredService<IsYeriApi.Infrastructure.Data.SqlConnectionFactory>()))));
        _apiler.Add(api);
        using var istemci = api.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await istemci.SendAsync(Istek(HttpMethod.Get, "/teklifler/TK/1/kalemler", token: true))).StatusCode);
        // Offer 2 belongs to MEHMET, so both its items and its PDF are refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await istemci.SendAsync(Istek(HttpMethod.Get, "/teklifler/TK/2/kalemler", token: true))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await istemci.SendAsync(Istek(HttpMethod.Get, "/teklifler/TK/2/pdf", token: true))).StatusCode);
    }

    [Fact]
    public async Task Arac_raporu_ters_tarih_araligini_veritabanina_gitmeden_reddeder()
    {
        using var istemci = KapaliSqlIle();
        // Start 2026-03-10 is after end 2026-03-01; a 400 rather than the 500 database error shows
        // the range check runs first.
        var yanit = await istemci.SendAsync(Istek(HttpMethod.Get,
            "/arac-sevk-raporu/arac?plaka=20%20ADH%20124&baslangic=2026-03-10&bitis=2026-03-01", token: false));
        Assert.Equal(HttpStatusCode.BadRequest, yanit.StatusCode);
    }

    [Fact]
    public void Arka_plan_donguleri_baslangicta_kayitli()
    {
        // Lists the concrete types of every hosted service registered at the root provider.
        var donguler = fabrika.Services.GetServices<IHostedService>().Select(h => h.GetType()).ToList();
        Assert.Contains(typeof(AliasSenkronService), donguler);
        Assert.Contains(typeof(IadeFiyatlamaSupuruculService), donguler);
        Assert.Contains(typeof(FiyatlamaBekleyenBildirimService), donguler);
        Assert.Contains(typeof(KatalogBildirimService), donguler);
        Assert.Contains(typeof(MikroOnaySyncService), donguler);

        // Döngülerin her turda kapsamdan çözdüğü servisler de kayıtlı.
        using var kapsam = fabrika.Services.CreateScope();
        // GetRequiredService throws for an unregistered type, so the loop fails on the first
        // missing registration.
        foreach (var tur in new[] { typeof(IAliasSenkronRepository), typeof(IMikroApiClient), typeof(IPlasiyerBildirimRepository),
                     typeof(KullaniciPushGonderici), typeof(IIadeFiyatlamaRepository), typeof(IBildirimRepository), typeof(IKatalogService) })
            Assert.NotNull(kapsam.ServiceProvider.GetRequiredService(tur));
    }
}
