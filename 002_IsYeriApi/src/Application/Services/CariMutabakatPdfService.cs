/*
 * Renders customer account reconciliation letters as an A4 PDF through QuestPDF, one page per
 * MutabakatBelge. Generate loads the company logo and the unsigned stamp once and hands them to
 * SayfaCiz for every page. SayfaCiz lays out the header, the addressee block, the movement table
 * (Tablo), the closing statement (KapanisKutusu) and a two-party signature footer. Tablo puts
 * movements oldest first, derives an opening balance from the first one, and sorts each amount
 * into the debit or credit column by its numeric type. Company details come from _s, and all dates
 * and numbers use the tr-TR culture.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Contracts.Raporlar;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Inherits the company settings (_s) and the logo, stamp and image-height helpers from
/// PdfBelgeBase.
/// </summary>
public class CariMutabakatPdfService : PdfBelgeBase
{
    public CariMutabakatPdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
        : base(saticiOpts, env)
    {
    }

    private const string DevirBg = "#FAFAFA";    // satir arkaplani (devir)
    private const string KapanisBg = "#F4FAF6";  // kapanis metni arkaplani (acik yesil)

    // Kase/imza gorseli yoksa bos birakilan satir yuksekligi (pt)
    private const float VarsayilanImzaAlani = 72f;
    // Kase/imza gorselinin ve imza cizgisinin genisligi (pt)
    private const float KaseGenisligi = 150f;
    // Imza cizgisinin iki yandan girintisi (pt)
    private const float ImzaCizgisiGirintisi = 20f;

    // Tarih/sayi formatlama icin Turkce kultur
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Builds the whole PDF in one pass and returns its bytes. An empty list still yields a single
    /// page with a notice, never an empty document.
    /// </summary>
    public byte[] Generate(IReadOnlyList<MutabakatBelge> belgeler, DateTime? tarih = null)
    {
        // Without an explicit date, the current UTC time is shifted forward by three hours, and
        // that value is printed on every page.
        var bugun = tarih ?? DateTime.UtcNow.AddHours(3);

        var logoPath = FirmaLogoYolu();
        // Mutabakat belgesinde imzasiz kase kullanilir
        var imzaPath = KaseYolu(KaseTuru.Imzasiz);

        // Ayni logo/kase tum sayfalara ciziliyor -> gorseller bir kez yuklenir
        using var logoImg = OnYukluGorsel.Yukle(logoPath, belgeler.Count > 1);
        // Both images are loaded before the document is composed and disposed only after
        // SiraliPdfUret returns, so every page draws from the same loaded instances. The second
        // argument tells the loader whether more than one page will use them.
        using var kaseImg = OnYukluGorsel.Yukle(imzaPath, belgeler.Count > 1);

        // The height is computed from the stamp path at the stamp width, with 72 pt as the
        // fallback. It sizes the issuer's blank space when no stamp image exists and the
        // customer's blank signature space on every page.
        var imzaAlaniYuksekligi = GorselYuksekligi(imzaPath, KaseGenisligi, VarsayilanImzaAlani);

        // Sayfalar sirayla uretilir
        return PdfUretimi.SiraliPdfUret(Document.Create(doc =>
        {
            // Stops composing after the placeholder page; the loop below would otherwise add
            // nothing.
            if (belgeler.Count == 0)
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(10));
                    page.Content().AlignMiddle().AlignCenter().Text("Mutabakat için bakiyeli cari bulunamadı.")
                        .Italic().FontColor("#666666");
                });
                return;
            }

            // One page per document in list order. Page numbers in the footer run across the whole
            // file, not per customer.
            foreach (var belge in belgeler)
            {
                doc.Page(page =>
                {
                    SayfaCiz(page, belge, bugun, logoImg, kaseImg, imzaAlaniYuksekligi);
                });
            }
        }));
    }

    /// <summary>
    /// Fills one page: header, content (addressee, intro text, table, note) and footer (closing
    /// box, signatures, company line). Inside each column, items render top to bottom in the order
    /// they are added.
    /// </summary>
    private void SayfaCiz(PageDescriptor page, MutabakatBelge belge, DateTime bugun,
        OnYukluGorsel? logoImg, OnYukluGorsel? kaseImg, float imzaAlaniYuksekligi)
    {
        page.Size(PageSizes.A4);
        page.MarginHorizontal(1.4f, Unit.Centimetre);
        page.MarginVertical(1.2f, Unit.Centimetre);
        page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(9));

        // Baslik
        page.Header().Column(h =>
        {
            h.Item().Border(0.7f).BorderColor("#333333").Padding(8).Row(row =>
            {
                // Sol: firma
                row.RelativeItem(2).AlignLeft().AlignMiddle().Column(c =>
                {
                    // The logo takes precedence. The company title is printed only when there is
                    // no logo and the title is not blank; otherwise the left cell stays empty.
                    if (logoImg != null)
                    {
                        BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item(), 140f), logoImg);
                    }
                    else if (!string.IsNullOrWhiteSpace(_s.Unvan))
                    {
                        c.Item().Text(_s.Unvan).Bold().FontSize(13);
                    }
                });

                // Sag: ad + sub-baslik
                row.RelativeItem(2).AlignRight().AlignMiddle().Column(c =>
                {
                    c.Item().AlignRight().Text("CARİ HESAP MUTABAKATI").Bold().FontSize(15);
                    c.Item().AlignRight().Text("Mutabakat Mektubu").FontSize(8).FontColor("#666666");
                });
            });
        });

        // Icerik
        page.Content().PaddingTop(10).Column(col =>
        {
            col.Item().Row(row =>
            {
                // Sol: hesap bilgisi
                row.RelativeItem(7).Column(c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span("Sayın : ");
                        t.Span(belge.Cari.Unvan ?? "").Bold().FontSize(11);
                    });

                    // Street address and "district/province" are merged onto one clamped line.
                    // Example: Adres "Cad. 5", Ilce "Kadıköy", Il null gives "Cad. 5  Kadıköy".
                    // Blank parts are dropped, so no stray slash appears.
                    var adresSatiri = belge.Cari.Adres?.Trim() ?? "";
                    var ilceIl = string.Join("/", new[] { belge.Cari.Ilce?.Trim(), belge.Cari.Il?.Trim() }
                        .Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(ilceIl))
                    {
                        adresSatiri = string.IsNullOrWhiteSpace(adresSatiri) ? ilceIl : adresSatiri + "  " + ilceIl;
                    }
                    if (!string.IsNullOrWhiteSpace(adresSatiri))
                    {
                        c.Item().PaddingLeft(38).Text(adresSatiri).FontSize(8).FontColor("#555555").ClampLines(1);
                    }

                    // VergiDaireNo is preferred and VergiNo is the fallback. The office name and
                    // number are joined with wide spacing, and the line is skipped when both are
                    // blank.
                    var vergiNo = belge.Cari.VergiDaireNo;
                    if (string.IsNullOrWhiteSpace(vergiNo)) vergiNo = belge.Cari.VergiNo;
                    var vergiList = new List<string>();
                    if (!string.IsNullOrWhiteSpace(belge.Cari.VergiDairesi)) vergiList.Add(belge.Cari.VergiDairesi.Trim());
                    if (!string.IsNullOrWhiteSpace(vergiNo)) vergiList.Add(vergiNo.Trim());
                    if (vergiList.Count > 0)
                    {
                        c.Item().PaddingLeft(38).Text(string.Join("      ", vergiList)).FontSize(8).FontColor("#555555");
                    }
                });

                // Sag: Tarih + Kod
                row.RelativeItem(3).AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text(t =>
                    {
                        t.Span("Tarih : ");
                        t.Span(bugun.ToString("dd.MM.yyyy", Tr)).Bold();
                    });
                    c.Item().AlignRight().Text("Cari Kod : " + belge.Cari.Kod).FontSize(8).FontColor("#555555");
                });
            });

            col.Item().PaddingTop(10).Text("Firmamız kayıtlarına göre cari hesabınıza ait son hareketler aşağıda dökümlenmiştir. Hesabınızın güncel bakiyesi en alttaki mutabakat bölümünde belirtilmiştir.").FontSize(8.5f).FontColor("#444444");

            col.Item().PaddingTop(8).Element(c => Tablo(c, belge));

            // The note appears whenever the list holds 25 or more movements.
            if (belge.SonHareketler.Count >= 25)
            {
                col.Item().PaddingTop(4).Text("(*) Yalnızca cari hesabınızın son 25 hareketi gösterilmektedir; bakiye tüm geçmişi kapsar.").FontSize(7.5f).Italic().FontColor("#888888");
            }
        });

        // Footer
        page.Footer().Column(f =>
        {
            // Kapanis + cift taraf imza
            f.Item().Element(c => KapanisKutusu(c, belge.Bakiye, bugun));

            f.Item().PaddingTop(14).Row(r =>
            {
                // Sol: Düzenleyen (kase + imza)
                r.RelativeItem().AlignCenter().Column(c =>
                {
                    c.Item().AlignCenter().Text("Düzenleyen").FontSize(9);
                    c.Item().AlignCenter().Text(_s.Unvan ?? "").FontSize(8).SemiBold().FontColor("#1A1A1A").ClampLines(1);
                    if (kaseImg != null)
                    {
                        BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item().PaddingTop(2).AlignCenter(), KaseGenisligi), kaseImg);
                    }
                    else
                    {
                        // Without a stamp image, an empty box of the computed height keeps the
                        // signature line at the same vertical position.
                        c.Item().PaddingTop(2).Height(imzaAlaniYuksekligi);
                    }
                    // The line is as wide as the stamp (150 pt) and inset 20 pt on each side, so
                    // it is 110 pt long. The right-hand column repeats these exact settings so
                    // both lines match.
                    c.Item().PaddingTop(4).AlignCenter().Width(KaseGenisligi).PaddingHorizontal(ImzaCizgisiGirintisi).LineHorizontal(0.5f).LineColor("#333333");
                    c.Item().AlignCenter().Text(kaseImg != null ? "İmza" : "Kaşe / İmza").FontSize(8).FontColor("#666666");
                });

                // A fixed 24 pt gap separates the two equal-width signature columns.
                r.ConstantItem(24);

                // Sag: Mutabik olan (cari unvan + imza)
                r.RelativeItem().AlignCenter().Column(c =>
                {
                    c.Item().AlignCenter().Text("Mutabık Olan").FontSize(9);
                    c.Item().AlignCenter().Text(belge.Cari.Unvan ?? "").FontSize(8).SemiBold().FontColor("#1A1A1A").ClampLines(1);

                    // The customer never gets an image, only blank space of the same height used
                    // for the issuer.
                    c.Item().PaddingTop(2).Height(imzaAlaniYuksekligi);
                    c.Item().PaddingTop(4).AlignCenter().Width(KaseGenisligi).PaddingHorizontal(ImzaCizgisiGirintisi).LineHorizontal(0.5f).LineColor("#333333");
                    c.Item().AlignCenter().Text("Kaşe / İmza").FontSize(8).FontColor("#666666");
                });
            });

            // Firma footer'i
            f.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor("#CCCCCC");
            f.Item().PaddingTop(3).Row(r =>
            {
                r.RelativeItem().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7).FontColor("#777777"));
                    t.Span(_s.Unvan ?? "");
                    // The address segment, including district and province, is added only when
                    // Adres is non-blank. It is formatted unconditionally from there, so a missing
                    // Ilce or Il leaves an empty slot around the slash.
                    if (!string.IsNullOrWhiteSpace(_s.Adres))
                        t.Span($"  •  {_s.Adres}, {_s.Ilce}/{_s.Il}");
                    if (!string.IsNullOrWhiteSpace(_s.Tel))
                        t.Span("  •  Tel: " + _s.Tel);
                });

                // The fixed 60 pt cell holds "current / total" pages, counted over the whole
                // generated file.
                r.ConstantItem(60).AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7).FontColor("#999999"));
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    /// <summary>
    /// Writes the closing sentence that states the balance and its direction. A positive bakiye
    /// means the customer owes the firm, and a negative one means the firm owes the customer.
    /// </summary>
    private static void KapanisKutusu(IContainer container, decimal bakiye, DateTime bugun)
    {
        // The direction is decided on the balance rounded to whole lira, while the printed figures
        // keep kuruş. Example: 0.40 rounds to 0 and reads as closed; -0.50 rounds away from zero
        // to -1 and reads as alacaklı with 0,50 TL.
        var yuvarli = Math.Round(bakiye, 0, MidpointRounding.AwayFromZero);
        // Both the digits and the words use the absolute value, because the direction is carried
        // by the wording instead of a sign.
        var tutarYazi = TutarYaziya(Math.Abs(bakiye));
        var tutarRakam = Math.Abs(bakiye).ToString("N2", Tr);
        var tarih = bugun.ToString("dd.MM.yyyy", Tr);

        container
            .Border(0.7f).BorderColor("#333333")
            .Background(KapanisBg)
            .Padding(8)
            .Column(inner =>
            {
                inner.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(9.5f));
                    t.Span(tarih + " tarihi itibarıyla ");
                    if (yuvarli > 0m)
                    {
                        t.Span("cari hesabınız firmamıza ");
                        t.Span(tutarRakam + " TL").Bold();
                        t.Span(" (YALNIZ " + tutarYazi + ") ");
                        t.Span("borçlu").Bold();
                        t.Span(" görünmektedir.");
                    }
                    else if (yuvarli < 0m)
                    {
                        t.Span("cari hesabınız firmamızdan ");
                        t.Span(tutarRakam + " TL").Bold();
                        t.Span(" (YALNIZ " + tutarYazi + ") ");
                        t.Span("alacaklı").Bold();
                        t.Span(" görünmektedir.");
                    }
                    else
                    {
                        t.Span("cari hesabınız ");
                        t.Span("kapalıdır").Bold();
                        t.Span(" (bakiye 0,00 TL).");
                    }
                });

                inner.Item().PaddingTop(4).Text("Yukarıdaki cari hesap dökümü ile mutabık iseniz aşağıdaki bölümü kaşeleyip imzalayarak tarafımıza iletmenizi rica ederiz. İtirazınız varsa lütfen firmamızla iletişime geçiniz.").FontSize(8).FontColor("#444444");
            });
    }

    /// <summary>
    /// Draws the movement table: a header row, an opening-balance row, one row per movement, and a
    /// totals row.
    /// </summary>
    private static void Tablo(IContainer container, MutabakatBelge belge)
    {
        // Liste yeniden eskiye gelir -> eskiden yeniye sirala
        var asc = belge.SonHareketler.AsEnumerable().Reverse().ToList();

        // Devir: ilk hareketin bakiyesinden o hareket cikarilarak bulunur
        decimal devir = 0;
        // The opening balance undoes the first (oldest) movement from its running balance.
        // Example: type 0 with Meblag 100 and Bakiye 250 gives 150; type 1 with Meblag 40 and
        // Bakiye 210 gives 250. A null Bakiye counts as 0, and an empty list leaves the opening
        // balance at 0.
        if (asc.Count > 0)
        {
            var ilk = asc[0];
            var ilkBakiye = ilk.Bakiye ?? 0;
            devir = ilkBakiye - Borc(ilk) + Alacak(ilk);
        }

        // Cells fill left to right and wrap every six, so each row below must add exactly six cell
        // widths or all later rows shift.
        container.Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn(1.4f);  // Tarih
                c.RelativeColumn(1.9f);  // İşlem
                c.RelativeColumn(3.1f);  // Açıklama
                c.RelativeColumn(1.5f);  // Borç
                c.RelativeColumn(1.5f);  // Alacak
                c.RelativeColumn(1.7f);  // Bakiye
            });

            // Baslik
            t.Header(h =>
            {
                static void Hdr(TableCellDescriptor cell, string txt, bool right = false)
                    => PdfTabloStilleri.Hdr(cell, txt, right);
                Hdr(h, "Tarih");
                Hdr(h, "İşlem");
                Hdr(h, "Açıklama");
                Hdr(h, "Borç", right: true);
                Hdr(h, "Alacak", right: true);
                Hdr(h, "Bakiye", right: true);
            });

            // DEVİR ROW
            DevirCell(t, "");
            DevirCell(t, "DEVİR");
            DevirCell(t, "Önceki bakiye");
            DevirCell(t, "", right: true);
            DevirCell(t, "", right: true);
            DevirCell(t, NumZor(devir), right: true);

            // The empty-state message spans all six columns, so it fills exactly one row.
            if (asc.Count == 0)
            {
                t.Cell().ColumnSpan(6).Border(0.5f).BorderColor("#CCCCCC").Padding(6).AlignCenter().Text("Bu hesaba ait hareket bulunmamaktadır.").Italic().FontColor("#888888");
            }

            foreach (var h in asc)
            {
                Cell(t, TarihStr(h.Tarih));
                Cell(t, EvrakAdi(h.EvrakTip));
                CellClamp(t, AciklamaStr(h));
                Cell(t, Num(Borc(h)), right: true);
                Cell(t, Num(Alacak(h)), right: true);
                // The balance column always prints a figure, even 0,00, unlike debit and credit,
                // which are left blank when zero.
                Cell(t, NumZor(h.Bakiye ?? 0), right: true);
            }

            // TOPLAM
            ToplamHucre(t, "TOPLAM", 3);
            ToplamHucre(t, NumZor(asc.Sum(Borc)));
            ToplamHucre(t, NumZor(asc.Sum(Alacak)));
            // The last total is the document's own balance, not a sum of the listed rows, because
            // only the most recent movements are listed.
            ToplamHucre(t, NumZor(belge.Bakiye));
        });
    }

    /// <summary>
    /// Ordinary cell at 8 pt in the shared table style; right aligns numeric columns.
    /// </summary>
    private static void Cell(TableDescriptor t, string txt, bool right = false)
        => PdfTabloStilleri.Cell(t, txt, right, 8);

    private static void CellClamp(TableDescriptor t, string txt)
        => PdfTabloStilleri.CellClamp(t, txt, 8);

    /// <summary>
    /// Styles the opening-balance row: shaded, bordered, italic grey 8 pt text.
    /// </summary>
    private static void DevirCell(TableDescriptor t, string txt, bool right = false)
    {
        var container = t.Cell()
            .Background(DevirBg)
            .Border(0.5f).BorderColor("#CCCCCC")
            .PaddingVertical(2)
            .PaddingHorizontal(3);

        // Alignment is chosen before the text is attached, so one chain serves both the
        // left-aligned and the right-aligned cells.
        var aligned = right ? container.AlignRight() : container.AlignLeft();
        aligned.Text(txt).FontSize(8).Italic().FontColor("#555555");
    }

    private static void ToplamHucre(TableDescriptor t, string txt, int columnSpan = 1)
        => PdfTabloStilleri.ToplamHucre(t, txt, columnSpan, 8);

    // Hareket tipi sayisal tutulur; bos ise 0 kabul edilir
    private static int TipInt(object? tip) => tip is null or DBNull ? 0 : Convert.ToInt32(tip);

    /// <summary>
    /// Only type 0 counts as debit. Since TipInt maps a missing type to 0, untyped movements land
    /// here too. Any type other than 0 or 1 appears in neither column.
    /// </summary>
    private static decimal Borc(CariHareketDto h)
    {
        var tip = TipInt(h.Tip);
        if (tip != 0) return 0;  // sadece tip 0 -> borc
        return h.Meblag;
    }

    /// <summary>
    /// Only type 1 counts as credit; every other type contributes 0 to this column and to the
    /// credit total.
    /// </summary>
    private static decimal Alacak(CariHareketDto h)
    {
        var tip = TipInt(h.Tip);
        if (tip != 1) return 0;  // sadece tip 1 -> alacak
        return h.Meblag;
    }

    /// <summary>
    /// Accepts any value convertible to DateTime. Null, DBNull and values that fail conversion all
    /// produce an empty cell instead of an exception.
    /// </summary>
    private static string TarihStr(object? tarih)
    {
        if (tarih is null or DBNull) return "";
        try
        {
            var dt = Convert.ToDateTime(tarih);
            return dt.ToString("dd.MM.yyyy", Tr);
        }
        catch { return ""; }
    }

    /// <summary>
    /// The description falls back in order: Aciklama, then "Belge No: …", then a generic label
    /// based on the type.
    /// </summary>
    private static string AciklamaStr(CariHareketDto h)
    {
        var s = h.Aciklama;
        // IsNullOrEmpty is used here, so a whitespace-only description is still returned as is.
        if (!string.IsNullOrEmpty(s)) return s;
        if (!string.IsNullOrWhiteSpace(h.BelgeNo)) return "Belge No: " + h.BelgeNo;
        var tip = TipInt(h.Tip);
        // Any type other than 0, not only type 1, gets the credit label.
        return tip == 0 ? "Borç kaydı" : "Alacak kaydı";
    }

    /// <summary>
    /// Num leaves zero amounts blank; NumZor always prints, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("N2", Tr);
    private static string NumZor(decimal d) => d.ToString("N2", Tr);

    // TL ve Kuruş sekliyle Türkçe yazi
    private static string TutarYaziya(decimal abs)
    {
        // Splits the amount into lira and kuruş after rounding to two decimals. Example: 1234.567
        // becomes 1234.57, tam 1234, kurus 57.
        var yuvarli = Math.Round(abs, 2, MidpointRounding.AwayFromZero);
        var tam = (long)Math.Floor(yuvarli);
        var kurus = (int)Math.Round((yuvarli - tam) * 100m, MidpointRounding.AwayFromZero);
        if (kurus == 100) { tam += 1; kurus = 0; }

        var yaz = MakbuzPdfService.SayiyiYaziyaCevir(tam) + " TÜRK LİRASI";
        // The kuruş words are appended only when there is a fractional part, so 1500 reads as the
        // lira words followed by " TÜRK LİRASI" and nothing more.
        if (kurus > 0)
            yaz += " " + MakbuzPdfService.SayiyiYaziyaCevir(kurus) + " KURUŞ";

        return yaz;
    }

    private static string EvrakAdi(object? evrakTip)
    {
        // A null or DBNull document type becomes -1 and, like any code not listed, falls through
        // to the generic "İşlem" label. The switch expression returns the first matching value.
        var tip = evrakTip is null or DBNull ? -1 : Convert.ToInt32(evrakTip);
        return tip switch
        {
            0  => "Alış Faturası",
            1  => "Tahsilat Makbuzu",
            13 => "Satış İrsaliyesi",
            63 => "Satış Faturası",
            64 => "Tediye Makbuzu",
            36 => "Serbest Meslek Makbuzu",
            31 => "Borç Dekontu",
            32 => "Alacak Dekontu",
            33 => "Virman Dekontu",
            37 => "Cari Virman",
            34 => "Gelen Havale",
            35 => "Gönderilen Havale",
            61 => "Gider Pusulası",
            43 => "Çek İade Giriş",
            44 => "Senet İade Giriş",
            47 => "Çek İade Çıkış",
            48 => "Senet İade Çıkış",
            80 => "Çek İade Bordrosu",
            84 => "Protestolu Senet İade",
            86 => "Karşılıksız Çek İade",
            96 => "Senet Çıkış Bordrosu",
            78 => "Senet İade Bordrosu",
            81 => "Teminat Çek İade",
            901 => "Satış İade İrsaliyesi",
            57 => "Cari Virman",
            _ => "İşlem",
        };
    }
}
