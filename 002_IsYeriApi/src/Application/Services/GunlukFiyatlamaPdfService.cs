/*
 * Renders daily, approved and single-invoice price-change sheets as A4 PDFs with QuestPDF. Each
 * public Generate method builds a title, a subtitle and an empty-list message, then hands the
 * invoice list to Belgele. Belgele draws the shared page frame and calls BelgeBloku once per
 * invoice, with a page break between invoices. BelgeBloku first runs Planla to size the six
 * measured columns from every row's formatted text. It then draws the heading, the rows, the
 * totals and the change summary, recomputing each row's differences through Fark wherever it needs
 * them. IlkYekun rebuilds the pre-edit grand total so the totals box can show the old total struck
 * through and the signed difference.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;
using System.Text;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Pazarlamacının günlük PDF'i: faturaların <b>beyaz kağıtları</b> — her fatura kendi blok'u, blok
/// olarak sayfaya akar. Her stok satırı için <b>yeni değer siyah/yeşil, eski değer kırmızı üstü
/// çizili</b>; fiyatsız belge de aynı PDF'te görünür. Ortak omurga <see cref="PdfBelgeBase"/>'den gelir;
/// bu sınıf yalnız çizer.
/// </summary>
public class GunlukFiyatlamaPdfService : PdfBelgeBase
{
    // Renkler — kırmızı zemin "henüz düzeltilmedi" uyarısı, not zemin bağlantı şartları kutusu.
    private const string Kirmizi = "#C0392B";
    private const string KirmiziZemin = "#FDECEA";
    private const string Yesil = "#1F9D3A";
    private const string Silik = "#777777";
    private const string Cizgi = "#E0E0E0";
    private const string Mavi = "#2563EB";
    private const string NotZemin = "#F7F7F5";
    private const string Turuncu = "#B45309";

    /// <summary>
    /// Point sizes: SatirPunto is normal row text, EskiPunto is the struck-through old value, and
    /// the smaller sizes serve list names, unit names and the change summary. Planla measures text
    /// with these same constants, so changing one changes both the drawing and the computed column
    /// widths.
    /// </summary>
    private const float SatirPunto = 8.5f;
    private const float EskiPunto = 7.5f;
    private const float ListePunto = 6.5f;
    private const float BirimPunto = 6.5f;
    private const float DegisiklikPunto = 6.5f;
    private const float DegisenKimPunto = 4.5f;
    /// <summary>
    /// Fixed widths of the stock-name, quantity, price, discount and changer cells in each
    /// change-summary row. A cell is emitted only when at least one changed row has that kind of
    /// change.
    /// </summary>
    private const float DegisimAdDilim = 194f;
    private const float DegisimMiktarDilim = 90f;
    private const float DegisimFiyatDilim = 112f;
    private const float DegisimIskontoDilim = 102f;
    private const float DegisimKimDilim = 66f;

    // Değişiklik bloğunda hücreler arası sağ pay.
    private const float DegisimKolonAra = 6f;

    private const float BaslikPunto = 7f;
    /// <summary>
    /// Horizontal padding on both sides of every table cell; Kolon.Toplam counts it twice per
    /// column.
    /// </summary>
    private const float PadH = 1.5f;
    private const float EskiAra = 1.5f;   // eski-değer spanı ile 'yeni' dilimi arası

    // Dilim = ölçülü genişlik + bu pay.
    private const float OlcumPayi = 2.5f;

    /// <summary>
    /// Left and right page margin, in centimetres.
    /// </summary>
    private const float SayfaYatayBoslukCm = 0.5f;

    // Liste ve teklif No kolonlarının tavanları.
    private const float ListeTavani = 60f;
    private const float TeklifTavani = 45f;

    // Stok kolonu en az bu kadar yer tutar; sığmazsa ölçülü kolonlar orantılı kısalır.
    private const float AsgariStokPt = 140f;

    // Artan yer kolonlara en fazla bu kadar sol pay olarak dağıtılır.
    private const float FerahTavani = 24f;

    // İskonto kolonunun asgari sol payı.
    private const float IskSolBosluk = 6f;

    // Bölünmez boşluk — kısa notlar satır sonunda kırılmasın.
    private const string Sert = "\u00A0";

    /// <summary>
    /// Turkish culture for all number formatting, giving comma decimals and dot grouping; for
    /// example, 1234.5 formatted as N2 becomes 1.234,50.
    /// </summary>
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Pazarlamacının günlük PDF'i: faturaların beyaz kağıtları, fatura başına bir blok.
    /// <paramref name="plasiyerler"/> sayfa başlığına yazılır.</summary>
    public byte[] Generate(DateTime tarih, IReadOnlyList<GunlukFiyatDegisimBelgeDto> belgeler, IReadOnlyList<string>? plasiyerler = null)
    {
        // Invoices still flagged Fiyatlanmadi; the count is appended to the subtitle only when it
        // is non-zero.
        var bekleyen = belgeler.Count(b => b.Fiyatlanmadi);
        // A null list, null names and blank names are dropped after trimming, so a list of only
        // blanks behaves like no list at all.
        var plasiyerList = (plasiyerler ?? Array.Empty<string>())
            .Select(p => p?.Trim() ?? "").Where(p => p.Length > 0).ToList();
        var plasiyerStr = string.Join(", ", plasiyerList);
        var pl = plasiyerList.Count == 0 ? "" : "   ·   Plasiyer: " + plasiyerStr;
        // With salespeople A and B and three invoices, one of them pending, the subtitle reads
        // date · Plasiyer: A, B · 3 fatura · 1 tanesi henüz düzeltilmedi.
        var altBaslik = $"Belge tarihi: {tarih:dd.MM.yyyy}{pl}   ·   {belgeler.Count} fatura" + (bekleyen > 0 ? $"   ·   {bekleyen} tanesi henüz düzeltilmedi" : "");
        // The empty-list message names the salespeople only when at least one remained after
        // filtering.
        var bos = plasiyerList.Count == 0 ? $"{tarih:dd.MM.yyyy} tarihinde satış faturası yok."
            : $"{tarih:dd.MM.yyyy} tarihinde {plasiyerStr} adına satış faturası yok.";
        return Belgele("GÜNLÜK BEYAZ KAĞITLAR", altBaslik, belgeler, bos);
    }

    /// <summary>Onaylanan beyaz kağıtlar; başlıkta onay tarihi, fatura sayısı ve toplam tutar.</summary>
    public byte[] GenerateOnaylarim(DateTime gun, IReadOnlyList<GunlukFiyatDegisimBelgeDto> belgeler)
    {
        // Sum of ToplamTutar over all invoices; it is shown in the subtitle only when the list is
        // non-empty.
        var toplam = belgeler.Sum(b => b.ToplamTutar);
        var altBaslik = $"Onay tarihi: {gun:dd.MM.yyyy}   ·   {belgeler.Count} fatura" + (belgeler.Count > 0 ? "   ·   Toplam " + Tutar(toplam) + " TL" : "");
        return Belgele("ONAYLADIĞIM BEYAZ KAĞITLAR", altBaslik, belgeler, $"{gun:dd.MM.yyyy} tarihinde onayladığınız fatura yok.");
    }

    /// <summary>TEK belgenin beyaz kağıdı; revizyon numarası varsa başlıkta yazılır.</summary>
    public byte[] GenerateTek(GunlukFiyatDegisimBelgeDto belge)
    {
        // Subtitle is display title, series-number and date; a missing date leaves an empty slot
        // after the last separator.
        var alt = $"{GosterimUnvan(belge)}  ·  {belge.Seri}-{belge.Sira}  ·  {belge.Tarih?.ToString("dd.MM.yyyy")}";
        // The title carries the revision number when one is set, otherwise the generic
        // price-changes title.
        var baslik = belge.RevizyonNo.HasValue ? $"BEYAZ KAĞIT — REVİZYON {belge.RevizyonNo.Value}" : "BEYAZ KAĞIT — FİYAT DEĞİŞİMLERİ";
        return Belgele(baslik, alt, new[] { belge }, "Kayıt yok.");
    }

    /// <summary>
    /// Shared page frame for the three public entry points: A4 with a header and a page-number
    /// footer on every page. The content is either the empty message or one block per invoice, and
    /// the built document goes to PdfUretimi.SiraliPdfUret for the bytes.
    /// </summary>
    private byte[] Belgele(string baslik, string altBaslik, IReadOnlyList<GunlukFiyatDegisimBelgeDto> belgeler, string bos)
    {
        // The logo path may be null; the header then has no image column and the title column
        // takes the full width.
        var logoPath = FirmaLogoYolu();
        return PdfUretimi.SiraliPdfUret(Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(SayfaYatayBoslukCm, Unit.Centimetre);
                page.MarginVertical(0.8f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                page.Header().Column(h =>
                {
                    h.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(baslik).FontSize(11.5f).Bold();
                            if (!string.IsNullOrWhiteSpace(altBaslik))
                                c.Item().Text(altBaslik).FontSize(SatirPunto).FontColor(Silik);
                        });
                        if (logoPath is not null)
                            BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(row.ConstantItem(120).AlignRight(), 120), logoPath);
                    });
                    h.Item().PaddingTop(4).LineHorizontal(1).LineColor(Cizgi);
                });

                page.Footer().AlignRight().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(8).FontColor(Silik));
                    t.Span("Sayfa ");
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });

                page.Content().PaddingTop(6).Column(col =>
                {
                    // With no invoices the centred empty message replaces the blocks, and no table
                    // is drawn.
                    if (belgeler.Count == 0)
                        col.Item().PaddingTop(40).AlignCenter().Text(bos).FontSize(11).FontColor(Silik);
                    else
                        // Her fatura başına bir blok; faturalar arasında sayfa sonu.
                        for (var i = 0; i < belgeler.Count; i++)
                        {
                            BelgeBloku(col, belgeler[i]);
                            // The page break is added only between invoices, so the last block
                            // does not leave a blank trailing page.
                            if (i < belgeler.Count - 1) col.Item().PageBreak();
                        }
                });
            });
        }));
    }

    /// <summary>
    /// Display name: when GrBelgeMi holds for the customer code and the sub-center name, the
    /// sub-center name is shown; otherwise the customer title is shown, or an empty string.
    /// </summary>
    static string GosterimUnvan(GunlukFiyatDegisimBelgeDto b)
        => MusteriGrCiftleri.GrBelgeMi(b.CariKod, b.SrmrkIsim)
            ? b.SrmrkIsim!
            : (b.CariUnvan ?? "");

    /// <summary>
    /// Draws one invoice: an optional warning banner, a three-part heading row, the line table, the
    /// totals box with balances, and the change summary. It reads b.Kagit for address, tax data,
    /// due date, waybills and previous balance; everything that depends on it is skipped when it is
    /// null.
    /// </summary>
    private void BelgeBloku(ColumnDescriptor col, GunlukFiyatDegisimBelgeDto b)
    {
        // GR belgelerinde başlıkta şube adı, altında firmanın ünvanı.
        var grMu = MusteriGrCiftleri.GrBelgeMi(b.CariKod, b.SrmrkIsim);
        var unvan = GosterimUnvan(b);
        var k = b.Kagit;

        // The banner appears only for invoices still flagged Fiyatlanmadi, and it is added before
        // the heading so it opens the block.
        if (b.Fiyatlanmadi)
            col.Item().PaddingBottom(4).Background(KirmiziZemin).Border(0.7f).BorderColor(Kirmizi).Padding(4)
                .Text("HENÜZ DÜZELTİLMEDİ — fiyatlar Mikro'dan geldiği gibidir, pazarlamacı henüz fiyatlamadı.")
                .FontSize(9).Bold().FontColor(Kirmizi);

        // Bağlantı şartları cari notunun satırlarından.
        var sartlar = SartSatirlari(b.CariNot);

        col.Item().PaddingBottom(4).Row(row =>
        {
            row.RelativeItem().PaddingRight(8).Column(c =>
            {
                c.Item().Text(unvan).FontSize(10.5f).Bold();
                if (grMu && !string.IsNullOrWhiteSpace(b.CariUnvan))
                    c.Item().Text("GR  ·  " + b.CariUnvan!.Trim()).FontSize(8).FontColor(Silik);
                if (k is not null)
                {
                    if (!string.IsNullOrWhiteSpace(k.CariAdres))
                        c.Item().Text(k.CariAdres!.Trim()).FontSize(8);
                    var adresSon = string.Join("  ", new[] { k.CariIlce, k.CariIl }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (adresSon.Length > 0) c.Item().Text(adresSon).FontSize(8);
                    // The tax-office number wins when it is non-blank, otherwise the plain tax
                    // number is used. Blank parts are dropped, so a missing office name leaves
                    // just the number.
                    var vergi = string.IsNullOrWhiteSpace(k.CariVergiDaireNo) ? k.CariVergiNo : k.CariVergiDaireNo;
                    var vergiSatir = string.Join("   ", new[] { k.CariVergiDairesi, vergi }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (vergiSatir.Length > 0) c.Item().Text(vergiSatir).FontSize(8).FontColor(Silik);
                    if (!string.IsNullOrWhiteSpace(k.Vade)) c.Item().PaddingTop(2).Text("Vade: " + k.Vade!.Trim()).FontSize(8);
                }
            });
            // The terms box becomes a middle column only when the customer note has at least one
            // non-blank line; otherwise the address column takes that space.
            if (sartlar.Count > 0) row.RelativeItem().PaddingRight(8).AlignTop().Element(e => SartKutusu(e, sartlar));
            // Fixed 150-point right column holding salesperson, invoice number, date and status
            // text, all right-aligned.
            row.ConstantItem(150).Column(c =>
            {
                // Plasiyer · numara · tarih · durum belgenin köşesinde.
                if (!string.IsNullOrWhiteSpace(b.Plasiyer))
                    c.Item().AlignRight().Text(b.Plasiyer!.Trim()).FontSize(9);
                c.Item().AlignRight().Text($"{b.Seri}-{b.Sira}").FontSize(11).Bold();
                c.Item().AlignRight().Text(b.Tarih?.ToString("dd.MM.yyyy") ?? "").FontSize(9).FontColor(Silik);
                c.Item().AlignRight().Text(DurumMetni(b.Durum)).FontSize(8).FontColor(Silik);
            });
        });

        // The plan must exist before the table, because the column definitions below take their
        // constant widths from it. The stock column is relative and gets whatever width remains.
        var plan = Planla(b.Satirlar);
        col.Item().Table(tbl =>
        {
            // Column order must match the header calls and the seven cells added per row below.
            // QuestPDF places cells in sequence, so a missing or extra cell shifts every following
            // value into the wrong column.
            tbl.ColumnsDefinition(c =>
            {
                c.RelativeColumn();                            // Stok
                c.ConstantColumn(plan.Miktar.Toplam);                // Miktar
                c.ConstantColumn(plan.Fiyat.Toplam);                 // B.Fiyat
                c.ConstantColumn(plan.Isk.Toplam);
                c.ConstantColumn(plan.Liste.Toplam);
                c.ConstantColumn(plan.Teklif.Toplam);                // Teklif No (YOK = kırmızı kalın; siparişten/PALET: tire)
                c.ConstantColumn(plan.Net.Toplam);                   // NetTutar
            });

            tbl.Header(h =>
            {
                // Header cell helper. A cell without a Kolon, as for Stok, just gets padding. A
                // measured column reuses its Ferah left padding and new-value slice so the caption
                // lines up with the values; with eskiSolda, an empty old-value slice is reserved
                // first, matching DiffHucre's left-old layout.
                void Baslik(string txt, Kolon? kolon = null, HorizontalAlignment hiza = HorizontalAlignment.Left, bool eskiSolda = false)
                {
                    var hcell = h.Cell().Background("#F5F5F5").BorderBottom(0.5f).BorderColor("#000000").PaddingVertical(3);
                    if (kolon is null)
                    {
                        hcell.PaddingHorizontal(PadH).Text(txt).Bold().FontSize(BaslikPunto);
                        return;
                    }
                    hcell.PaddingLeft(PadH + kolon.Ferah).PaddingRight(PadH).Row(r =>
                    {
                        if (eskiSolda && kolon.EskiDilim > 0f)
                            r.ConstantItem(kolon.EskiDilim);
                        Hizala(r.ConstantItem(kolon.YeniDilim), hiza).Text(txt).Bold().FontSize(BaslikPunto);
                    });
                }
                Baslik("Stok");
                Baslik("Miktar", plan.Miktar, HorizontalAlignment.Right);
                // Only B.Fiyat puts the old value on the left, so only its caption skips past the
                // old slice.
                Baslik("B.Fiyat", plan.Fiyat, HorizontalAlignment.Right, eskiSolda: true);
                Baslik("İskonto", plan.Isk);
                Baslik("Liste", plan.Liste, HorizontalAlignment.Center);
                Baslik("Teklif", plan.Teklif, HorizontalAlignment.Right);
                Baslik("Net", plan.Net, HorizontalAlignment.Right);
            });

            foreach (var s in b.Satirlar)
            {
                // Differences are recomputed per row; the same SatirFark decides colours here,
                // widths in Planla and rows in the change summary.
                var f = Fark(s);
                var birim = string.IsNullOrWhiteSpace(s.BirimAdi) ? (string?)null : s.BirimAdi!.Trim();

                // ShowEntire keeps each cell from being split across pages.
                tbl.Cell().ShowEntire().BorderBottom(0.5f).BorderColor(Cizgi).PaddingVertical(3).PaddingHorizontal(PadH).Text(t =>
                {
                    t.Span(s.StokIsim ?? s.StokKod ?? "").FontSize(SatirPunto);
                    // Net birim fiyat maliyetin altındaysa turuncu zarar notu.
                    var mn = MaliyetNotu(s);
                    if (mn is not null) t.Span(mn).FontSize(BirimPunto).Bold().FontColor(Turuncu);
                });

                // --- Miktar: yeni miktar + yanında üstü çizili eski ---
                DiffHucre(tbl.Cell().ShowEntire(), plan.Miktar, HorizontalAlignment.Right, t =>
                {
                    // A changed quantity is green and bold, and the unit name follows in smaller
                    // type. The old-value lambda dereferences OrijMiktar only when f.Miktar is
                    // true, and Fark sets that flag only when OrijMiktar has a value.
                    var mSpan = t.Span(Miktar(s.Miktar)).FontSize(SatirPunto);
                    if (f.Miktar) mSpan.FontColor(Yesil).Bold();
                    if (birim is not null) t.Span(" " + birim).FontSize(BirimPunto);
                }, f.Miktar ? t => EskiSpan(t, Miktar(s.OrijMiktar!.Value), EskiPunto) : null, eskiKaydir: 1f);

                // --- B.Fiyat: sıfır fiyat kırmızı, değişen fiyat yeşil; eski fiyat solda ---
                var sifir = s.YeniBirimFiyat < 0.005m;
                // Prices below half a kuruş count as zero and are drawn red and bold, taking
                // precedence over the green changed colour. An eskiKaydir of 1 drops the 7.5-point
                // old text by its size gap to the 8.5-point new text.
                DiffHucre(tbl.Cell().ShowEntire(), plan.Fiyat, HorizontalAlignment.Right, t =>
                {
                    var span = t.Span(Tutar(s.YeniBirimFiyat)).FontSize(SatirPunto);
                    if (sifir) span.FontColor(Kirmizi).Bold();
                    else if (f.Fiyat) span.FontColor(Yesil).Bold();
                }, f.Fiyat ? t => EskiSpan(t, EskiFiyatMetni(s), EskiPunto) : null, eskiKaydir: 1f, eskiSolda: true);

                // --- İskonto ---
                var yeniIsk = IskYuzde(s.YeniIsk1, s.YeniIsk2, s.YeniIsk3);
                // Discount text is drawn at 8.5 points when it has at most 8 characters and at 6.5
                // otherwise. For example, %10+5+2 (7 characters) stays at 8.5, while %12,5+7,5 (9
                // characters) drops to 6.5.
                var yeniIskPunto = IskPunto(yeniIsk);
                // Old discount text is built only when EskiIskVar finds a positive old tier that
                // really changed, so a discount introduced from zero shows no struck-through old
                // value. The vertical shift is the size gap between new and old text, never
                // negative; 8.5 against 7.5 gives 1 point.
                var eskiIsk = EskiIskVar(s, f) ? IskMetni(s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m) : null;
                DiffHucre(tbl.Cell().ShowEntire(), plan.Isk, HorizontalAlignment.Left,
                    t => IskontoYaz(t, s, f, yeniIskPunto),
                    eskiIsk is null ? null : t => EskiSpan(t, eskiIsk, EskiIskPunto(yeniIsk, eskiIsk)),
                    eskiKaydir: eskiIsk is null ? 0f : Math.Max(0f, yeniIskPunto - EskiIskPunto(yeniIsk, eskiIsk)));

                // --- Fiyat listesi adı + eski liste adı (üstü çizili) ---
                var eskiListe = string.IsNullOrWhiteSpace(s.EskiFiyatListeAdi) ? null : s.EskiFiyatListeAdi.Trim();
                // listeSatirli is true when the row has no current price-list name. If an old name
                // exists, it is then drawn struck through in the new-value slot; otherwise the
                // current name is blue and the old one goes to the old slot. Planla sizes the
                // slots the same way.
                var listeSatirli = string.IsNullOrWhiteSpace(s.FiyatListeAdi);
                DiffHucre(tbl.Cell().ShowEntire(), plan.Liste, HorizontalAlignment.Center,
                    yeni: listeSatirli && eskiListe is not null
                        ? t => EskiSpan(t, eskiListe, ListePunto)
                        : t => t.Span(s.FiyatListeAdi ?? "").FontSize(ListePunto).FontColor(Mavi),
                    eski: listeSatirli || eskiListe is null ? null : t => EskiSpan(t, eskiListe, ListePunto));

                // --- Teklif No ---
                DiffHucre(tbl.Cell().ShowEntire(), plan.Teklif, HorizontalAlignment.Right, t => TeklifYaz(t, s));

                // --- Net tutar ---
                DiffHucre(tbl.Cell().ShowEntire(), plan.Net, HorizontalAlignment.Right, t =>
                    t.Span(Tutar(s.NetTutar)).FontSize(SatirPunto));
            }
        });

        // Toplamlar: ara toplam satır bazında yuvarlanmış fiyat × miktar, net'in altına inmez.
        var araToplam = 0m;
        var net = 0m;
        var kdv = 0m;
        foreach (var s in b.Satirlar)
        {
            // The gross amount per row is rounded to kuruş before summing and never falls below
            // the row's net, so the derived discount cannot be negative. Example: price 10.005 × 3
            // = 30.015 rounds to 30.02; with a net of 27.00 the row adds 3.02 to İskonto.
            var fiyatli = R2(s.YeniBirimFiyat * s.Miktar);
            if (fiyatli < s.NetTutar) fiyatli = s.NetTutar;
            araToplam += fiyatli;
            net += s.NetTutar;
            kdv += s.KdvTutar;
        }
        // Discount and grand total are derived from these sums rather than read from the invoice;
        // yekun is net plus VAT, before any withholding.
        var iskonto = araToplam - net;
        var yekun = net + kdv;
        var tevkifat = TevkifatToplami(b.Satirlar);
        // KDV oranlara göre dağıtılır; KDV'siz satırlar dağılıma girmez.
        var kdvDagilim = b.Satirlar.Where(s => s.KdvTutar != 0m).GroupBy(KdvOran)
            .Select(g => new { Oran = g.Key, Tutar = g.Sum(x => x.KdvTutar) }).OrderBy(x => x.Oran).ToList();
        // IlkYekun recomputes the pre-edit total. Comparing both values rounded to kuruş keeps
        // sub-kuruş differences in that unrounded recomputation from marking the total as changed.
        var ilkYekun = IlkYekun(b.Satirlar);
        var yekunDegisti = R2(ilkYekun) != R2(yekun);
        col.Item().ShowEntire().PaddingTop(6).Row(row =>
        {
            row.RelativeItem().PaddingRight(10).PaddingTop(2).Column(c =>
            {
                // Left of the totals sit the waybill line and the editors line, each omitted when
                // null. The editors line gets top padding only when a waybill line is above it.
                var iE = IrsaliyeMetni(k);
                if (iE is not null) c.Item().Text(iE).FontSize(8).FontColor(Silik);
                var dE = DuzenleyenMetni(b);
                if (dE is not null) c.Item().PaddingTop(iE is not null ? 3 : 0).Text(dE).FontSize(8).FontColor(Silik);
            });
            row.ConstantItem(240).Column(c =>
            {
                c.Item().Table(tablo =>
                {
                    // Fixed 240-point totals area split 3:2 between label and amount.
                    tablo.ColumnsDefinition(x => { x.RelativeColumn(3); x.RelativeColumn(2); });
                    // Each call appends one label cell and one amount cell, which keeps the
                    // two-column table paired; vurgu bolds both cells.
                    void TutarSatiri(string lbl, string deger, bool vurgu = false)
                    {
                        var sol = tablo.Cell().BorderTop(0.5f).BorderColor("#888888").Padding(2).AlignRight().Text(lbl).FontSize(SatirPunto);
                        var sag = tablo.Cell().BorderTop(0.5f).BorderColor("#888888").Padding(2).AlignRight().Text(deger).FontSize(SatirPunto);
                        if (vurgu) { sol.Bold(); sag.Bold(); }
                    }
                    TutarSatiri("Ara toplam", Tutar(araToplam));
                    // The discount row is hidden at half a kuruş or less, while the discounted
                    // subtotal row is always printed.
                    if (iskonto > 0.005m) TutarSatiri("İskonto", Tutar(iskonto));
                    TutarSatiri("İskontolu Ara Toplam", Tutar(net));
                    // kdvDagilim is empty only when every row has a zero VAT amount, so this
                    // branch prints a single K.D.V. line whose total is zero. Otherwise there is
                    // one line per rate in ascending order, such as K.D.V. (%20).
                    if (kdvDagilim.Count == 0)
                        TutarSatiri("K.D.V.", Tutar(kdv));
                    else
                        foreach (var oran in kdvDagilim)
                            TutarSatiri("K.D.V. (%" + FormatKdvOrani(oran.Oran) + ")", Tutar(oran.Tutar));
                    // Yekün is drawn here rather than through TutarSatiri because its amount cell
                    // is a column that can stack the old total, the new total and the signed
                    // difference.
                    tablo.Cell().BorderTop(0.5f).BorderColor("#888888").Padding(2).AlignRight().Text("Yekün").Bold().FontSize(SatirPunto);
                    // Yekün değiştiyse eski yekün üstü çizili üstte, fark işaretli altta.
                    tablo.Cell().BorderTop(0.5f).BorderColor("#888888").Padding(2).Column(c2 =>
                    {
                        if (yekunDegisti)
                            c2.Item().AlignRight().Text(Tutar(ilkYekun)).FontSize(EskiPunto).FontColor(Kirmizi).Strikethrough();
                        c2.Item().AlignRight().Text(Tutar(yekun)).Bold().FontSize(SatirPunto);
                        if (yekunDegisti)
                            c2.Item().AlignRight().Text(ImzaliFark(yekun - ilkYekun)).FontSize(7).FontColor(Silik);
                    });
                    // Withholding and payable rows appear only when the withholding rounds to a
                    // positive kuruş amount; payable is yekun minus the withholding.
                    if (TevkifatBasilir(tevkifat)) { TutarSatiri("K.D.V. Tevkifatı", "-" + Tutar(tevkifat)); TutarSatiri("Ödenecek", Tutar(yekun - tevkifat), vurgu: true); }
                });
                if (k is not null)
                {
                    // Balances need the paper data, and the next balance uses the same yekun and
                    // withholding as the totals box. Example: previous 1,000.00, yekun 1,180.00
                    // and withholding 36.00 give 2,144.00.
                    var sonraki = SonrakiBakiye(k.OncekiBakiye, yekun, tevkifat);
                    c.Item().PaddingTop(3).AlignRight().Text(t =>
                    {
                        t.Span("Önceki Bakiye: ").FontSize(8).FontColor(Silik);
                        t.Span(Tutar(k.OncekiBakiye)).FontSize(8).FontColor(BakiyeRenk(k.OncekiBakiye));
                    });
                    c.Item().AlignRight().Text(t =>
                    {
                        t.Span("Sonraki Bakiye: ").FontSize(SatirPunto);
                        t.Span(Tutar(sonraki)).FontSize(SatirPunto).Bold().FontColor(BakiyeRenk(sonraki));
                    });
                }
            });
        });

        // The change summary is appended after the totals; it draws nothing when there are no
        // changed rows and no audit lines.
        DegisiklikBloku(col, b);
    }

    /// <summary>
    /// Withholding total is the plain sum over rows; rounding is left to TevkifatBasilir and Tutar.
    /// </summary>
    internal static decimal TevkifatToplami(IReadOnlyList<GunlukFiyatDegisimSatirDto> satirlar) => satirlar.Sum(s => s.TevkifatTutar);

    /// <summary>
    /// Printed only when the total rounds to a positive kuruş amount; 0.004 rounds to 0.00 and is
    /// suppressed.
    /// </summary>
    internal static bool TevkifatBasilir(decimal tevkifat) => R2(tevkifat) > 0m;

    // Önceki bakiye + bu belgenin KDV'li yekûnü − tevkifat.
    internal static decimal SonrakiBakiye(decimal onceki, decimal yekun, decimal tevkifat) => onceki + yekun - tevkifat;

    /// <summary>
    /// Only forwards the seller options and hosting environment to PdfBelgeBase; the class keeps no
    /// instance state of its own.
    /// </summary>
    public GunlukFiyatlamaPdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env) : base(saticiOpts, env)
    {
    }

    /// <summary>Değişen satırların eski → yeni özeti, değiştirenin adı ve fiyatlayan/onaylayan/gönderen satırları.</summary>
    private static void DegisiklikBloku(ColumnDescriptor col, GunlukFiyatDegisimBelgeDto b)
    {
        // A row enters the summary when its price, discount or quantity differs. Audit lines are
        // gathered too, and the block is skipped only when both lists are empty.
        var degisen = b.Satirlar.Where(s => Fark(s).Var).ToList();
        var denetim = DenetimSatirlari(b);
        if (degisen.Count == 0 && denetim.Count == 0) return;

        // Değiştiren: önce satır GUID'i, yoksa stok kodu; ikisi de yoksa Mikro'daki değiştiren (italik).
        var kimlerGuid = new Dictionary<Guid, string>();
        var kimler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later entries overwrite earlier ones in both dictionaries, so the last listed change per
        // row GUID or stock code supplies the name. Entries without a user name are ignored, and
        // an entry that has a GUID is never also indexed by its stock code.
        foreach (var d in b.Degisimler)
        {
            if (d.KullaniciAdi is not { Length: > 0 } kullanici) continue;
            if (d.SthGuid is { } sthGuid) kimlerGuid[sthGuid] = kullanici.Trim();
            else if (d.StokKod is { Length: > 0 } stokKod) kimler[stokKod.Trim()] = kullanici.Trim();
        }

        (string Ad, bool Mikro) Kim(GunlukFiyatDegisimSatirDto s)
        {
            // Stock codes are matched trimmed and case-insensitively. The fallback returns the
            // row's own changer name, flagged true so it is drawn in italics, and that name may be
            // empty.
            if (s.SthGuid is { } guid && kimlerGuid.TryGetValue(guid, out var guidAd)) return (guidAd, false);
            if (s.StokKod is { Length: > 0 } kod && kimler.TryGetValue(kod.Trim(), out var kodAd)) return (kodAd, false);
            return (s.MikroDegistirenAdi?.Trim() ?? "", true);
        }

        col.Item().PaddingTop(8).PaddingBottom(1).Text(degisen.Count > 0 ? $"DEĞİŞİKLİKLER ({degisen.Count})" : "DEĞİŞİKLİKLER")
            .Bold().FontSize(BaslikPunto).FontColor(Silik);
        // When there are audit lines but no changed rows, this sentence stands in for the rows.
        if (degisen.Count == 0)
            col.Item().Text("Fatura kesildiğinden beri fiyat/iskonto değişmedi.").FontSize(DegisiklikPunto).FontColor(Silik);

        // Which cells appear is decided once over all changed rows, so every summary row has the
        // same cells at the same widths; a row without that change gets an empty cell of equal
        // width.
        var miktarVar = degisen.Any(s => Fark(s).Miktar);
        var fiyatVar = degisen.Any(s => Fark(s).Fiyat);
        var iskontoVar = degisen.Any(s => Fark(s).Iskonto);
        var kimVar = degisen.Any(s => Kim(s).Ad.Length > 0);

        foreach (var s in degisen)
        {
            var f = Fark(s);
            var kim = Kim(s);
            col.Item().ShowEntire().PaddingTop(OlcumPayi).Row(row =>
            {
                // Each cell is label, old value, arrow and new value, joined with non-breaking
                // spaces so the pair does not wrap apart. An old value of — (all discount tiers
                // zero) is grey and not struck through; any other old value, including fiyatsız,
                // is red and struck.
                void Hucre(float genislik, bool bas, string etiket, string eski, string yeni)
                {
                    var hucre = row.ConstantItem(genislik).PaddingRight(DegisimKolonAra);
                    if (!bas)
                    {
                        hucre.Text("");
                        return;
                    }
                    hucre.Text(t =>
                    {
                        t.Span(etiket + Sert).FontSize(DegisiklikPunto).FontColor(Silik);
                        var eskiSpan = t.Span(eski).FontSize(DegisiklikPunto).FontColor(eski == "—" ? Silik : Kirmizi);
                        if (eski != "—") eskiSpan.Strikethrough();
                        t.Span(Sert + "→" + Sert).FontSize(DegisiklikPunto).FontColor(Silik);
                        t.Span(yeni).FontSize(DegisiklikPunto).Bold().FontColor(Yesil);
                    });
                }

                // The stock name slot has a fixed width; the trailing RelativeItem absorbs
                // whatever row width is left.
                row.ConstantItem(DegisimAdDilim).PaddingRight(DegisimKolonAra).Text(s.StokIsim ?? s.StokKod ?? "").Bold().FontSize(BaslikPunto);
                if (miktarVar)
                    Hucre(DegisimMiktarDilim, f.Miktar, "Miktar", f.Miktar ? Miktar(s.OrijMiktar!.Value) : "", f.Miktar ? Miktar(s.Miktar) : "");
                if (fiyatVar)
                    Hucre(DegisimFiyatDilim, f.Fiyat, "Fiyat", f.Fiyat ? EskiFiyatMetni(s) : "", f.Fiyat ? Tutar(s.YeniBirimFiyat) : "");
                if (iskontoVar)
                    Hucre(DegisimIskontoDilim, f.Iskonto, "İskonto",
                        f.Iskonto ? IskYuzde(s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m) : "",
                        f.Iskonto ? IskYuzde(s.YeniIsk1, s.YeniIsk2, s.YeniIsk3) : "");
                // The changer column is present only when at least one changed row has a non-empty
                // name.
                if (kimVar)
                    row.ConstantItem(DegisimKimDilim).PaddingTop(0.9f).Text(t =>
                    {
                        var span = t.Span(kim.Ad).FontSize(DegisenKimPunto).FontColor(Silik);
                        if (kim.Mikro) span.Italic();
                    });
                row.RelativeItem();
            });
        }

        // Audit lines sit under a thin rule after the changes; without audit lines the block ends
        // here.
        if (denetim.Count == 0) return;
        col.Item().PaddingTop(5).PaddingBottom(3).LineHorizontal(0.5f).LineColor(Cizgi);
        foreach (var satir in denetim)
            col.Item().Text(satir).FontSize(DegisiklikPunto).FontColor(Silik);
    }

    /// <summary>
    /// Discount text with a leading percent sign, except the dash for no discount: tiers 10, 0 and
    /// 5 give %10+0+5.
    /// </summary>
    private static string IskYuzde(decimal i1, decimal i2, decimal i3)
    {
        var t = IskMetni(i1, i2, i3);
        return t == "—" ? t : ("%" + t);
    }

    /// <summary>Kuruş eşitliği — yalnız kuruşa yuvarlanmış fark "fiyat değişimi" sayılır.</summary>
    private static bool KurusFarkli(decimal a, decimal b) => R2(a) != R2(b);

    /// <summary>
    /// Tier comparison is delegated to IskontoKademe.OranGercektenFarkli, together with the tier
    /// bases from IskBazlari.
    /// </summary>
    private static bool OranFarkli(decimal eski, decimal yeni, decimal bazEski, decimal bazYeni)
        => IsYeriApi.Common.IskontoKademe.OranGercektenFarkli(eski, yeni, bazEski, bazYeni);

    /// <summary>
    /// Quantity comparison to three decimals, rounding away from zero: 1.0004 and 1.0000 both give
    /// 1.000 and count as unchanged.
    /// </summary>
    private static decimal Hane3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>İskonto kademelerinin eski ve yeni bazları: kuruşa yuvarlanmış fiyat × miktar üzerinden.</summary>
    private static (decimal[] Eski, decimal[] Yeni) IskBazlari(GunlukFiyatDegisimSatirDto s)
    {
        // The old base falls back to the current price and quantity when the originals are
        // missing. Both bases are kuruş-rounded amounts passed to IskontoKademe.KademeBazlari for
        // three tiers, giving arrays indexed by tier.
        var eskiBaz = R2((s.OrijBirimFiyat ?? s.YeniBirimFiyat) * (s.OrijMiktar ?? s.Miktar));
        var yeniBaz = R2(s.YeniBirimFiyat * s.Miktar);
        return (IskontoKademe.KademeBazlari(eskiBaz, [s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m], 3),
                IskontoKademe.KademeBazlari(yeniBaz, [s.YeniIsk1, s.YeniIsk2, s.YeniIsk3], 3));
    }

    /// <summary>Satırda fiyat/iskonto/miktar değişimi. Başlangıç fiyatı yoksa fiyat ve iskonto değişmiş sayılmaz.</summary>
    private static GunlukFiyatlamaPdfService.SatirFark Fark(GunlukFiyatDegisimSatirDto s)
    {
        // Without an original price, both price and discount are reported unchanged, but a
        // quantity change still counts.
        var varEski = s.OrijBirimFiyat is not null;
        var (bazEski, bazYeni) = IskBazlari(s);
        // Price uses kuruş equality: 10.004 and 10.00 both round to 10.00 and are treated as
        // equal.
        var fiyat = varEski && KurusFarkli(s.OrijBirimFiyat!.Value, s.YeniBirimFiyat);
        var iskonto = varEski && (OranFarkli(s.OrijIsk1 ?? 0m, s.YeniIsk1, bazEski[0], bazYeni[0])
            || OranFarkli(s.OrijIsk2 ?? 0m, s.YeniIsk2, bazEski[1], bazYeni[1])
            || OranFarkli(s.OrijIsk3 ?? 0m, s.YeniIsk3, bazEski[2], bazYeni[2]));
        var miktar = s.OrijMiktar is { } o && Hane3(o) != Hane3(s.Miktar);
        return new(fiyat, iskonto, miktar);
    }

    /// <summary>Eski birim fiyat yoksa veya sıfırsa "fiyatsız".</summary>
    private static string EskiFiyatMetni(GunlukFiyatDegisimSatirDto s)
        => s.OrijBirimFiyat is { } eskiBF && eskiBF > 0m ? Tutar(eskiBF) : "fiyatsız";

    /// <summary>Satırın KDV oranı; oran yoksa KDV tutarının nete oranından.</summary>
    private static decimal KdvOran(GunlukFiyatDegisimSatirDto s)
        => s.KdvOrani > 0m ? s.KdvOrani
        : s.NetTutar > 0m ? Math.Round(s.KdvTutar / s.NetTutar * 100m, 0)
        : 0m;

    /// <summary>Düzenlemeden önceki yekûn: değişen satırlar eski fiyat/miktar/iskontolarla yeniden hesaplanır.</summary>
    private static decimal IlkYekun(IReadOnlyList<GunlukFiyatDegisimSatirDto> satirlar)
    {
        // Unchanged rows, and rows lacking an original price, contribute their stored net plus
        // VAT. Changed rows are rebuilt from the original price and quantity, applying each
        // positive original tier in turn to the running amount, capped at that amount, and then
        // adding VAT at the row's rate. Example: 100 × 2 = 200, tier 10 gives 180, tier 5 gives
        // 171, and VAT 20 adds 34.20 for 205.20.
        var ilk = 0m;
        foreach (var s in satirlar)
        {
            var f = Fark(s);
            if (!f.Var || s.OrijBirimFiyat is not { } bf) { ilk += s.NetTutar + s.KdvTutar; continue; }
            var fiyatli = R2(bf * (s.OrijMiktar ?? s.Miktar));
            foreach (var x in new[] { s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m })
                if (x > 0m) { var ind = fiyatli * x / 100m; if (ind > fiyatli) ind = fiyatli; fiyatli -= ind; }
            ilk += fiyatli + fiyatli * KdvOran(s) / 100m;
        }
        return ilk;
    }

    /// <summary>"+12,35" / "-3.617,88" — yekûn farkı yönüyle; <see cref="Tutar"/> ile aynı biçim.</summary>
    private static string ImzaliFark(decimal fark) => (fark >= 0 ? "+" : "-") + Tutar(Math.Abs(fark));

    /// <summary>
    /// Kuruş rounding with midpoints away from zero, used for every money comparison in this class.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Borç bakiye kırmızı, alacak bakiye yeşil, sıfır koyu gri.</summary>
    private static string BakiyeRenk(decimal bakiye)
        => bakiye > 0.005m ? Kirmizi
        : bakiye < -0.005m ? Yesil
        : "#1A1A1A";

    /// <summary>
    /// Left alignment is the container's default, so only centre and right wrap the container.
    /// </summary>
    private static IContainer Hizala(IContainer c, HorizontalAlignment hiza) => hiza switch
    {
        HorizontalAlignment.Center => c.AlignCenter(),
        HorizontalAlignment.Right => c.AlignRight(),
        _ => c
    };

    /// <summary>
    /// Width accounting for one measured column. Yeni and Eski are the widest new and old texts
    /// seen, and Ferah is the extra left padding set by Planla. Example: Yeni 40 and Eski 30 give
    /// YeniDilim 42.5, EskiDilim 34, and Toplam 79.5 plus Ferah.
    /// </summary>
    private sealed class Kolon
    {
        public float Yeni { get; private set; }
        public float Eski { get; private set; }
        public float Ferah { get; internal set; }

        /// <summary>
        /// The observers keep only the maximum, so the order in which rows are measured does not
        /// matter.
        /// </summary>
        public void YeniGor(float pt) => Yeni = Math.Max(Yeni, pt);
        public void EskiGor(float pt) => Eski = Math.Max(Eski, pt);

        /// <summary>
        /// Shrinks only the measured text widths; padding and slice margins are untouched, which is
        /// why Planla separates fixed width from flexible width.
        /// </summary>
        public void Kis(float oran)
        {
            Yeni *= oran;
            if (Eski > 0f) Eski *= oran;
        }

        public float YeniDilim => Yeni + OlcumPayi;
        /// <summary>
        /// A column where no old value was seen gets no old slice at all, not even its margins.
        /// </summary>
        public float EskiDilim => Eski > 0f ? Eski + OlcumPayi + EskiAra : 0f;
        public float Toplam => 2 * PadH + Ferah + YeniDilim + EskiDilim;
    }

    /// <summary>
    /// Plan for the six measured columns; the stock column is not part of it and takes the
    /// remaining width.
    /// </summary>
    private sealed record TabloPlan(Kolon Miktar, Kolon Fiyat, Kolon Isk, Kolon Liste, Kolon Teklif, Kolon Net);

    /// <summary>Kolon genişlikleri satırların ölçülen metinlerinden; stok kolonuna asgari yer kalmazsa
    /// ölçülü kolonlar orantılı kısalır, artan yer kolonlara sol pay olarak dağıtılır.</summary>
    private static TabloPlan Planla(IReadOnlyList<GunlukFiyatDegisimSatirDto> satirlar)
    {
        // Captions are measured first, in bold, so a column is never narrower than its header.
        var plan = new TabloPlan(new(), new(), new(), new(), new(), new());
        plan.Miktar.YeniGor(Olc("Miktar", BaslikPunto, true));
        plan.Fiyat.YeniGor(Olc("B.Fiyat", BaslikPunto, true));
        plan.Isk.YeniGor(Olc("İskonto", BaslikPunto, true));
        plan.Liste.YeniGor(Olc("Liste", BaslikPunto, true));
        plan.Teklif.YeniGor(Olc("Teklif", BaslikPunto, true));
        plan.Net.YeniGor(Olc("Net", BaslikPunto, true));
        var stokGenislik = Olc("Stok", BaslikPunto, true);
        foreach (var s in satirlar)
        {
            var f = Fark(s);
            // Stock width includes the cost note when one is present. It only feeds the
            // spare-space calculation, since the stock column itself is relative.
            var sp = Olc(s.StokIsim ?? s.StokKod ?? "", SatirPunto);
            var mn = MaliyetNotu(s);
            if (mn is not null)
                sp += Olc(mn, BirimPunto, true);
            stokGenislik = Math.Max(stokGenislik, sp);
            // Each measurement mirrors the row drawing: bold when the value changed or the price
            // is zero, the same point sizes and the same text helpers, so each slice fits the text
            // drawn in it.
            var m = Olc(Miktar(s.Miktar), SatirPunto, f.Miktar);
            if (!string.IsNullOrWhiteSpace(s.BirimAdi)) m += Olc(" " + s.BirimAdi!.Trim(), BirimPunto);
            plan.Miktar.YeniGor(m);
            if (f.Miktar) plan.Miktar.EskiGor(Olc(Miktar(s.OrijMiktar!.Value), EskiPunto));
            var sifir = s.YeniBirimFiyat < 0.005m;
            plan.Fiyat.YeniGor(Olc(Tutar(s.YeniBirimFiyat), SatirPunto, sifir || f.Fiyat));
            if (f.Fiyat) plan.Fiyat.EskiGor(Olc(EskiFiyatMetni(s), EskiPunto));
            var isk = IskYuzde(s.YeniIsk1, s.YeniIsk2, s.YeniIsk3);
            plan.Isk.YeniGor(Olc(isk, IskPunto(isk), f.Iskonto));
            if (EskiIskVar(s, f))
            {
                var eskiIsk = IskMetni(s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m);
                plan.Isk.EskiGor(Olc(eskiIsk, EskiIskPunto(isk, eskiIsk)));
            }
            // List names are capped at 60 points. A row without a current list name measures its
            // old name into the new slice, matching the drawing, where it appears struck through
            // in that slot.
            var eskiListe = string.IsNullOrWhiteSpace(s.EskiFiyatListeAdi) ? 0f : Math.Min(ListeTavani, Olc(s.EskiFiyatListeAdi!.Trim(), ListePunto));
            if (!string.IsNullOrWhiteSpace(s.FiyatListeAdi))
            {
                plan.Liste.YeniGor(Math.Min(ListeTavani, Olc(s.FiyatListeAdi, ListePunto)));
                if (eskiListe > 0f) plan.Liste.EskiGor(eskiListe);
            }
            else if (eskiListe > 0f) plan.Liste.YeniGor(eskiListe);
            // Teklif width follows the three drawn cases: the offer number capped at 45 points, a
            // dash for order-sourced or PALET rows, or a bold YOK.
            var teklifNo = TeklifNo(s);
            plan.Teklif.YeniGor(teklifNo is not null ? Math.Min(TeklifTavani, Olc(teklifNo, ListePunto))
                : s.Siparisten || PaletMi(s.StokKod) ? Olc("—", EskiPunto)
                : Olc("YOK", EskiPunto, true));
            plan.Net.YeniGor(Olc(Tutar(s.NetTutar), SatirPunto));
        }
        var sirali = new[] { plan.Miktar, plan.Fiyat, plan.Isk, plan.Liste, plan.Teklif, plan.Net };
        // Usable width comes from PdfSutunGenislik.EsnekAlanPt with a 0.5 argument; asgari is what
        // the measured columns may use while leaving 140 points for the stock column.
        var alan = PdfSutunGenislik.EsnekAlanPt(0.5f);
        var asgari = alan - AsgariStokPt;
        var esnek = sirali.Sum(k => k.Yeni + k.Eski);
        var sabit = sirali.Sum(k => k.Toplam) - esnek;
        // When the columns exceed that budget, only the flexible text widths are scaled, all by
        // one factor clamped at zero. Example: a budget of 360, a fixed part of 33 (six columns of
        // 5.5 with no old slices) and 400 flexible give a factor of 327/400 ≈ 0.82.
        if (esnek > 0 && sabit + esnek > asgari)
        {
            var oran = Math.Max(0f, (asgari - sabit) / esnek);
            foreach (var kolon in sirali) kolon.Kis(oran);
        }
        // Space left after the stock text and all columns is split evenly as extra left padding,
        // at most 24 points per column; 60 spare points give 10 per column.
        var stokDilim = stokGenislik + 2 * PadH + OlcumPayi;
        var bosUst = alan - stokDilim - sirali.Sum(k => k.Toplam);
        if (bosUst > 0)
        {
            var ferah = Math.Min(FerahTavani, bosUst / sirali.Length);
            foreach (var k in sirali) k.Ferah = ferah;
        }
        // The discount column keeps at least 6 points of left padding even when no space was left
        // over, which separates it from the price column on its left.
        plan.Isk.Ferah = Math.Max(plan.Isk.Ferah, IskSolBosluk);
        return plan;
    }

    // Kalın yazı ölçülen genişliğe %6 pay alır.
    private static float Olc(string metin, float punto, bool kalin = false) => PdfSutunGenislik.MetinPt(metin, punto) * (kalin ? 1.06f : 1f);

    /// <summary>Yeni değer kendi diliminde; eski değer (üstü çizili) ayrı dilimde, sağda ya da solda.</summary>
    private static void DiffHucre(IContainer cell, Kolon kolon, HorizontalAlignment hiza, Action<TextDescriptor> yeni,
        Action<TextDescriptor>? eski = null, float eskiKaydir = 0f, bool eskiSolda = false)
    {
        // Uses the same padding and slices as the header. In the left-old layout the old slice is
        // reserved whenever the column has one, even for rows with no old value, so new values
        // stay aligned, and the old text is right-aligned against the new one. In the default
        // layout the old slice is added only when there is old text.
        cell.BorderBottom(0.5f).BorderColor(Cizgi).PaddingVertical(3).PaddingLeft(PadH + kolon.Ferah).PaddingRight(PadH).Row(r =>
        {
            if (eskiSolda && kolon.EskiDilim > 0f)
            {
                var eskiKutu = r.ConstantItem(kolon.EskiDilim).PaddingRight(EskiAra).PaddingTop(eskiKaydir).AlignRight();
                if (eski is not null) eskiKutu.Text(eski);
                Hizala(r.ConstantItem(kolon.YeniDilim), hiza).Text(yeni);
                return;
            }
            Hizala(r.ConstantItem(kolon.YeniDilim), hiza).Text(yeni);
            if (eski is not null && kolon.EskiDilim > 0f)
                r.ConstantItem(kolon.EskiDilim).PaddingLeft(EskiAra).PaddingTop(eskiKaydir).Text(eski);
        });
    }

    /// <summary>
    /// Every old value is drawn red and struck through at the size given by the caller.
    /// </summary>
    private static void EskiSpan(TextDescriptor t, string metin, float punto)
        => t.Span(metin).FontSize(punto).FontColor(Kirmizi).Strikethrough();

    /// <summary>Eski iskonto yalnız sıfırdan büyük ve gerçekten farklı bir kademe varsa yazılır.</summary>
    private static bool EskiIskVar(GunlukFiyatDegisimSatirDto s, SatirFark f)
    {
        // Only positive old tiers are checked, so replacing a zero tier with a new discount does
        // not produce an old value.
        if (!f.Iskonto) return false;
        var yeni = new[] { s.YeniIsk1, s.YeniIsk2, s.YeniIsk3 };
        var eski = new[] { s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m };
        var (bazEski, bazYeni) = IskBazlari(s);
        for (var i = 0; i < 3; i++)
            if (eski[i] > 0m && OranFarkli(eski[i], yeni[i], bazEski[i], bazYeni[i]))
                return true;
        return false;
    }

    /// <summary>
    /// The old discount never exceeds 7.5 points and drops to 6.5 when either text is longer than 8
    /// characters.
    /// </summary>
    private static float EskiIskPunto(string yeniMetin, string eskiMetin)
        => Math.Min(EskiPunto, Math.Min(IskPunto(eskiMetin), IskPunto(yeniMetin)));

    /// <summary>Yeni iskonto kademeleri; değişen kademe yeşil kalın.</summary>
    private static void IskontoYaz(TextDescriptor t, GunlukFiyatDegisimSatirDto s, SatirFark f, float punto)
    {
        // Unchanged or empty discounts print as a single span; a changed discount that is now —
        // prints green and bold as a whole.
        var metin = IskYuzde(s.YeniIsk1, s.YeniIsk2, s.YeniIsk3);
        if (!f.Iskonto || metin == "—")
        {
            var span = t.Span(metin).FontSize(punto);
            if (f.Iskonto) span.FontColor(Yesil).Bold();
            return;
        }
        var yeni = new[] { s.YeniIsk1, s.YeniIsk2, s.YeniIsk3 };
        var eski = new[] { s.OrijIsk1 ?? 0m, s.OrijIsk2 ?? 0m, s.OrijIsk3 ?? 0m };
        // Tiers are printed up to the last positive new tier: 10, 0 and 5 print as %10, +0 and +5.
        // Each span is green and bold only where its own tier really changed.
        var kademe = yeni[2] > 0m ? 3 : yeni[1] > 0m ? 2 : 1;
        var (bazEski, bazYeni) = IskBazlari(s);
        for (var i = 0; i < kademe; i++)
        {
            var span = t.Span((i == 0 ? "%" : "+") + Oran(yeni[i])).FontSize(punto);
            if (OranFarkli(yeni[i], eski[i], bazEski[i], bazYeni[i]))
                span.FontColor(Yesil).Bold();
        }
    }

    private static float IskPunto(string metin) => metin.Length <= 8 ? SatirPunto : 6.5f;

    /// <summary>
    /// Three cases, checked in order: the offer number in grey, a dash when the row came from an
    /// order or is the PALET stock, otherwise a bold red YOK.
    /// </summary>
    private static void TeklifYaz(TextDescriptor t, GunlukFiyatDegisimSatirDto s)
    {
        var teklifNo = TeklifNo(s);
        if (teklifNo is not null)
        {
            t.Span(teklifNo).FontSize(ListePunto).FontColor(Silik);
            return;
        }
        if (s.Siparisten || PaletMi(s.StokKod))
        {
            t.Span("—").FontSize(EskiPunto).FontColor(Silik);
            return;
        }
        t.Span("YOK").FontSize(EskiPunto).Bold().FontColor(Kirmizi);
    }

    /// <summary>
    /// The match ignores surrounding spaces and case; a null code never matches.
    /// </summary>
    private static bool PaletMi(string? stokKod)
        => string.Equals(stokKod?.Trim(), "PALET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Either part may be missing: series ABC and number 12 give ABC-12, a number alone gives 12,
    /// and null means there is no offer.
    /// </summary>
    private static string? TeklifNo(GunlukFiyatDegisimSatirDto s)
    {
        var parcalar = new[] { s.TeklifSeri?.Trim(), s.TeklifSira?.ToString() }
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return parcalar.Count == 0 ? null : string.Join("-", parcalar);
    }

    /// <summary>
    /// Splitting on both CR and LF and dropping blank lines keeps CRLF text from producing empty
    /// entries.
    /// </summary>
    private static List<string> SartSatirlari(string? notMetni)
    {
        if (string.IsNullOrWhiteSpace(notMetni)) return new List<string>();
        return notMetni.Split('\n', '\r').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    private static void SartKutusu(IContainer cell, List<string> satirlar)
    {
        cell.Background(NotZemin).BorderLeft(2).BorderColor(Silik).PaddingVertical(3).PaddingHorizontal(5).Column(c =>
        {
            c.Item().PaddingBottom(1).Text("Bağlantı şartları").Bold().FontSize(BaslikPunto).FontColor(Silik);
            foreach (var satir in satirlar)
                c.Item().Text(satir).FontSize(EskiPunto).LineHeight(1.15f);
        });
    }

    /// <summary>
    /// The below-cost test needs a positive cost, a new price of at least 1 and a positive
    /// quantity; the quantity check also guards the division in MaliyetNotu. Net per unit must be
    /// more than half a kuruş under cost.
    /// </summary>
    private static bool MaliyetAlti(GunlukFiyatDegisimSatirDto s)
    {
        if (s.BirimMaliyet <= 0m || s.YeniBirimFiyat < 1m || s.Miktar <= 0m) return false;
        var birimNet = s.NetTutar / s.Miktar;
        return birimNet < s.BirimMaliyet - 0.005m;
    }

    private static string? MaliyetNotu(GunlukFiyatDegisimSatirDto s)
    {
        // The loss percentage is relative to cost and rounded to a whole number away from zero.
        // Cost 50.00 with net 450.00 over 10 units gives 45.00 per unit and 10%. The leading
        // ordinary spaces separate the note from the stock name, and the rest is joined with
        // non-breaking spaces.
        if (!MaliyetAlti(s)) return null;
        var birimNet = s.NetTutar / s.Miktar;
        var zarar = Math.Round((s.BirimMaliyet - birimNet) / s.BirimMaliyet * 100m, 0, MidpointRounding.AwayFromZero);
        return $"  maliyet{Sert}{Tutar(s.BirimMaliyet)}{Sert}·{Sert}%{zarar.ToString("0", TrKultur)}{Sert}zarar";
    }

    private static string? IrsaliyeMetni(FiyatlamaKagitDto? k)
    {
        // Each waybill becomes series-number, followed by its date after a comma, with entries
        // separated by three spaces. A null paper or an empty waybill list gives null.
        var irsaliyeler = k?.Irsaliyeler;
        if (irsaliyeler is null || irsaliyeler.Count == 0) return null;
        var metin = string.Join("   ", irsaliyeler.Select(i =>
        {
            var no = string.Join("-", new[] { i.Seri?.Trim(), i.Sira.ToString() }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var tarih = i.Tarih?.ToString("dd.MM.yyyy");
            return string.IsNullOrWhiteSpace(tarih) ? no : no + ", " + tarih;
        }));
        return metin.Length == 0 ? null : "İrsaliye: " + metin;
    }

    /// <summary>
    /// Up to three audit lines, for pricer, approver and sender. Each line appears only when its
    /// name is non-blank, and the time is appended when present.
    /// </summary>
    private static List<string> DenetimSatirlari(GunlukFiyatDegisimBelgeDto b)
    {
        var satirlar = new List<string>();
        void Ekle(string etiket, string? kim, DateTime? zamanUtc)
        {
            if (string.IsNullOrWhiteSpace(kim)) return;
            var zaman = zamanUtc.HasValue ? "  ·  " + Zaman(zamanUtc.Value) : "";
            satirlar.Add(etiket + ": " + kim.Trim() + zaman);
        }
        Ekle("Fiyatlayan", b.FiyatlayanAdi, b.FiyatT);
        Ekle("Onaylayan", b.OnaylayanAdi, b.OnayT);
        Ekle("Mikro'ya yazan", b.GonderenAdi, b.GonderimT);
        return satirlar;
    }

    /// <summary>Düzenleyenler revizyon sırasıyla; aynı kişinin art arda düzenlemeleri tek girdide, son revizyonla.</summary>
    private static string? DuzenleyenMetni(GunlukFiyatDegisimBelgeDto b)
    {
        // Consecutive entries by the same name, compared case-insensitively, collapse into one
        // entry showing the later revision: A rev 1, A rev 2, B rev 3 yield 2. A and 3. B. Blank
        // names are skipped and do not break a run.
        if (b.Duzenleyenler.Count == 0) return null;
        var parcalar = new List<string>();
        string? son = null;
        foreach (var d in b.Duzenleyenler)
        {
            var ad = d.KullaniciAdi?.Trim();
            if (string.IsNullOrEmpty(ad)) continue;
            if (string.Equals(ad, son, StringComparison.OrdinalIgnoreCase) && parcalar.Count > 0)
                parcalar[^1] = $"{d.RevizyonNo}. {ad}{ZamanEki(d.Zaman)}";
            else
            {
                parcalar.Add($"{d.RevizyonNo}. {ad}{ZamanEki(d.Zaman)}");
                son = ad;
            }
        }
        return parcalar.Count == 0 ? null : "Düzenleyen: " + string.Join("  ·  ", parcalar);
    }

    private static string ZamanEki(DateTime? utc) => utc.HasValue ? " (" + Zaman(utc.Value) + ")" : "";

    // UTC → Türkiye saati (UTC+3).
    private static string Zaman(DateTime utc) => utc.AddHours(3).ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Unknown or null status codes fall through to Onay bekliyor.
    /// </summary>
    private static string DurumMetni(string? durum) => durum switch
    {
        "FIYAT_BEKLIYOR" => "Fiyat bekliyor",
        "ONAYLANDI" => "Onaylı — Mikro yazımı bekliyor",
        "GONDERILDI" => "Mikro'ya yazıldı",
        _ => "Onay bekliyor"
    };

    /// <summary>
    /// Whole quantities print without decimals (1250 gives 1.250); others keep two or three
    /// decimals (2.5 gives 2,50 and 2.125 gives 2,125).
    /// </summary>
    private static string Miktar(decimal m)
        => m == Math.Floor(m) ? m.ToString("#,##0", TrKultur) : m.ToString("#,##0.00#", TrKultur);

    private static string Tutar(decimal v) => v.ToString("N2", TrKultur);

    /// <summary>
    /// VAT rate label: 20 prints as 20 and 1.5 as 1,5.
    /// </summary>
    private static string FormatKdvOrani(decimal oran)
        => oran == Math.Floor(oran) ? oran.ToString("0", TrKultur) : oran.ToString("0.##", TrKultur);

    /// <summary>
    /// Returns — when no tier is positive. Otherwise the first tier is always printed, and a zero
    /// second tier is kept as a placeholder when the third is set: 10, 0 and 5 give 10+0+5.
    /// </summary>
    private static string IskMetni(decimal i1, decimal i2, decimal i3)
    {
        if (i1 <= 0m && i2 <= 0m && i3 <= 0m) return "—";
        var sb = new StringBuilder(Oran(i1));
        if (i2 > 0m || i3 > 0m) sb.Append('+').Append(Oran(i2));
        if (i3 > 0m) sb.Append('+').Append(Oran(i3));
        return sb.ToString();
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 12.5 gives 12,5.
    /// </summary>
    private static string Oran(decimal o)
        => o == Math.Floor(o) ? o.ToString("0", TrKultur) : o.ToString("0.####", TrKultur);

    /// <summary>
    /// Three independent change flags for a row. Var is true when any flag is set, and it decides
    /// inclusion in the change summary and in the IlkYekun recomputation.
    /// </summary>
    private readonly record struct SatirFark(bool Fiyat, bool Iskonto, bool Miktar)
    {
        public bool Var => Fiyat || Iskonto || Miktar;
    }
}
