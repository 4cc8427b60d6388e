using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IsYeriApi.Tests.Owner;

/// <summary>
/// Patron panosu, grafik ve rapor uçları ile /raporlar uçları programın kendi başlangıcıyla:
/// kimliksiz ret, veritabanından önce 400, ve ayarlı bağlantı dizesiyle SQL Server'a (buradaki
/// dinleyiciye) gidiş.
/// </summary>
[Collection("Api")]
public sealed class PatronUclariTests(ApiFabrikasi fabrika) : IDisposable
{
    private const string Anahtar = "patron-test-anahtari";
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which is read after Start.
    /// </summary>
    private readonly TcpListener _sql = new(IPAddress.Loopback, 0);
    private int _baglanti;
    private WebApplicationFactory<Program>? _uygulama;

    /// <summary>Her kullanıcının temsilci kapsamı "A01,A02"; diğer kapsam soruları bu testlerde sorulmaz.</summary>
    private sealed class KapsamServisi : IAuthScopeService
    {
        /// <summary>
        /// The space after the comma is deliberate, so that splitting has to trim. Every other
        /// member throws, so any unexpected scope call fails the test.
        /// </summary>
        public Task<string> GetTemsilciKodlariAsync(int kullaniciId, CancellationToken ct = default) => Task.FromResult("A01, A02");
        public Task<bool> CanAccessCariAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> CanAccessCariEkraniAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> CanAccessGRFirmaAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> CanAccessPlasiyerAsync(string plasiyer, TokenValidationResult identity, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string> GetMusteriSrmrkAsync(int kullaniciId, string cariKod, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<MusteriMerkezSonucu> MerkezCozAsync(int kullaniciId, string cariKod, string? istemciSecimi, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string> GetBeyazKagitKendiKoduAsync(int kullaniciId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<string> GetKullaniciAdiAsync(int kullaniciId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<int>> GetEkipKullaniciIdleriAsync(int mudurId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> IsEkipUyesiAsync(int mudurId, int hedefKullaniciId, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private HttpClient Istemci()
    {
        // LocalEndpoint carries the real port only after Start.
        _sql.Start();
        // Not awaited. The loop ends when Stop makes the accept throw.
        _ = KabulEtAsync();
        var port = ((IPEndPoint)_sql.LocalEndpoint).Port;
        // Test sonunda kapatılır: açık kalan her sunucu dosya izleyicilerini tutar.
        _uygulama = fabrika.WithWebHostBuilder(b => b
                .UseSetting("Security:ApiKey", Anahtar)
                .UseSetting("ConnectionStrings:DefaultConnection",
                    $"Server=127.0.0.1,{port};Database=PATRON;User Id=u;Password=p;TrustServerCertificate=true")
                .ConfigureTestServices(s => s.AddScoped<IAuthTokenRepository>(_ => new SabitToken(token => token is "yonetici" or "plasiyer"
                    ? new TokenValidationResult(7, "test", "sales:" + token, DateTime.UtcNow.AddHours(1), "Ayşe")
                    : null)).AddScoped<IAuthScopeService, KapsamServisi>()));
        return _uygulama.CreateClient();
    }

    /// <summary>Bağlantıyı kabul edip hemen kapatan "SQL Server": SqlClient'ın gelişini sayar.</summary>
    private async Task KabulEtAsync()
    {
        while (true)
        {
            // The socket is disposed only after the increment, so the count has risen before
            // SqlClient sees the closed connection and the endpoint answers 500.
            try { using var s = await _sql.AcceptSocketAsync(); Interlocked.Increment(ref _baglanti); }
            catch { return; }
        }
    }

    private static HttpRequestMessage Istek(string yol, string? token = "yonetici", HttpMethod? yontem = null, object? govde = null)
    {
        var istek = new HttpRequestMessage(yontem ?? HttpMethod.Get, yol);
        // "anahtar" sends the API key header instead of a bearer token.
        if (token == "anahtar") istek.Headers.Add("x-api-key", Anahtar);
        else if (token is not null) istek.Headers.Add("Authorization", "Bearer " + token);
        if (govde is not null) istek.Content = JsonContent.Create(govde);
        return istek;
    }

    private static async Task<HttpStatusCode> DurumAsync(HttpClient istemci, HttpRequestMessage istek) =>
        (await istemci.SendAsync(istek)).StatusCode;

    private async Task<JsonElement> SqlServeraGiderAsync(HttpClient istemci, string yol, string token = "yonetici")
    {
        // A rise in the count proves the request reached the database instead of failing
        // validation earlier.
        var once = Volatile.Read(ref _baglanti);
        var yanit = await istemci.SendAsync(Istek(yol, token));
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        Assert.True(Volatile.Read(ref _baglanti) > once);
        return await yanit.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Patron_panosu_oturum_ve_yonetici_kapsami_ister_bilinmeyen_firma_400_cek_senet_sql_servera_gider()
    {
        using var istemci = Istemci();
        // With no credentials, the answer is 401 before the empty firm or panel parameters are
        // checked.
        Assert.Equal(HttpStatusCode.Unauthorized, await DurumAsync(istemci, Istek("/patron/pano?firma=&paneller=", null)));
        // Eski anahtar kapsamı geçer ama kullanıcı oturumu olmadan patron verisi verilmez.
        var anahtarla = await istemci.SendAsync(Istek("/patron/cari?firma=", "anahtar"));
        Assert.Equal(HttpStatusCode.Unauthorized, anahtarla.StatusCode);
        Assert.Contains("kullanıcı oturumu", await anahtarla.Content.ReadAsStringAsync());
        // A valid sales token without manager scope gets 403, not 401.
        Assert.Equal(HttpStatusCode.Forbidden, await DurumAsync(istemci, Istek("/patron/cari?firma=", "plasiyer")));

        // An unknown firm is rejected with 400 before any database connection.
        var hata = await istemci.SendAsync(Istek("/patron/masraf?firma=yok"));
        Assert.Equal(HttpStatusCode.BadRequest, hata.StatusCode);
        Assert.Contains("'yok' bu kurulumda tanımlı bir firma değil.", await hata.Content.ReadAsStringAsync());

        var govde = await SqlServeraGiderAsync(istemci, "/patron/cek-senet?firma=");
        Assert.Equal("Çek/senet durumu alınamadı.", govde.GetProperty("mesaj").GetString());
    }

    [Fact]
    public async Task Patron_grafik_ve_raporlari_firma_ve_ay_denetler_kasa_banka_ve_insaat_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, await DurumAsync(istemci, Istek("/patron/grafik/cek", null)));
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/patron/grafik/gider?firma=yok")));
        Assert.Equal(HttpStatusCode.Unauthorized, await DurumAsync(istemci, Istek("/patron/insaat", null)));
        // Month 13 fails parsing with 400 before the database is reached.
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/patron/kredi-sozlesmeleri/aylik?ay=2026-13")));

        await SqlServeraGiderAsync(istemci, "/patron/grafik/kasa-banka");
        await SqlServeraGiderAsync(istemci, "/patron/insaat");
    }

    [Fact]
    public async Task Raporlar_kimliksiz_reddedilir_girdi_400_cari_bakiye_excel_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, await DurumAsync(istemci, Istek("/raporlar/kar-zarar", null)));
        Assert.Equal(HttpStatusCode.Forbidden, await DurumAsync(istemci, Istek("/raporlar/fabrika-siparis-onerisi", "plasiyer")));
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/raporlar/kar-zarar?baslangic=2026-03-01&bitis=2026-02-01", "anahtar")));
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/raporlar/satis-analizi/excel?baslangic=01.03.2026", "anahtar")));
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/raporlar/cari-bakiye/pdf?plasiyer=%20", "anahtar")));
        // Missing required query parameters give 400.
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci, Istek("/raporlar/mutabakat/pdf", "anahtar")));
        Assert.Equal(HttpStatusCode.BadRequest, await DurumAsync(istemci,
            Istek("/raporlar/fabrika-siparis-onerisi/engelle", "anahtar", HttpMethod.Post, new { grupAnahtari = " " })));

        var govde = await SqlServeraGiderAsync(istemci, "/raporlar/cari-bakiye/excel?plasiyer=P01", "anahtar");
        Assert.Equal("Sunucu şu anda kapalı. Lütfen birazdan tekrar deneyin.", govde.GetProperty("mesaj").GetString());

        // Temsilci yalnız kendi kapsamındaki plasiyerleri ister; kapsam dışı süzgeç "hepsi"ne
        // genişlemez, reddedilir. Kapsam içi süzgeç (büyük/küçük harf farkıyla) sorguya gider.
        Assert.Equal(HttpStatusCode.Forbidden, await DurumAsync(istemci, Istek("/raporlar/satis-analizi?plasiyerler=B05", "plasiyer")));
        // Alone, B05 gives 403. Together with a02, which is in scope despite the case difference,
        // the request still reaches the query.
        await SqlServeraGiderAsync(istemci, "/raporlar/satis-analizi?plasiyerler=a02,B05", "plasiyer");
    }

    public void Dispose()
    {
        // Disposing the factory releases the host. Stopping the listener ends the accept loop.
        _uygulama?.Dispose();
        _sql.Stop();
    }
}
