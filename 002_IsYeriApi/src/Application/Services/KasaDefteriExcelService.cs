/*
 * Builds a one-sheet Excel workbook in memory from cash ledger rows and returns the saved file as
 * bytes. The sheet starts with a four-line title block: the title, the period with the row count,
 * today's date and an italic note. One blank row follows, then the header row and one row per
 * movement, written in the order given. The running balance is written exactly as each row
 * supplies it and is never recomputed here. Autofilter and frozen panes are added only when there
 * is at least one row.
 */
using ClosedXML.Excel;
using IsYeriApi.Contracts.Kasa;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Kasa defteri Excel çıktısı.
/// </summary>
public class KasaDefteriExcelService
{
    /// <summary>
    /// Used only to format today's date in the title block.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private const string HeaderBg = "#E8E8E8";
    private const string Gri = "#666666";
    private const string CizgiKoyu = "#333333";
    private const string CizgiAcik = "#CCCCCC";
    /// <summary>
    /// Amounts stay numeric cells, so this format changes only their display, not their value.
    /// </summary>
    private const string NumFmt = "#,##0.00";

    /// <summary>
    /// The period is used only as text in the subtitle; the row count shown there is the full list
    /// length.
    /// </summary>
    public byte[] Generate(string donem, IReadOnlyList<KasaHareketDto> satirlar)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Kasa Defteri");

        ws.Column(1).Width = 11;
        ws.Column(2).Width = 18;
        ws.Column(3).Width = 52;
        ws.Column(4).Width = 18;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 14;
        ws.Column(7).Width = 16;
        ws.Column(8).Width = 22;

        int row = 1;
        ws.Cell(row, 1).Value = "KASA DEFTERİ";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 15;
        row++;

        ws.Cell(row, 1).Value = $"Dönem: {donem}   ·   {satirlar.Count} kayıt";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 11;
        row++;

        ws.Cell(row, 1).Value = DateTime.Today.ToString("dd.MM.yyyy", Tr);
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(Gri);
        row++;

        var uyari = ws.Cell(row, 1);
        uyari.Value = "Bakiye sütunu TÜM defter üzerinden yürür; süzgeçli çıktıda satırların kendi toplamını değil, defterin o satırdaki gerçek bakiyesini gösterir.";
        uyari.Style.Font.Italic = true;
        uyari.Style.Font.FontSize = 9;
        uyari.Style.Font.FontColor = XLColor.FromHtml(Gri);

        // Leaves one blank row between the note and the header; with the note on row 4, the header
        // lands on row 6.
        row += 2;
        int headerRow = row;
        string[] basliklar = ["Tarih", "Kategori", "Açıklama", "Kişi", "Giren", "Çıkan", "Bakiye", "İşaretler"];
        for (int i = 0; i < basliklar.Length; i++)
        {
            var c = ws.Cell(row, i + 1);
            c.Value = basliklar[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderBg);
            c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            c.Style.Border.BottomBorderColor = XLColor.FromHtml(CizgiKoyu);
        }
        row++;

        foreach (var s in satirlar)
        {
            // Tarih: ISO tarih hücreye Date olarak girer ki sıralanabilsin.
            if (DateTime.TryParseExact(s.Tarih, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
            {
                ws.Cell(row, 1).Value = dt;
                ws.Cell(row, 1).Style.DateFormat.Format = "dd.MM.yyyy";
            }
            else
            {
                // Text that does not parse as an ISO date is kept as raw text, so it sorts as text
                // rather than as a date.
                ws.Cell(row, 1).Value = s.Tarih;
            }

            ws.Cell(row, 2).Value = s.KategoriAd ?? "(belirsiz)";
            ws.Cell(row, 3).Value = s.Aciklama ?? "";
            ws.Cell(row, 4).Value = s.PersonelAd ?? "";

            // Zero amounts leave the cell empty, so usually only one of Giren or Çıkan shows,
            // while the balance is always written, even when it is zero.
            if (s.Giren != 0m) Tutar(ws.Cell(row, 5), s.Giren);
            if (s.Cikan != 0m) Tutar(ws.Cell(row, 6), s.Cikan);
            Tutar(ws.Cell(row, 7), s.YuruyenBakiye);

            // The capacity is four because at most four flags can be added below.
            var isaretler = new List<string>(4);
            if (s.NakitDisi) isaretler.Add("nakit dışı");
            if (s.SupheliTarih) isaretler.Add("şüpheli tarih");
            // Only the exact value "TAHMIN" adds this flag.
            if (s.KategoriKaynak == "TAHMIN") isaretler.Add("kategori tahmin");
            if (s.ExcelSatir is { } es) isaretler.Add($"Excel satır {es}");
            if (isaretler.Count > 0)
            {
                var ic = ws.Cell(row, 8);
                ic.Value = string.Join(", ", isaretler);
                ic.Style.Font.FontSize = 9;
                ic.Style.Font.FontColor = XLColor.FromHtml(Gri);
            }

            // The hairline spans all eight columns, including empty cells, so every row reads as
            // one band.
            ws.Row(row).Cells(1, 8).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
            ws.Row(row).Cells(1, 8).Style.Border.BottomBorderColor = XLColor.FromHtml(CizgiAcik);
            row++;
        }

        // With no data rows, the filter and freeze are skipped and only the header is left.
        if (satirlar.Count > 0)
        {
            // The range runs from the header to `row - 1`, because `row` has already moved past
            // the last data row.
            ws.Range(headerRow, 1, row - 1, 8).SetAutoFilter();
            // Freezes every row up to and including the header, so the title block and the column
            // names stay visible while scrolling.
            ws.SheetView.FreezeRows(headerRow);
        }

        using var stream = new MemoryStream();
        wb.SaveAs(stream);
        // `ToArray` copies the bytes out before the stream is disposed.
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a numeric amount with two decimals and right alignment, so the cell can still be
    /// summed in Excel.
    /// </summary>
    private static void Tutar(IXLCell c, decimal v)
    {
        c.Value = v;
        c.Style.NumberFormat.Format = NumFmt;
        c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }
}
