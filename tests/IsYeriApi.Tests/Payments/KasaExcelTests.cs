using ClosedXML.Excel;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Kasa;
using Xunit;

namespace IsYeriApi.Tests.Payments;

/// <summary>Kasa defteri ve kişi hesapları Excel çıktıları.</summary>
public sealed class KasaExcelTests
{
    [Fact]
    public void Defter_tarihi_hucreye_tarih_olarak_yazar_sifir_tutari_bos_birakir()
    {
        var bayt = new KasaDefteriExcelService().Generate("Mart", new[]
        {
            new KasaHareketDto { Tarih = "2024-03-05", Giren = 100m, YuruyenBakiye = 100m, KategoriKaynak = "TAHMIN", ExcelSatir = 12 },
            new KasaHareketDto { Tarih = "bozuk", Cikan = 40m, YuruyenBakiye = 60m, NakitDisi = true },
        });
        using var kitap = new XLWorkbook(new MemoryStream(bayt));
        var sayfa = kitap.Worksheet("Kasa Defteri");
        // The first date cell is located, not a fixed row, so header rows can change without
        // breaking the test.
        var ilk = sayfa.Column(1).CellsUsed().First(c => c.Value.IsDateTime);
        var satir = ilk.Address.RowNumber;
        Assert.Equal(new DateTime(2024, 3, 5), ilk.GetDateTime());
        // The first row has no Cikan, so the zero amount is left blank instead of being written as
        // 0.
        Assert.True(sayfa.Cell(satir, 6).IsEmpty());
        // The note column combines the category source and the original Excel row.
        Assert.Equal("kategori tahmin, Excel satır 12", sayfa.Cell(satir, 8).GetString());
        // A date that cannot be parsed is written back as text.
        Assert.Equal("bozuk", sayfa.Cell(satir + 1, 1).GetString());
        // A row with no category is shown as "(belirsiz)".
        Assert.Equal("(belirsiz)", sayfa.Cell(satir + 1, 2).GetString());
        Assert.Equal("nakit dışı", sayfa.Cell(satir + 1, 8).GetString());
    }

    [Fact]
    public void Kisi_sayfalari_ozetten_sonra_ayni_adlar_ayrilir_hareketsiz_kisiye_sayfa_acilmaz()
    {
        KasaEkstreDto Ekstre(int adet) => new()
        {
            Satirlar = Enumerable.Range(0, adet).Select(i => new KasaEkstreSatirDto { Tarih = "2024-01-02", Tur = "MAAS", Borc = 10 }).ToList(),
        };
        var bayt = new KasaPersonelExcelService().Generate("Ocak", new[]
        {
            (new KasaPersonelDto { Ad = "Ali/Veli" }, Ekstre(1)),
            (new KasaPersonelDto { Ad = "ALI VELI" }, Ekstre(2)),
            (new KasaPersonelDto { Ad = "Boş" }, Ekstre(0)),
        });
        using var kitap = new XLWorkbook(new MemoryStream(bayt));
        // '/' is not allowed in Excel sheet names, so it becomes a space. "ALI VELI" then clashes
        // with "Ali Veli", because sheet names compare case-insensitively, and it gets " (2)". The
        // person with no rows gets no sheet. The summary sheet comes first.
        Assert.Equal(new[] { "Özet", "Ali Veli", "ALI VELI (2)" }, kitap.Worksheets.Select(s => s.Name));
    }
}
