using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IsYeriApi.Application.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

[Collection("Api")]
public sealed class FaturaApiTests(ApiFabrikasi fabrika) : IDisposable
{
    private const string Anahtar = "fatura-test-anahtari";

    private readonly List<IDisposable> _apiler = [];

    public void Dispose() => _apiler.ForEach(a => a.Dispose());

    /// <summary>API anahtarıyla gelen istek; veritabanı el sıkışmayı kesen yerel porta gösterilir.</summary>
    private HttpClient Istemci(params (string, string)[] ek)
    {
        // Every call builds a separate host with the API key and the unreachable database. Extra
        // pairs are applied last, so they override earlier settings.
        var api = fabrika.WithWebHostBuilder(b =>
        {
            b.UseSetting("Security:ApiKey", Anahtar);
            b.UseSetting("ConnectionStrings:DefaultConnection", ApiFabrikasi.SqlDizesi);
            foreach (var (a, d) in ek) b.UseSetting(a, d);
        });
        _apiler.Add(api);
        var istemci = api.CreateClient();
        istemci.DefaultRequestHeaders.Add("x-api-key", Anahtar);
        return istemci;
    }

    /// <summary>İstek ayarlı bağlantı dizesiyle SQL Server'a gitti ve bağlanamama 500 olarak döndü.</summary>
    private static async Task VeritabaniKapali(Func<Task<HttpResponseMessage>> istek)
    {
        var yanit = await istek();
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        var govde = await yanit.Content.ReadFromJsonAsync<JsonElement>();
        // Only "kapalı" is required in the message, so wording variations still pass.
        Assert.Contains("kapalı", govde.GetProperty("mesaj").GetString());
    }

    [Fact]
    public async Task Uclar_kimliksiz_reddedilir()
    {
        using var istemci = fabrika.CreateClient();
        // Every endpoint here answers 401 without a key, before any database access.
        foreach (var yol in new[] { "/faturalar/gib/durum?seri=TEK26&sira=1", "/faturalar/fis/ayar", "/patron/kdv-takip",
                     "/cariler/120.01/faturalar", "/gelen-belgeler", "/faturalar/e-belgeler",
                     "/belge/kdv-indirimi/onizleme?seri=A&sira=1", "/firmalar?kullaniciId=1" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.GetAsync(yol)).StatusCode);
    }

    [Fact]
    public async Task Fatura_listesi_satirlari_detayi_ve_pdf_veritabanina_gider()
    {
        using var istemci = Istemci();
        await VeritabaniKapali(() => istemci.GetAsync("/cariler/120.01.0001/faturalar"));
        await VeritabaniKapali(() => istemci.GetAsync($"/faturalar/{Guid.NewGuid()}/detay"));
        await VeritabaniKapali(() => istemci.GetAsync("/faturalar/TEK26/42/pdf"));
        await VeritabaniKapali(() => istemci.GetAsync("/faturalar/e-belgeler?yon=SATIS"));
        // Lines without a sequence number are a bad request. It is a 400 rather than a 500, so no
        // database call is made.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.GetAsync("/faturalar/satirlar?seri=TEK26")).StatusCode);
        // A reversed date range is rejected before querying.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await istemci.GetAsync("/faturalar/e-belgeler?baslangic=2026-03-10&bitis=2026-03-01")).StatusCode);
    }

    [Fact]
    public async Task E_belge_xml_mikro_ayarsizken_kapali_doner()
    {
        using var istemci = Istemci();
        // A non-Guid id is a 400. A valid Guid with MikroApi unconfigured is a 503.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.GetAsync("/faturalar/e-belgeler/abc/xml")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await istemci.GetAsync($"/faturalar/e-belgeler/{Guid.NewGuid()}/xml")).StatusCode);
    }

    [Fact]
    public async Task Gelen_belgeler_mikro_ayarsizken_kapali_ayarliyken_veritabanina_gider()
    {
        using (var kapali = Istemci())
        {
            // An unknown tip is a 400 and the invoice type is a 503 while MikroApi is off. The
            // totals endpoint instead returns an empty list.
            Assert.Equal(HttpStatusCode.BadRequest, (await kapali.GetAsync("/gelen-belgeler?tip=xyz")).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await kapali.GetAsync("/gelen-belgeler?tip=fatura")).StatusCode);
            var toplam = await kapali.GetFromJsonAsync<JsonElement>("/gelen-belgeler/cari-toplamlari");
            Assert.Equal(0, toplam.GetProperty("toplamlar").GetArrayLength());
        }

        // All MikroApi settings must be present for the endpoint to get past its configuration
        // check to the database.
        using var acik = Istemci(("MikroApi:Aktif", "true"), ("MikroApi:ApiKey", "k"), ("MikroApi:FirmaKodu", "F"),
            ("MikroApi:CalismaYili", "2026"), ("MikroApi:KullaniciKodu", "u"), ("MikroApi:Sifre", "s"));
        await VeritabaniKapali(() => acik.GetAsync("/cariler/120.01/gelen-taslak-faturalar"));
    }

    [Fact]
    public async Task Fatura_gonderim_ve_kuyruk_veritabanina_gider()
    {
        using var istemci = Istemci();
        await VeritabaniKapali(() => istemci.GetAsync("/faturalar/gib/durum?seri=TEK26&sira=1"));
        await VeritabaniKapali(() => istemci.GetAsync("/faturalar/gib/kuyruk"));
        // Gönderim kimlik ister: anahtar tek başına yetmez.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await istemci.PostAsJsonAsync("/faturalar/gib/gonder", new { seri = "TEK26", sira = 1 })).StatusCode);
    }

    [Fact]
    public async Task Fis_kdv_ve_firma_uclari_veritabanina_gider()
    {
        using var istemci = Istemci();
        await VeritabaniKapali(() => istemci.GetAsync("/faturalar/fis/ayar"));
        await VeritabaniKapali(() => istemci.GetAsync("/belge/kdv-indirimi/onizleme?seri=A&sira=1"));
        // The current year is accepted and reaches the database; 1999 is rejected up front.
        await VeritabaniKapali(() => istemci.GetAsync($"/patron/kdv-takip?yil={DateTime.Today.Year}"));
        await VeritabaniKapali(() => istemci.GetAsync("/firmalar/tumu?kullaniciId=1"));
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.GetAsync("/patron/kdv-takip?yil=1999")).StatusCode);
        // This refresh request is rejected with 400, without reaching the database.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await istemci.PostAsync("/faturalar/fis/yenile?seri=A&sira=1&onay=evet", null)).StatusCode);
    }

    [Fact]
    public async Task Firma_kimligi_ve_logosu_veritabanisiz_okunur_kase_kimlik_ister()
    {
        using var istemci = Istemci(("Marka:Ad", "Örnek Ticaret"));
        // The name comes from Marka:Ad with no database; with no logo configured, the logo
        // endpoint is 404.
        var kimlik = await istemci.GetFromJsonAsync<JsonElement>("/firma");
        Assert.Equal("Örnek Ticaret", kimlik.GetProperty("ad").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await istemci.GetAsync("/firma/logo")).StatusCode);
        // Kaşe ve logo yazımı kimliği belli bir geliştirici oturumu ister: anahtar yetmez.
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.GetAsync("/firma/kase")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.DeleteAsync("/firma/logo")).StatusCode);
    }

    [Fact]
    public void Fatura_arka_plan_donguleri_kayitli()
    {
        // Checks that the invoice-side hosted services are registered at startup.
        var donguler = fabrika.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
        Assert.Contains(typeof(FaturaKuyrukService), donguler);
        Assert.Contains(typeof(FaturaBaglamaService), donguler);
        Assert.Contains(typeof(GelenBelgeOzetIsiticiService), donguler);
        Assert.Contains(typeof(EIrsaliyeGonderimService), donguler);
    }
}
