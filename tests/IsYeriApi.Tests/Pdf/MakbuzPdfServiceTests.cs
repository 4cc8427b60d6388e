using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Cari;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class MakbuzPdfServiceTests
{
    [Fact]
    public void Tahsilat_makbuzu_satirlari_toplami_ve_yaziyla_tutari_basar()
    {
        var servis = new MakbuzPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam());
        var cari = new CariSummaryDto { Unvan = "Çağlayan Şekerleme Ltd.", VergiDairesi = "Göztepe", VergiNo = "9876543210" };
        var satirlar = new[]
        {
            new CariHareketKalemDto { Cinsi = 0, Aciklama = "Peşin ödeme", Borc = 1000m, BelgeTarihi = new DateTime(2025, 3, 14) },
            new CariHareketKalemDto { Cinsi = 17, Aciklama = "Havale ığüşöç", Alacak = 234.5m, BelgeTarihi = new DateTime(2025, 3, 15) },
        };

        // "A" and 42 are printed together as the document number A-42.
        var sayfa = Assert.Single(PdfOkuma.Sayfalar(servis.Generate(cari, 1, "A", 42, satirlar)));

        Assert.Contains("Tahsilat Makbuzu", sayfa);
        Assert.Contains("Çağlayan Şekerleme Ltd.", sayfa);
        Assert.Contains("14.03.2025", sayfa);
        Assert.Contains("A-42", sayfa);
        Assert.Contains("Havale ığüşöç 234,50", sayfa);
        // Toplam adds both columns: 1000 debit + 234.50 credit = 1234.50.
        Assert.Contains("Toplam 1.234,50", sayfa);
        Assert.Contains(":YALNIZ BİNİKİYÜZOTUZBEŞ", sayfa);
        // The seller title comes from PdfOkuma.Satici, not from the customer.
        Assert.Contains("Öztürk Gıda Şirketi", sayfa);
    }
}
