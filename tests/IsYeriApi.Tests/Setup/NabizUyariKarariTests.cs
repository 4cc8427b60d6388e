/*
 * Tests the health-alert logic: IzDegisimi decides whether a changed fingerprint should stay
 * silent, be saved silently or be reported; Sec picks alerts from an input snapshot at a given
 * moment with fixed thresholds; and NabizUyariService, running with fake repositories and no alert
 * table, is driven through alternating company contexts.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Tests.Payments;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class NabizUyariKarariTests
{
    /// <summary>
    /// An identical fingerprint stays silent; for eirsaliye_bosluk a lower leading number with the
    /// same tail is saved silently, while a higher number or a different tail is reported; api_5xx
    /// stays silent when its bucket falls and reports when it rises; any change under another code
    /// is reported.
    /// </summary>
    [Theory]
    [InlineData("eirsaliye_bosluk", "3|A", "3|A", NabizIzDegisimi.Sus)]
    [InlineData("eirsaliye_bosluk", "3|A", "2|A", NabizIzDegisimi.SessizKaydet)]
    [InlineData("eirsaliye_bosluk", "3|A", "4|A", NabizIzDegisimi.Bildir)]
    [InlineData("eirsaliye_bosluk", "3|A", "2|B", NabizIzDegisimi.Bildir)]
    [InlineData("eirsaliye_sira_kaymasi", "x", "2|A", NabizIzDegisimi.Bildir)]
    [InlineData("api_5xx", "50+", "10+", NabizIzDegisimi.Sus)]
    [InlineData("api_5xx", "10+", "50+", NabizIzDegisimi.Bildir)]
    [InlineData("baska", "a", "b", NabizIzDegisimi.Bildir)]
    public void Iz_degisimi(string kod, string bildirilen, string yeni, NabizIzDegisimi beklenen)
        => Assert.Equal(beklenen, NabizUyariKarari.IzDegisimi(kod, bildirilen, yeni));

    /// <summary>
    /// A fixed UTC moment keeps every duration in these tests deterministic.
    /// </summary>
    private static readonly DateTime Simdi = new(2026, 5, 4, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Fills the remaining fields with fixed values for company "A"; only the pause, server-error
    /// and lock inputs vary between cases.
    /// </summary>
    private static NabizUyariGirdisi Girdi(bool duraklatildi = false, string? neden = null, DateTime? duraklatma = null, int sunucuHatasi = 0, KilitOlcumu? kilit = null)
        => new(true, true, duraklatildi, neden, duraklatma, Simdi, 0, 0, "A", sunucuHatasi, null, kilit);

    /// <summary>
    /// Keeps only the codes of the alerts Sec selects at Simdi with the fixed thresholds.
    /// </summary>
    private static string[] Kodlar(NabizUyariGirdisi g) => [.. NabizUyariKarari.Sec(g, Simdi, 45, 5, 4, 3, 10).Select(u => u.Kod)];

    [Fact]
    public void Elle_duraklatma_yalniz_hatirlatma_suresinden_sonra_uyarilir()
    {
        // A manual pause ("ELLE:") from one hour ago stays silent but alerts after five hours,
        // while a pause for any other reason alerts after a single minute.
        Assert.Empty(Kodlar(Girdi(true, "ELLE: bakım", Simdi.AddHours(-1))));
        Assert.Equal(["eirsaliye_duraklatma"], Kodlar(Girdi(true, "ELLE: bakım", Simdi.AddHours(-5))));
        Assert.Equal(["eirsaliye_duraklatma"], Kodlar(Girdi(true, "GİB reddetti", Simdi.AddMinutes(-1))));
    }

    [Fact]
    public void Sunucu_hatasi_esikten_ve_kilit_gecerli_olcumden_uyarilir()
    {
        // Four server errors stay under the threshold and an unmeasured lock is ignored; sixty
        // errors give one api_5xx alert with fingerprint "50+".
        Assert.Empty(Kodlar(Girdi(sunucuHatasi: 4, kilit: KilitOlcumu.Olculemedi)));
        var uyari = Assert.Single(NabizUyariKarari.Sec(Girdi(sunucuHatasi: 60), Simdi, 45, 5, 4, 3, 10));
        Assert.Equal(("api_5xx", "50+"), (uyari.Kod, uyari.ParmakIzi));
        // A valid lock measurement produces the sql_kilit alert.
        Assert.Equal(["sql_kilit"], Kodlar(Girdi(kilit: new KilitOlcumu(true, 10, 5000, "55", "STOKLAR"))));
    }

    [Fact]
    public async Task Tablosuz_bellek_modunda_bir_firmanin_turu_otekinin_uyarisini_kapatmaz()
    {
        // The snapshot reports 60 server errors only while company A is current and 0 for B;
        // BildirildiYazAsync returns false.
        var (repo, kayit) = Sahte<INabizUyariRepository>.Kur((ad, _) => ad switch
        {
            nameof(INabizUyariRepository.GirdiGetirAsync) => new NabizUyariGirdisi(true, true, false, null, null, DateTime.UtcNow, 0, 0, "A", CalismaFirmasiBaglami.Kod == "A" ? 60 : 0),
            nameof(INabizUyariRepository.BildirildiYazAsync) => false,
            _ => null, // AcikDurumlarAsync: APP_NABIZ_UYARI yok
        });
        var (alicilar, _) = Sahte<ISistemUyariAliciRepository>.Kur((_, _) => new List<SistemUyariAlicisi>());
        // No recipients are returned, and the push sender is a Lazy that yields null.
        var saglayici = new ServiceCollection().AddLogging().AddSingleton(repo).AddSingleton(alicilar)
            .AddSingleton(new Lazy<KullaniciPushGonderici>(() => null!)).AddSingleton<NabizUyariBildirici>().BuildServiceProvider();
        var nobetci = new NabizUyariService(saglayici.GetRequiredService<IServiceScopeFactory>(),
            Options.Create(new NabizUyariOptions()), NullLogger<NabizUyariService>.Instance);

        // Rounds run in the order A, B, A, each inside its own company context.
        foreach (var firma in new[] { "A", "B", "A" })
            using (CalismaFirmasiBaglami.Kullan(firma))
                await nobetci.KosAsync(default);

        // A'nın açık uyarısı B'nin turunda kapanmaz, A'nın ikinci turunda yeniden bildirilmez.
        Assert.Equal(1, kayit.Cagrilar.Count(c => c == nameof(INabizUyariRepository.BildirildiYazAsync)));
        // B's clean round must not close A's alert.
        Assert.DoesNotContain(nameof(INabizUyariRepository.KapatAsync), kayit.Cagrilar);
    }
}
