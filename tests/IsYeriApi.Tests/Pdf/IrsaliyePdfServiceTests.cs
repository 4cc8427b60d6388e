using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class IrsaliyePdfServiceTests
{
    [Fact]
    public void Uzun_irsaliye_satirlari_sayfalara_bolunur_imza_kutulari_son_sayfada()
    {
        var irsaliye = new IrsaliyeDetayDto
        {
            IrsaliyeNo = "IRS2025000000042", Seri = "IRS", Sira = 42, IrsaliyeTarihi = new DateTime(2025, 8, 5),
            SevkTarihi = new DateTime(2025, 8, 5, 14, 15, 0), Ettn = "ettn-42",
            Siparisler = [new SiparisRefDto { SiparisNo = "SP123", SiparisTarihi = new DateTime(2025, 8, 1) }],
            Alici = new AliciDto { Unvan = "Şölen Gıda", Tel = "+90 (532) 123 45 67" },
            Tasiyici = new TasiyiciDto { AracPlaka = "34 ABC 12", Sofor1 = new SoforDto { Adi = "İsmail", Soyadi = "Öz", Tckn = "11111111111" } },
            Satirlar = Enumerable.Range(1, 70).Select(i => new IrsaliyeSatirDto { SiraNo = i, StokKodu = $"ST{i:000}", Isim = $"Ürün {i}", Miktar = i + 0.5m, Birim = "Koli" }).ToList(),
        };

        var sayfalar = PdfOkuma.Sayfalar(new IrsaliyePdfService(PdfOkuma.Satici(), PdfOkuma.Ortam()).Generate(irsaliye));

        Assert.True(sayfalar.Length > 1);
        Assert.Contains("e-İRSALİYE", sayfalar[0]);
        // Only the time part of SevkTarihi is printed.
        Assert.Contains("Sevk Zamanı 14:15:00", sayfalar[0]);
        // The order number SP123 prints as SP-123, split after its letters.
        Assert.Contains("Sipariş No SP-123", sayfalar[0]);
        // The phone is reduced to digits, and +90 becomes a leading 0.
        Assert.Contains("Tel: 05321234567", sayfalar[0]);
        // A quantity of i + 0.5 prints with one decimal, for example 1,5.
        Assert.Contains("1 ST001 Ürün 1 1,5 Koli", sayfalar[0]);
        Assert.Contains("70 ST070 Ürün 70 70,5 Koli", sayfalar[^1]);
        Assert.Contains("Araç Plaka: 34 ABC 12", sayfalar[^1]);
        Assert.Contains("Şoför: İsmail Öz", sayfalar[^1]);
        Assert.Contains("Teslim Eden", sayfalar[^1]);
        // Signature boxes appear on the last page only.
        Assert.DoesNotContain("Teslim Eden", string.Join(" ", sayfalar[..^1]));
    }
}
