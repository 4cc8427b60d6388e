using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

[Collection("Api")]
public class UcTests(ApiFabrikasi fabrika)
{
    /// <summary>
    /// The same value is set as Security:ApiKey and sent as x-api-key.
    /// </summary>
    private const string Anahtar = "gizli-anahtar";

    /// <summary>API anahtarı açık; bağlantı dizesi verilirse kapalı bir loopback portunu gösterir.</summary>
    private HttpClient AnahtarliIstemci(bool kapaliSql = false) => fabrika.WithWebHostBuilder(b =>
    {
        b.UseSetting("Security:ApiKey", Anahtar);
        // Only when requested is the connection string pointed at the fixture's listener that
        // closes connections at once.
        if (kapaliSql)
            b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
    }).CreateClient();

    private static HttpRequestMessage Istek(HttpMethod metot, string yol, object? govde = null)
    {
        var istek = new HttpRequestMessage(metot, yol) { Headers = { { "x-api-key", Anahtar } } };
        if (govde is not null) istek.Content = JsonContent.Create(govde);
        return istek;
    }

    /// <summary>
    /// Every listed route must answer 401 when no key is sent. An empty JSON body is included, so a
    /// 401 cannot be caused by a missing body.
    /// </summary>
    [Theory]
    [InlineData("GET", "/cariler")]
    [InlineData("GET", "/cariler/120.01.0001/hareketler")]
    [InlineData("POST", "/cariler")]
    [InlineData("POST", "/belge/cari-virman/onizleme")]
    [InlineData("GET", "/belge/cari-tasima/hedefler?cariKod=120.01.0001")]
    [InlineData("GET", "/portal-hesap/liste")]
    [InlineData("GET", "/plasiyer/tahsilat-raporu?baslangic=2026-01-01&bitis=2026-01-31")]
    [InlineData("POST", "/admin/notifications/send")]
    [InlineData("GET", "/push/firebase-istemci?paket=com.ornek.app")]
    [InlineData("GET", "/messaging/conversations")]
    [InlineData("POST", "/messaging/uploads")]
    [InlineData("POST", "/presence/heartbeat")]
    [InlineData("POST", "/device-tokens")]
    [InlineData("POST", "/events")]
    [InlineData("GET", "/geri-bildirim")]
    [InlineData("GET", "/bildirimler/onaylar")]
    [InlineData("POST", "/bildirimler/okundu")]
    [InlineData("GET", "/musteri/carilerim")]
    [InlineData("POST", "/musteri/bekleyen-siparislerim/iptal")]
    public async Task Kimliksiz_istek_reddedilir(string metot, string yol)
    {
        using var istemci = fabrika.CreateClient();
        var yanit = await istemci.SendAsync(new HttpRequestMessage(new HttpMethod(metot), yol) { Content = JsonContent.Create(new { }) });
        Assert.Equal(HttpStatusCode.Unauthorized, yanit.StatusCode);
    }

    [Fact]
    public async Task Belge_tasima_hedefleri_sql_servera_ayarli_baglanti_dizesiyle_gider()
    {
        using var istemci = AnahtarliIstemci(kapaliSql: true);
        var yanit = await istemci.SendAsync(Istek(HttpMethod.Get, "/belge/cari-tasima/hedefler?cariKod=120.01.0001"));
        // The listener drops the connection, so SqlClient fails quickly. The endpoint answers 500
        // with the "unreachable database" message.
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        Assert.Contains("Veritabanı sunucusuna ulaşılamıyor", await yanit.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Yonetici_bildirimi_gecersiz_istegi_400_ile_reddeder_wns_kanalini_wnse_yollar()
    {
        using var istemci = AnahtarliIstemci();
        // A blank title and a request naming both token and topic are each rejected with 400.
        var basliksiz = await istemci.SendAsync(Istek(HttpMethod.Post, "/admin/notifications/send", new { title = " ", body = "x", token = "t" }));
        Assert.Equal(HttpStatusCode.BadRequest, basliksiz.StatusCode);
        var ikiHedef = await istemci.SendAsync(Istek(HttpMethod.Post, "/admin/notifications/send", new { title = "a", body = "b", token = "t", topic = "satis" }));
        Assert.Equal(HttpStatusCode.BadRequest, ikiHedef.StatusCode);

        // WNS ayarı yokken kanal adresi WNS yoluna gider ve gönderilmeden başarısız döner.
        var wns = await istemci.SendAsync(Istek(HttpMethod.Post, "/admin/notifications/send",
            new { title = "a", body = "b", token = "https://db5p.notify.windows.com/w/?token=abc" }));
        // A WNS send failure is not an HTTP error: the response is 200 with success false and
        // target "wns".
        Assert.Equal(HttpStatusCode.OK, wns.StatusCode);
        var yanit = await wns.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.False(yanit.GetProperty("success").GetBoolean());
        Assert.Equal("wns", yanit.GetProperty("target").GetString());
    }

    [Fact]
    public async Task Push_istemci_ayari_gecersiz_paketi_400_ile_reddeder()
    {
        using var istemci = AnahtarliIstemci();
        // A package name without dots ("uygulama") is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(Istek(HttpMethod.Get, "/push/firebase-istemci?paket=uygulama"))).StatusCode);
    }

    /// <summary>
    /// No connection string is set here, so a 400 shows validation rejected the input before any
    /// database access.
    /// </summary>
    [Theory]
    [InlineData("/cariler/kod-onizleme?plaka=82")]
    [InlineData("/cariler/mukellef-sorgu?vkn=123")]
    public async Task Cari_acma_gecersiz_girdiyi_veritabanina_gitmeden_400_ile_reddeder(string yol)
    {
        using var istemci = AnahtarliIstemci();
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(Istek(HttpMethod.Get, yol))).StatusCode);
    }
}
