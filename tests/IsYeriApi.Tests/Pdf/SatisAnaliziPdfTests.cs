using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Raporlar;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class SatisAnaliziPdfTests
{
    [Fact]
    public void Satis_analizi_pdf_filtreleri_satirlari_kar_sutunlarini_ve_toplami_basar()
    {
        // The margin is kar × 100 / maliyetli. A null cost makes the margin null too.
        SatisAnaliziSatir Satir(string etiket, decimal ciro, decimal? maliyetli, decimal? kar) =>
            new("k", etiket, "P01", ciro, ciro * 1.2m, 0, 3, 5, maliyetli, kar, kar * 100 / maliyetli, null, null, null, null, null, false);
        var rapor = new SatisAnalizi("plasiyer", new DateOnly(2025, 1, 1), new DateOnly(2025, 1, 31), ["Ömer"], "Çiçek Gıda", [], ["Ülker"],
            null, null, true, false, 3000m, 3600m, 0m, 6, 2000m, 400m, 25m, null, null, null, false,
            [Satir("Ömer Şahin", 2000m, 1600m, 400m), Satir("Gülşen İnce", 1000m, null, null)]);

        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new SatisAnaliziDisaAktarmaService().Pdf(rapor)));

        Assert.Contains("Satış Analizi — Plasiyer bazında", sayfa);
        Assert.Contains("01.01.2025 – 31.01.2025", sayfa);
        // Empty filter lists are left out of the filter line.
        Assert.Contains("Filtreler — Plasiyer: Ömer · Müşteri: Çiçek Gıda · Marka: Ülker", sayfa);
        Assert.Contains("Ömer Şahin", sayfa);
        // The margin is 400 × 100 / 1600 = 25,00.
        Assert.Contains("P01 2.000 2.400 3 1.600 400 25,00", sayfa);
        // A row with no cost shows "maliyet yok" in place of cost, profit and margin.
        Assert.Contains("Gülşen İnce P01 1.000 1.200 3 maliyet yok", sayfa);
        Assert.Contains("TOPLAM 3.000 3.600 0 6 2.000 400 25,00", sayfa);
        Assert.Contains("1 / 1", sayfa);
    }
}
