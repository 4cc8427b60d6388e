using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Stok;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class StokListePdfServiceTests
{
    [Fact]
    public void Stok_satis_listesi_miktara_gore_sirali_sayfalara_bolunur_ve_kdvli_fiyat_basar()
    {
        var istek = new StokListePdfRequestDto
        {
            Arama = " çay ",
            Satirlar = Enumerable.Range(1, 90)
                .Select(i => new StokListePdfSatirDto { Kod = $"ST{i:000}", Isim = $"Çay Ürünü {i}", Miktar = i, Birim = "Koli" })
                .ToList(),
        };
        // ST001 has a cost of zero, which gives no price.
        var maliyet = new Dictionary<string, decimal> { ["ST090"] = 100m, ["ST001"] = 0m };
        var kdv = new Dictionary<string, decimal> { ["ST090"] = 10m };

        var sayfalar = PdfOkuma.Sayfalar(new StokListePdfService(PdfOkuma.Satici(), PdfOkuma.Ortam())
            .Generate(istek, maliyetler: maliyet, karYuzde: 25, kdvOranlari: kdv, olusturmaZamani: new DateTime(2025, 7, 1, 8, 0, 0)));

        Assert.True(sayfalar.Length > 1);
        Assert.Contains("STOK SATIŞ LİSTESİ", sayfalar[0]);
        Assert.Contains("\"çay\" araması • 90 ürün", sayfalar[0]);
        Assert.Contains("# Stok Kodu Stok Adı Miktar Birim Fiyat", sayfalar[^1]);
        // Largest quantity first; 100 × 1.25 profit × 1.10 VAT.
        Assert.Contains("1 ST090 Çay Ürünü 90 90 Koli 137,50", sayfalar[0]);
        // A zero cost prints a dash. ST001 is last because it has the smallest quantity.
        Assert.Contains("90 ST001 Çay Ürünü 1 1 Koli —", sayfalar[^1]);
        for (var i = 0; i < sayfalar.Length; i++)
        {
            // The footer lines repeat on every page.
            Assert.Contains("Oluşturma: 01.07.2025 08:00", sayfalar[i]);
            Assert.Contains("Fiyatlara KDV dahildir.", sayfalar[i]);
            Assert.Contains($"Sayfa {i + 1} / {sayfalar.Length}", sayfalar[i]);
        }
    }
}
