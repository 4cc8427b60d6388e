using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Irsaliye;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class GunlukFiyatlamaPdfServiceTests
{
    [Fact]
    public void Beyaz_kagit_eski_fiyati_degisikligi_yekunu_ve_sonraki_bakiyeyi_basar()
    {
        var belge = new GunlukFiyatDegisimBelgeDto
        {
            Seri = "GF", Sira = 77, Tarih = new DateTime(2025, 10, 6), CariUnvan = "Öğretmenler Kooperatifi", Plasiyer = "Şule",
            Kagit = new FiyatlamaKagitDto { OncekiBakiye = 100m },
            Satirlar =
            [
                new GunlukFiyatDegisimSatirDto { StokKod = "ST-9", StokIsim = "Pirinç 5 kg", BirimAdi = "Çuval", Miktar = 5, OrijBirimFiyat = 10m,
                    YeniBirimFiyat = 12m, NetTutar = 60m, KdvTutar = 12m, KdvOrani = 20m, FiyatListeAdi = "Liste A" },
            ],
        };

        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new GunlukFiyatlamaPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam()).GenerateTek(belge)));

        Assert.Contains("BEYAZ KAĞIT — FİYAT DEĞİŞİMLERİ", sayfa);
        Assert.Contains("Öğretmenler Kooperatifi", sayfa);
        Assert.Contains("GF-77", sayfa);
        Assert.Contains("Pirinç 5 kg", sayfa);
        // The number in brackets is the count of changed rows.
        Assert.Contains("DEĞİŞİKLİKLER (1)", sayfa);
        // The change reads OrijBirimFiyat → YeniBirimFiyat.
        Assert.Contains("Fiyat 10,00 → 12,00", sayfa);
        Assert.Contains("K.D.V. (%20) 12,00", sayfa);
        // The next balance is the previous balance plus net plus VAT: 100 + 60 + 12 = 172.
        Assert.Contains("Sonraki Bakiye: 172,00", sayfa);
        Assert.Contains("Sayfa 1 / 1", sayfa);
    }
}
