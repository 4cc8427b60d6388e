using System.Net;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IsYeriApi.Tests.Core;

/// <summary>
/// Shares the "Api" collection fixture, so tests in this collection run one at a time against the
/// same factory.
/// </summary>
[Collection("Api")]
public class LisansModulTests(ApiFabrikasi fabrika)
{
    [Fact]
    public async Task Lisansta_olmayan_modulun_uclari_404_digerleri_gecer()
    {
        using var istemci = fabrika.WithWebHostBuilder(b =>
        {
            // Licensing is switched on and enforced. The license state comes from the repository
            // stub registered below, which reports only Stok as licensed.
            foreach (var (a, d) in new[] { ("Lisans:Aktif", "true"), ("Lisans:BaseUrl", "http://127.0.0.1:1"), ("Lisans:Kod", "K1"),
                         ("Lisans:ApiAnahtari", "a"), ("Lisans:Uygula", "true"), ("Security:ApiKey", "anahtar") })
                b.UseSetting(a, d);
            // Replaces the license repository so the module list comes from YalnizStok rather than
            // stored data.
            b.ConfigureTestServices(s => s.AddScoped<ILisansRepository>(_ => new YalnizStok()));
        }).CreateClient();
        istemci.DefaultRequestHeaders.Add("x-api-key", "anahtar");

        var kapali = await istemci.GetAsync("/cariler");
        Assert.Equal(HttpStatusCode.NotFound, kapali.StatusCode);
        // An unlicensed module's endpoint answers 404 with an empty body, like a route that does
        // not exist.
        Assert.Equal(0, (await kapali.Content.ReadAsByteArrayAsync()).Length);
        Assert.Equal(HttpStatusCode.NotFound, (await istemci.GetAsync("/patron/kdv-takip")).StatusCode);
        // Stok is licensed, so its endpoint must get past the license check. Any status other than
        // 404 passes.
        Assert.NotEqual(HttpStatusCode.NotFound, (await istemci.GetAsync("/stoklar/metadata")).StatusCode);
        // The root endpoint stays reachable whatever the module list.
        Assert.Equal(HttpStatusCode.OK, (await istemci.GetAsync("/")).StatusCode);
    }

    /// <summary>Yalnız Stok modülü lisanslı kayıt.</summary>
    private sealed class YalnizStok : ILisansRepository
    {
        public Task<LisansDurumu> DurumGetirAsync(CancellationToken ct = default) =>
            Task.FromResult(LisansDurumu.Yok with { Moduller = ["Stok"] });
        /// <summary>
        /// Not expected to be reached in this test; a call throws.
        /// </summary>
        public Task BasariliYazAsync(SistemAskiKademe kademe, string mesaj, string unvan, DateOnly? bitis, int? kalanGun,
            string moduller, string ekranlar = null!, bool sunucuUygula = false, string yayinSurumu = null!, CancellationToken ct = default) =>
            throw new NotSupportedException();
        public Task HataYazAsync(string hataOzeti, CancellationToken ct = default) => Task.CompletedTask;
    }
}
