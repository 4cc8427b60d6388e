using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Fatura;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class FaturaPdfServiceTests
{
    [Fact]
    public void Gonderilmemis_fatura_taslak_uyarisi_satirlari_kdv_dokumu_ve_odenecek_tutari_basar()
    {
        var fatura = new FaturaDetayDto
        {
            Ettn = "5f0c6a52-0000-4000-8000-000000000001", FaturaNo = "ABC2025000000123", FaturaTarihi = new DateTime(2025, 2, 3),
            FaturaTipi = "SATIS", YaziylatuTutar = "BİNİKİYÜZ TÜRK LİRASI", QrKodIcerigi = "{\"no\":\"ABC2025000000123\"}",
            Alici = new AliciDto { Unvan = "- Doğan Ticaret", Ilce = "çankaya", Il = "ankara", Vkn = "1112223334" },
            Satirlar = [new FaturaSatirDto { SatirGuid = "s", FaturaGuid = "f", StokKodu = "ST-1", Isim = "Çay 1 kg", Miktar = 10, Birim = "Adet", BirimFiyat = 100m, NetTutar = 1000m, KdvOrani = 20m }],
            Tutarlar = new TutarlarDto { ToplamMalHizmet = 1000m, KdvDetay = [new KdvDetayDto { Oran = 20m, Tutar = 200m }], GenelToplam = 1200m },
        };
        // Bank name and IBAN come from options, not from the invoice.
        var banka = Options.Create(new FaturaBankasiOptions { BankaAdi = "Ziraat Bankası", Iban = "TR000000000000000000000001" });

        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new FaturaPdfService(PdfOkuma.Satici(), banka, PdfOkuma.Ortam()).Generate(fatura)));

        Assert.Contains("TASLAK – SİSTEME GÖNDERİLMEDİ", sayfa);
        Assert.Contains("e-FATURA", sayfa);
        Assert.Contains("Doğan Ticaret", sayfa);
        // A leading "- " on the buyer's title is stripped.
        Assert.DoesNotContain("- Doğan", sayfa);
        // District and province are upper-cased with Turkish rules (ç → Ç) and joined by "/ ".
        Assert.Contains("ÇANKAYA/ ANKARA", sayfa);
        Assert.Contains("Fatura No ABC2025000000123", sayfa);
        // Row order is code, name, quantity, unit, unit price, VAT rate, net amount.
        Assert.Contains("ST-1 Çay 1 kg 10 Adet 100,00 TL %20 1.000,00 TL", sayfa);
        // The VAT line comes from KdvDetay: 20% of 1000 = 200.
        Assert.Contains("Hesaplanan KDV(%20) 200,00 TL", sayfa);
        // The amount due is GenelToplam: 1000 + 200 = 1200.
        Assert.Contains("Ödenecek Tutar 1.200,00 TL", sayfa);
        Assert.Contains("YALNIZ BİNİKİYÜZ TÜRK LİRASI", sayfa);
        Assert.Contains("Ziraat Bankası TR000000000000000000000001 TL", sayfa);
    }
}
