using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Tests.Pdf;
using Microsoft.Extensions.Options;
using Xunit;

namespace IsYeriApi.Tests.Invoices;

public class FaturaPdfServiceTests
{
    [Fact]
    public void Satis_faturasi_alicisi_satirlari_ve_toplamiyla_basilir()
    {
        // The seller block comes from PdfOkuma.Satici, not from the invoice, and is checked at the
        // end.
        var servis = new FaturaPdfService(PdfOkuma.Satici(),
            Options.Create(new FaturaBankasiOptions { BankaAdi = "Örnek Bankası", Iban = "TR000000000000000000000001" }), PdfOkuma.Ortam());
        var fatura = new FaturaDetayDto
        {
            Ettn = "0f8fad5b-d9cb-469f-a165-70867728950e",
            FaturaNo = "TEK2026000000042",
            FaturaTarihi = new DateTime(2026, 3, 10),
            FaturaTipi = "SATIS",
            FaturaYonu = "SATIS",
            Alici = new AliciDto { Unvan = "Çağlayan Şekerleme Ltd.", Vkn = "9876543210", VergiDairesi = "Göztepe" },
            Satirlar = [new FaturaSatirDto { Isim = "Lokum ığüşöç", StokKodu = "LK1", Miktar = 2, Birim = "KG", BirimFiyat = 50m, BrutTutar = 100m, NetTutar = 100m, KdvOrani = 20, KdvTutar = 20m, GenelTutar = 120m }],
            Tutarlar = new TutarlarDto { ToplamMalHizmet = 100m, KdvMatrahi = 100m, GenelToplam = 120m, KdvDetay = [new KdvDetayDto { Oran = 20, Matrah = 100m, Tutar = 20m }] },
            YaziylatuTutar = "YÜZYİRMİ TL",
            QrKodIcerigi = "{}",
        };

        // Text from all pages is joined, so an assertion holds wherever the layout puts the text.
        var metin = string.Join(" ", PdfOkuma.Sayfalar(servis.Generate(fatura)));

        Assert.Contains("TEK2026000000042", metin);
        Assert.Contains("Çağlayan Şekerleme Ltd.", metin);
        // The Turkish letters in the item name must come out unchanged in the extracted text.
        Assert.Contains("Lokum ığüşöç", metin);
        // Amounts print with a decimal comma and two places.
        Assert.Contains("120,00", metin);
        Assert.Contains("Öztürk Gıda Şirketi", metin);
    }
}
