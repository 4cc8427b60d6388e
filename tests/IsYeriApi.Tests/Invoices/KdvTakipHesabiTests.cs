using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class KdvTakipHesabiTests
{
    /// <summary>
    /// Due date is the 26th of the following month, moved forward to Monday when it falls on a
    /// weekend.
    /// </summary>
    [Theory]
    [InlineData(2026, 1, 2026, 2, 26)]   // perşembe
    [InlineData(2026, 3, 2026, 4, 27)]   // 26 Nisan pazar → pazartesi
    [InlineData(2026, 8, 2026, 9, 28)]   // 26 Eylül cumartesi → pazartesi
    [InlineData(2025, 12, 2026, 1, 26)]  // aralık ertesi yıla devreder
    public void Son_odeme_gunu_hafta_sonunu_atlar(int yil, int ay, int bYil, int bAy, int bGun)
        => Assert.Equal(new DateTime(bYil, bAy, bGun), KdvTakipHesabi.SonOdemeGunu(yil, ay));

    [Fact]
    public void Devreden_zinciri_tahakkukta_190_bakiyesinden_surer()
    {
        // The opening 190 balance is 100, so January is 300 - 500 - 100 = -300, carried forward as
        // 300.
        var ham = new KdvYilHam(2026, Acilis190: 100m, Acilis360Odenecek: 0m,
        [
            new KdvAyHam(1, Hesaplanan: 300m, Indirilecek: 500m, SorumluKdv: 0m, TahakkukVar: true, TahakkukOdenecek: 0m, Net190: 250m, Net360Odenecek: 0m),
            new KdvAyHam(2, Hesaplanan: 1000m, Indirilecek: 200m, SorumluKdv: 0m, TahakkukVar: false, TahakkukOdenecek: 0m, Net190: 0m, Net360Odenecek: 400m),
        ]);
        var takip = KdvTakipHesabi.Olustur(ham, null, new DateTime(2026, 3, 5));

        Assert.Equal(3, takip.Aylar.Count);
        var ocak = takip.Aylar[0];
        Assert.Equal(-300m, ocak.Sonuc);
        Assert.Equal(300m, ocak.Devreden);
        Assert.Equal(350m, ocak.TahakkukDevreden);
        // The declared carry-forward of 350 differs from the computed 300 by 50.
        Assert.Equal(50m, ocak.TahakkukFarki);       // hesaplanan 300 devreden, beyan 350
        var subat = takip.Aylar[1];
        // February starts from the declared 350, not the computed 300: 1000 - 200 - 350 = 450.
        Assert.Equal(350m, subat.OncekiDevreden);    // tahakkuk sonrası 190 bakiyesi
        Assert.Equal(450m, subat.Odenecek);
        // On 5 March the current month is added as still in progress.
        Assert.Equal(KdvTakipHesabi.DurumDevam, takip.Aylar[2].Durum);
        Assert.Equal(400m, takip.OdenmemisTahakkuk);
        Assert.Same(subat, takip.Ozet!.BeyanDonemi);
        // February is the period being declared; from 5 March to the 26th is 21 days.
        Assert.Equal(21, takip.Ozet.KalanGun);        // 26 Mart'a
    }

    [Theory]
    [InlineData(KdvIndirimiNeden.Bulunamadi, 404)]
    [InlineData(KdvIndirimiNeden.GecersizIstek, 400)]
    [InlineData(KdvIndirimiNeden.ZatenVar, 409)]
    public void Kdv_indirimi_hatasi_http_koduna_doner(KdvIndirimiNeden neden, int kod)
        => Assert.Equal(kod, new KdvIndirimiException(neden, "x").HttpKodu);
}
