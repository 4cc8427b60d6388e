/*
 * Builds an A4 PDF balance report for one plasiyer. The header holds the title, date and name.
 * Cari account rows are split into group sections, each with its own table and total row, followed
 * by a single GR table, and the footer holds a note and page numbers. Generate can first keep only
 * rows with a positive BorcBakiye; it records beforehand whether the raw input had rows, to choose
 * the empty-state text. GrupBolumleri fixes the section order and labels, and CariTablo and
 * GrTablo drop the Alacak columns in borç-only mode while keeping cell counts equal to column
 * counts.
 */
using System.Globalization;
using System.Linq;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using CariSatir = IsYeriApi.Contracts.Raporlar.CariRaporHesapSatiri;
using GrSatir = IsYeriApi.Contracts.Raporlar.CariRaporGrSatiri;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Cari Bakiye Raporu ve GR bakiyelerini plasiyer bazında PDF'e çizer.
/// - Cari satırları gruplara ayrılır, her grup kendi tablosunda ve kendi toplamıyla basılır.
/// - Sütun genişlikleri oransal (relative) verildiği için A4 sayfa genişliğine esnek yayılır.
/// - Sayfa altında dipnot ve "Sayfa x / y" numarası yer alır.
/// </summary>
public class CariRaporPdfService
{
    /// <summary>
    /// Used for both the dd.MM.yyyy date and the N0 amounts, so thousands use '.' as separator,
    /// e.g. 1234567 prints as "1.234.567".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Printed in the footer beside the page number.
    /// </summary>
    public const string Dipnot = "Not: Bakiyeler, Mikro'da henüz faturalanmamış (bekleyen) satış irsaliyelerini ve satış iade irsaliyelerini de içerir.";
    /// <summary>
    /// Section label for rows whose trimmed group key is empty, which includes a null GrupKodu.
    /// </summary>
    public const string GrupsuzEtiketi = "GRUPSUZ";
    /// <summary>
    /// Shown in the header under the date only when sadeceBorc is true.
    /// </summary>
    public const string SadeceBorcNotu = "Yalnızca borç bakiyesi olan cariler ve sorumluluk merkezleri gösterilmektedir.";

    /// <summary>Grup kodunu kırpılmış olarak döndürür; NULL grup kodu boş dizeye çevrilir.</summary>
    internal static string GrupAnahtari(CariSatir x) => (x.GrupKodu ?? "").Trim();

    /// <summary>Yalnızca borç bakiyesi olan satırlar.</summary>
    internal static List<CariSatir> BorcluSatirlar(IReadOnlyList<CariSatir> satirlar) =>
        satirlar.Where(x => x.BorcBakiye > 0).ToList();

    /// <inheritdoc cref="BorcluSatirlar(IReadOnlyList{CariSatir})"/>
    internal static List<GrSatir> BorcluSatirlar(IReadOnlyList<GrSatir> satirlar) =>
        satirlar.Where(x => x.BorcBakiye > 0).ToList();

    /// <summary>
    /// Orders sections in two passes. First come the groups named in grupSirasi, in that order,
    /// skipping those without rows. The remaining groups follow, sorted by the comparer, with the
    /// empty key last under GRUPSUZ. Rows inside each section are sorted by Net descending.
    /// Example: grupSirasi ["B","A"] with row keys A, B, C and "" gives B, A, C, GRUPSUZ.
    /// </summary>
    internal static IReadOnlyList<(string Etiket, List<CariSatir> Satirlar)> GrupBolumleri(
        IReadOnlyList<CariSatir> satirlar,
        IReadOnlyList<string> grupSirasi)
    {
        // Serves as the equality comparer for matching and grouping and as the ordering comparer
        // in ThenBy, so both depend on CariGrupKapsami.Karsilastirici.
        var esit = CariGrupKapsami.Karsilastirici;

        var sonuc = new List<(string, List<CariSatir>)>();
        // Works on a copy so RemoveAll below leaves the caller's list unchanged.
        var kalanlar = satirlar.ToList();

        // A null grupSirasi behaves as empty, so every group is handled by the second loop. A
        // duplicate entry finds nothing left, because its rows were already removed, and adds no
        // second section.
        foreach (var grup in grupSirasi ?? [])
        {
            var grupSatirlari = kalanlar
                .Where(x => esit.Equals(GrupAnahtari(x), grup))
                .OrderByDescending(x => x.Net)
                .ToList();
            if (grupSatirlari.Count > 0)
            {
                // Removes the matched rows so the leftover grouping below cannot show them again.
                kalanlar.RemoveAll(x => esit.Equals(GrupAnahtari(x), grup));
                // The label is the grupSirasi spelling, which may differ from the rows' own
                // GrupKodu when the comparer treats them as equal.
                sonuc.Add((grup, grupSatirlari));
            }
        }

        // The sort key is 1 for the empty key and 0 otherwise, which moves the group-less section
        // after all named ones.
        foreach (var g in kalanlar.GroupBy(GrupAnahtari, esit).OrderBy(g => g.Key.Length == 0 ? 1 : 0).ThenBy(g => g.Key, esit))
        {
            var grupSatirlari = g.OrderByDescending(x => x.Net).ToList();
            sonuc.Add((g.Key.Length == 0 ? GrupsuzEtiketi : g.Key, grupSatirlari));
        }

        return sonuc;
    }

    /// <summary>
    /// Cari Bakiye Raporu PDF'ini üretir.
    /// <paramref name="tarih"/> rapor başlığındaki tarih alanında kullanılır (verilmezse bugün).
    /// <paramref name="sadeceBorc"/> true ise yalnızca borç bakiyesi olanlar gösterilir,
    /// "Alacak" ve "Alacak Bakiye" sütunları PDF'te basılmaz.
    /// </summary>
    public byte[] Generate(string plasiyer, IReadOnlyList<CariSatir> cariSatirlar, IReadOnlyList<GrSatir> grSatirlar, IReadOnlyList<string> grupSirasi, DateTime? tarih = null, bool sadeceBorc = false)
    {
        // A null tarih falls back to the local current date.
        var bugun = (tarih ?? DateTime.Today).ToString("dd.MM.yyyy", Tr);
        // Taken before filtering so the empty messages can tell "no records at all" from "records
        // exist but none has a debt balance".
        var hamCariVar = cariSatirlar.Count > 0;
        var hamGrVar = grSatirlar.Count > 0;
        if (sadeceBorc)
        {
            // Keeps only BorcBakiye > 0, so zero and negative balances are dropped from both
            // lists.
            cariSatirlar = BorcluSatirlar(cariSatirlar);
            grSatirlar = BorcluSatirlar(grSatirlar);
        }
        var belge = QuestPDF.Fluent.Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(1, Unit.Centimetre);
                page.MarginVertical(1, Unit.Centimetre);
                // Default for all page text; later FontSize calls override only the size.
                page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(8));

                page.Header().Column(h =>
                {
                    // The two RelativeItem columns share the header width equally: title and date
                    // on the left, plasiyer on the right.
                    h.Item().Row(r =>
                    {
                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text("CARİ BAKİYE RAPORU").FontSize(13).Bold();
                            c.Item().Text(bugun).FontSize(8).FontColor("#666666");
                            if (sadeceBorc)
                                c.Item().Text(SadeceBorcNotu).FontSize(7).FontColor("#666666").Italic();
                        });
                        r.RelativeItem().AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text(plasiyer).FontSize(13).Bold();
                            c.Item().AlignRight().Text("Plasiyer").FontSize(8).FontColor("#666666");
                        });
                    });
                    h.Item().PaddingTop(4).LineHorizontal(1).LineColor("#333333");
                });

                page.Content().PaddingTop(6).Column(col =>
                {
                    if (cariSatirlar.Count == 0)
                        col.Item().PaddingTop(8).Text(hamCariVar ? "Bu plasiyer için borç bakiyeli cari bulunamadı." : "Bu plasiyer için cari hesap kaydı bulunamadı.")
                            .Italic().FontColor("#666666");
                    else
                        foreach (var (etiket, rows) in GrupBolumleri(cariSatirlar, grupSirasi))
                        {
                            col.Item().PaddingTop(10).Text($"Grup : {etiket}").Bold().FontSize(11).FontColor("#333333");
                            // The section label is passed on so it fills the Grup column and the
                            // total-row caption.
                            col.Item().PaddingTop(3).Element(c => CariTablo(c, etiket, rows, sadeceBorc));
                        }

                    // This heading is printed even when there are no GR rows, followed by the
                    // empty-state text.
                    col.Item().PaddingTop(18).Text("GR — Sorumluluk Merkezleri").Bold().FontSize(12).FontColor("#333333");
                    if (grSatirlar.Count == 0)
                        col.Item().PaddingTop(4).Text(hamGrVar ? "Bu plasiyer için borç bakiyeli GR kaydı bulunamadı." : "Bu plasiyer için GR kaydı bulunamadı.")
                            .Italic().FontColor("#666666");
                    else
                    {
                        // GR rows are not grouped; they form one table sorted by Net descending.
                        var grRows = grSatirlar.OrderByDescending(x => x.Net).ToList();
                        col.Item().PaddingTop(4).Element(c => GrTablo(c, grRows, sadeceBorc));
                    }
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem(6).PaddingRight(8).Text(Dipnot).FontSize(6.0f).FontColor("#888888").Italic();
                    // Page numbering gets a fixed 70-point box and the note takes the rest of the
                    // width.
                    row.ConstantItem(70).AlignRight().AlignBottom().Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(7).FontColor("#888888"));
                        t.Span("Sayfa "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                    });
                });
            });
        });

        return PdfUretimi.SiraliPdfUret(belge);
    }

    private static void CariTablo(IContainer container, string grupEtiket, List<CariSatir> rows, bool sadeceBorc)
    {
        container.Table(t =>
        {
            // sadeceBorc=true ise Alacak ve Alacak Bakiye kolonları hem başlıkta hem gövdede hiç oluşturulmaz.
            t.ColumnsDefinition(c =>
            {
                // Widths are relative weights. With sadeceBorc they sum to 10, so Cari Adı gets
                // 4/10 of the width; otherwise they sum to 13.3 and it gets about 30%.
                c.RelativeColumn(1.7f);
                c.RelativeColumn(4.0f);
                c.RelativeColumn(1.0f);
                c.RelativeColumn(1.6f);
                if (!sadeceBorc) c.RelativeColumn(1.6f);
                c.RelativeColumn(1.7f);
                if (!sadeceBorc) c.RelativeColumn(1.7f);
            });

            t.Header(h =>
            {
                PdfTabloStilleri.Hdr(h, "Cari Kodu");
                PdfTabloStilleri.Hdr(h, "Cari Adı");
                PdfTabloStilleri.Hdr(h, "Grup");
                PdfTabloStilleri.Hdr(h, "Borç", right: true);
                if (!sadeceBorc) PdfTabloStilleri.Hdr(h, "Alacak", right: true);
                PdfTabloStilleri.Hdr(h, "Borç Bakiye", right: true);
                if (!sadeceBorc) PdfTabloStilleri.Hdr(h, "Alacak Bakiye", right: true);
            });

            // Cells fill the table left to right. Each row therefore adds exactly as many cells as
            // there are columns: 7 normally and 5 with sadeceBorc.
            foreach (var r in rows)
            {
                PdfTabloStilleri.Cell(t, r.Kod);
                PdfTabloStilleri.CellClamp(t, r.Unvan);
                PdfTabloStilleri.Cell(t, grupEtiket);
                PdfTabloStilleri.Cell(t, Num(r.Borc), right: true);
                if (!sadeceBorc) PdfTabloStilleri.Cell(t, Num(r.Alacak), right: true);
                PdfTabloStilleri.Cell(t, Num(r.BorcBakiye), right: true);
                if (!sadeceBorc) PdfTabloStilleri.Cell(t, Num(r.AlacakBakiye), right: true);
            }

            // Totals cover only this section's rows. The Borç and Alacak movement columns get no
            // total, only the two bakiye columns.
            var toplamBorcBakiye = rows.Sum(x => x.BorcBakiye);
            var toplamAlacakBakiye = rows.Sum(x => x.AlacakBakiye);

            // Toplam etiketi, bakiye sütunlarından önceki tüm sütunları kaplar → sadeceBorc'ta 4, normalde 5.
            PdfTabloStilleri.ToplamHucre(t, $"{grupEtiket} Toplam", sadeceBorc ? 4 : 5);
            PdfTabloStilleri.ToplamHucre(t, NumToplam(toplamBorcBakiye));
            if (!sadeceBorc) PdfTabloStilleri.ToplamHucre(t, NumToplam(toplamAlacakBakiye));
        });
    }

    private static void GrTablo(IContainer container, List<GrSatir> rows, bool sadeceBorc)
    {
        container.Table(t =>
        {
            // sadeceBorc=true ise tutar kolonları Borç | Borç Bakiye, normal hal Borç | Alacak | Borç Bakiye | Alacak Bakiye.
            t.ColumnsDefinition(c =>
            {
                // Weights sum to 10.8 normally and 7.5 with sadeceBorc. Cells per row are 5 or 3
                // to match.
                c.RelativeColumn(4.2f);
                c.RelativeColumn(1.6f);
                if (!sadeceBorc) c.RelativeColumn(1.6f);
                c.RelativeColumn(1.7f);
                if (!sadeceBorc) c.RelativeColumn(1.7f);
            });

            t.Header(h =>
            {
                PdfTabloStilleri.Hdr(h, "Sorumluluk Merkezi");
                PdfTabloStilleri.Hdr(h, "Borç", right: true);
                if (!sadeceBorc) PdfTabloStilleri.Hdr(h, "Alacak", right: true);
                PdfTabloStilleri.Hdr(h, "Borç Bakiye", right: true);
                if (!sadeceBorc) PdfTabloStilleri.Hdr(h, "Alacak Bakiye", right: true);
            });

            foreach (var r in rows)
            {
                PdfTabloStilleri.CellClamp(t, r.Ad);
                PdfTabloStilleri.Cell(t, Num(r.Borc), right: true);
                if (!sadeceBorc) PdfTabloStilleri.Cell(t, Num(r.Alacak), right: true);
                PdfTabloStilleri.Cell(t, Num(r.BorcBakiye), right: true);
                if (!sadeceBorc) PdfTabloStilleri.Cell(t, Num(r.AlacakBakiye), right: true);
            }

            var toplamBorcBakiye = rows.Sum(x => x.BorcBakiye);
            var toplamAlacakBakiye = rows.Sum(x => x.AlacakBakiye);

            // The caption spans the name column plus Borç, or plus Borç and Alacak, so the totals
            // line up under the bakiye columns.
            PdfTabloStilleri.ToplamHucre(t, "GR Toplam", sadeceBorc ? 2 : 3);
            PdfTabloStilleri.ToplamHucre(t, NumToplam(toplamBorcBakiye));
            if (!sadeceBorc) PdfTabloStilleri.ToplamHucre(t, NumToplam(toplamAlacakBakiye));
        });
    }

    /// <summary>
    /// Zero gives an empty cell. Other values round half away from zero: 1234.5 becomes "1.235" and
    /// -0.5 becomes "-1". The zero check runs before rounding, so 0.4 prints "0".
    /// </summary>
    private static string Num(decimal d) =>
        d == 0 ? "" : Math.Round(d, 0, MidpointRounding.AwayFromZero).ToString("N0", Tr);

    /// <summary>
    /// Unlike Num, a zero total still prints as "0", so the total row never has a blank amount.
    /// </summary>
    private static string NumToplam(decimal d) =>
        Math.Round(d, 0, MidpointRounding.AwayFromZero).ToString("N0", Tr);
}
