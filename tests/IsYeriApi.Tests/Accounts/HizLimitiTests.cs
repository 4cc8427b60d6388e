using IsYeriApi.Application.Options;
using IsYeriApi.Security;
using IsYeriApi.Tests.Stock;
using Xunit;

namespace IsYeriApi.Tests.Accounts;

public class HizLimitiTests
{
    [Fact]
    public void Tavan_asilinca_reddedilir_ilk_red_isaretlenir_kova_ve_kimlik_ayridir()
    {
        // With default options, the limit passed to Dene applies, counted separately for each
        // bucket ("a", "b") and identity ("1", "2").
        var limit = new KullaniciHizLimiti(new SabitAyar<IstemciHizLimitiOptions>(new()));
        Assert.True(limit.Dene("a", "1", 2).Izinli);
        Assert.True(limit.Dene("a", "1", 2).Izinli);
        var red = limit.Dene("a", "1", 2);
        Assert.False(red.Izinli);
        // Only the first rejection carries IlkRed. Repeated rejections report it false.
        Assert.True(red.IlkRed);
        Assert.False(limit.Dene("a", "1", 2).IlkRed);
        Assert.True(limit.Dene("a", "2", 2).Izinli);
        Assert.True(limit.Dene("b", "1", 2).Izinli);
    }

    [Fact]
    public void Ayar_limiti_varsayilani_ezer_kapaliysa_ya_da_sifirsa_hep_izinli()
    {
        var ayarli = new KullaniciHizLimiti(new SabitAyar<IstemciHizLimitiOptions>(
            new() { Limitler = new(StringComparer.OrdinalIgnoreCase) { ["a"] = 1 } }));
        // A configured limit for "a" (1) overrides the 100 passed by the caller.
        Assert.True(ayarli.Dene("a", "1", 100).Izinli);
        Assert.False(ayarli.Dene("a", "1", 100).Izinli);

        var kapali = new KullaniciHizLimiti(new SabitAyar<IstemciHizLimitiOptions>(new() { Aktif = false }));
        Assert.All(Enumerable.Range(0, 5), _ => Assert.True(kapali.Dene("a", "1", 1).Izinli));
        var sifir = new KullaniciHizLimiti(new SabitAyar<IstemciHizLimitiOptions>(new()));
        // A limit of 0 means unlimited, just like Aktif = false.
        Assert.All(Enumerable.Range(0, 5), _ => Assert.True(sifir.Dene("a", "1", 0).Izinli));
    }
}
