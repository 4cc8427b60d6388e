using IsYeriApi.Application.Options;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace IsYeriApi.Tests.Stock;

/// <summary>Senkron açık/kapalı kararı: ürün kurulumunda eksik ya da bozuk ayar senkronu kapatır.</summary>
public class StokMaliyetOptionsTests
{
    private static StokMaliyetOptions Oku(params (string, string)[] ayarlar) =>
        StokMaliyetOptions.Oku(new ConfigurationBuilder()
            .AddInMemoryCollection(ayarlar.Select(a => new KeyValuePair<string, string?>(a.Item1, a.Item2)))
            .Build());

    [Fact]
    public void Eksik_ya_da_gecersiz_ayar_senkronu_nedeniyle_kapatir()
    {
        // With no settings at all, sync stays on with the default depots 1, 10, 11, 12 and 13.
        var gelistirme = Oku();
        Assert.True(gelistirme.Enabled);
        Assert.Equal([1, 10, 11, 12, 13], gelistirme.DahilDepolar);

        const string urun = "Kurulum:UygulamaVeritabani";
        // Once the install key is present, a missing Enabled value turns sync off instead of
        // defaulting to on.
        var eksik = Oku((urun, "APP"));
        Assert.False(eksik.Enabled);
        Assert.Contains("ayarlanmamış", eksik.KapaliNedeni);

        // Only a parseable boolean counts, so "evet" gives a reason text rather than being read as
        // true.
        var gecersiz = Oku((urun, "APP"), ("StokMaliyet:Enabled", "evet"));
        Assert.False(gecersiz.Enabled);
        Assert.Contains("geçersiz", gecersiz.KapaliNedeni);

        var depoBozuk = Oku((urun, "APP"), ("StokMaliyet:Enabled", "true"), ("StokMaliyet:DahilDepolar", "1,x"));
        Assert.False(depoBozuk.Enabled);
        Assert.Contains("tam sayı olmayan", depoBozuk.KapaliNedeni);

        // A semicolon separator is accepted here and yields [1, 2].
        var acik = Oku((urun, "APP"), ("StokMaliyet:Enabled", "true"), ("StokMaliyet:DahilDepolar", "1;2"));
        Assert.True(acik.Enabled);
        Assert.Equal([1, 2], acik.DahilDepolar);
    }
}
