using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Pos;
using Xunit;

namespace IsYeriApi.Tests.Pdf;

public class PosSlipPdfServiceTests
{
    [Fact]
    public void Pos_slipi_tutari_karti_taksidi_ve_banka_kodlarini_basar()
    {
        var odeme = new OdemeDetayDto
        {
            OrderId = "SIP-2025-0001", BankaAdi = "Kuveyt Türk", CariKod = "120.05", CariUnvan = "Işık Market",
            Tutar = 1234.5m, ParaBirimi = "TRY", Taksit = 3, KartBin = "454360", KartSon4 = "1234",
            KartTipi = "kredi", KartSahibi = "  ayşe çelik ", BankaAuthCode = "A1B2", IstekZamani = new DateTime(2025, 4, 1, 9, 30, 0),
        };

        var sayfa = Assert.Single(PdfOkuma.Sayfalar(new PosSlipPdfService(PdfOkuma.Satici(), PdfOkuma.Ortam())
            .Generate(odeme, "000123")));

        Assert.Contains("SATIŞ BELGESİ", sayfa);
        // An IstekZamani of 09:30 is expected to print as 12:30, three hours later.
        Assert.Contains("Tarih 01.04.2025 12:30", sayfa);
        Assert.Contains("Üye İşyeri No 000123", sayfa);
        // Only the BIN and the last four digits are printed. The middle of the card number is
        // masked.
        Assert.Contains("Kart No 454360 ****** 1234", sayfa);
        // The holder name is trimmed and upper-cased with Turkish rules (ş → Ş).
        Assert.Contains("Kart Sahibi AYŞE ÇELİK", sayfa);
        Assert.Contains("Taksit 3 TAKSİT", sayfa);
        Assert.Contains("Onay Kodu A1B2", sayfa);
        // No reference number is set, so its row is left out.
        Assert.DoesNotContain("Referans No", sayfa);
        Assert.Contains("TUTAR 1.234,50 TL", sayfa);
        Assert.Contains("Müşteri: Işık Market", sayfa);
    }
}
