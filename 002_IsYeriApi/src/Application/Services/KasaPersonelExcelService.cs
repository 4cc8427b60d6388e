/*
 * Builds an Excel workbook of per-person accounts and returns it as bytes. The "Özet" summary
 * sheet is added first and lists every person with totals. One more sheet is then added for each
 * person whose statement has lines. Sheet names come from `SayfaAdi`, which checks against and
 * fills a case-insensitive set shared across the loop, so repeated names get numbered suffixes.
 * Shared helpers give headers, row lines, dates, amounts and notes the same style on every sheet.
 * Balances and totals are taken from the supplied records, not recomputed.
 */
using ClosedXML.Excel;
using IsYeriApi.Contracts.Kasa;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Kişi hesapları Excel çıktısı: özet sayfası + her kişi için ayrı sayfa.
/// </summary>
public class KasaPersonelExcelService
{
    /// <summary>
    /// Used for today's date and for the balance text in each person's subtitle.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    private const string HeaderBg = "#E8E8E8";
    private const string ToplamBg = "#F0F0F0";
    private const string Gri = "#666666";
    private const string CizgiKoyu = "#333333";
    private const string CizgiAcik = "#CCCCCC";
    private const string NumFmt = "#,##0.00";

    /// Excel sayfa adı en çok 31 karakter, içinde : \ / ? * [ ] olamaz.
    private const int SayfaAdiUzunluk = 31;

    /// <summary>
    /// The order of `kisiler` is kept both in the summary rows and in the order of the person
    /// sheets.
    /// </summary>
    public byte[] Generate(
        string baslik,
        IReadOnlyList<(KasaPersonelDto Kisi, KasaEkstreDto Ekstre)> kisiler)
    {
        using var wb = new XLWorkbook();

        OzetSayfasi(wb.AddWorksheet("Özet"), baslik, kisiler);

        // Case-insensitive because Excel treats sheet names that differ only in case as the same
        // name.
        var kullanilanAdlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (kisi, ekstre) in kisiler)
        {
            // People with a null or empty statement get no sheet of their own but still appear in
            // the summary.
            if (ekstre is null || ekstre.Satirlar.Count == 0) continue;
            KisiSayfasi(wb.AddWorksheet(SayfaAdi(kisi.Ad, kullanilanAdlar)), kisi, ekstre);
        }

        using var stream = new MemoryStream();
        wb.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>Kişi bakiyelerinin özet sayfası.</summary>
    private static void OzetSayfasi(IXLWorksheet ws, string baslik,
        IReadOnlyList<(KasaPersonelDto Kisi, KasaEkstreDto Ekstre)> kisiler)
    {
        ws.Column(1).Width = 28;
        ws.Column(2).Width = 10;
        ws.Column(3).Width = 10;
        ws.Column(4).Width = 12;
        ws.Column(5).Width = 10;
        ws.Column(6).Width = 13;
        ws.Column(7).Width = 16;
        ws.Column(8).Width = 16;
        ws.Column(9).Width = 16;
        ws.Column(10).Width = 20;

        int row = 1;
        ws.Cell(row, 1).Value = "KASA DEFTERİ — KİŞİ HESAPLARI";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 15;
        row++;

        // The count covers every person, including those who get no sheet.
        ws.Cell(row, 1).Value = $"{baslik}   ·   {kisiler.Count} kişi";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 11;
        row++;

        ws.Cell(row, 1).Value = DateTime.Today.ToString("dd.MM.yyyy", Tr);
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(Gri);
        row++;

        Italik(ws.Cell(row, 1), "Pozitif bakiye = şirket kişiye borçlu. Kişiye verilen nakit alacaktır ve bakiyeyi düşürür. Kişi sayfalarındaki satırlar iki kaynaktan gelir: kasa defteri (avans/iade) ve kasadan geçmeyen hareketler (maaş, banka ödemesi, BES, icra).");

        row += 2;
        int headerRow = row;

        string[] basliklar =
        [
            "Kişi", "Tip", "Durum", "İşe Başlama", "Hareket", "Son Hareket",
            "Toplam Borç", "Toplam Alacak", "Bakiye", "Bakiye Yönü"
        ];
        Baslik(ws, row, basliklar);
        row++;

        // Totals add up the per-person summary figures, not the individual statement lines.
        decimal tBorc = 0, tAlacak = 0, tBakiye = 0;
        foreach (var (kisi, _) in kisiler)
        {
            ws.Cell(row, 1).Value = kisi.Ad;
            ws.Cell(row, 2).Value = kisi.Tip;
            ws.Cell(row, 3).Value = kisi.Aktif ? "Aktif" : "Pasif";
            // `Tarih` leaves the cell empty when the date is null or blank.
            Tarih(ws.Cell(row, 4), kisi.IseBaslama);
            ws.Cell(row, 5).Value = kisi.HareketSayisi;
            Tarih(ws.Cell(row, 6), kisi.SonHareketTarihi);
            Tutar(ws.Cell(row, 7), kisi.ToplamBorc);
            Tutar(ws.Cell(row, 8), kisi.ToplamAlacak);
            Tutar(ws.Cell(row, 9), kisi.Bakiye);
            ws.Cell(row, 10).Value = BakiyeYonu(kisi.Bakiye);

            tBorc += kisi.ToplamBorc;
            tAlacak += kisi.ToplamAlacak;
            tBakiye += kisi.Bakiye;

            AltCizgi(ws, row, basliklar.Length);
            row++;
        }

        // The total row sits right after the last person; columns 2 to 6 stay empty but take the
        // same bold, shaded style.
        ws.Cell(row, 1).Value = "TOPLAM";
        ws.Cell(row, 1).Style.Font.Bold = true;
        Tutar(ws.Cell(row, 7), tBorc);
        Tutar(ws.Cell(row, 8), tAlacak);
        Tutar(ws.Cell(row, 9), tBakiye);
        for (int c = 1; c <= basliklar.Length; c++)
        {
            ws.Cell(row, c).Style.Font.Bold = true;
            ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.FromHtml(ToplamBg);
            ws.Cell(row, c).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            ws.Cell(row, c).Style.Border.TopBorderColor = XLColor.FromHtml(CizgiKoyu);
        }

        // The filter range ends at `row - 1`, which keeps the total row out of filtering; with no
        // people, the total row follows the header directly and no filter is added.
        if (kisiler.Count > 0)
        {
            ws.Range(headerRow, 1, row - 1, basliklar.Length).SetAutoFilter();
            ws.SheetView.FreezeRows(headerRow);
        }
    }

    /// <summary>Bir kişinin tüm hareketleri.</summary>
    private static void KisiSayfasi(IXLWorksheet ws, KasaPersonelDto kisi, KasaEkstreDto ekstre)
    {
        ws.Column(1).Width = 11;
        ws.Column(2).Width = 14;
        ws.Column(3).Width = 10;
        ws.Column(4).Width = 50;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 14;
        ws.Column(7).Width = 16;

        int row = 1;
        ws.Cell(row, 1).Value = kisi.Ad;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        row++;

        ws.Cell(row, 1).Value = $"{kisi.Tip} · {(kisi.Aktif ? "Aktif" : "Pasif")} · {ekstre.Satirlar.Count} hareket";
        ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(Gri);
        row++;

        // Formats with the tr-TR culture, so a balance of 1234.5 appears as "1.234,50".
        ws.Cell(row, 1).Value = $"Bakiye: {kisi.Bakiye.ToString(NumFmt, Tr)}  ({BakiyeYonu(kisi.Bakiye)})";
        ws.Cell(row, 1).Style.Font.Bold = true;
        row += 2;

        int headerRow = row;
        string[] basliklar = ["Tarih", "Tür", "Kaynak", "Açıklama", "Borç", "Alacak", "Bakiye"];
        Baslik(ws, row, basliklar);
        row++;

        // Devreden bakiye satırı.
        ws.Cell(row, 4).Value = "Devreden bakiye";
        // The opening row fills only the description and balance columns, so it carries no date
        // and sorts separately from dated rows.
        ws.Cell(row, 4).Style.Font.Italic = true;
        Tutar(ws.Cell(row, 7), ekstre.AcilisBakiye);
        ws.Cell(row, 7).Style.Font.Italic = true;
        AltCizgi(ws, row, basliklar.Length);
        row++;

        foreach (var s in ekstre.Satirlar)
        {
            Tarih(ws.Cell(row, 1), s.Tarih);
            ws.Cell(row, 2).Value = s.Tur;
            // Only the exact value "KASA" maps to "kasa"; any other value, including null, shows
            // as "kişi".
            ws.Cell(row, 3).Value = s.KaynakTablo == "KASA" ? "kasa" : "kişi";
            ws.Cell(row, 4).Value = s.Aciklama ?? "";

            // Zero amounts stay blank, so each line usually shows only its borrow or credit side.
            if (s.Borc != 0m) Tutar(ws.Cell(row, 5), s.Borc);
            if (s.Alacak != 0m) Tutar(ws.Cell(row, 6), s.Alacak);
            Tutar(ws.Cell(row, 7), s.YuruyenBakiye);

            // A suspicious date is marked with an amber, italic date cell, while the row stays in
            // place.
            if (s.SupheliTarih)
            {
                ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#B45309");
                ws.Cell(row, 1).Style.Font.Italic = true;
            }

            AltCizgi(ws, row, basliklar.Length);
            row++;
        }

        // The closing figures come from the statement totals, not from summing the cells above.
        ws.Cell(row, 4).Value = "DÖNEM SONU";
        Tutar(ws.Cell(row, 5), ekstre.ToplamBorc);
        Tutar(ws.Cell(row, 6), ekstre.ToplamAlacak);
        Tutar(ws.Cell(row, 7), ekstre.KapanisBakiye);
        for (int c = 1; c <= basliklar.Length; c++)
        {
            ws.Cell(row, c).Style.Font.Bold = true;
            ws.Cell(row, c).Style.Fill.BackgroundColor = XLColor.FromHtml(ToplamBg);
            ws.Cell(row, c).Style.Border.TopBorder = XLBorderStyleValues.Thin;
            ws.Cell(row, c).Style.Border.TopBorderColor = XLColor.FromHtml(CizgiKoyu);
        }

        // This runs without a count check, because `Generate` calls this method only for non-empty
        // statements; the range covers the opening row and the movements but not the closing row.
        ws.Range(headerRow, 1, row - 1, basliklar.Length).SetAutoFilter();
        ws.SheetView.FreezeRows(headerRow);
    }

    /// <summary>
    /// Kişi adını geçerli bir sayfa adına çevirir. Excel'in yasakladığı karakterler
    /// (: \ / ? * [ ]) boşluğa çekilir, beyaz boşluk temizlenir, 31 karaktere kısaltılır;
    /// aynı ad varsa " (2)" eklenir.
    /// </summary>
    internal static string SayfaAdi(string ad, ISet<string> kullanilan)
    {
        // Each forbidden character becomes a space, so "Ali:Veli" becomes "Ali Veli"; inner spaces
        // are not collapsed.
        var sb = new System.Text.StringBuilder(ad.Length);
        foreach (var ch in ad)
            sb.Append(Array.IndexOf(YasakKarakterler, ch) >= 0 ? ' ' : ch);

        var temel = sb.ToString().Trim();
        // A name that is blank after cleaning falls back to a fixed default.
        if (temel.Length == 0) temel = "Kişi";
        // The cut may end on a space, so it trims again and the result can be shorter than 31.
        if (temel.Length > SayfaAdiUzunluk) temel = temel[..SayfaAdiUzunluk].Trim();

        // `Add` both checks the name and reserves it, so later calls see it as taken.
        if (kullanilan.Add(temel)) return temel;

        // Tries " (2)", " (3)" and so on until one is free; the root is shortened to make room, so
        // a 31-character name becomes its first 27 characters plus " (2)".
        for (int i = 2; ; i++)
        {
            var sonek = $" ({i})";
            var kok = temel.Length + sonek.Length > SayfaAdiUzunluk
                ? temel[..(SayfaAdiUzunluk - sonek.Length)].Trim()
                : temel;
            var aday = kok + sonek;
            if (kullanilan.Add(aday)) return aday;
        }
    }
    /// <summary>
    /// Initialised with the other static fields before any method runs, so declaring it below
    /// `SayfaAdi` is fine.
    /// </summary>
    private static readonly char[] YasakKarakterler = [':', '\\', '/', '?', '*', '[', ']'];

    /// Bakiyenin yönünü düz Türkçe cümleyle verir.
    private static string BakiyeYonu(decimal bakiye) =>
        bakiye > 0m ? "şirket kişiye borçlu"
        : bakiye < 0m ? "kişi şirkete borçlu"
        : "kapalı";

    /// <summary>
    /// Writes bold, shaded header cells from column 1, one per title, with a thin dark line below.
    /// </summary>
    private static void Baslik(IXLWorksheet ws, int row, string[] basliklar)
    {
        for (int i = 0; i < basliklar.Length; i++)
        {
            var c = ws.Cell(row, i + 1);
            c.Value = basliklar[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderBg);
            c.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            c.Style.Border.BottomBorderColor = XLColor.FromHtml(CizgiKoyu);
        }
    }

    /// <summary>
    /// Draws a light hairline under columns 1 through `kolon` of the given row.
    /// </summary>
    private static void AltCizgi(IXLWorksheet ws, int row, int kolon)
    {
        ws.Row(row).Cells(1, kolon).Style.Border.BottomBorder = XLBorderStyleValues.Hair;
        ws.Row(row).Cells(1, kolon).Style.Border.BottomBorderColor = XLColor.FromHtml(CizgiAcik);
    }

    /// <summary>
    /// Writes an ISO date as a real date cell so it sorts, keeps unparseable text as it is, and
    /// leaves the cell empty for null or blank input.
    /// </summary>
    private static void Tarih(IXLCell c, string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return;
        if (DateTime.TryParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dt))
        {
            c.Value = dt;
            c.Style.DateFormat.Format = "dd.MM.yyyy";
        }
        else
        {
            c.Value = iso;
        }
    }

    /// <summary>
    /// Same numeric amount format as the ledger export, so the cell can still be summed in Excel.
    /// </summary>
    private static void Tutar(IXLCell c, decimal v)
    {
        c.Value = v;
        c.Style.NumberFormat.Format = NumFmt;
        c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
    }

    /// <summary>
    /// Writes small grey italic text, used for the explanatory note under the title block.
    /// </summary>
    private static void Italik(IXLCell c, string metin)
    {
        c.Value = metin;
        c.Style.Font.Italic = true;
        c.Style.Font.FontSize = 9;
        c.Style.Font.FontColor = XLColor.FromHtml(Gri);
    }
}
