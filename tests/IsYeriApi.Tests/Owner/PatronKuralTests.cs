using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Xunit;

namespace IsYeriApi.Tests.Owner;

public class PatronKuralTests
{
    private static readonly DateTime Bugun = new(2026, 3, 15);

    [Fact]
    public void Tarih_araligi_verilmezse_bitis_bugun_baslangic_iki_ay_oncesinin_ilk_gunu()
    {
        // From 15 March, two months back is January, starting on its first day.
        var a = PatronTarihAraligi.Coz(null, null, Bugun);
        Assert.Equal(new DateTime(2026, 1, 1), a.Baslangic);
        Assert.Equal(Bugun, a.Bitis);
    }

    [Theory]
    [InlineData("2026-03-10", "2026-03-01", "Başlangıç tarihi bitişten sonra olamaz.")]
    [InlineData("2026-01-01", "2026-03-01", "En fazla 30 günlük aralık istenebilir.")]
    [InlineData("2026-13-01", null, "'baslangic' yyyy-AA-GG biçiminde olmalı.")]
    public void Gecersiz_tarih_araligi_istek_hatasidir(string bas, string? bit, string mesaj)
    {
        // With azamiGun 30, 1 January to 1 March spans 59 days and is rejected. Invalid input
        // throws PatronIstekHatasi instead of returning a result.
        var hata = Assert.Throws<PatronIstekHatasi>(() => PatronTarihAraligi.Coz(bas, bit, Bugun, azamiGun: 30));
        Assert.Equal(mesaj, hata.Message);
    }

    [Fact]
    public void Proje_rolu_ayardaki_grup_kodundan_sonra_adindan_cikar()
    {
        // The configured code matches regardless of case. When no code matches, the role comes
        // from the name, and the second flag marks that it was taken from the name.
        var siniflar = PatronProjeSiniflari.Coz(new Dictionary<string, string[]> { ["Finans"] = ["G-MALIYET"] });
        // Ayardaki kod, koddaki "MALİYET" sözcüğünü yener.
        Assert.Equal(new PatronProjeRolu.Sonuc(PatronProjeRolu.Finans, false), PatronProjeRolu.Coz("g-maliyet", null, siniflar));
        Assert.Equal(new PatronProjeRolu.Sonuc(PatronProjeRolu.Satis, true), PatronProjeRolu.Coz("X1", "Daire satışları", siniflar));
        Assert.Equal(new PatronProjeRolu.Sonuc(null, false), PatronProjeRolu.Coz("X1", "Genel", siniflar));
    }

    /// <summary>
    /// At most 20% empty counts as meaningful, so 2 of 10 passes and 1 of 10 does not. A zero total
    /// is never meaningful.
    /// </summary>
    [Theory]
    [InlineData(2, 10, true)]   // %20 sınırı dahil
    [InlineData(1, 10, false)]
    [InlineData(5, 0, false)]   // hareket yoksa ölçülemez
    public void Doluluk_yuzde_yirmiden_anlamlidir(int dolu, int toplam, bool anlamli)
        => Assert.Equal(anlamli, PatronDoluluk.Olc("proje", "Proje kodu", dolu, toplam).Anlamli);

    [Fact]
    public void Cari_anahtari_gecerli_vergi_nosunu_unvana_tercih_eder()
    {
        // Spaces inside the tax number are ignored, so "123 456 7890" still counts as a tax
        // number.
        Assert.Equal(PatronCariAnahtari.TurVkn, PatronCariAnahtari.Coz("123 456 7890", "Örnek A.Ş.").Tur);
        // Tek rakamdan oluşan dolgu vergi numarası sayılmaz.
        Assert.Equal(PatronCariAnahtari.TurUnvan, PatronCariAnahtari.Coz("0000000000", "Örnek A.Ş.").Tur);
    }
}
