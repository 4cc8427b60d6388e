using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Raporlar;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class CariRaporPdfServiceTests
{
    [Fact]
    public void Uzun_grup_tablosu_sayfalara_bolunur_baslik_ve_sayfa_numarasi_her_sayfada()
    {
        // 120 rows force several pages. Borc grows with i, so the print order is known in advance.
        var satirlar = Enumerable.Range(1, 120)
            .Select(i => new CariRaporHesapSatiri { Kod = $"120.{i:000}", Unvan = $"Müşteri İşletme {i}", GrupKodu = "BAYİ", Borc = 1000m + i })
            .ToList();
        var gr = new[] { new CariRaporGrSatiri { Ad = "Şube Güney", Borc = 500m, Alacak = 200m } };

        var sayfalar = PdfOkuma.Sayfalar(new CariRaporPdfService()
            .Generate("Ayşe Yılmaz", satirlar, gr, ["BAYİ"], new DateTime(2025, 6, 30)));

        Assert.True(sayfalar.Length > 1);
        for (var i = 0; i < sayfalar.Length; i++)
        {
            Assert.Contains("CARİ BAKİYE RAPORU", sayfalar[i]);
            Assert.Contains($"Sayfa {i + 1} / {sayfalar.Length}", sayfalar[i]);
        }
        // Rows are printed by Net descending, so the first page starts with the largest debt and
        // every row appears exactly once, the last one on a later page under a repeated header.
        Assert.Contains("120.120 Müşteri İşletme 120 BAYİ 1.120", sayfalar[0]);
        var tumu = string.Join(" ", sayfalar);
        // Each code must occur exactly once across all pages, so a page break may neither repeat
        // nor drop a row.
        Assert.All(satirlar, s => Assert.Single(System.Text.RegularExpressions.Regex.Matches(tumu, $@"\b{System.Text.RegularExpressions.Regex.Escape(s.Kod)}\b")));
        Assert.Contains("Cari Kodu Cari Adı Grup", sayfalar[^1]);
        Assert.Contains("120.001 Müşteri İşletme 1", string.Join(" ", sayfalar[1..]));
        // The group total is the Borc sum in Turkish grouping: 120 × 1000 + 7260 = 127.260.
        Assert.Contains("BAYİ Toplam " + satirlar.Sum(s => s.Borc).ToString("N0", new System.Globalization.CultureInfo("tr-TR")), tumu);
        // The Gr row prints Borc, Alacak and their difference: 500 − 200 = 300.
        Assert.Contains("Şube Güney 500 200 300", sayfalar[^1]);
    }
}
