using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>
/// Kısmın uçları kendi başlangıcıyla: kimliksiz istek reddedilir; veritabanı isteyen uç, ayarlı
/// bağlantı dizesiyle (bu makinede hemen kapanan bir dinleyici) SQL Server'a gider ve ulaşamaz.
/// </summary>
[Collection("Api")]
public sealed class UcTests(ApiFabrikasi fabrika)
{
    /// <summary>
    /// The API key is set so the key check passes and the request reaches the listener that closes
    /// at once.
    /// </summary>
    private HttpClient KapaliSqlIle()
    {
        return fabrika.WithWebHostBuilder(b =>
        {
            b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
            b.UseSetting("Security:ApiKey", "anahtar");
        }).CreateClient();
    }

    /// <summary>
    /// Error bodies carry their text in "mesaj". GetProperty throws KeyNotFoundException if it is
    /// absent.
    /// </summary>
    private static async Task<string> Mesaj(HttpResponseMessage yanit)
        => (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("mesaj").GetString()!;

    [Theory]
    [InlineData("/kasa/tanimlar")]
    [InlineData("/kasa/hareketler/excel")]
    [InlineData("/cek-senet/portfoy")]
    [InlineData("/cek-senet/karneler")]
    [InlineData("/raporlar/kart-tahsilat/gunluk")]
    [InlineData("/pos/gelistirici/non3d/durum")]
    [InlineData("/pos/tahsilat-makbuz/listele")]
    [InlineData("/pos/gecilen-kartlar")]
    [InlineData("/pos/odeme/kartlarim")]
    [InlineData("/patron/odemeler")]
    [InlineData("/patron/odemeler/erisim")]
    public async Task Kimliksiz_istek_reddedilir(string yol)
    {
        // The default client sends no x-api-key header, so every listed route must answer 401.
        using var istemci = fabrika.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.GetAsync(yol)).StatusCode);
    }

    [Fact]
    public async Task Veritabani_isteyen_uc_ayarli_sql_servera_gider()
    {
        using var istemci = KapaliSqlIle();
        var istek = new HttpRequestMessage(HttpMethod.Get, "/cek-senet/portfoy") { Headers = { { "x-api-key", "anahtar" } } };
        var yanit = await istemci.SendAsync(istek);
        // Any 5xx is accepted. The message prefix is what ties the failure to the unreachable
        // server.
        Assert.True((int)yanit.StatusCode >= 500);
        Assert.StartsWith("Sunucu şu anda kapalı", await Mesaj(yanit));
    }

    [Fact]
    public async Task Banka_listesi_kimlik_istemez_veritabanina_gider()
    {
        using var istemci = fabrika.CreateClient();
        // /bankalar needs no key but still queries the database, so without a reachable server it
        // answers 500 with the same message.
        var yanit = await istemci.GetAsync("/bankalar");
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        Assert.StartsWith("Sunucu şu anda kapalı", await Mesaj(yanit));
    }

    [Fact]
    public async Task Uc_d_sonuc_sayfalari_siparis_numarasini_kacislayarak_gosterir()
    {
        using var istemci = fabrika.CreateClient();
        // %3C and %3E decode to < and >. The page must show them HTML-escaped, not as markup.
        var tamam = await (await istemci.GetAsync("/pos/odeme/3d-tamam/TS%3Cb%3E")).Content.ReadAsStringAsync();
        Assert.Contains("Tahsilat tamamlandı", tamam);
        Assert.Contains("TS&lt;b&gt;", tamam);
        Assert.Contains("Tahsilat tamamlanamadı", await istemci.GetStringAsync("/pos/odeme/3d-hata/TS1"));
    }

    [Fact]
    public async Task Kart_tahsilat_raporu_gecersiz_tarihi_veritabanina_gitmeden_reddeder()
    {
        using var istemci = fabrika.WithWebHostBuilder(b => b.UseSetting("Security:ApiKey", "anahtar")).CreateClient();
        // A day.month.year date is refused with 400 before any database work.
        var istek = new HttpRequestMessage(HttpMethod.Get, "/raporlar/kart-tahsilat/gunluk?tarih=31.12.2024")
            { Headers = { { "x-api-key", "anahtar" } } };
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(istek)).StatusCode);
    }
}
