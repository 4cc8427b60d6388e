/*
 * Builds an A4 PDF receipt or cheque/note slip for one current-account party from a list of
 * movement rows, and returns its bytes. Generate first works out the summary values: the earliest
 * document date, the document number, the total, an amount-weighted average due date and the first
 * salesperson code. It then lays out the QuestPDF page: header, party block, itemised table, the
 * total spelled out in Turkish, two signature blocks and a footer. The type code picks the title
 * and which signature side counts as ours, while the row kinds decide between the cheque/note
 * table and the plain table. Company details, the logo and the stamp path come from the
 * PdfBelgeBase base class.
 */
using System.Globalization;
using System.Linq;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Tahsilat makbuzu, tediye makbuzu, çek/senet dekontu PDF üretici.
/// Cari ekstre PDF'iyle aynı PdfBelgeBase akışını kullanır:
///   - Logo + Şirket unvanı tek satırda
///   - Alt başlık: Sayın | Tarih + Evrak no
///   - Döküm tablosu (Cinsi | Evrak No | Banka | ... | Tutar)
///   - Bold toplam + Yalnız ... yazıyla satırı
///   - İmza alanı: "Teslim Alan" (tahsilat), "Teslim Eden" (tediye)
///   - Footer: şirket adı + adres + Tel, 7pt
/// </summary>
public class MakbuzPdfService : PdfBelgeBase
{
    // Hangi tip belgede "Teslim Alan" (biz), hangi tipte "Teslim Eden" (biz)?
    // Tahsilat (1) = Alan; Tediye (64) = Eden.
    private static readonly IReadOnlySet<int> TeslimAlanKase = new HashSet<int>
    {
        1 /*Tahsilat*/, 34, 43, 44
    };
    /// <summary>
    /// These codes do not overlap with TeslimAlanKase, and together the two sets hold exactly the
    /// codes in DesteklenenEvrakTipleri. So for a supported type exactly one signature block is our
    /// side, while a code in neither set gets plain lines on both sides.
    /// </summary>
    private static readonly IReadOnlySet<int> TeslimEdenKase = new HashSet<int>
    {
        64 /*Tediye*/, 35, 66, 48, 80, 86, 84, 78, 81
    };

    // İmza/kaşe alanı ölçüleri.
    private const float ImzaAlaniYuksekligi = 60;
    /// <summary>
    /// The same width is used for the stamp image and for the signature line, so the line matches
    /// the stamp's span; ImzaCizgisiGirintisi pulls the line in at each end.
    /// </summary>
    private const float KaseGenisligi = 160;
    private const float ImzaCizgisiGirintisi = 20;

    /// <summary>
    /// Bank names are upper-cased with this culture, so a lower-case "i" becomes dotted "İ" and can
    /// match the dotted capital keys in BankaAdEslem.
    /// </summary>
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    // Basit bir Türkçe sayı-yazı dönüşümü için.
    private static readonly string[] Birler =
    {
        "", "BİR", "İKİ", "ÜÇ", "DÖRT", "BEŞ", "ALTI", "YEDİ", "SEKİZ", "DOKUZ"
    };
    /// <summary>
    /// The index equals the digit value, and index 0 is empty in both arrays, so a zero digit adds
    /// nothing to the spelled number.
    /// </summary>
    private static readonly string[] Onlar =
    {
        "", "ON", "YİRMİ", "OTUZ", "KIRK", "ELLİ", "ALTMIŞ", "YETMİŞ", "SEKSEN", "DOKSAN"
    };

    /// <summary>
    /// This is the union of the two signature sets, and EvrakBasligi and EvrakDosyaAdi give a
    /// specific name for each of these codes.
    /// </summary>
    public static readonly IReadOnlySet<int> DesteklenenEvrakTipleri = new HashSet<int>
    {
        1, 64, 34, 35, 43, 66, 44, 48, 80, 86, 84, 78, 81
    };

    public MakbuzPdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
        : base(saticiOpts, env) { }

    /// <summary>
    /// The rows are the lines of one document. An empty list still produces a page with an empty
    /// table, today's date, a zero total and "SIFIR".
    /// </summary>
    public byte[] Generate(
        CariSummaryDto cari,
        int evrakTip,
        string seri,
        int sira,
        IReadOnlyList<CariHareketKalemDto> satirlar)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var baslik = EvrakBasligi(evrakTip);
        var logoPath = FirmaLogoYolu();
        // The stamp path may be null; ImzaBlogu then draws plain signature lines instead of the
        // image.
        var kasePath = KaseYolu(KaseTuru.Imzali);
        // The printed date is the earliest BelgeTarihi among the rows, skipping undated rows; if
        // no row has a date, DefaultIfEmpty makes it today.
        var tarih = satirlar.Select(s => s.BelgeTarihi).Where(d => d.HasValue).Select(d => d!.Value)
            .DefaultIfEmpty(DateTime.Today).Min();
        // Kind codes 1–3 are the cheque and note kinds. A single such row switches the whole table
        // to the six-column layout and allows the average due date line.
        static bool CekSenetMi(CariHareketKalemDto x)
        {
            var t = ConvertCinsi(x.Cinsi);
            return t == 1 || t == 2 || t == 3;   // 1=MÇEK, 2=MSNT, 3=FÇEK
        }
        // For example, seri "A" with sira 15 gives "A-15", and a blank seri gives just "15".
        var evrakNo = string.IsNullOrWhiteSpace(seri) ? sira.ToString() : $"{seri}-{sira}";
        var cekSenetVar = satirlar.Any(CekSenetMi);
        // Each row adds Borc + Alacak, the same amount printed in its Tutar cell, so the cells add
        // up to this total.
        var toplam = satirlar.Sum(s => s.Borc + s.Alacak);
        var ortalamaVade = HesaplaOrtalamaVade(satirlar);
        // Plasiyer: satırlardaki ilk dolu SaticiKodu.
        var plasiyerKodu = satirlar.Select(s => s.SaticiKodu)
            .FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));

        // The composed document is passed to PdfUretimi.SiraliPdfUret, and its byte array is the
        // method's result.
        return PdfUretimi.SiraliPdfUret(Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(1.2f, Unit.Centimetre);
                page.MarginVertical(1.2f, Unit.Centimetre);
                // 9pt Arial is the base style, and bold or larger text below overrides it span by
                // span.
                page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(9));

                page.Content().Column(col =>
                {
                    // === Şirket Logo/Ünvan + Evrak Başlığı (tek satır) ===
                    col.Item().Border(0.7f).BorderColor("#333333").Padding(8).Row(row =>
                    {
                        row.RelativeItem(2).AlignMiddle().AlignLeft().Column(c =>
                        {
                            // The logo is drawn if there is one; otherwise the company title is
                            // printed, and with neither the left cell stays empty.
                            if (logoPath is not null)
                                BelgeGorseli.GorselCiz(
                                    BelgeGorseli.GorselKutusu(c.Item(), 170),
                                    logoPath);
                            else if (!string.IsNullOrWhiteSpace(_s.Unvan))
                                c.Item().Text(_s.Unvan).FontSize(13).Bold();
                        });
                        row.RelativeItem(2).AlignMiddle().AlignRight().Text(baslik).FontSize(16).Bold();
                    });

                    col.Item().Height(35);

                    // === Sayın + Tarih + Evrak no ===
                    col.Item().Row(row =>
                    {
                        // Cari bloğu
                        row.RelativeItem(9).Column(c =>
                        {
                            c.Item().Text(t =>
                            {
                                t.Span("Sayın : ");
                                t.Span(cari.Unvan ?? "").Bold().FontSize(11);
                            });
                            if (!string.IsNullOrWhiteSpace(cari.VergiDairesi))
                                c.Item().PaddingLeft(35).Text(cari.VergiDairesi);
                            // VergiDaireNo takes precedence and VergiNo is used only when it is
                            // blank; when both are blank no line is printed.
                            var vno = cari.VergiDaireNo;
                            if (string.IsNullOrWhiteSpace(vno)) vno = cari.VergiNo;
                            if (!string.IsNullOrWhiteSpace(vno))
                                c.Item().PaddingLeft(35).Text(vno);
                        });

                        // This empty one-unit item separates the nine-unit party block from the
                        // four-unit date table.
                        row.RelativeItem(1);

                        row.RelativeItem(4).Table(tbl =>
                        {
                            tbl.ColumnsDefinition(d =>
                            {
                                d.ConstantColumn(72);
                                d.RelativeColumn();
                            });
                            tbl.Cell().Text("Tarih  :");
                            tbl.Cell().Text(tarih.ToString("dd.MM.yyyy")).Bold();
                            tbl.Cell().Text("Evrak no :");
                            tbl.Cell().Text(evrakNo).Bold();
                            // This row appears only when a cheque/note row exists and
                            // HesaplaOrtalamaVade found at least one dated row with a positive
                            // amount.
                            if (cekSenetVar && ortalamaVade.HasValue)
                            {
                                tbl.Cell().PaddingTop(8).Text("Ortalama Vade :");
                                tbl.Cell().PaddingTop(8).Text(ortalamaVade.Value.ToString("dd.MM.yyyy")).Bold();
                            }
                        });
                    });

                    col.Item().Height(25);

                    // === Döküm tablosu ===
                    col.Item().Table(t =>
                    {
                        // kvr draws a grey header cell, kvs a plain body cell, and kvt a body cell
                        // clamped to one line with no ellipsis, so a long borrower name cannot
                        // make the row taller. QuestPDF fills cells left to right and starts a new
                        // row after the last column, so every loop below must add exactly as many
                        // cells as there are columns: six in the cheque layout and four otherwise.
                        void kvr(string txt, bool right = false) => PdfTabloStilleri.BaslikHucresi(t.Cell(), txt, right ? PdfTabloStilleri.HdrHiza.Sag : PdfTabloStilleri.HdrHiza.Sol, null, "#E8E8E8", "#888888", 3f);

                        void kvs(string txt, bool right = false)
                        {
                            var hcell = t.Cell()
                                .Border(0.5f).BorderColor("#CCCCCC")
                                .Padding(3);
                            QuestPDF.Infrastructure.IContainer raw = right ? hcell.AlignRight() : hcell.AlignLeft();
                            raw.Text(txt);
                        }
                        void kvt(string txt, bool right = false)
                        {
                            var hcell = t.Cell()
                                .Border(0.5f).BorderColor("#CCCCCC")
                                .Padding(3);
                            QuestPDF.Infrastructure.IContainer raw = right ? hcell.AlignRight() : hcell.AlignLeft();
                            raw.Text(txt).ClampLines(1, "");
                        }

                        if (cekSenetVar)
                        {
                            // The borrower column is the widest, taking 4.3 of the 10.8 relative
                            // units.
                            t.ColumnsDefinition(d =>
                            {
                                d.RelativeColumn(1.0f);
                                d.RelativeColumn(1.2f);
                                d.RelativeColumn(1.6f);
                                d.RelativeColumn(4.3f); // Borçlu
                                d.RelativeColumn(1.2f);     // Vade
                                d.RelativeColumn(1.5f);
                            });
                            kvr("Cinsi");
                            kvr("Evrak No");
                            kvr("Banka");
                            kvr("Borçlu Adı");
                            kvr("Vade");
                            kvr("Tutar", right: true);
                            foreach (var s in satirlar)
                            {
                                var cinsi = ConvertCinsi(s.Cinsi);
                                var cinsiText = CinsiKisalt(cinsi);
                                // The description is split on "/" with empty segments dropped, so
                                // the indexes shift: "/A/ B //C/" becomes ["A", "B", "C"].
                                var aciKayitlari = ParseAciklama(s.Aciklama);
                                // An explicit CekSenetNo takes precedence; otherwise cheques
                                // (kinds 1 and 3) use the first description segment, while notes
                                // stay empty.
                                var cekNo = string.IsNullOrWhiteSpace(s.CekSenetNo)
                                    ? (cinsi == 1 || cinsi == 3 ? (aciKayitlari.ElementAtOrDefault(0) ?? "") : "")
                                    : s.CekSenetNo;
                                // A note never shows a bank; a cheque without CekSenetBanka uses
                                // the second description segment.
                                var banka = cinsi == 2 ? "" : string.IsNullOrWhiteSpace(s.CekSenetBanka)
                                    ? (cinsi == 1 || cinsi == 3 ? (aciKayitlari.ElementAtOrDefault(1) ?? "") : "")
                                    : s.CekSenetBanka;
                                // A note without CekSenetBorclu uses the first description segment
                                // as the borrower; a cheque without it leaves the cell empty.
                                var borclu = string.IsNullOrWhiteSpace(s.CekSenetBorclu)
                                    ? (cinsi == 2 ? aciKayitlari.ElementAtOrDefault(0) ?? "" : "")
                                    : s.CekSenetBorclu;
                                // CekSenetVade takes precedence; otherwise the int Vade is
                                // decoded, which gives null for values that are not a valid
                                // yyyyMMdd.
                                var vadeTarih = s.CekSenetVade ?? VadeIntToDate(s.Vade);
                                var tutar = s.Borc + s.Alacak;

                                kvs(cinsiText);
                                kvs(cekNo);
                                kvs(banka);
                                kvt(borclu);

                                // Vade yoksa "" (tarih uydurulmaz).
                                var vadeStr = vadeTarih?.ToString("dd.MM.yyyy") ?? "";
                                kvs(vadeStr);
                                // N2 with tr-TR uses "." for thousands and "," for decimals, so
                                // 1234.5 prints as "1.234,50".
                                kvs(tutar.ToString("N2", tr), right: true);
                            }
                        }
                        else
                        {
                            t.ColumnsDefinition(d =>
                            {
                                d.RelativeColumn(1.2f);
                                d.RelativeColumn(2f);
                                d.RelativeColumn(4.5f);    // Açıklama daha geniş
                                d.RelativeColumn(1.8f);
                            });
                            kvr("Cinsi");
                            kvr("Pos Bankası");
                            kvr("Açıklama");
                            kvr("Tutar", right: true);
                            foreach (var s in satirlar)
                            {
                                var cinsiText = CinsiKisalt(ConvertCinsi(s.Cinsi));
                                // KarsiHesapAdi is shown as a standard bank label when a known key
                                // appears in it, and trimmed as-is otherwise.
                                var bankaText = BankaAdiSadelestir(s.KarsiHesapAdi);
                                var aciklama = s.Aciklama ?? "";
                                var tutar = s.Borc + s.Alacak;
                                kvs(cinsiText);
                                kvs(bankaText);
                                kvs(aciklama);
                                kvs(tutar.ToString("N2", tr), right: true);
                            }
                        }
                    });

                    // === Toplam (hafif kutu) ===
                    col.Item().Border(0.5f).BorderColor("#888888").Padding(4).Row(r =>
                    {
                        r.RelativeItem(7).Text(t =>
                        {
                            t.Span("Yazı ile tutar  ").Bold();
                            // Only the rounded whole part is spelled out; 1250.75 rounds to 1251
                            // and prints as "BİNİKİYÜZELLİBİR".
                            t.Span(":YALNIZ " + SayiyiYaziyaCevir(toplam)).Bold();
                        });
                        r.RelativeItem(2).AlignRight().Text("Toplam").Bold();
                        r.RelativeItem(2).AlignRight().Text(toplam.ToString("N2", tr)).Bold();
                    });

                    col.Item().Height(14);

                    col.Item().Text(t =>
                    {
                        t.Span("Yukarıda dökümü bulunan ");
                        t.Span(toplam.ToString("N2", tr)).Bold();
                        t.Span(" tutarındaki işlem cari hesabınıza mahsuben kaydedilmiştir.");
                    });

                    col.Item().Height(40);

                    // === İmza alanı ===
                    col.Item().Row(r =>
                    {
                        // Both blocks are always drawn, and bizimTaraf tells each one whether it
                        // is the company's side for this type code.
                        r.RelativeItem().AlignCenter().Element(c =>
                            ImzaBlogu(c, "Teslim Alan",
                                bizimTaraf: TeslimAlanKase.Contains(evrakTip),
                                kasePath: kasePath,
                                plasiyerKodu: plasiyerKodu));
                        r.RelativeItem().AlignCenter().Element(c =>
                            ImzaBlogu(c, "Teslim Eden",
                                bizimTaraf: TeslimEdenKase.Contains(evrakTip),
                                kasePath: kasePath,
                                plasiyerKodu: plasiyerKodu));
                    });
                });

                // === Footer ===
                page.Footer().Column(c =>
                {
                    c.Item().LineHorizontal(0.5f).LineColor("#CCCCCC");
                    c.Item().PaddingTop(4).Text(t =>
                    {
                        t.DefaultTextStyle(s => s.FontSize(7).FontColor("#666666"));
                        // Null address, tax or phone parts join as empty text, so a missing value
                        // leaves only its separator.
                        t.Span(_s.Unvan ?? "");
                        t.Span("  •  ");
                        t.Span($"{_s.Adres}, {_s.Ilce}/{_s.Il}");
                        t.Span("  •  ");
                        t.Span(_s.VergiDairesi + " " + _s.Vkn);
                        t.Span("  •  ");
                        t.Span("Tel: " + _s.Tel);
                        t.Span("  •  ");
                        t.Span(_s.Email ?? "");
                    });
                });
            });
        }));
    }

    /// <summary>
    /// There are three layouts. If this is our side and a stamp file exists, it shows the
    /// salesperson code and the stamp image. If a stamp file exists but this is the other side, it
    /// reserves vertical space and draws a signature line. If no stamp file exists, both sides get
    /// a fixed 60pt gap and a line, and our side still shows the salesperson code.
    /// </summary>
    private static void ImzaBlogu(
        IContainer container,
        string baslik,
        bool bizimTaraf,
        string? kasePath,
        string? plasiyerKodu)
    {
        container.Column(c =>
        {
            c.Item().AlignCenter().Text(baslik).Bold();
            if (kasePath is not null && bizimTaraf)
            {
                c.Item().Height(6);
                c.Item().AlignCenter().Text(plasiyerKodu ?? "");
                c.Item().Height(6);
                BelgeGorseli.GorselCiz(
                    BelgeGorseli.GorselKutusu(c.Item().AlignCenter(), KaseGenisligi),
                    kasePath);
                return;
            }
            // Bizim taraf degilse ya da kase dosyasi yoksa: cizgili imza kutusu
            if (kasePath is not null)
            {
                c.Item().Height(6);
                // This empty text row stands where the stamp side prints the salesperson code, so
                // the items that follow start at the same offsets on both sides.
                c.Item().AlignCenter().Text("");
                c.Item().Height(6);
                // Bosluk, kase gorselinin bilinen genislige gore yuksekligi kadar.
                c.Item().Height(GorselYuksekligi(kasePath, KaseGenisligi, ImzaAlaniYuksekligi));
                c.Item().AlignCenter().Width(KaseGenisligi)
                    .PaddingHorizontal(ImzaCizgisiGirintisi)
                    .LineHorizontal(0.5f).LineColor("#888888");
                c.Item().AlignCenter().PaddingTop(2).Text("Kaşe / İmza")
                    .FontSize(8).FontColor("#666666");
                return;
            }
            c.Item().Height(6);
            // The salesperson code is printed only on our side; a missing code prints as empty
            // text.
            c.Item().AlignCenter().Text(bizimTaraf ? plasiyerKodu ?? "" : "");
            c.Item().Height(6);
            c.Item().Height(ImzaAlaniYuksekligi);
            c.Item().AlignCenter().Width(KaseGenisligi)
                .PaddingHorizontal(ImzaCizgisiGirintisi)
                .LineHorizontal(0.5f).LineColor("#888888");
            c.Item().AlignCenter().PaddingTop(2).Text("Kaşe / İmza")
                .FontSize(8).FontColor("#666666");
        });
    }

    /// <summary>
    /// Unknown codes get the generic "Makbuz" title.
    /// </summary>
    private static string EvrakBasligi(int evrakTip) => evrakTip switch
    {
        1 => "Tahsilat Makbuzu",
        64 => "Tediye Makbuzu",
        34 => "Gelen Havale Makbuzu",
        35 => "Gönderilen Havale Makbuzu",
        43 => "Çek İade Giriş Bordrosu",
        66 => "Senet Çıkış Bordrosu",
        44 => "Senet İade Giriş Bordrosu",
        48 => "Senet İade Çıkış Bordrosu",
        80 => "Çek İade Bordrosu",
        86 => "Karşılıksız Çek İade Bordrosu",
        84 => "Protestolu Senet İade Bordrosu",
        78 => "Senet İade Bordrosu",
        81 => "Teminat Çek İade Bordrosu",
        _ => "Makbuz"
    };

    /// <summary>
    /// Returns an upper-case label for the same codes as EvrakBasligi, with "MAKBUZ" for any other
    /// code.
    /// </summary>
    public static string EvrakDosyaAdi(int evrakTip) => evrakTip switch
    {
        1 => "TAHSİLAT",
        64 => "TEDİYE",
        34 => "GELEN HAVALE",
        35 => "GÖNDERİLEN HAVALE",
        43 => "ÇEK İADE GİRİŞ",
        66 => "SENET ÇIKIŞ",
        44 => "SENET İADE GİRİŞ",
        48 => "SENET İADE ÇIKIŞ",
        80 => "ÇEK İADE",
        86 => "KARŞILIKSIZ ÇEK İADE",
        84 => "PROTESTOLU SENET İADE",
        78 => "SENET İADE",
        81 => "TEMİNAT ÇEK İADE",
        _ => "MAKBUZ"
    };

    /// <summary>
    /// Cinsi arrives as an object: an int is used directly and anything else is parsed from its
    /// string form. Null or unparsable values become -1, which gets no label from CinsiKisalt and
    /// is not a cheque/note kind.
    /// </summary>
    private static int ConvertCinsi(object? raw) =>
        raw switch
        {
            int i => i,
            _ => int.TryParse(raw?.ToString(), out var n) ? n : -1,
        };

    /// <summary>
    /// Unknown kind codes print an empty cell rather than the number.
    /// </summary>
    private static string CinsiKisalt(int cinsi) => cinsi switch
    {
        0 => "Nakit",
        1 => "M.Çek",
        2 => "M.Snt",
        3 => "F.Çek",
        5 => "Dekont",
        17 => "Havale",
        19 => "M.Kr.K.",
        41 => "F.Kr.K.",
        _ => "",
    };

    // Ham banka adı → POS etiketi.
    private static readonly (string Anahtar, string Ad)[] BankaAdEslem =
    {
        ("ZİRAAT KATILIM", "ZİRAAT KATILIM"),
        ("ZİRAAT", "ZİRAAT"),
        ("YKB", "YAPIKREDİ"),
        ("YAPI KREDİ", "YAPIKREDİ"),
        ("YAPIKREDİ", "YAPIKREDİ"),
        ("GARANTİ", "GARANTİ BBVA"),
        ("AKBANK", "AKBANK"),
        ("HALKBANK", "HALKBANK"),
        ("HALK BANK", "HALKBANK"),
        ("İŞ BANKASI", "İŞ BANKASI"),
        ("İŞBANK", "İŞ BANKASI"),
        ("VAKIF", "VAKIFBANK"),
        ("DENİZBANK", "DENİZBANK"),
        ("DENİZ BANK", "DENİZBANK"),
        ("FİNANS", "QNB BANK"),
        ("QNB", "QNB BANK"),
        ("KUVEYT", "KUVEYT TÜRK"),
        ("TÜRKİYE EKONOMİ", "TEB"),
        ("ŞEKERBANK", "ŞEKERBANK"),
        ("ŞEKER BANK", "ŞEKERBANK"),
    };

    /// <summary>
    /// Keys are tested in array order and the first one contained in the name wins, so a longer key
    /// that contains a shorter one must come first, or the shorter key's label would be returned. A
    /// name with no matching key is returned trimmed, in its original case.
    /// </summary>
    private static string BankaAdiSadelestir(string? ham)
    {
        if (string.IsNullOrWhiteSpace(ham)) return "";
        var b = ham.ToUpper(TrKultur);
        foreach (var (anahtar, ad) in BankaAdEslem)
            if (b.Contains(anahtar, StringComparison.Ordinal))
                return ad;
        return ham.Trim();
    }

    /// <summary>Açıklama "/" ile ayrılmış: 0=BorçluAdı, 1=Banka, 2=Şube, 3=İl, 4=İlçe.</summary>
    private static List<string> ParseAciklama(string? aciklama) =>
        string.IsNullOrEmpty(aciklama)
            ? new List<string>()
            : aciklama.Trim('/').Split('/').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

    /// <summary>
    /// Decodes a yyyyMMdd int as year = vade/10000, month = (vade/100)%100 and day = vade%100. The
    /// range check rejects zero and short values. A value inside the range with an impossible month
    /// or day makes the DateTime constructor throw, which is caught and turned into null.
    /// </summary>
    private static DateTime? VadeIntToDate(int vade)
    {
        if (vade < 19000101 || vade > 99991231) return null;
        var y = vade / 10000;
        var m = (vade / 100) % 100;
        var d = vade % 100;
        try { return new DateTime(y, m, d); } catch { return null; }
    }

    /// <summary>Döküm toplamına göre ağırlıklı ortalama vade (çek/senet için).</summary>
    private static DateTime? HesaplaOrtalamaVade(IReadOnlyList<CariHareketKalemDto> satirlar)
    {
        // Rows with no due date, or with a zero or negative amount, are left out of both the
        // weights and the total.
        var parcalar = satirlar.Select(s => (
            Tutar: (double)(s.Borc + s.Alacak),
            Vade: s.CekSenetVade ?? VadeIntToDate(s.Vade)))
            .Where(x => x.Vade is not null && x.Tutar > 0)
            .ToList();
        if (parcalar.Count == 0) return null;
        var toplam = parcalar.Sum(x => x.Tutar);
        if (toplam <= 0) return null;
        // Each due date becomes its OLE Automation day number weighted by its amount. For example,
        // 1000 due on day D and 3000 due on day D+40 give (1000·D + 3000·(D+40)) / 4000 = D+30.
        // The result may carry a time of day, but only its date part is printed.
        var gunToplami = parcalar.Sum(x => x.Vade!.Value.ToOADate() * x.Tutar);
        return DateTime.FromOADate(gunToplami / toplam);
    }

    /// <summary>
    /// Spells 0–999 as words joined without spaces, and returns empty for zero so empty groups add
    /// nothing. A hundreds digit of 1 gives "YÜZ" alone: 345 becomes "ÜÇYÜZKIRKBEŞ" and 105 becomes
    /// "YÜZBEŞ".
    /// </summary>
    private static string UcBasamak(int n)
    {
        if (n == 0) return "";
        var sb = new System.Text.StringBuilder();
        var yuz = n / 100;
        var kalan = n % 100;
        if (yuz > 0)
        {
            if (yuz > 1) sb.Append(Birler[yuz]);
            sb.Append("YÜZ");
        }
        var on = kalan / 10;
        var bir = kalan % 10;
        if (on > 0) sb.Append(Onlar[on]);
        if (bir > 0) sb.Append(Birler[bir]);
        return sb.ToString();
    }

    /// <summary>Türkçe sayıyı (tam kısmını) yazıya çevirir.</summary>
    public static string SayiyiYaziyaCevir(decimal deger)
    {
        // The sign is dropped and the value is rounded half away from zero, so 12.5 becomes 13 and
        // -7.4 becomes 7.
        var n = (long)Math.Round(Math.Abs(deger), 0, MidpointRounding.AwayFromZero);
        if (n == 0) return "SIFIR";
        // The number is split into three-digit groups; for example, 2,345,678 gives milyon 2, bin
        // 345 and birA 678.
        var milyar = (int)(n / 1_000_000_000);
        var milyon = (int)((n / 1_000_000) % 1000);
        var bin = (int)((n / 1000) % 1000);
        var birA = (int)(n % 1000);

        var sb = new System.Text.StringBuilder();
        if (milyar > 0) sb.Append(UcBasamak(milyar)).Append("MİLYAR");
        if (milyon > 0) sb.Append(UcBasamak(milyon)).Append("MİLYON");
        // One thousand is "BİN", not "BİRBİN", so 1250 becomes "BİNİKİYÜZELLİ" and 2000 becomes
        // "İKİBİN". Only the thousands group has this rule, so one million prints as "BİRMİLYON".
        if (bin > 0) sb.Append(bin == 1 ? "BİN" : UcBasamak(bin) + "BİN");
        if (birA > 0) sb.Append(UcBasamak(birA));
        return sb.ToString();
    }
}
