using IsYeriApi.Common;
using IsYeriApi.Contracts.CekSenet;
using Xunit;

namespace IsYeriApi.Tests.Payments;

public sealed class CekKarneKurallariTests
{
    /// <summary>
    /// Defaults give leaves 151 through 200 (151 + 50 - 1), which is the SonNo asserted below.
    /// </summary>
    private static CekKarneEkleIstekDto Istek(long ilkNo = 151, int adet = 50) => new()
    {
        Firma = " ornek insaat ", Banka = "ziraat", IlkNo = ilkNo, Adet = adet,
    };

    [Fact]
    public void Ekleme_istegi_dogrulanir_ve_normallesir()
    {
        Assert.Equal("İstek gövdesi boş.", CekKarneKurallari.EkleDogrula(null).Hata);
        // 101 leaves is over the allowed count.
        Assert.NotNull(CekKarneKurallari.EkleDogrula(Istek(adet: 101)).Hata);
        Assert.NotNull(CekKarneKurallari.EkleDogrula(Istek(ilkNo: 0)).Hata);
        // Starting one below EnBuyukNo with 3 leaves ends two past the largest allowed number.
        Assert.NotNull(CekKarneKurallari.EkleDogrula(Istek(ilkNo: CekKarneKurallari.EnBuyukNo - 1, adet: 3)).Hata);

        var (yazim, hata) = CekKarneKurallari.EkleDogrula(Istek());
        Assert.Null(hata);
        Assert.Equal("ORNEK İNŞAAT".Replace("Ş", "S"), yazim!.Firma);
        Assert.Equal("ZİRAAT", yazim.Banka);
        // No prefix is given, so Onek is stored as an empty string rather than null.
        Assert.Equal("", yazim.Onek);
        Assert.True(yazim.MikroIzle);
        Assert.Equal(200, yazim.SonNo);
    }

    [Fact]
    public void Ayni_firma_ve_bankada_kesisen_aralik_cakisir()
    {
        // The existing book covers 101 to 150. Firm and bank differ only in case and spaces, yet
        // they still count as the same firm and bank.
        var mevcut = new[] { new CekKarneKaydi(1, "ornek insaat", "Ziraat ", "", 101, 50, true, "", null) };
        var yeni = CekKarneKurallari.EkleDogrula(Istek()).Yazim!;
        // The new book starts at 151, right after the existing one ends, so adjacent ranges do not
        // overlap.
        Assert.Null(CekKarneKurallari.Cakisan(yeni, mevcut));
        // 150 to 160 shares leaf 150 with the existing book.
        var cakisan = CekKarneKurallari.EkleDogrula(Istek(ilkNo: 150, adet: 11)).Yazim!;
        Assert.Equal(1, CekKarneKurallari.Cakisan(cakisan, mevcut)!.Id);
        Assert.Null(CekKarneKurallari.Cakisan(cakisan with { Banka = "AKBANK" }, mevcut));
    }

    [Fact]
    public void Yaprak_isareti_iptal_eksik_ya_da_bos()
    {
        // Durum is trimmed and uppercased before it is checked.
        Assert.Equal("IPTAL", CekKarneKurallari.IsaretiDogrula(new() { Durum = " iptal " }, 3, 50).Yazim!.Durum);
        // A blank status and an empty note together mark the leaf record for deletion.
        Assert.True(CekKarneKurallari.IsaretiDogrula(new() { Durum = " ", Not = "" }, 3, 50).Yazim!.Silinecek);
        Assert.NotNull(CekKarneKurallari.IsaretiDogrula(new() { Durum = "KAYIP" }, 3, 50).Hata);
        // A leaf number above the book's count (51 over 50) is rejected.
        Assert.NotNull(CekKarneKurallari.IsaretiDogrula(new() { Durum = "EKSIK" }, 51, 50).Hata);
    }
}
