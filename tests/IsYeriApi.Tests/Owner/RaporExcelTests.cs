using ClosedXML.Excel;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Raporlar;
using Xunit;

namespace IsYeriApi.Tests.Owner;

/// <summary>Cari bakiye ve satış analizi Excel çıktıları, dosyadan geri okunarak.</summary>
public class RaporExcelTests
{
    /// <summary>
    /// The workbook is read back from the generated bytes, so this checks the file as written.
    /// </summary>
    private static IXLWorksheet Sayfa(byte[] xlsx, string ad) => new XLWorkbook(new MemoryStream(xlsx)).Worksheet(ad);

    [Fact]
    public void Cari_bakiye_borc_modu_alacaklilari_atar_gruplari_ayar_sirasiyla_grupsuzu_sona_dizer()
    {
        CariRaporHesapSatiri Cari(string kod, string grup, decimal borc, decimal alacak) =>
            new() { Kod = kod, Unvan = kod + " Ltd.", GrupKodu = grup, Borc = borc, Alacak = alacak };
        // A blank group falls into GRUPSUZ. "bayi" and "BAYİ" land in one group under the
        // configured "BAYİ". Unconfigured groups follow the configured ones, and GRUPSUZ and then
        // GR come last.
        var cariler = new[]
        {
            Cari("120.1", " ", 500m, 0m),
            Cari("120.2", "market", 900m, 100m),
            Cari("120.3", "bayi", 300m, 0m),
            Cari("120.4", "BAYİ", 100m, 400m),     // alacaklı: borç modunda yazılmaz
            Cari("120.5", "BAYİ", 1200.5m, 0m),
        };
        // This GR row is on the credit side (10 debt, 50 credit), so debt mode writes the
        // not-found note instead.
        var gr = new[] { new CariRaporGrSatiri { Ad = "Şube", Borc = 10m, Alacak = 50m } };

        var ws = Sayfa(new CariRaporExcelService().Generate("Ayşe", cariler, gr, ["BAYİ"], sadeceBorc: true), "Cari Bakiye");
        var metinler = ws.Column(1).CellsUsed().Select(c => c.GetString()).ToList();

        Assert.Equal(["Grup : BAYİ", "Grup : market", "Grup : GRUPSUZ", "GR — Sorumluluk Merkezleri"],
            metinler.Where(m => m.StartsWith("Grup :") || m.StartsWith("GR —")));
        Assert.DoesNotContain("120.4", metinler);
        // Grup içinde net bakiyesi büyük olan önce; borç modunda bakiye 5. sütunda, toplam yuvarlanmış.
        var bayi = metinler.IndexOf("Grup : BAYİ");
        // 1200.5 sorts before 300. The skip of 2 passes the group title and the header row.
        Assert.Equal(["120.5", "120.3"], metinler.Skip(bayi + 2).Take(2));
        var toplam = ws.Column(1).CellsUsed().Single(c => c.GetString() == "BAYİ Toplam");
        // 1200.5 + 300 = 1500.5, which is written as 1501.
        Assert.Equal(1501m, toplam.WorksheetRow().Cell(5).GetValue<decimal>());
        // In debt mode, column 7 stays empty.
        Assert.True(toplam.WorksheetRow().Cell(7).IsEmpty());
        Assert.Contains("Bu plasiyer için borç bakiyeli GR kaydı bulunamadı.", metinler);
    }

    [Fact]
    public void Satis_analizi_excel_kar_sutunlari_maliyetsiz_satiri_isaretler_toplam_suzgecin_disinda()
    {
        // Kâr % is kar * 100 / maliyetli, so a row without cost gets null there.
        SatisAnaliziSatir Satir(string etiket, decimal ciro, decimal? maliyetli, decimal? kar) =>
            new("k", etiket, "C01", ciro, ciro * 1.2m, 0, 2, 4, maliyetli, kar, kar * 100 / maliyetli, null, null, null, null, null, false);
        SatisAnalizi Rapor(bool kar) => new("cari", new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 31), [], null, [], [], null, null,
            kar, false, 3000m, 3600m, 0m, 4, 2000m, 500m, 33.333m, null, null, null, false,
            [Satir("Çiçek Gıda", 2000m, 1500m, 500m), Satir("Gül Market", 1000m, null, null)]);

        var ws = Sayfa(new SatisAnaliziDisaAktarmaService().Excel(Rapor(true)), "Satış Analizi");
        var baslik = ws.Column(1).CellsUsed().Single(c => c.GetString() == "Müşteri").WorksheetRow();
        Assert.Equal("Kâr %", baslik.Cell(9).GetString());
        Assert.Equal(1500m, baslik.RowBelow().Cell(7).GetValue<decimal>());
        Assert.Equal("maliyet yok", baslik.RowBelow(2).Cell(7).GetString());
        var toplam = baslik.RowBelow(3);
        Assert.Equal("TOPLAM", toplam.Cell(1).GetString());
        // The total shows the report's own 33.333 and does not recompute it from the rows.
        Assert.Equal(33.333m, toplam.Cell(9).GetValue<decimal>());
        // The filter stops one row above TOTAL, so filtering or sorting never moves the total.
        Assert.Equal(toplam.RowNumber() - 1, ws.AutoFilter.Range.LastRow().RowNumber());
        // The note cites the revenue with known cost, 2000, in Turkish number format.
        Assert.Contains(ws.Column(1).CellsUsed(), c => c.GetString().StartsWith("Kâr, maliyeti bilinen 2.000 TL"));

        // Kâr görünmeyen kullanıcıda kâr sütunları ve notu hiç yazılmaz.
        var kisa = Sayfa(new SatisAnaliziDisaAktarmaService().Excel(Rapor(false)), "Satış Analizi");
        // Without profit, the sheet ends at column 6.
        Assert.Equal(6, kisa.LastColumnUsed()!.ColumnNumber());
        Assert.DoesNotContain(kisa.Column(1).CellsUsed(), c => c.GetString().StartsWith("Kâr,"));
    }
}
