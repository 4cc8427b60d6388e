using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Teklif;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class TeklifPdfServiceTests
{
    [Fact]
    public void Teklif_kalemleri_iskontosu_kdv_dokumu_bakiye_ve_banka_hesaplarini_basar()
    {
        var teklif = new TeklifKalemlerResponseDto
        {
            Baslik = new TeklifDto
            {
                Seri = "TS", Sira = 15, Tarih = new DateTime(2025, 9, 10), CariUnvan = "Çamlıca Market", CariIl = "İzmir",
                PlasiyerIsim = "Gökhan Ünal", CariBakiye = -1250.5m, ToplamTutar = 1100m, IskontoTutar = 100m, KdvTutar = 200m, GenelToplam = 1200m,
            },
            Satirlar =
            [
                new TeklifSatirDto { StokKodu = "ST-1", StokIsim = "Kahve 250 g", Miktar = 11, BirimAdi = "Adet", BirimFiyat = 100m, Tutar = 1100m, IskontoTutar = 100m, Iskonto1Oran = 10m, Iskonto2Oran = 0m, Iskonto3Oran = 2.5m, KdvOrani = 20m, KdvTutar = 200m },
            ],
        };
        var ayar = Options.Create(new TeklifOptions { Bankalar = [new TeklifBankaHesabi { Ad = "Vakıfbank", Iban = "TR110000000000000000000001" }] });

        // Assert.Single fails if the offer spills onto a second page, so a one-item offer must fit
        // on one page.
        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new TeklifPdfService(PdfOkuma.Satici(), ayar, PdfOkuma.Ortam()).Generate(teklif, odemeSekli: "Havale")));

        Assert.Contains("FİYAT TEKLİFİ", sayfa);
        Assert.Contains("Çamlıca Market", sayfa);
        Assert.Contains("Teklif No : TS-15", sayfa);
        Assert.Contains("Teklif Veren : Gökhan Ünal", sayfa);
        // 11 × 100 = 1100, less the 100 discount, gives 1.000,00. The zero second discount rate is
        // left out of the rate text, so 10, 0 and 2.5 print as "%10+2,5".
        Assert.Contains("1 - ST-1 Kahve 250 g 11 Adet 100,00 %10+2,5 1.000,00", sayfa);
        Assert.Contains("Ödeme Şekli : Havale", sayfa);
        // The negative balance -1250.5 prints as its absolute value in Turkish number format,
        // followed by "(Alacak)".
        Assert.Contains("Cari Bakiye : 1.250,50 ₺ (Alacak)", sayfa);
        Assert.Contains("BU TEKLİF 1 İŞ GÜNÜ GEÇERLİDİR.", sayfa);
        Assert.Contains("Vakıfbank: TR110000000000000000000001", sayfa);
        // 1100 total minus 100 discount gives 1.000,00. Adding 200 VAT gives the 1.200,00 document
        // total below.
        Assert.Contains("İskontolu toplam : 1.000,00", sayfa);
        Assert.Contains("KDV %20 : 200,00", sayfa);
        Assert.Contains("Evrak toplamı : 1.200,00", sayfa);
    }
}
