using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace IsYeriApi.Tests.Owner;

/// <summary>Rapor uçları programın kendi başlangıcıyla: kimliksiz ret, girdi denetimi ve kapalı SQL sunucusuna gidiş.</summary>
[Collection("Api")]
public sealed class RaporUclariTests(ApiFabrikasi fabrika) : IDisposable
{
    /// <summary>
    /// Created per test by WithWebHostBuilder and kept here so Dispose can release it; the shared
    /// fabrika is not disposed.
    /// </summary>
    private WebApplicationFactory<Program>? _uygulama;

    /// <summary>
    /// Set as Security:ApiKey and also sent as x-api-key, so requests through Istemci authenticate.
    /// </summary>
    private const string Anahtar = "owner-test-anahtari";

    /// <summary>Eski anahtarla tam yetkili istemci; bağlantı dizesi bu makinede hemen kapanan bir SQL dinleyicisine.</summary>
    private HttpClient Istemci()
    {
        _uygulama = fabrika.WithWebHostBuilder(b =>
        {
            b.UseSetting("Security:ApiKey", Anahtar);
            // This connection string makes a valid request fail at the database, which is what
            // produces the 500 asserted below.
            b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
        });
        var istemci = _uygulama.CreateClient();
        istemci.DefaultRequestHeaders.Add("x-api-key", Anahtar);
        return istemci;
    }

    [Fact]
    public async Task Prim_ozeti_kimliksiz_reddedilir_ters_aralik_400_gecerli_istek_sql_servera_gider()
    {
        const string Yol = "/raporlar/prim/ozet?baslangic=2026-01-01&bitis=2026-01-31";
        // A client from the base factory sends no x-api-key header, so the protected path must
        // answer 401 before any work.
        using (var kimliksiz = fabrika.CreateClient())
            Assert.Equal(HttpStatusCode.Unauthorized, (await kimliksiz.GetAsync(Yol)).StatusCode);

        using var istemci = Istemci();
        // A start date after the end date is rejected with 400 before any database call.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.GetAsync("/raporlar/prim/ozet?baslangic=2026-02-01&bitis=2026-01-01")).StatusCode);
        // "%20" decodes to a single space, so a blank plasiyer must also be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.GetAsync("/raporlar/prim/detay?plasiyer=%20&baslangic=2026-01-01&bitis=2026-01-31")).StatusCode);

        // Only this request passes validation, so it is the only one that reaches the SQL
        // connection.
        var yanit = await istemci.GetAsync(Yol);
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        var govde = await yanit.Content.ReadFromJsonAsync<JsonElement>();
        // The error body carries a "detay" field with this Turkish text, so clients see it instead
        // of a raw exception.
        Assert.Equal("Veritabanı sunucusuna ulaşılamıyor.", govde.GetProperty("detay").GetString());
    }

    public void Dispose() => _uygulama?.Dispose();
}
