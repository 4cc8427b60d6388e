using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Irsaliye;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class IadeTalimatPdfServiceTests
{
    [Fact]
    public void Iade_bildirimi_irsaliye_kalemlerini_toplamlari_ve_kdv_farkini_basar()
    {
        var belge = new IadeTalimatDto
        {
            CariKod = "120.01.007",
            Unvan = "Güneş Büfe",
            Irsaliyeler =
            [
                new IadeTalimatIrsaliyeDto
                {
                    Seri = "IR", Sira = 15, Tarih = new DateTime(2025, 5, 2),
                    Kalemler =
                    [
                        new IadeTalimatKalemDto { StokKod = "ST-1", StokIsim = "Çikolatalı Gofret", Miktar = 12, Birim = "Adet", BirimFiyat = 25m, NetTutar = 300m, Kdv = 60m, BakiyeTutar = 300m },
                        new IadeTalimatKalemDto { StokKod = "ST-2", StokIsim = "Şekerli Bisküvi", Miktar = 2.5m, Birim = "Koli", BirimFiyat = 80m, NetTutar = 200m, Kdv = 40m, BakiyeTutar = 200m },
                    ],
                },
            ],
        };

        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new IadeTalimatPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam())
            .Generate(belge, new DateTime(2025, 6, 1))));

        Assert.Contains("İADE BİLDİRİMİ", sayfa);
        // The issue date is the second argument to Generate, not the date of the delivery note.
        Assert.Contains("Düzenleme Tarihi : 01.06.2025", sayfa);
        // The note header shows Seri-Sira, the item count and the net sum: 300 + 200 = 500.
        Assert.Contains("İrsaliye No: IR-15 (2 kalem) 500,00 TL", sayfa);
        // Fractional quantities print with two decimals, so 2.5 becomes 2,50.
        Assert.Contains("ST-2 Şekerli Bisküvi 2,50 Koli 80,00 200,00", sayfa);
        Assert.Contains("GENEL TOPLAM (KDV Hariç) 500,00", sayfa);
        // The VAT-included total adds each Kdv: 500 + 60 + 40 = 600.
        Assert.Contains("KDV Dahil Toplam 600,00 TL", sayfa);
        // The balance carries no VAT (500 against 600 VAT included), so the VAT-excluded wording
        // and the 100,00 that will follow are printed.
        Assert.Contains("KDV hariçtir", sayfa);
        Assert.Contains("aradaki 100,00 TL", sayfa);
        Assert.Contains("1 / 1", sayfa);
    }
}
