using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Raporlar;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class CariMutabakatPdfServiceTests
{
    [Fact]
    public void Her_cariye_bir_sayfa_devir_hareketler_toplam_ve_borclu_kapanis_basar()
    {
        // Each statement has two moves, newest first. The older row's running balance is bakiye +
        // 200.
        MutabakatBelge Belge(string unvan, decimal bakiye) => new()
        {
            Cari = new CariSummaryDto { Kod = "120.01", Unvan = unvan, Il = "Bursa" },
            Bakiye = bakiye,
            // Newest first, as the list arrives.
            SonHareketler =
            [
                new CariHareketDto { Tarih = new DateTime(2025, 3, 2), EvrakTip = 1, Tip = 1, Meblag = 200m, Bakiye = bakiye },
                new CariHareketDto { Tarih = new DateTime(2025, 3, 1), EvrakTip = 63, Tip = 0, Meblag = 500m, Bakiye = bakiye + 200m, BelgeNo = "F-9" },
            ],
        };

        var sayfalar = PdfOkuma.Sayfalar(new CariMutabakatPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam())
            .Generate([Belge("Çelik Yapı Ltd.", 1500m), Belge("Ilgaz Şekercilik", -40m)], new DateTime(2025, 3, 31)));

        Assert.Equal(2, sayfalar.Length);
        Assert.Contains("Çelik Yapı Ltd.", sayfalar[0]);
        // The opening balance is the oldest row's balance minus its debit: 1700 − 500 = 1200.
        Assert.Contains("DEVİR Önceki bakiye 1.200,00", sayfalar[0]);
        Assert.Contains("01.03.2025 Satış Faturası Belge No: F-9 500,00 1.700,00", sayfalar[0]);
        // Debit 500, credit 200, closing balance 1200 + 500 − 200 = 1500.
        Assert.Contains("TOPLAM 500,00 200,00 1.500,00", sayfalar[0]);
        Assert.Contains("1.500,00 TL (YALNIZ BİNBEŞYÜZ TÜRK LİRASI) borçlu", sayfalar[0]);
        Assert.Contains("1 / 2", sayfalar[0]);
        Assert.Contains("Ilgaz Şekercilik", sayfalar[1]);
        // A negative balance prints as its absolute value and is marked alacaklı.
        Assert.Contains("40,00 TL (YALNIZ KIRK TÜRK LİRASI) alacaklı", sayfalar[1]);
        Assert.Contains("2 / 2", sayfalar[1]);
    }
}
