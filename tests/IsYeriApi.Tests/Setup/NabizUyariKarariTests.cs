using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Setup;

public class NabizUyariKarariTests
{
    /// <summary>
    /// For eirsaliye_bosluk, the fingerprint is "count|key". Equal means Sus. A lower count with
    /// the same key is saved silently. A higher count or a different key is reported. api_5xx stays
    /// silent when the bucket falls. Other codes report any change.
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
    /// A fixed UTC instant keeps the time windows in these tests deterministic.
    /// </summary>
    private static readonly DateTime Simdi = new(2026, 5, 4, 12, 0, 0, DateTimeKind.Utc);

    private static NabizUyariGirdisi Girdi(bool duraklatildi = false, string? neden = null, DateTime? duraklatma = null, int sunucuHatasi = 0, KilitOlcumu? kilit = null)
        => new(true, true, duraklatildi, neden, duraklatma, Simdi, 0, 0, "A", sunucuHatasi, null, kilit);

    private static string[] Kodlar(NabizUyariGirdisi g) => [.. NabizUyariKarari.Sec(g, Simdi, 45, 5, 4, 3, 10).Select(u => u.Kod)];

    [Fact]
    public void Elle_duraklatma_yalniz_hatirlatma_suresinden_sonra_uyarilir()
    {
        // A manual (ELLE:) pause is silent after 1 hour but warns after 5 hours. A pause with any
        // other reason warns at once.
        Assert.Empty(Kodlar(Girdi(true, "ELLE: bakım", Simdi.AddHours(-1))));
        Assert.Equal(["eirsaliye_duraklatma"], Kodlar(Girdi(true, "ELLE: bakım", Simdi.AddHours(-5))));
        Assert.Equal(["eirsaliye_duraklatma"], Kodlar(Girdi(true, "GİB reddetti", Simdi.AddMinutes(-1))));
    }

    [Fact]
    public void Sunucu_hatasi_esikten_ve_kilit_gecerli_olcumden_uyarilir()
    {
        // 4 server errors and an unmeasured lock give no warning.
        Assert.Empty(Kodlar(Girdi(sunucuHatasi: 4, kilit: KilitOlcumu.Olculemedi)));
        // 60 errors are reported with the bucketed fingerprint "50+".
        var uyari = Assert.Single(NabizUyariKarari.Sec(Girdi(sunucuHatasi: 60), Simdi, 45, 5, 4, 3, 10));
        Assert.Equal(("api_5xx", "50+"), (uyari.Kod, uyari.ParmakIzi));
        Assert.Equal(["sql_kilit"], Kodlar(Girdi(kilit: new KilitOlcumu(true, 10, 5000, "55", "STOKLAR"))));
    }
}
