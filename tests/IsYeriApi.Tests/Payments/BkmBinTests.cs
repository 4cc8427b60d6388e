using System.Net;
using System.Net.Sockets;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>BKM BIN listesi bu makinedeki bir dinleyiciden sunulur: token, liste, eşik, bekleme.</summary>
public sealed class BkmBinTests : IDisposable
{
    private readonly HttpListener _dinleyici = new();
    private readonly string _adres;
    private string _liste = "";

    public BkmBinTests()
    {
        // Binding to port 0 lets the OS pick a free port. The socket is then stopped so
        // HttpListener can take that port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        _adres = $"http://127.0.0.1:{port}";
        _dinleyici.Prefixes.Add(_adres + "/");
        _dinleyici.Start();
        // Serves requests in the background for the lifetime of the test instance.
        _ = Task.Run(SunAsync);
    }

    public void Dispose() => _dinleyici.Close();

    private async Task SunAsync()
    {
        while (_dinleyici.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and the catch ends the
            // loop.
            try { ctx = await _dinleyici.GetContextAsync(); } catch { return; }
            // The token path always issues token "t" with a 60-second lifetime. The list path
            // answers only with "Bearer t", so the service must fetch a token first.
            var govde = ctx.Request.Url!.AbsolutePath switch
            {
                "/oauth-provider/oauth2/token" => """{"access_token":"t","expires_in":60}""",
                "/public-bin-api/v1/bin" when ctx.Request.Headers["Authorization"] == "Bearer t" => _liste,
                _ => null,
            };
            // Any unknown path or missing bearer gets 401 with no body.
            if (govde is null) ctx.Response.StatusCode = 401;
            else await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(govde));
            ctx.Response.Close();
        }
    }

    private (BkmBinService Servis, List<BkmBinSenkronSonuc> Loglar, Sahte<IPosRepository> Repo) Kur(
        DateTime? sonDeneme = null, int minKayit = 1)
    {
        var loglar = new List<BkmBinSenkronSonuc>();
        // The fake records every BinSenkronLogYazAsync argument. For a merge it reports every
        // incoming row as inserted, so Eklenen equals the list length.
        var (repo, kontrol) = Sahte<IPosRepository>.Kur((ad, a) =>
        {
            if (ad == nameof(IPosRepository.BinSenkronLogYazAsync)) loglar.Add((BkmBinSenkronSonuc)a[0]!);
            return ad switch
            {
                nameof(IPosRepository.BinSenkronDurumAsync) => new BinSenkronDurumRow(true, true, sonDeneme),
                nameof(IPosRepository.BinAraliklariMergeAsync) => new BinAralikMergeSonuc(((IReadOnlyList<BinAralikRow>)a[0]!).Count, 0, 0),
                _ => null,
            };
        });
        var ayar = new BkmBinOptions { Aktif = true, ClientId = "c", ClientSecret = "s", BaseUrl = _adres, MinKayitSayisi = minKayit };
        var monitor = Sahte<IOptionsMonitor<BkmBinOptions>>.Kur((_, _) => ayar).Nesne;
        var fabrika = Sahte<IHttpClientFactory>.Kur((_, _) => new HttpClient()).Nesne;
        return (new BkmBinService(fabrika, repo, monitor, NullLogger<BkmBinService>.Instance), loglar, kontrol);
    }

    [Fact]
    public async Task Liste_cekilir_ve_aralik_tablosuyla_birlestirilir()
    {
        // Min and max are both six digits here. The service is expected to widen them to eight.
        _liste = """{"binList":[{"binRangeMin":"454360","binRangeMax":"454360","cardTypeCode":"AC","binOwnerEftCode":"10","binOwner":"Ziraat","brandName":"Bankkart","cardNoLength":16}]}""";
        var (servis, loglar, _) = Kur();
        var sonuc = await servis.SenkronizeAsync();
        Assert.Equal("BASARILI", sonuc.Durum);
        Assert.Equal(1, sonuc.Eklenen);
        Assert.True(Assert.Single(loglar).CagriYapildi);
    }

    [Fact]
    public async Task Esik_altindaki_liste_tabloyu_korur_bekleme_suresinde_bkmye_gidilmez()
    {
        _liste = """{"binList":[]}""";
        // An empty list is below the five-record threshold, so the run is skipped and the merge is
        // never called. The existing range table stays as it was.
        var (esikli, loglar, repo) = Kur(minKayit: 5);
        var atla = await esikli.SenkronizeAsync();
        Assert.Equal("ATLANDI", atla.Durum);
        Assert.DoesNotContain(nameof(IPosRepository.BinAraliklariMergeAsync), repo.Cagrilar);

        // A last attempt one hour ago falls inside the waiting period. No call goes to BKM, and no
        // log row is written.
        var (bekleyen, bekleyenLog, _) = Kur(sonDeneme: DateTime.UtcNow.AddHours(-1));
        var sonuc = await bekleyen.SenkronizeAsync();
        Assert.Equal("ATLANDI", sonuc.Durum);
        Assert.False(sonuc.CagriYapildi);
        Assert.Empty(bekleyenLog);
    }
}
