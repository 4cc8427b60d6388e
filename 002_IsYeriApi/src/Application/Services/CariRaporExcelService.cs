/*
 * Builds a one-sheet Excel report of a plasiyer's cari balances and returns the saved workbook as
 * a byte array. Generate writes a title block first. It then writes one section per group from
 * CariRaporPdfService.GrupBolumleri, each with a header row, data rows and a total row. A GR
 * section sorted by Net follows, with its own total. With sadeceBorc, rows are first filtered
 * through CariRaporPdfService.BorcluSatirlar and the Alacak columns are dropped: the cari table
 * narrows from 7 to 5 columns and the GR table from 5 to 3. A single row counter, satir, moves
 * down the sheet, and the private helpers style each kind of cell.
 */
using System.Globalization;
using ClosedXML.Excel;
using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Plasiyer cari bakiye raporu — .xlsx.
/// Cariler gruplara göre (CariRaporPdfService.GrupBolumleri) bölünür;
/// sorumluluk merkezleri ayrı bölümde listelenir.
/// Sayı hücreleri rakam olarak yazılır (Excel'de hesap yapılabilir).
/// </summary>
public class CariRaporExcelService
{
    /// <summary>
    /// HTML hex colours, converted by XLColor.FromHtml wherever they are applied.
    /// </summary>
    private const string HeaderBg = "#E8E8E8";
    private const string ToplamBg = "#F0F0F0";
    private const string Gri = "#666666";
    private const string CizgiKoyu = "#333333";
    private const string CizgiAcik = "#CCCCCC";
    private const string NumFmt = "#,##0"; // tam sayı, ondalık yok

    /// <summary>
    /// Used only to format the report date.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public byte[] Generate(string plasiyer, IReadOnlyList<CariRaporHesapSatiri> cariSatirlar,
        IReadOnlyList<CariRaporGrSatiri> grSatirlar, IReadOnlyList<string> grupSirasi,
        bool sadeceBorc = false)
    {
        // Counts are taken before filtering. An empty table can then show "no debtor rows" instead
        // of "no rows at all".
        var cariVarmiydi = cariSatirlar.Count > 0;
        var grVarmiydi = grSatirlar.Count > 0;
        if (sadeceBorc)
        {
            cariSatirlar = CariRaporPdfService.BorcluSatirlar(cariSatirlar);
            grSatirlar = CariRaporPdfService.BorcluSatirlar(grSatirlar);
        }
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Cari Bakiye");

        ws.Column(1).Width = 16;
        ws.Column(2).Width = 42;
        ws.Column(3).Width = sadeceBorc ? 14 : 10;
        ws.Column(4).Width = 14;
        ws.Column(5).Width = sadeceBorc ? 15 : 14;
        // Columns 6 and 7 are used only in the full layout.
        if (!sadeceBorc)
        {
            ws.Column(6).Width = 15;
            ws.Column(7).Width = 15;
        }

        // DateTime.Today gives the server's local date at generation time.
        var tarih = DateTime.Today.ToString("dd.MM.yyyy", Tr);
        var satir = 1;

        ws.Cell(satir, 1).Value = "CARİ BAKİYE RAPORU";
        ws.Cell(satir, 1).Style.Font.Bold = true;
        ws.Cell(satir, 1).Style.Font.FontSize = 15;
        satir++;

        ws.Cell(satir, 1).Value = "Plasiyer: " + plasiyer;
        ws.Cell(satir, 1).Style.Font.Bold = true;
        ws.Cell(satir, 1).Style.Font.FontSize = 11;
        satir++;

        ws.Cell(satir, 1).Value = tarih;
        ws.Cell(satir, 1).Style.Font.FontColor = XLColor.FromHtml(Gri);
        satir++;

        Italik(ws.Cell(satir, 1), "Not: Bakiyeler, Mikro'da henüz faturalanmamış (bekleyen) satış irsaliyelerini ve satış iade irsaliyelerini de içerir.");
        satir++;

        if (sadeceBorc)
        {
            Italik(ws.Cell(satir, 1), "Yalnızca borç bakiyesi olan cariler ve sorumluluk merkezleri gösterilmektedir.");
            satir++;
        }

        // Leaves a blank row between the title block and the first section.
        satir++;

        if (cariSatirlar.Count == 0)
        {
            Italik(ws.Cell(satir, 1), cariVarmiydi ? "Bu plasiyer için borç bakiyeli cari bulunamadı." : "Bu plasiyer için cari hesap kaydı bulunamadı.");
            // Two rows are skipped, so a blank row separates the message from the GR section.
            satir += 2;
        }
        else
        {
            var cariBasliklari = sadeceBorc
                ? new[] { "Cari Kodu", "Cari Adı", "Grup", "Borç", "Borç Bakiye" }
                : new[] { "Cari Kodu", "Cari Adı", "Grup", "Borç", "Alacak", "Borç Bakiye", "Alacak Bakiye" };

            foreach (var (grupAdi, grupCarileri) in CariRaporPdfService.GrupBolumleri(cariSatirlar, grupSirasi))
            {
                BolumBasligi(ws.Cell(satir, 1), "Grup : " + grupAdi);
                satir++;

                for (var k = 0; k < cariBasliklari.Length; k++)
                    Baslik(ws.Cell(satir, k + 1), cariBasliklari[k], k >= 3);
                satir++;

                foreach (var c in grupCarileri)
                {
                    Metin(ws.Cell(satir, 1), c.Kod);
                    Metin(ws.Cell(satir, 2), c.Unvan);
                    // Column 3 repeats the section's group name rather than a field of the row.
                    Metin(ws.Cell(satir, 3), grupAdi);
                    Sayi(ws.Cell(satir, 4), c.Borc);
                    if (sadeceBorc)
                    {
                        Sayi(ws.Cell(satir, 5), c.BorcBakiye);
                    }
                    else
                    {
                        Sayi(ws.Cell(satir, 5), c.Alacak);
                        Sayi(ws.Cell(satir, 6), c.BorcBakiye);
                        Sayi(ws.Cell(satir, 7), c.AlacakBakiye);
                    }
                    satir++;
                }

                // The label is merged across columns 1..tcols so the Borç Bakiye total lands under
                // its own column. With sadeceBorc, tcols=4 and the total goes in column 5.
                // Otherwise tcols=5, with totals in columns 6 and 7. The Borç and Alacak columns
                // get no total because the merge covers them.
                var tcols = sadeceBorc ? 4 : 5;
                ws.Cell(satir, 1).Value = grupAdi + " Toplam";
                ws.Range(satir, 1, satir, tcols).Merge();
                Toplam(ws.Range(satir, 1, satir, tcols), true);
                ToplamSayi(ws.Cell(satir, tcols + 1), grupCarileri.Sum(x => x.BorcBakiye));
                if (!sadeceBorc)
                    ToplamSayi(ws.Cell(satir, 7), grupCarileri.Sum(x => x.AlacakBakiye));
                // Skipping two rows leaves a blank row before the next group or the GR heading.
                satir += 2;
            }
        }

        // The GR heading is written even when the cari table was empty.
        BolumBasligi(ws.Cell(satir, 1), "GR — Sorumluluk Merkezleri");
        satir++;

        if (grSatirlar.Count == 0)
        {
            Italik(ws.Cell(satir, 1), grVarmiydi ? "Bu plasiyer için borç bakiyeli GR kaydı bulunamadı." : "Bu plasiyer için GR kaydı bulunamadı.");
        }
        else
        {
            var grBasliklari = sadeceBorc
                ? new[] { "Sorumluluk Merkezi", "Borç", "Borç Bakiye" }
                : new[] { "Sorumluluk Merkezi", "Borç", "Alacak", "Borç Bakiye", "Alacak Bakiye" };
            for (var k = 0; k < grBasliklari.Length; k++)
                Baslik(ws.Cell(satir, k + 1), grBasliklari[k], k >= 1);
            satir++;

            // Rows are ordered by Net, largest first, although Net itself is not a column.
            var gr = grSatirlar.OrderByDescending(x => x.Net).ToList();
            foreach (var s in gr)
            {
                Metin(ws.Cell(satir, 1), s.Ad);
                Sayi(ws.Cell(satir, 2), s.Borc);
                if (sadeceBorc)
                {
                    Sayi(ws.Cell(satir, 3), s.BorcBakiye);
                }
                else
                {
                    Sayi(ws.Cell(satir, 3), s.Alacak);
                    Sayi(ws.Cell(satir, 4), s.BorcBakiye);
                    Sayi(ws.Cell(satir, 5), s.AlacakBakiye);
                }
                satir++;
            }

            // Same merge rule as the group totals. With sadeceBorc, label covers 1..2 and the
            // total goes in column 3. Otherwise label covers 1..3 with totals in columns 4 and 5.
            var trcols = sadeceBorc ? 2 : 3;
            ws.Cell(satir, 1).Value = "GR Toplam";
            ws.Range(satir, 1, satir, trcols).Merge();
            Toplam(ws.Range(satir, 1, satir, trcols), true);
            ToplamSayi(ws.Cell(satir, trcols + 1), gr.Sum(x => x.BorcBakiye));
            if (!sadeceBorc)
                ToplamSayi(ws.Cell(satir, 5), gr.Sum(x => x.AlacakBakiye));
        }

        // Both the workbook and the stream are disposed when the method returns. The bytes are
        // copied out before that.
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    // ---- hücre stilleri ----

    private static void BolumBasligi(IXLCell cell, string txt)
    {
        cell.Value = txt;
        var s = cell.Style;
        s.Font.Bold = true;
        s.Font.FontSize = 12;
        s.Font.FontColor = XLColor.FromHtml(CizgiKoyu);
    }

    private static void Baslik(IXLCell cell, string txt, bool sag)
    {
        cell.Value = txt;
        var s = cell.Style;
        s.Font.Bold = true;
        s.Fill.BackgroundColor = XLColor.FromHtml(HeaderBg);
        s.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // The border grey is a literal, not one of the named colour constants.
        s.Border.OutsideBorderColor = XLColor.FromHtml("#888888");
        s.Alignment.Horizontal = sag ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
    }

    private static void Metin(IXLCell cell, string txt)
    {
        cell.Value = txt;
        var s = cell.Style;
        s.Border.OutsideBorder = XLBorderStyleValues.Thin;
        s.Border.OutsideBorderColor = XLColor.FromHtml(CizgiAcik);
    }

    private static void Sayi(IXLCell cell, decimal d)
    {
        // A zero value leaves the cell empty but still bordered and right-aligned. Other values
        // are rounded half away from zero, e.g. 1234.5 → 1235 and -0.5 → -1, then shown with
        // thousands grouping.
        if (d != 0)
        {
            cell.Value = Math.Round(d, 0, MidpointRounding.AwayFromZero);
            cell.Style.NumberFormat.Format = NumFmt;
        }
        var s = cell.Style;
        s.Border.OutsideBorder = XLBorderStyleValues.Thin;
        s.Border.OutsideBorderColor = XLColor.FromHtml(CizgiAcik);
        s.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }

    private static void Toplam(IXLRange range, bool sag)
    {
        var s = range.Style;
        s.Font.Bold = true;
        s.Fill.BackgroundColor = XLColor.FromHtml(ToplamBg);
        s.Border.TopBorder = XLBorderStyleValues.Thin;
        s.Border.TopBorderColor = XLColor.FromHtml(CizgiKoyu);
        // Both callers pass true, so merged total labels are right-aligned.
        if (sag)
            s.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }

    private static void ToplamSayi(IXLCell cell, decimal d)
    {
        // Unlike Sayi, a zero total is still written as 0.
        cell.Value = Math.Round(d, 0, MidpointRounding.AwayFromZero);
        cell.Style.NumberFormat.Format = NumFmt;
        var s = cell.Style;
        s.Font.Bold = true;
        s.Fill.BackgroundColor = XLColor.FromHtml(ToplamBg);
        s.Border.TopBorder = XLBorderStyleValues.Thin;
        s.Border.TopBorderColor = XLColor.FromHtml(CizgiKoyu);
        s.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }

    private static void Italik(IXLCell cell, string txt)
    {
        // Used for the notes under the title and for the empty-table messages.
        cell.Value = txt;
        var s = cell.Style;
        s.Font.Italic = true;
        s.Font.FontColor = XLColor.FromHtml(Gri);
    }
}
