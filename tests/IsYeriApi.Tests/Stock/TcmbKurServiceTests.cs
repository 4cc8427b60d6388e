using System.Net;
using System.Net.Sockets;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Tcmb;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>TCMB kur dosyası bu makinedeki bir dinleyiciden sunulur; ayrıştırma ve bootstrap dalları.</summary>
public sealed class TcmbKurServiceTests : IDisposable
{
    /// <summary>
    /// The GBP row has an empty ForexBuying. It must come back as a null buying rate without
    /// failing the parse.
    /// </summary>
    private const string Xml = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Tarih_Date Tarih="05.01.2024" Date="01/05/2024">
          <Currency CrossOrder="0" Kod="USD" CurrencyCode="USD"><Unit>1</Unit><ForexBuying>29.7624</ForexBuying><ForexSelling>29.8160</ForexSelling></Currency>
          <Currency CrossOrder="9" Kod="EUR" CurrencyCode="EUR"><Unit>1</Unit><ForexBuying>32.5</ForexBuying><ForexSelling>32.6</ForexSelling></Currency>
          <Currency CrossOrder="1" Kod="GBP" CurrencyCode="GBP"><Unit>1</Unit><ForexBuying></ForexBuying><ForexSelling>37.9</ForexSelling></Currency>
        </Tarih_Date>
        """;

    private readonly HttpListener _dinleyici = new();
    private readonly string _adres;

    public TcmbKurServiceTests()
    {
        // Binding port 0 lets the OS pick a free port. It is released at once because HttpListener
        // needs a concrete port in its prefix.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        _adres = $"http://127.0.0.1:{port}/";
        _dinleyici.Prefixes.Add(_adres);
        _dinleyici.Start();
        // The serve loop runs in the background for the life of the test instance.
        _ = Task.Run(SunAsync);
    }

    /// <summary>05.01.2024 dosyası var, 06.01 yayınsız (404), 07.01 sunucu hatası (500).</summary>
    private async Task SunAsync()
    {
        while (_dinleyici.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and returning here ends the
            // loop.
            try { ctx = await _dinleyici.GetContextAsync(); } catch { return; }
            var yol = ctx.Request.Url!.AbsolutePath;
            // The path follows XmlUrlFormat: {yyyymm}/{ddmmyyyy}.xml.
            if (yol == "/kurlar/202401/05012024.xml")
            {
                var govde = Encoding.UTF8.GetBytes(Xml);
                ctx.Response.ContentType = "application/xml";
                await ctx.Response.OutputStream.WriteAsync(govde);
            }
            else ctx.Response.StatusCode = yol.EndsWith("07012024.xml") ? 500 : 404;
            // The response is only sent once it is closed, so without this the client would hang.
            ctx.Response.Close();
        }
    }

    private TcmbKurService Servis(SahteKurRepo repo) => new(
        new HttpClient(), repo,
        new SabitAyar<TcmbKurOptions>(new TcmbKurOptions { XmlUrlFormat = _adres + "kurlar/{yyyymm}/{ddmmyyyy}.xml" }),
        NullLogger<TcmbKurService>.Instance);

    [Fact]
    public async Task Kur_dosyasi_ayristirilir_yayinsiz_gun_null()
    {
        var servis = Servis(new SahteKurRepo());

        var kayit = await servis.FetchFromTcmbAsync(new DateOnly(2024, 1, 5));
        Assert.NotNull(kayit);
        Assert.Equal(new DateOnly(2024, 1, 5), kayit.Tarih);
        Assert.Equal(29.8160m, kayit.UsdSatis);
        // UsdDalreza comes from ForexBuying, while UsdSatis comes from ForexSelling.
        Assert.Equal(29.7624m, kayit.UsdDalreza);
        Assert.Equal(32.6m, kayit.EurSatis);
        Assert.Equal(37.9m, kayit.GbpSatis);
        Assert.Null(kayit.GbpDalreza);

        Assert.Null(await servis.FetchFromTcmbAsync(new DateOnly(2024, 1, 6)));
        await Assert.ThrowsAsync<HttpRequestException>(() => servis.FetchFromTcmbAsync(new DateOnly(2024, 1, 7)));
    }

    [Fact]
    public async Task Bootstrap_kayitli_gunu_atlar_gunleri_sayar()
    {
        // 04.01 is already stored, so it must not be fetched again.
        var repo = new SahteKurRepo { Mevcut = { new DateOnly(2024, 1, 4) } };

        var sonuc = await Servis(repo).BootstrapRangeAsync(new DateOnly(2024, 1, 4), new DateOnly(2024, 1, 7));

        // 04.01–07.01 is four days. Minus the stored 04.01 that leaves 3: 05.01 found, 06.01 not
        // published (404), 07.01 failed (500).
        Assert.Equal(3, sonuc.IstenenGunSayisi);
        Assert.Equal(1, sonuc.BulunanGunSayisi);
        Assert.Equal(1, sonuc.BulunamayanGunSayisi);
        Assert.Equal(1, sonuc.HataliGunSayisi);
        // Only found days are written. Missing and failed days leave no record.
        Assert.Equal(new DateOnly(2024, 1, 5), Assert.Single(repo.Yazilan).Tarih);
    }

    public void Dispose() => _dinleyici.Close();

    private sealed class SahteKurRepo : ITcmbKurRepository
    {
        /// <summary>
        /// GetExistingDatesAsync returns this set whatever range is asked for.
        /// </summary>
        public HashSet<DateOnly> Mevcut { get; } = [];
        public List<TcmbKurKayit> Yazilan { get; } = [];

        public Task<int> UpsertManyAsync(IReadOnlyList<TcmbKurKayit> kayitlar, CancellationToken ct = default)
        {
            Yazilan.AddRange(kayitlar);
            return Task.FromResult(kayitlar.Count);
        }

        public Task UpsertAsync(TcmbKurKayit kayit, CancellationToken ct = default) => UpsertManyAsync([kayit], ct);
        public Task<TcmbKurOkumaSonuc> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TcmbKurOkumaSonuc> GetLatestAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlySet<DateOnly>> GetExistingDatesAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlySet<DateOnly>>(Mevcut);
        public Task<IReadOnlyList<(DateOnly Tarih, decimal UsdSatis)>> GetAllUsdSatisAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }
}

/// <summary>Günlük kur döngüsünün bir turu: GBP durumuna göre eksik günler, sonra bugün.</summary>
public sealed class TcmbKurFetcherServiceTests
{
    /// <summary>
    /// With GBP ready, filling starts the day after the last GBP date (05.01 → 06.01). Otherwise it
    /// starts at BootstrapStartDate.
    /// </summary>
    [Theory]
    [InlineData(true, "2024-01-06")]
    [InlineData(false, "2023-12-01")]
    public async Task Tur_eksik_gunleri_dune_kadar_doldurur_sonra_bugunu_yazar(bool gbpHazir, string beklenenBaslangic)
    {
        var servis = new SahteKurServisi((gbpHazir, new DateOnly(2024, 1, 5)));
        var dongu = new TcmbKurFetcherService(
            new ServiceCollection().AddScoped<ITcmbKurService>(_ => servis).BuildServiceProvider(),
            new SabitAyar<TcmbKurOptions>(new TcmbKurOptions { BootstrapStartDate = "2023-12-01" }),
            NullLogger<TcmbKurFetcherService>.Instance);

        await dongu.KosAsync(CancellationToken.None);

        // The expected range end is yesterday by TrZaman.Simdi, not by the machine's local date.
        var dun = DateOnly.FromDateTime(TrZaman.Simdi()).AddDays(-1);
        Assert.Equal((DateOnly.Parse(beklenenBaslangic), dun), Assert.Single(servis.Araliklar));
        // Today is written exactly once, after the range fill.
        Assert.Equal(1, servis.BugunSayisi);
    }

    private sealed class SahteKurServisi((bool Olmali, DateOnly? Tarih) gbp) : ITcmbKurService
    {
        public List<(DateOnly, DateOnly)> Araliklar { get; } = [];
        public int BugunSayisi { get; private set; }

        public Task<(bool Olmali, DateOnly? Tarih)> GetGbpDurumuAsync(CancellationToken ct = default) => Task.FromResult(gbp);

        public Task<TcmbKurBootstrapSonuc> BootstrapRangeAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default)
        {
            Araliklar.Add((baslangic, bitis));
            return Task.FromResult(new TcmbKurBootstrapSonuc(baslangic, bitis, 0, 0, 0, 0, 0, 0));
        }

        public Task<bool> UpsertBugunAsync(CancellationToken ct = default)
        {
            BugunSayisi++;
            return Task.FromResult(true);
        }

        public Task<TcmbKurKayit?> FetchFromTcmbAsync(DateOnly tarih, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TcmbKurOkumaSonuc?> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<TcmbKurOkumaSonuc?> GetLatestAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }
}
