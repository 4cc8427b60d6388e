/*
 * Turns a SatisAnalizi report model into either an Excel workbook or an A4 PDF, each returned as a
 * byte array. Both Excel and Pdf follow the same layout: a title naming the axis from
 * EksenBasligi, the period formatted by TarihTr, an optional filter line from FiltreOzeti, an
 * optional profit note, then one table row per report line and a TOPLAM row. KarGoruntulenebilir
 * decides whether three profit columns are added, giving 9 columns instead of 6. The class keeps
 * no mutable state; only culture and format constants are shared, and DosyaAdi builds a matching
 * download name.
 */
using System.Globalization;
using ClosedXML.Excel;
using IsYeriApi.Contracts.Raporlar;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Satış Analizi Excel ve PDF dışa aktarma. Yanıt modelinden üretir; sayısal değerler
/// Excel'de sayı hücresi/sayı formatındadır. Kâr sütunları `KarGoruntulenebilir`
/// değerine göre eklenir.
/// </summary>
public class SatisAnaliziDisaAktarmaService
{
    /// <summary>
    /// Used for the PDF text and the note amounts, so numbers get a dot as thousands separator and
    /// a comma for decimals; Excel cells keep raw numbers and only get a format code.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Excel-only fill colours; the PDF uses QuestPDF's own grey palette instead.
    /// </summary>
    private const string HeaderBg = "#E8E8E8";
    private const string ToplamBg = "#F0F0F0";
    /// <summary>
    /// Rounds to whole units for display, e.g. 1234567.89 prints as "1.234.568" in the PDF.
    /// </summary>
    private const string NumFmt = "#,##0"; // ondalık yok
    /// <summary>
    /// Two decimals for profit percentages, e.g. 12.3456 shows as 12,35 in the PDF.
    /// </summary>
    private const string YuzdeFmt = "#,##0.00";

    /// <summary>Analiz ekseninin Türkçe sütun/etiket adı.</summary>
    public static string EksenBasligi(string seviye) => seviye switch
    {
        "cari" => "Müşteri",
        "urun" => "Ürün",
        "belge" => "Belge",
        _ => "Plasiyer"
    };

    public byte[] Excel(SatisAnalizi rapor)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Satış Analizi");
        var kar = rapor.KarGoruntulenebilir;
        var eksen = EksenBasligi(rapor.Seviye);

        ws.Column(1).Width = 46;
        ws.Column(2).Width = 22; // alt etiket
        ws.Column(3).Width = 16;
        ws.Column(4).Width = 16;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 10;
        if (kar)
        {
            ws.Column(7).Width = 16;
            ws.Column(8).Width = 14;
            ws.Column(9).Width = 10;
        }

        // Row cursor: title row 1, period row 2, then the filter and profit lines only if present,
        // so the header lands on row 4, 5 or 6.
        var r = 1;
        ws.Cell(r, 1).Value = $"Satış Analizi — {eksen} bazında";
        ws.Cell(r, 1).Style.Font.SetBold().Font.SetFontSize(14);
        r++;
        ws.Cell(r, 1).Value = $"Dönem: {TarihTr(rapor.Baslangic)} – {TarihTr(rapor.Bitis)}";
        r++;
        var filtreOzeti = FiltreOzeti(rapor);
        if (filtreOzeti is not null)
        {
            ws.Cell(r, 1).Value = filtreOzeti;
            ws.Cell(r, 1).Style.Font.SetItalic()
                .Font.SetFontColor(XLColor.FromHtml("#666666"));
            r++;
        }

        // The note is written only when profit is shown and the costed turnover total is non-null.
        if (kar && rapor.ToplamMaliyetliCiro is { } tm)
        {
            ws.Cell(r, 1).Value =
                $"Kâr, maliyeti bilinen {tm.ToString(NumFmt, Tr)} TL satış üzerinden hesaplandı (kâr % = kâr ÷ maliyet). Ciro tüm depoları kapsar, maliyet kaydı yalnız merkez depo perspektifindedir.";
            ws.Cell(r, 1).Style.Font.SetItalic()
                .Font.SetFontColor(XLColor.FromHtml("#666666"));
            r++;
        }

        // Leaves one empty row between the notes and the table header.
        r++;
        var headers = new List<string>
        {
            eksen, "Kod", "Ciro (KDV hariç)", "Ciro (KDV dahil)", "İade", "Belge"
        };
        // These three headers must stay in step with columns 7–9 written for each row and for the
        // total.
        if (kar) headers.AddRange(["Maliyetli ciro", "Kâr", "Kâr %"]);
        for (var i = 0; i < headers.Count; i++)
        {
            var c = ws.Cell(r, i + 1);
            c.Value = headers[i];
            c.Style.Font.SetBold();
            c.Style.Fill.SetBackgroundColor(XLColor.FromHtml(HeaderBg));
            c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
        }

        var tableHeaderRow = r;
        r++;

        foreach (var s in rapor.Satirlar)
        {
            ws.Cell(r, 1).Value = s.Etiket;
            ws.Cell(r, 2).Value = s.AltEtiket ?? "";
            Para(ws.Cell(r, 3), s.CiroKdvHaric);
            Para(ws.Cell(r, 4), s.CiroKdvDahil);
            Para(ws.Cell(r, 5), s.IadeKdvHaric);
            // Document count is written as a plain number without NumFmt.
            ws.Cell(r, 6).Value = s.BelgeSayisi;
            if (kar)
            {
                // A row counts as costed if either costed turnover or profit is non-zero; e.g.
                // MaliyetliCiro 1200 with Kar null writes 1200, 0 and the percentage, while both
                // null or 0 writes only the grey "maliyet yok" text in column 7.
                if (s.MaliyetliCiro.GetValueOrDefault() != 0 || s.Kar.GetValueOrDefault() != 0)
                {
                    Para(ws.Cell(r, 7), s.MaliyetliCiro ?? 0);
                    Para(ws.Cell(r, 8), s.Kar ?? 0);
                    ws.Cell(r, 9).Value = s.KarYuzde ?? 0;
                    ws.Cell(r, 9).Style.NumberFormat.Format = YuzdeFmt;
                }
                else
                {
                    ws.Cell(r, 7).Value = "maliyet yok";
                    ws.Cell(r, 7).Style.Font.SetFontColor(XLColor.FromHtml("#999999"));
                }
            }

            r++;
        }

        var toplamRow = r;
        ws.Cell(toplamRow, 1).Value = "TOPLAM";
        ws.Cell(toplamRow, 1).Style.Font.SetBold();
        Para(ws.Cell(toplamRow, 3), rapor.ToplamCiroKdvHaric);
        Para(ws.Cell(toplamRow, 4), rapor.ToplamCiroKdvDahil);
        Para(ws.Cell(toplamRow, 5), rapor.ToplamIadeKdvHaric);
        ws.Cell(toplamRow, 6).Value = rapor.ToplamBelgeSayisi;
        if (kar)
        {
            Para(ws.Cell(toplamRow, 7), rapor.ToplamMaliyetliCiro ?? 0);
            Para(ws.Cell(toplamRow, 8), rapor.ToplamKar ?? 0);
            ws.Cell(toplamRow, 9).Value = rapor.ToplamKarYuzde ?? 0;
            ws.Cell(toplamRow, 9).Style.NumberFormat.Format = YuzdeFmt;
        }

        // Width of the styled total band and of the filter range; it matches the header count.
        var lastCol = kar ? 9 : 6;
        ws.Range(toplamRow, 1, toplamRow, lastCol).Style.Fill
            .SetBackgroundColor(XLColor.FromHtml(ToplamBg));
        ws.Range(toplamRow, 1, toplamRow, lastCol).Style.Font.SetBold();
        ws.Range(toplamRow, 1, toplamRow, lastCol).Style.Border.TopBorder =
            XLBorderStyleValues.Thin;

        // The filter range ends one row above the total, so sorting or filtering never moves
        // TOPLAM; with no data rows it covers just the header row.
        ws.Range(tableHeaderRow, 1, toplamRow - 1, lastCol).SetAutoFilter();
        // Freezes every row up to and including the header, so the title, notes and column names
        // stay visible while scrolling.
        ws.SheetView.FreezeRows(tableHeaderRow);

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The workbook is saved into memory and its bytes copied out before both usings dispose
        // the stream and workbook.
        return ms.ToArray();
    }

    /// <summary>
    /// The cell stores the full decimal value; NumFmt only hides the fraction on display, so Excel
    /// sums still use exact amounts.
    /// </summary>
    private static void Para(IXLCell hucre, decimal deger)
    {
        hucre.Value = deger;
        hucre.Style.NumberFormat.Format = NumFmt;
    }

    public byte[] Pdf(SatisAnalizi rapor)
    {
        Document doc;
        var kar = rapor.KarGoruntulenebilir;
        var eksen = EksenBasligi(rapor.Seviye);
        doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(18);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text(
                            $"Satış Analizi — {eksen} bazında")
                            .FontSize(13).Bold();
                        // A fixed 150-point slot keeps the period right-aligned while the title
                        // takes the remaining width.
                        row.ConstantItem(150).AlignRight()
                            .Text($"{TarihTr(rapor.Baslangic)} – {TarihTr(rapor.Bitis)}")
                            .FontSize(9);
                    });
                    var filtreOzeti = FiltreOzeti(rapor);
                    if (filtreOzeti is not null)
                    {
                        col.Item().PaddingTop(2).Text(filtreOzeti)
                            .FontSize(7).FontColor(Colors.Grey.Darken1);
                    }

                    if (kar && rapor.ToplamMaliyetliCiro is { } tm)
                    {
                        col.Item().PaddingTop(2).Text(
                            $"Kâr, maliyeti bilinen {tm.ToString(NumFmt, Tr)} TL satış üzerinden (kâr % = kâr ÷ maliyet). Ciro tüm depoları kapsar.")
                            .FontSize(7).FontColor(Colors.Grey.Darken1);
                    }

                    col.Item().PaddingTop(6).LineHorizontal(1)
                        .LineColor(Colors.Grey.Darken2);
                });

                page.Content().PaddingTop(6).Table(tablo =>
                {
                    // Relative weights share the page width: without profit they add up to 11.2,
                    // so the label column gets 4.2/11.2 = 37.5%; with profit they add up to 15.2,
                    // so it gets about 27.6%.
                    tablo.ColumnsDefinition(k =>
                    {
                        k.RelativeColumn(4.2f); // etiket / ad
                        k.RelativeColumn(1.8f); // alt etiket / kod
                        k.RelativeColumn(1.6f);
                        k.RelativeColumn(1.6f);
                        k.RelativeColumn(1.2f);
                        k.RelativeColumn(0.8f); // belge
                        if (kar)
                        {
                            k.RelativeColumn(1.6f);
                            k.RelativeColumn(1.4f);
                            k.RelativeColumn(1f);
                        }
                    });

                    // The cells are added in column order, and their count must match the column
                    // definitions above.
                    tablo.Header(h =>
                    {
                        Baslik(h, eksen, false);
                        Baslik(h, "Kod", false);
                        Baslik(h, "Ciro (hariç)", true);
                        Baslik(h, "Ciro (dahil)", true);
                        Baslik(h, "İade", true);
                        Baslik(h, "Belge", true);
                        if (kar)
                        {
                            Baslik(h, "Maliyetli", true);
                            Baslik(h, "Kâr", true);
                            Baslik(h, "Kâr %", true);
                        }
                    });

                    // QuestPDF fills table cells left to right, wrapping at the column count, so
                    // each report line must emit exactly 6 or 9 cells or every later cell shifts.
                    foreach (var s in rapor.Satirlar)
                    {
                        Hucre(tablo, s.Etiket, false);
                        Hucre(tablo, s.AltEtiket ?? "", false);
                        Hucre(tablo, s.CiroKdvHaric.ToString(NumFmt, Tr), true);
                        Hucre(tablo, s.CiroKdvDahil.ToString(NumFmt, Tr), true);
                        // Unlike the Excel sheet, a zero return amount is left blank here.
                        Hucre(tablo,
                            s.IadeKdvHaric == 0 ? "" : s.IadeKdvHaric.ToString(NumFmt, Tr),
                            true);
                        Hucre(tablo, s.BelgeSayisi.ToString(Tr), true);
                        if (kar)
                        {
                            var maliyetVar = s.MaliyetliCiro.GetValueOrDefault() != 0 || s.Kar.GetValueOrDefault() != 0;
                            if (maliyetVar)
                            {
                                Hucre(tablo, (s.MaliyetliCiro ?? 0).ToString(NumFmt, Tr), true);
                                Hucre(tablo, (s.Kar ?? 0).ToString(NumFmt, Tr), true);
                                Hucre(tablo, (s.KarYuzde ?? 0).ToString(YuzdeFmt, Tr), true);
                            }
                            else
                            {
                                // The two empty cells keep the cell count at 9, so the next row
                                // starts in the first column.
                                Hucre(tablo, "maliyet yok", true);
                                Hucre(tablo, "", true);
                                Hucre(tablo, "", true);
                            }
                        }
                    }

                    // Toplam satırı.
                    Toplam(tablo, "TOPLAM", false);
                    // Blank cell under the code column, needed to keep the total cells aligned.
                    Toplam(tablo, "", false);
                    Toplam(tablo, rapor.ToplamCiroKdvHaric.ToString(NumFmt, Tr), true);
                    Toplam(tablo, rapor.ToplamCiroKdvDahil.ToString(NumFmt, Tr), true);
                    Toplam(tablo, rapor.ToplamIadeKdvHaric.ToString(NumFmt, Tr), true);
                    Toplam(tablo, rapor.ToplamBelgeSayisi.ToString(Tr), true);
                    if (kar)
                    {
                        Toplam(tablo, (rapor.ToplamMaliyetliCiro ?? 0).ToString(NumFmt, Tr),
                            true);
                        Toplam(tablo, (rapor.ToplamKar ?? 0).ToString(NumFmt, Tr), true);
                        Toplam(tablo, (rapor.ToplamKarYuzde ?? 0).ToString(YuzdeFmt, Tr), true);
                    }
                });

                // Prints "current / total" page numbers at the bottom of every page.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.CurrentPageNumber().FontSize(7);
                    x.Span(" / ").FontSize(7);
                    x.TotalPages().FontSize(7);
                });
            });
        });

        // The built document is handed to PdfUretimi.SiraliPdfUret, and its result is returned as
        // the PDF bytes.
        return PdfUretimi.SiraliPdfUret(doc);
    }

    /// <summary>
    /// Header cell; saga right-aligns the text, used for numeric columns so the titles line up with
    /// the figures below.
    /// </summary>
    private static void Baslik(TableCellDescriptor h, string metin, bool saga) =>
        h.Cell().Background(Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(2)
            .AlignMiddle()
            .Element(e => saga ? e.AlignRight() : e.AlignLeft())
            .Text(metin).Bold().FontSize(7.5f);

    /// <summary>
    /// Body cell with a thin bottom rule between rows.
    /// </summary>
    private static void Hucre(TableDescriptor t, string metin, bool saga) =>
        t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
            .PaddingVertical(2).PaddingHorizontal(2)
            .Element(e => saga ? e.AlignRight() : e.AlignLeft())
            .Text(metin).FontSize(7.5f);

    /// <summary>
    /// Total-row cell; the heavier top border separates it from the body rows.
    /// </summary>
    private static void Toplam(TableDescriptor t, string metin, bool saga) =>
        t.Cell().Background(Colors.Grey.Lighten4).BorderTop(1)
            .BorderColor(Colors.Grey.Darken1)
            .PaddingVertical(3).PaddingHorizontal(2)
            .Element(e => saga ? e.AlignRight() : e.AlignLeft())
            .Text(metin).Bold().FontSize(7.5f);

    /// <summary>
    /// Collects only the filters that are set, in a fixed order, e.g. two salespeople A and B plus
    /// customer X give "Filtreler — Plasiyer: A, B · Müşteri: X"; it returns null when none are
    /// set, so callers skip the line entirely.
    /// </summary>
    private static string? FiltreOzeti(SatisAnalizi rapor)
    {
        var parcalar = new List<string>();
        if (rapor.Plasiyerler.Count > 0) parcalar.Add($"Plasiyer: {string.Join(", ", rapor.Plasiyerler)}");
        if (!string.IsNullOrWhiteSpace(rapor.Cari)) parcalar.Add($"Müşteri: {rapor.Cari}");
        if (rapor.AnaGruplar.Count > 0) parcalar.Add($"Ürün grubu: {string.Join(", ", rapor.AnaGruplar)}");
        if (rapor.Markalar.Count > 0) parcalar.Add($"Marka: {string.Join(", ", rapor.Markalar)}");
        if (!string.IsNullOrWhiteSpace(rapor.StokArama)) parcalar.Add($"Ürün araması: {rapor.StokArama}");
        return parcalar.Count == 0 ? null : $"Filtreler — {string.Join(" · ", parcalar)}";
    }

    /// <summary>
    /// Day and month are zero-padded, with dots between the parts.
    /// </summary>
    private static string TarihTr(DateOnly d) => d.ToString("dd.MM.yyyy", Tr);

    /// <summary>
    /// Reuses the axis label and both dates, e.g. "Satis Analizi - Ürün -
    /// &lt;start&gt;_&lt;end&gt;.pdf"; the caller supplies the extension without a leading dot.
    /// </summary>
    public static string DosyaAdi(SatisAnalizi rapor, string uzanti) =>
        $"Satis Analizi - {EksenBasligi(rapor.Seviye)} - {TarihTr(rapor.Baslangic)}_{TarihTr(rapor.Bitis)}.{uzanti}";
}
