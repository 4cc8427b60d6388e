using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>
/// Parçanın uçları programın kendi başlangıcıyla: kimliksiz 401, veritabanından önce 4xx, ve
/// veritabanı gereken işte ayarlı bağlantı dizesiyle SQL Server'a (buradaki dinleyiciye) gidiş.
/// </summary>
[Collection("Api")]
public sealed class StokApiTests(ApiFabrikasi fabrika) : IDisposable
{
    private const string Anahtar = "stok-test-anahtari";
    /// <summary>
    /// Port 0 lets the operating system pick a free loopback port, one per test instance.
    /// </summary>
    private readonly TcpListener _sql = SqlDinleyici();
    private int _baglanti;

    /// <summary>Bağlantıyı kabul edip hemen kapatan "SQL Server": SqlClient'ın gelişini sayar.</summary>
    private static TcpListener SqlDinleyici()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    private async Task KabulEtAsync()
    {
        while (true)
        {
            // Each accepted socket is closed at once, so the request fails while the count proves
            // SqlClient connected. The catch ends the loop when Dispose stops the listener.
            try { using var s = await _sql.AcceptSocketAsync(); Interlocked.Increment(ref _baglanti); }
            catch { return; }
        }
    }

    private HttpClient Istemci()
    {
        // Runs unawaited in the background until the listener is stopped.
        _ = KabulEtAsync();
        var port = ((IPEndPoint)_sql.LocalEndpoint).Port;
        return fabrika.WithWebHostBuilder(b => b
                .UseSetting("Security:ApiKey", Anahtar)
                .UseSetting("ConnectionStrings:DefaultConnection",
                    $"Server=127.0.0.1,{port};Database=STOK;User Id=u;Password=p;TrustServerCertificate=true"))
            .CreateClient();
    }

    private static HttpRequestMessage Istek(HttpMethod yontem, string yol, bool anahtarli = true)
    {
        var istek = new HttpRequestMessage(yontem, yol);
        if (anahtarli) istek.Headers.Add("x-api-key", Anahtar);
        return istek;
    }

    private async Task SqlServeraGiderAsync(HttpClient istemci, HttpRequestMessage istek)
    {
        // Volatile reads because the accept loop increments on another thread. Comparing before
        // and after shows this request opened a new connection.
        var once = Volatile.Read(ref _baglanti);
        var yanit = await istemci.SendAsync(istek);
        // A dropped SQL connection surfaces as 500 with the generic "server is down" message.
        Assert.Equal(HttpStatusCode.InternalServerError, yanit.StatusCode);
        Assert.Equal("Sunucu şu anda kapalı. Lütfen birazdan tekrar deneyin.",
            (await yanit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("mesaj").GetString());
        Assert.True(Volatile.Read(ref _baglanti) > once);
    }

    [Fact]
    public async Task Stok_acma_kimliksiz_reddedilir_secenekler_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(Istek(HttpMethod.Get, "/stoklar/acma-secenekleri", false))).StatusCode);
        // A blank code is rejected with 400 before any database work.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(Istek(HttpMethod.Get, "/stoklar/kod-musait?kod=%20"))).StatusCode);
        await SqlServeraGiderAsync(istemci, Istek(HttpMethod.Get, "/stoklar/acma-secenekleri"));
    }

    [Fact]
    public async Task Tcmb_kuru_bicim_hatasi_400_son_kur_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(Istek(HttpMethod.Get, "/api/v1/tcmb-kur/latest", false))).StatusCode);
        // A date in this form is rejected with 400, and so is a range whose start is after its
        // end.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(Istek(HttpMethod.Get, "/api/v1/tcmb-kur/05.01.2024"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await istemci.SendAsync(Istek(HttpMethod.Post, "/api/v1/tcmb-kur/admin/bootstrap?baslangic=2024-02-01&bitis=2024-01-01"))).StatusCode);
        await SqlServeraGiderAsync(istemci, Istek(HttpMethod.Get, "/api/v1/tcmb-kur/latest"));
    }

    [Fact]
    public async Task Stok_kimliksiz_reddedilir_bos_pdf_listesi_400_metadata_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(Istek(HttpMethod.Get, "/stoklar/metadata", false))).StatusCode);
        var bos = Istek(HttpMethod.Post, "/stoklar/liste/pdf");
        bos.Content = JsonContent.Create(new { satirlar = Array.Empty<object>() });
        // An empty row list is rejected with 400 before the database is used.
        Assert.Equal(HttpStatusCode.BadRequest, (await istemci.SendAsync(bos)).StatusCode);
        await SqlServeraGiderAsync(istemci, Istek(HttpMethod.Get, "/stoklar/metadata"));
    }

    [Fact]
    public async Task Stok_maliyeti_kimliksiz_reddedilir_maliyetler_sql_servera_gider()
    {
        using var istemci = Istemci();
        Assert.Equal(HttpStatusCode.Unauthorized, (await istemci.SendAsync(Istek(HttpMethod.Get, "/stoklar/maliyetler", false))).StatusCode);
        await SqlServeraGiderAsync(istemci, Istek(HttpMethod.Get, "/stoklar/maliyetler"));
    }

    public void Dispose() => _sql.Stop();
}
