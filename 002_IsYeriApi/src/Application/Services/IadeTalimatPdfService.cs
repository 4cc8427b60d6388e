/*
 * Builds a PDF that tells a customer which return waybills still have no return invoice, lists
 * their items grouped per waybill, shows totals and a VAT note, and explains how to issue the
 * return invoice. Generate fixes the document date, loads the company logo and hands a QuestPDF
 * document to PdfUretimi.SiraliPdfUret, whose bytes it returns. SayfaCiz lays out the header,
 * content and footer, and calls the static block helpers in a fixed top-to-bottom order. Customer
 * data comes only from the IadeTalimatDto, and seller details come from the inherited _s field.
 * All money and quantity text uses Turkish number formatting.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Satıcı → müşteri yönünde iade belgesi.
///
/// Müşteriye, henüz iade faturası düzenlemediği iade irsaliyelerini, toplamları ve
/// iade faturasının nasıl düzenleneceğini bildirir. Resmî bir mali belge değildir.
///
/// Düzenlenen irsaliyelerin tamamı tek tabloda, irsaliye başına gruplanarak listelenir.
/// </summary>
public class IadeTalimatPdfService : PdfBelgeBase
{
    /// <summary>
    /// A fixed culture keeps the output independent of the server culture: "N2" under tr-TR uses
    /// dot grouping and comma decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Background shared by both cells of each waybill group band, so the band reads as one row.
    /// </summary>
    private const string GrupBg     = "#EDF2F7";
    private const string TalimatBg  = "#F4FAF6";   // "bunu nasıl yapmalı" bloğu — hafif yeşil
    private const string UyariBg    = "#FEF6E7";   // KDV-farkı uyarı zemini — hafif amber
    /// <summary>
    /// Border colour of the VAT notice box, paired with the amber UyariBg fill.
    /// </summary>
    private const string UyariCizgi = "#B45309";

    public IadeTalimatPdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
        : base(saticiOpts, env) { }

    /// <summary>
    /// The customer code is inserted unchanged, so "C001" gives "Iade Bildirimi C001.pdf".
    /// </summary>
    public static string DosyaAdi(string cariKod) => $"Iade Bildirimi {cariKod}.pdf";

    public byte[] Generate(IadeTalimatDto belge, DateTime? tarih = null)
    {
        // Without an explicit date, UTC plus three hours is used as the local day; 22:30 UTC
        // becomes 01:30 the next day, so the header shows the next day's date.
        var bugun = tarih ?? DateTime.UtcNow.AddHours(3);
        var logoYol = FirmaLogoYolu();
        // The logo is disposed when Generate returns, so the PDF must be rendered inside this
        // method; a null result is allowed and SayfaCiz handles it.
        using var logoImg = OnYukluGorsel.Yukle(logoYol, false);

        // The page lambda captures belge, bugun and logoImg; it runs during rendering on the next
        // line, while the logo is still alive.
        var doc = Document.Create(c => c.Page(p => SayfaCiz(p, belge, bugun, logoImg)));
        return PdfUretimi.SiraliPdfUret(doc);
    }

    private void SayfaCiz(PageDescriptor page, IadeTalimatDto belge,
                          DateTime bugun, OnYukluGorsel? logoImg)
    {
        // A4 with 1.4 cm side and 1.2 cm top/bottom margins; Arial 9 is the base style that every
        // text block below overrides as needed.
        page.Size(PageSizes.A4);
        page.MarginHorizontal(1.4f, Unit.Centimetre);
        page.MarginVertical(1.2f, Unit.Centimetre);
        page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(9));

        // ===== HEADER =====
        page.Header().Column(h =>
        {
            // The header box splits 2:3, with the logo or seller title on the left and the
            // document title and date on the right.
            h.Item().Border(0.7f).BorderColor("#333333").Padding(8).Row(row =>
            {
                row.RelativeItem(2).AlignLeft().AlignMiddle().Column(c =>
                {
                    // The logo gets a 140-point box when it loaded; otherwise the seller title is
                    // shown in bold if non-blank, and if neither is available the left cell stays
                    // empty.
                    if (logoImg != null) BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item(), 140f), logoImg);
                    else if (!string.IsNullOrWhiteSpace(_s.Unvan))
                        c.Item().Text(_s.Unvan).Bold().FontSize(13);
                });
                row.RelativeItem(3).AlignMiddle().AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text("İADE BİLDİRİMİ").Bold().FontSize(15);
                    c.Item().AlignRight().Text("ve İade Faturası Talimatı").FontSize(8).FontColor("#666666");
                    // Prints the date used for this document, as dd.MM.yyyy.
                    c.Item().PaddingTop(2).AlignRight()
                        .Text($"Düzenleme Tarihi : {bugun.ToString("dd.MM.yyyy", Tr)}")
                        .FontSize(8).FontColor("#555555");
                });
            });
        });

        // ===== CONTENT =====
        page.Content().PaddingTop(10).Column(col =>
        {
            // The content order is identity, intro text, item table, totals, VAT notice,
            // instructions and disclaimer; the intro and instructions refer to the blocks "below",
            // so this order matters.
            col.Item().Element(c => MusteriKunyesi(c, belge));

            col.Item().PaddingTop(9).Text(
                "Firmamız kayıtlarına göre aşağıdaki iade irsaliyeleri, tarafınızdan iade faturası " +
                "düzenlenmediği için henüz kapatılmamıştır. Belgelerin tamamı ve kalemleri aşağıda " +
                "dökümlenmiştir; iade faturasının nasıl düzenleneceği son bölümde açıklanmıştır.")
                .FontSize(8.5f).FontColor("#444444");

            col.Item().PaddingTop(8).Element(c => Tablo(c, belge));

            col.Item().PaddingTop(10).Element(c => ToplamBlogu(c, belge));

            col.Item().PaddingTop(6).Element(c => KdvFarkiKutusu(c, belge));

            col.Item().PaddingTop(10).Element(c => TalimatKutusu(c));

            col.Item().PaddingTop(8)
                .Text("Bu belge bilgilendirme amacıyla düzenlenmiştir; fatura, irsaliye veya dekont yerine " +
                      "geçen resmî bir mali belge değildir. Tutarlar belgenin düzenlendiği tarihteki kayıtlarımıza göredir.")
                .FontSize(7.5f).Italic().FontColor("#888888");
        });

        // ===== FOOTER =====
        page.Footer().Column(f =>
        {
            f.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor("#CCCCCC");
            f.Item().PaddingTop(3).Row(r =>
            {
                // The seller title is always printed, or an empty span when null; the address is
                // added only when Adres is non-blank, with Ilce/Il appended as they are, and the
                // phone only when Tel is non-blank.
                r.RelativeItem().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(7).FontColor("#777777"));
                    t.Span(_s.Unvan ?? "");
                    if (!string.IsNullOrWhiteSpace(_s.Adres))
                        t.Span($"  •  {_s.Adres}, {_s.Ilce}/{_s.Il}");
                    if (!string.IsNullOrWhiteSpace(_s.Tel))
                        t.Span("  •  Tel: " + _s.Tel);
                });
                // Page counter "current / total" in a fixed 60-point column at the right edge.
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

    // ===== MÜŞTERİ KÜNYESİ =====
    private static void MusteriKunyesi(IContainer container, IadeTalimatDto belge) =>
        container.Row(row =>
        {
            row.RelativeItem(7).Column(c =>
            {
                c.Item().Text(t =>
                {
                    t.Span("Sayın : ");
                    // Falls back to the customer code only when Unvan is null.
                    t.Span(belge.Unvan ?? belge.CariKod).Bold().FontSize(11);
                });
                // Tax office and tax number are trimmed and joined with six spaces; the whole line
                // is left out when both are blank.
                var kunye = new List<string>();
                if (!string.IsNullOrWhiteSpace(belge.VergiDairesi)) kunye.Add(belge.VergiDairesi.Trim());
                if (!string.IsNullOrWhiteSpace(belge.VergiNo))      kunye.Add(belge.VergiNo.Trim());
                if (kunye.Count > 0)
                    c.Item().PaddingLeft(38).Text(string.Join("      ", kunye))
                        .FontSize(8).FontColor("#555555");
            });
            row.RelativeItem(3).AlignRight().Column(c =>
            {
                c.Item().AlignRight().Text("Cari Kod : " + belge.CariKod).FontSize(8).FontColor("#555555");
                // The waybill and item counts are printed as supplied in the DTO, not counted from
                // the lists.
                c.Item().AlignRight().Text($"{belge.BelgeSayisi} irsaliye  •  {belge.SatirSayisi} kalem")
                    .FontSize(8).FontColor("#555555");
            });
        });

    // ===== TABLO =====
    private static void Tablo(IContainer container, IadeTalimatDto belge)
    {
        container.Table(t =>
        {
            // The six relative widths sum to 11.9, so the product column takes about 4.6/11.9 ≈
            // 39% of the table width.
            t.ColumnsDefinition(c =>
            {
                c.RelativeColumn(2f);     // Stok Kodu
                c.RelativeColumn(4.6f);   // Ürün
                c.RelativeColumn(1.2f);   // Miktar
                c.RelativeColumn(0.9f);   // Birim
                c.RelativeColumn(1.5f);   // Birim Fiyat
                c.RelativeColumn(1.7f);   // Tutar
            });

            // The boolean marks the three numeric columns, matching the right-aligned cells
            // written for them below.
            t.Header(h =>
            {
                PdfTabloStilleri.Hdr(h, "Stok Kodu", false);
                PdfTabloStilleri.Hdr(h, "Ürün", false);
                PdfTabloStilleri.Hdr(h, "Miktar", true);
                PdfTabloStilleri.Hdr(h, "Birim", false);
                PdfTabloStilleri.Hdr(h, "Birim Fiyat", true);
                PdfTabloStilleri.Hdr(h, "Tutar", true);
            });

            // Each waybill adds one group band and then one row per item; every row writes exactly
            // six cells, which keeps the table aligned.
            foreach (var irs in belge.Irsaliyeler)
            {
                GrupSeridi(t, irs);
                foreach (var k in irs.Kalemler)
                {
                    Cell(t, k.StokKod ?? "");
                    // The product name is the only column written through CellClamp.
                    CellClamp(t, k.StokIsim ?? "");
                    // Whole quantities print without decimals, for example 3 as "3" and 2.5 as
                    // "2,50".
                    Cell(t, Miktar(k.Miktar), right: true);
                    Cell(t, k.Birim ?? "");
                    Cell(t, Para(k.BirimFiyat), right: true);
                    Cell(t, Para(k.NetTutar), right: true);
                }
            }

            // Tablo toplamı KDV hariçtir.
            ToplamHucre(t, "GENEL TOPLAM (KDV Hariç)", columnSpan: 5);
            // The grand total is taken from belge.NetToplam, not summed from the rows; the label
            // spans 5 columns and the value fills the sixth.
            ToplamHucre(t, Para(belge.NetToplam));
        });
    }

    /// <summary>Her irsaliyenin kalemlerinden önce kimlik + ara toplam bulunan gri başlık.</summary>
    private static void GrupSeridi(TableDescriptor t, IadeTalimatIrsaliyeDto irs)
    {
        // The left cell spans 4 columns and the subtotal cell below spans 2, so the band fills
        // exactly one six-column row; a null Tarih prints as an empty date.
        t.Cell().ColumnSpan(4).Background(GrupBg)
            .BorderTop(0.8f).BorderBottom(0.5f).BorderColor("#333333")
            .PaddingVertical(3).PaddingHorizontal(3)
            .Text(tx =>
            {
                tx.DefaultTextStyle(s => s.FontSize(8));
                tx.Span(Tarihi(irs.Tarih) + "   ").FontColor("#555555");
                tx.Span("İrsaliye No: ").FontColor("#555555");
                tx.Span(irs.EvrakNo).Bold();
                tx.Span($"   ({irs.SatirSayisi} kalem)").FontColor("#555555");
            });
        // The per-waybill subtotal comes from irs.NetToplam and is printed bold with " TL".
        t.Cell().ColumnSpan(2).Background(GrupBg)
            .BorderTop(0.8f).BorderBottom(0.5f).BorderColor("#333333")
            .PaddingVertical(3).PaddingHorizontal(3)
            .AlignRight()
            .Text(Para(irs.NetToplam) + " TL").Bold().FontSize(8);
    }

    // ===== TOPLAM BLOĞU =====
    private static void ToplamBlogu(IContainer container, IadeTalimatDto belge)
    {
        container.Row(row =>
        {
            // An empty item of weight 6 pushes the 4-weight totals box to the right 40% of the
            // width.
            row.RelativeItem(6);
            row.RelativeItem(4).Border(0.7f).BorderColor("#333333").Padding(6).Column(c =>
            {
                ToplamSatiri(c, "Genel Toplam (KDV Hariç)", Para(belge.NetToplam));
                ToplamSatiri(c, "Hesaplanan KDV (bilgi amaçlı)", Para(belge.KdvToplam));
                c.Item().PaddingTop(3).LineHorizontal(0.7f).LineColor("#333333");
                // All three amounts are printed as the DTO gives them; the code does not check
                // that net plus VAT equals the VAT-inclusive total.
                ToplamSatiri(c, "KDV Dahil Toplam", Para(belge.KdvDahilToplam), kalin: true);
            });
        });
    }

    /// <summary>
    /// One label/amount row; kalin raises both texts from 8.5 to 9 points and bolds them, and the
    /// amount sits right-aligned in a 90-point column.
    /// </summary>
    private static void ToplamSatiri(ColumnDescriptor c, string etiket, string tutar, bool kalin = false)
    {
        c.Item().PaddingTop(2).Row(r =>
        {
            var etiketMetni = r.RelativeItem().Text(etiket).FontSize(kalin ? 9f : 8.5f);
            if (kalin) etiketMetni.Bold();

            var tutarMetni = r.ConstantItem(90).AlignRight().Text(tutar + " TL").FontSize(kalin ? 9f : 8.5f);
            if (kalin) tutarMetni.Bold();
        });
    }

    // ===== KDV FARKI UYARI KUTUSU =====
    /// <summary>
    /// Cari hesaptaki alacak tutarının KDV içerip içermediğini açıklar ve iade faturasının
    /// KDV dahil hangi tutarda düzenlenmesi gerektiğini belirtir.
    /// </summary>
    private static void KdvFarkiKutusu(IContainer container, IadeTalimatDto belge)
    {
        // 0,005 TL ve üzerindeki bakiye farkını gerçek KDV farkı say; altı yuvarlama artığıdır.
        bool farkVar = belge.BakiyeFarki >= 0.005m;
        // Example: with KdvToplam 180, a BakiyeFarki of 180.003 is within 0.005 and counts as
        // fully VAT-exclusive; 90 gives the mixed case; 0.004 or any negative value makes farkVar
        // false.
        bool tamKdvHaric = farkVar && Math.Abs(belge.BakiyeFarki - belge.KdvToplam) < 0.005m;

        // The box has two paragraphs: the current balance with its VAT status, then the amount
        // expected on the return invoice.
        container.Border(0.7f).BorderColor(UyariCizgi).Background(UyariBg).Padding(7).Column(c =>
        {
            c.Item().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(8.5f));
                t.Span("Cari hesabınıza şu an ");
                t.Span(Para(belge.BakiyeToplam) + " TL").Bold();
                t.Span(" alacak olarak yansımaktadır. ");

                if (!farkVar)
                {
                    // Bakiye farkı yok; tutar zaten KDV dahil.
                    t.Span("Bu tutara ");
                    t.Span("KDV dahildir").Bold();
                    t.Span("; iade irsaliyelerinizde KDV hesaplanmıştır.");
                }
                else if (tamKdvHaric)
                {
                    // Fark KDV toplamına eşit — bakiyede hiç KDV yok.
                    t.Span("Bu tutar ");
                    t.Span("KDV hariçtir").Bold();
                    t.Span("; iade irsaliyesi aşamasında KDV hesaplanmaz.");
                }
                else
                {
                    // Karma durum — KDV'nin yalnız bir bölümü bakiyeye yansımış.
                    t.Span("Bu tutar ");
                    t.Span("KDV'nin tamamını içermemektedir").Bold();
                    t.Span("; iade irsaliyelerinin yalnız bir bölümünde KDV hesaplanmıştır.");
                }
            });

            // The customer is always asked for KdvDahilToplam, whichever VAT case was chosen
            // above.
            c.Item().PaddingTop(3).Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(8.5f));
                // Müşteriyi KDV dahil tutardan iade faturası düzenlemeye yönlendirir.
                t.Span("İade faturanızı ");
                t.Span(Para(belge.KdvDahilToplam) + " TL").Bold();
                t.Span(" (KDV dahil) tutarında düzenlemeniz beklenmektedir.");

                // The remaining difference is mentioned only when farkVar is true, so the sentence
                // never shows a rounding remainder.
                if (farkVar)
                {
                    t.Span(" Fatura tarafımıza ulaşıp kaydedildiğinde aradaki ");
                    t.Span(Para(belge.BakiyeFarki) + " TL").Bold();
                    t.Span(" tutarındaki KDV de hesabınıza yansıyacaktır.");
                }
            });
        });
    }

    // ===== TALİMAT BÖLÜMÜ =====
    private void TalimatKutusu(IContainer container)
    {
        // This is an instance method, unlike the other block helpers, because it reads the seller
        // details from _s.
        container.Border(0.7f).BorderColor("#333333").Background(TalimatBg).Padding(8).Column(c =>
        {
            c.Item().Text("İADE FATURASI NASIL DÜZENLENMELİ").Bold().FontSize(10);

            c.Item().PaddingTop(5)
                .Text("1. Fatura aşağıdaki firmaya düzenlenmelidir:").FontSize(8.5f);
            c.Item().PaddingLeft(14).PaddingTop(2).Column(f =>
            {
                // Prints the seller's title as the invoice addressee, or an empty line when it is
                // null.
                f.Item().Text(_s.Unvan ?? "").Bold().FontSize(9);
                var kunye = new List<string>();
                // Tax office and VKN are labelled, trimmed and joined on one line, which is
                // skipped when both are blank; the address line follows only when Adres is
                // non-blank.
                if (!string.IsNullOrWhiteSpace(_s.VergiDairesi)) kunye.Add("Vergi Dairesi: " + _s.VergiDairesi.Trim());
                if (!string.IsNullOrWhiteSpace(_s.Vkn))          kunye.Add("VKN: " + _s.Vkn.Trim());
                if (kunye.Count > 0) f.Item().Text(string.Join("      ", kunye)).FontSize(8.5f);
                if (!string.IsNullOrWhiteSpace(_s.Adres))
                    f.Item().Text($"{_s.Adres}, {_s.Ilce}/{_s.Il}").FontSize(8).FontColor("#555555");
            });

            c.Item().PaddingTop(4)
                .Text("2. Fatura türü İADE FATURASI olarak seçilmelidir. Satış faturası olarak " +
                      "düzenlenen belge, iade irsaliyeleriyle eşleştirilemez.").FontSize(8.5f);
            c.Item().PaddingTop(4)
                .Text("3. Faturanın açıklama bölümünde, yukarıda listelenen irsaliye numaralarının " +
                      "belirtilmesini rica ederiz. Böylece hangi iadelerin kapatıldığı iki tarafta da " +
                      "aynı şekilde izlenebilir.").FontSize(8.5f);
            c.Item().PaddingTop(4)
                .Text("4. Fatura kalemlerinin, miktarların ve birim fiyatların yukarıdaki tabloyla aynı " +
                      "olması, hesabın tek seferde kapanmasını sağlar. Farklılık varsa faturayı " +
                      "düzenlemeden önce bizimle iletişime geçmenizi rica ederiz.").FontSize(8.5f);
            c.Item().PaddingTop(4)
                .Text("5. İade faturanız tarafımıza ulaşıp kaydedilene kadar yukarıdaki tutar cari " +
                      "hesabınızda alacak olarak bekletilmektedir.").FontSize(8.5f);
        });
    }

    /// <summary>
    /// These wrappers pin every table cell to base font size 8 so the table helpers are called the
    /// same way throughout.
    /// </summary>
    private static void Cell(TableDescriptor t, string txt, bool right = false)
        => PdfTabloStilleri.Cell(t, txt, right, baseSize: 8);
    private static void CellClamp(TableDescriptor t, string txt)
        => PdfTabloStilleri.CellClamp(t, txt, baseSize: 8);
    private static void ToplamHucre(TableDescriptor t, string txt, int columnSpan = 1)
        => PdfTabloStilleri.ToplamHucre(t, txt, columnSpan, baseSize: 8);

    /// <summary>
    /// Two decimals with Turkish grouping, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static string Para(decimal d) => d.ToString("N2", Tr);
    /// <summary>
    /// Checks for a zero fractional part: 1500 gives "1.500", and 12.25 gives "12,25".
    /// </summary>
    private static string Miktar(decimal d) => d == Math.Truncate(d)
        ? d.ToString("N0", Tr) : d.ToString("N2", Tr);
    /// <summary>
    /// A missing date becomes an empty string, so the group band shows no date instead of failing.
    /// </summary>
    private static string Tarihi(DateTime? d) => d.HasValue ? d.Value.ToString("dd.MM.yyyy", Tr) : "";
}
