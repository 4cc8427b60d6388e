/*
 * Renders a price quote as an A4 PDF with QuestPDF and returns its bytes. Generate first filters
 * the optional stock-code-to-image map down to images that decode, and that result decides whether
 * the item table gets an extra fixed-width picture column. It then lays out the company header,
 * the customer and document block, the item table, and a bottom row with notes and bank accounts
 * beside the totals, and passes the document to PdfUretimi.SiraliPdfUret. Each row's texts are
 * formatted once into SatirMetin records, and the same strings feed both HesaplaSutunGenislikleri,
 * which sizes the columns, and the table cells. Seller data comes from the base class through _s,
 * and quote-specific settings come from TeklifOptions read in the constructor.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services
{
    /// <summary>
    /// Teklif önizleme PDF'i üretici: firma başlığı, cari ve belge bilgileri, kalem tablosu,
    /// ödeme/açıklama/banka notları ve toplamlar.
    /// </summary>
    public class TeklifPdfService : PdfBelgeBase
    {
        private ILogger<TeklifPdfService>? _logger;
        /// <summary>
        /// Options snapshot taken once in the constructor; the validity text and bank list are read
        /// from it on every Generate call.
        /// </summary>
        private readonly TeklifOptions _t;
        /// <summary>
        /// Computed once at construction. When it is non-null it is logged on every Generate call,
        /// but only if a logger was injected.
        /// </summary>
        private readonly string? _bankaUyarisi;

        /// <summary>
        /// Must match the horizontal page margin set in Generate, because column widths are
        /// computed from the usable width this margin leaves. Changing one without the other makes
        /// the measured widths disagree with the real page.
        /// </summary>
        private const float MarginHCm = 0.75f;
        private const float TabloFontPt = 8f;
        /// <summary>
        /// Used only for width measurement. It equals the 3pt left plus 3pt right padding that the
        /// row cells actually get.
        /// </summary>
        private const float HucrePadPt = 6f;
        /// <summary>
        /// Fixed width of the picture column. It is subtracted from the flexible area before the
        /// other columns are sized, so the table still fits the page.
        /// </summary>
        private const float ResimSutunPt = 70f;

        public TeklifPdfService(
            IOptions<SaticiOptions> saticiOpts,
            IOptions<TeklifOptions> teklifOpts,
            IWebHostEnvironment env,
            ILogger<TeklifPdfService>? logger = null) : base(saticiOpts, env)
        {
            _logger = logger;
            _t = teklifOpts.Value;
            _bankaUyarisi = teklifOpts.Value.BankaUyarisi();
        }

        /// <summary>
        /// Sağ üstte Tarih/Teklif No/Teklif Veren, solda cari kartı, kalem tablosu, notlar ve toplamlar.
        /// <paramref name="resimler"/> verilirse (stok kodu → görsel) tabloya Resim sütunu eklenir; yoksa klasik mod.
        /// </summary>
        public byte[] Generate(TeklifKalemlerResponseDto t, string? aciklama = null, string? odemeSekli = null,
            IReadOnlyDictionary<string, byte[]>? resimler = null)
        {
            // The warning is repeated on each PDF generated, not just once at startup, so a
            // missing bank setting stays visible in the logs.
            if (_bankaUyarisi is not null && _logger is not null)
                AyarEksikligi.Uyar(_logger, "Teklif:Bankalar", _bankaUyarisi);
            // When no logo path is returned, the header falls back to the seller title printed as
            // large green text, or to nothing if the title is blank.
            var logoPath = FirmaLogoYolu();

            var baslik = t.Baslik;
            // Yalnızca çözülüp gerçekten basılabilecek görseller sayılır; bozuk/boş bayt atlanır.
            Dictionary<string, byte[]>? gecerliResimler = null;
            if (resimler is { Count: > 0 })
            {
                // Keys are matched case-insensitively, so a row code "ab-1" finds an image
                // supplied under "AB-1".
                gecerliResimler = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var (kod, bytes) in resimler)
                {
                    // Null or empty byte arrays are dropped before any decoding is attempted.
                    if (bytes is null || bytes.Length == 0) continue;
                    // FromBinaryData is called only to see whether the converted bytes decode; its
                    // result is discarded. The converted bytes, not the originals, are what get
                    // stored and later drawn in the table.
                    try { var beyaz = AlfayiBeyazaYassilastir(bytes); QuestPDF.Infrastructure.Image.FromBinaryData(beyaz); gecerliResimler[kod] = beyaz; }
                    catch { } // çözülemeyen resim sessizce atlanır
                }
            }
            // Picture mode turns on only if at least one image survived. If every supplied image
            // fails, the layout has no picture column at all.
            var resimliMod = gecerliResimler is { Count: > 0 };

            var belge = Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.MarginHorizontal(0.75f, Unit.Centimetre);
                    page.MarginVertical(0.525f, Unit.Centimetre);
                    // Default style for the whole page; the individual text elements below
                    // override the size where needed.
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                    page.Content().Column(col =>
                    {
                        // Firma başlığı: logo ya da unvan, altında web/telefon/e-posta.
                        col.Item().AlignCenter().Column(c =>
                        {
                            if (logoPath is not null)
                                BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item().AlignCenter(), 180f), logoPath);
                            else if (!string.IsNullOrWhiteSpace(_s.Unvan))
                                c.Item().AlignCenter()
                                    .Text(_s.Unvan.Trim()).Bold().FontSize(22).FontColor("#1F9D3A");
                            c.Item().PaddingTop(4).AlignCenter().Text(x =>
                            {
                                x.DefaultTextStyle(s => s.FontSize(8));
                                // Missing web, phone or email values become empty spans, but the
                                // four-space separators are still printed.
                                x.Span(_s.Web ?? "").Underline();
                                x.Span("    ");
                                x.Span(_s.Tel ?? "").Bold();
                                x.Span("    ");
                                x.Span(_s.Email ?? "").Underline();
                            });
                        });
                        col.Item().PaddingTop(6);

                        col.Item().AlignCenter().Text("FİYAT TEKLİFİ").Bold().FontSize(16);

                        // The document number is chosen here. A non-blank BelgeNo wins. Otherwise
                        // the code uses Seri-Sira when a series exists, e.g. Seri "A " and Sira 15
                        // give "A-15", and plain Sira when it does not. A null header yields an
                        // empty string.
                        col.Item().PaddingTop(20).Row(row =>
                        {
                            var tarihMetni = baslik?.Tarih?.ToString("dd.MM.yyyy") ?? "";
                            var seri = baslik?.Seri?.Trim();
                            var teklifNo = string.IsNullOrWhiteSpace(baslik?.BelgeNo)
                                ? (!string.IsNullOrEmpty(seri) ? $"{seri}-{baslik!.Sira}" : $"{baslik?.Sira}")
                                : baslik!.BelgeNo!.Trim();

                            row.RelativeItem().PaddingRight(10).Column(c =>
                            {
                                // "120.20.0001" kodlu carilerde servis merkezi adı "GR" etiketiyle basılır.
                                var grMu = (baslik?.CariKodu ?? "").TrimStart().StartsWith("120.20.0001", StringComparison.Ordinal);
                                // SrmrkKodu is used only when SrmrkIsim is null. A blank but
                                // non-null name is kept and then fails the whitespace check below,
                                // so "FİRMA" is shown instead.
                                var adSrmrk = (baslik?.SrmrkIsim ?? baslik?.SrmrkKodu)?.Trim();
                                var grGoster = grMu && !string.IsNullOrWhiteSpace(adSrmrk);
                                c.Item().Text(grGoster ? "GR" : "FİRMA").FontSize(8).Bold().FontColor("#9A9A9A");
                                var cariUnvanGoster = grGoster
                                    ? adSrmrk!
                                    : baslik?.CariUnvan ?? "";
                                // The title font shrinks with text length. Width is measured at
                                // size 1 and padded by 10%, and the size becomes 292.75635 divided
                                // by that width, clamped to 9–12pt. A measured 20 gives about
                                // 14.6, clamped to 12. A measured 40 gives about 7.3, raised to 9.
                                // Empty text measures 0 and keeps 12.
                                var cariBunvanPt = PdfSutunGenislik.MetinPt(cariUnvanGoster, 1f) * 1.1f;
                                var cariUnvanPt = cariBunvanPt <= 0f ? 12f : Math.Clamp(292.75635f / cariBunvanPt, 9f, 12f);
                                // If even 9pt does not fit, the line is cut to one line with an
                                // ellipsis.
                                c.Item().PaddingTop(2).Text(cariUnvanGoster).Bold().FontSize(cariUnvanPt).ClampLines(1, "…");
                                // Adres: tek satır, dolu adres parçaları + TÜRKİYE.
                                var adres = string.Join(" ", new[] { baslik?.CariAdres, baslik?.CariIlce, baslik?.CariIl, baslik?.CariPostaKodu, "TÜRKİYE" }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                if (adres.Length > 0) c.Item().PaddingTop(4).Text(adres).FontSize(8).FontColor("#666666").ClampLines(1, "");
                                // Vergi dairesi + no
                                var vergiNo = baslik?.CariVergiDaireNo;
                                // The tax number falls back to CariVergiNo only when
                                // CariVergiDaireNo is blank.
                                if (string.IsNullOrWhiteSpace(vergiNo)) vergiNo = baslik?.CariVergiNo;
                                var vergiDairesi = baslik?.CariVergiDairesi;
                                if (!string.IsNullOrWhiteSpace(vergiDairesi) || !string.IsNullOrWhiteSpace(vergiNo))
                                    c.Item().PaddingTop(3).Text(x =>
                                    {
                                        x.DefaultTextStyle(s => s.FontSize(8).FontColor("#666666"));
                                        if (!string.IsNullOrWhiteSpace(vergiDairesi)) x.Span(vergiDairesi.Trim());
                                        // The dot separator is printed only when both the office
                                        // and the number are present, so a lone value never gets a
                                        // dangling separator.
                                        if (!string.IsNullOrWhiteSpace(vergiDairesi) && !string.IsNullOrWhiteSpace(vergiNo)) x.Span("  ·  ").FontColor("#BBBBBB");
                                        if (!string.IsNullOrWhiteSpace(vergiNo)) x.Span(vergiNo.Trim());
                                    });
                            });
                            // The fixed 250pt width matches the totals table at the bottom, so
                            // both right-hand blocks line up.
                            row.ConstantItem(250).Column(c =>
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem(3).AlignRight().Text("Tarih :");
                                    r.RelativeItem(2).AlignRight().Text(tarihMetni).Bold();
                                });
                                c.Item().PaddingTop(5).Row(r =>
                                {
                                    r.RelativeItem(3).AlignRight().Text("Teklif No :");
                                    r.RelativeItem(2).AlignRight().Text(teklifNo).Bold();
                                });
                                c.Item().PaddingTop(5).Row(r =>
                                {
                                    r.RelativeItem(3).AlignRight().Text("Teklif Veren :");
                                    r.RelativeItem(2).AlignRight().Text(baslik?.PlasiyerIsim ?? baslik?.Plasiyer ?? "");
                                });
                                // Müşteri telefonu: yalnızca dolu ise basılır.
                                var tel = FormatTelefon(baslik?.CariTel);
                                if (!string.IsNullOrEmpty(tel))
                                    c.Item().PaddingTop(5).Row(r =>
                                    {
                                        r.RelativeItem(3).AlignRight().Text("Müşteri Telefon :");
                                        r.RelativeItem(2).AlignRight().Text(tel);
                                    });
                            });
                        });

                        // Kalem tablosu; resimli modda ilk sütun Resim (sabit genişlik).
                        col.Item().PaddingTop(20);
                        // The row number prefix is 1-based, so the first row gets "1 - ", printed
                        // in gray ahead of the stock code. The amount column is net of line
                        // discount (Tutar minus IskontoTutar). Quantity and unit are joined and
                        // trimmed, so 3 and "ADET" give "3 ADET", and a null unit leaves no
                        // trailing space.
                        var satirMetinleri = t.Satirlar.Select((s, ix) => new SatirMetin(
                            $"{ix + 1} - ",
                            s.StokKodu ?? "",
                            s.StokIsim ?? "",
                            (FormatMiktar(s.Miktar) + " " + s.BirimAdi).Trim(),
                            s.BirimFiyat.ToString("N2", TrKultur),
                            FormatIskontoOrani(s),
                            (s.Tutar - s.IskontoTutar).ToString("N2", TrKultur))).ToList();
                        // Widths are measured from exactly the strings drawn below, including the
                        // row prefix, through SatirMetin.Kod.
                        var g = HesaplaSutunGenislikleri(satirMetinleri, resimliMod);
                        col.Item().Table(tbl =>
                        {
                            tbl.ColumnsDefinition(c =>
                            {
                                // QuestPDF places table cells in sequence. The header and every
                                // row must therefore add a picture cell exactly when this column
                                // exists, or every later cell shifts one column.
                                if (resimliMod) c.ConstantColumn(ResimSutunPt);
                                c.RelativeColumn(g.Kod);
                                c.RelativeColumn(g.Ad);
                                c.RelativeColumn(g.Miktar);
                                c.RelativeColumn(g.BirimFiyat);
                                c.RelativeColumn(g.Iskonto);
                                c.RelativeColumn(g.Tutar);
                            });

                            tbl.Header(header =>
                            {
                                if (resimliMod) HdrCell(header.Cell(), "Resim", PdfTabloStilleri.HdrHiza.Orta);
                                HdrCell(header.Cell(), "Stok Kodu", PdfTabloStilleri.HdrHiza.Orta);
                                HdrCell(header.Cell(), "Stok Adı", PdfTabloStilleri.HdrHiza.Orta);
                                HdrCell(header.Cell(), "Miktar", PdfTabloStilleri.HdrHiza.Sag);
                                HdrCell(header.Cell(), "Birim Fiyatı", PdfTabloStilleri.HdrHiza.Sag);
                                HdrCell(header.Cell(), "İskonto", PdfTabloStilleri.HdrHiza.Sol);
                                HdrCell(header.Cell(), "Tutarı", PdfTabloStilleri.HdrHiza.Sag);
                            });

                            // Satır hücresi: alt çizgili, 3pt iç boşluk; resimli modda dikey ortalı.
                            void HT(string v, bool right = false, bool center = false)
                            {
                                var hucre = tbl.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0")
                                    .PaddingVertical(3).PaddingHorizontal(3);
                                if (resimliMod) hucre = hucre.AlignMiddle();
                                var hizali = right ? hucre.AlignRight() : center ? hucre.AlignCenter() : hucre;
                                hizali.Text(v).FontSize(TabloFontPt);
                            }

                            foreach (var m in satirMetinleri)
                            {
                                if (resimliMod)
                                {
                                    var rBorder = tbl.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0").Padding(2).AlignCenter().AlignMiddle();
                                    // The null-forgiving operator is backed by resimliMod, which
                                    // is true only when gecerliResimler has entries. The stock
                                    // code is trimmed before lookup, but the dictionary keys are
                                    // used as supplied.
                                    if (!string.IsNullOrWhiteSpace(m.KodGovde) && gecerliResimler!.TryGetValue(m.KodGovde.Trim(), out var imgBytes))
                                        rBorder.Height(50).Image(imgBytes).FitArea();
                                    else rBorder.Text(""); // resim yok: boş hücre, kolon yine hizalı kalır
                                }
                                // The code cell is built by hand instead of with HT because it
                                // needs two spans with different colours.
                                var sCell = tbl.Cell().BorderBottom(0.5f).BorderColor("#E0E0E0").PaddingVertical(3).PaddingHorizontal(3);
                                if (resimliMod) sCell = sCell.AlignMiddle();
                                sCell.Text(txt =>
                                {
                                    txt.Span(m.KodOnEk).FontSize(TabloFontPt).FontColor("#B0B0B0");
                                    txt.Span(m.KodGovde).FontSize(TabloFontPt);
                                });
                                HT(m.Ad);
                                HT(m.Miktar, right: true);
                                HT(m.BirimFiyat, right: true);
                                HT(m.Iskonto);
                                HT(m.Tutar, right: true);
                            }
                        });

                        // Alt bölüm: solda ödeme/açıklama/bakiye/geçerlilik/bankalar, sağda toplamlar (250pt).
                        col.Item().PaddingTop(20);
                        // An explicit payment text passed by the caller overrides the header's
                        // Vade. If neither is present, the payment line is omitted.
                        var odemeMetni = !string.IsNullOrWhiteSpace(odemeSekli)
                            ? odemeSekli.Trim()
                            : (string.IsNullOrWhiteSpace(baslik?.Vade) ? null : baslik.Vade.Trim());
                        // A null balance omits the balance line, while a zero balance is still
                        // printed, as "closed".
                        var bakiyeMetni = baslik?.CariBakiye is { } bakiye ? BakiyeMetni(bakiye) : null;
                        // ShowEntire keeps the notes-and-totals row from being split across a page
                        // break.
                        col.Item().ShowEntire().Row(row =>
                        {
                            row.RelativeItem(5).Column(c =>
                            {
                                // Sıra: Ödeme Şekli → Açıklama notları → Cari Bakiye → Geçerlilik → Bankalar.
                                bool ilkBlok = true;
                                if (!string.IsNullOrWhiteSpace(odemeMetni))
                                {
                                    c.Item().Text(text =>
                                    {
                                        text.Span("Ödeme Şekli : ").FontSize(9).Bold();
                                        text.Span(odemeMetni).FontSize(9);
                                    });
                                    ilkBlok = false;
                                }
                                // Belge notu çok satırlı olabilir: her satır ayrı basılır.
                                var notSatirlari = new List<string>();
                                // Splitting on '\n' and then trimming also removes a trailing
                                // '\r', so CRLF notes work. Blank lines are dropped.
                                if (!string.IsNullOrWhiteSpace(baslik?.EvrakNotu))
                                    notSatirlari.AddRange(baslik!.EvrakNotu!.Split('\n').Select(x => x.Trim())
                                        .Where(x => x.Length > 0));
                                // The caller's explanation is added only if it does not already
                                // match a note line, ignoring case. With the note "Teslim 3
                                // gün\nKDV dahil" and the explanation "kdv dahil", only the two
                                // note lines print.
                                if (!string.IsNullOrWhiteSpace(aciklama)
                                    && !notSatirlari.Contains(aciklama.Trim(), StringComparer.OrdinalIgnoreCase))
                                    notSatirlari.Add(aciklama.Trim());
                                if (notSatirlari.Count > 0)
                                {
                                    var ustBosluk = ilkBlok ? 0 : 4;
                                    c.Item().PaddingTop(ustBosluk).Text(text =>
                                    {
                                        text.Span("Açıklama : ").FontSize(9).Bold();
                                        text.Span(notSatirlari[0]).FontSize(9);
                                    });
                                    // Only the first line carries the label; the remaining lines
                                    // are printed without it, each as its own item.
                                    foreach (var ek in notSatirlari.Skip(1))
                                        c.Item().Text(text => { text.Span(ek).FontSize(9); });
                                    ilkBlok = false;
                                }
                                if (bakiyeMetni is not null)
                                {
                                    c.Item().PaddingTop(ilkBlok ? 0 : 4).Text(text =>
                                    {
                                        text.Span("Cari Bakiye : ").FontSize(9).Bold();
                                        text.Span(bakiyeMetni).FontSize(9);
                                    });
                                    ilkBlok = false;
                                }

                                // A null result means no validity text is printed and ilkBlok
                                // stays unchanged.
                                var gecerlilikMetni = _t.GecerlilikMetniBasilacak();
                                if (gecerlilikMetni is not null)
                                {
                                    c.Item().PaddingTop(ilkBlok ? 0 : 12).Text(gecerlilikMetni)
                                        .FontSize(8).Bold();
                                    ilkBlok = false;
                                }

                                // Şirket banka hesapları: firma unvanı başlık, altında Ad/IBAN satırları (7pt).
                                var gecerlilikBankalari = _t.GecerliBankalar();
                                if (gecerlilikBankalari.Count > 0)
                                {
                                    // The bank block is headed with the seller title. The first
                                    // account gets a 2pt gap below it and the rest follow
                                    // directly.
                                    c.Item().PaddingTop(ilkBlok ? 0 : 10).Text(_s.Unvan ?? "").FontSize(8).Bold();
                                    for (int bankIdx = 0; bankIdx < gecerlilikBankalari.Count; bankIdx++)
                                    {
                                        var banka = gecerlilikBankalari[bankIdx];
                                        var bankaBolge = bankIdx == 0
                                            ? c.Item().PaddingTop(2)
                                            : c.Item();
                                        bankaBolge.Row(r =>
                                        {
                                            r.ConstantItem(80).Text(banka.Ad + ":").FontSize(7);
                                            r.RelativeItem().Text(banka.Iban!).FontSize(7);
                                        });
                                    }
                                }
                            });

                            // Each TotalRow call fills both columns of one row: label on the left,
                            // value on the right.
                            row.ConstantItem(250).Table(tbl =>
                            {
                                tbl.ColumnsDefinition(c => { c.RelativeColumn(3); c.RelativeColumn(2); });
                                // The totals come from the header, not from summing rows, and fall
                                // back to 0 when the header is null. The discounted total is the
                                // only value derived here.
                                var toplam = baslik?.ToplamTutar ?? 0m;
                                var iskonto = baslik?.IskontoTutar ?? 0m;
                                var iskontoluTutar = toplam - iskonto;
                                var kdv = baslik?.KdvTutar ?? 0m;
                                var genelToplam = baslik?.GenelToplam ?? 0m;
                                // Rows with zero VAT are ignored. The rest are grouped by rate,
                                // summed and sorted ascending. Rows at 20% with 100 and 50 plus a
                                // row at 10% with 8 give "KDV %10 : 8,00" and then "KDV %20 :
                                // 150,00".
                                var kdvOranGrouped = t.Satirlar.Where(s => s.KdvTutar != 0)
                                    .GroupBy(s => s.KdvOrani)
                                    .Select(grp => new { Oran = grp.Key, Tutar = grp.Sum(x => x.KdvTutar) })
                                    .OrderBy(x => x.Oran).ToList();

                                // Etiket sağa yaslı, değer sağ sütunda; KDV oran başına ayrı satır.
                                const float EtiketGenPt = 60f;
                                void TotalRow(string lbl, string deger, bool vurgu = false, float degerPt = 9f)
                                {
                                    var etiketHucre = tbl.Cell().PaddingLeft(EtiketGenPt, Unit.Point)
                                        .BorderTop(0.5f).BorderColor("#E0E0E0").Padding(3);
                                    // Only a value larger than 9pt (the final total at 13.5pt)
                                    // makes the label cell centre vertically, so the smaller label
                                    // sits level with the taller value.
                                    if (degerPt > 9f) etiketHucre = etiketHucre.AlignMiddle();
                                    var lblSpan = etiketHucre.AlignRight().Text(lbl).FontSize(9);
                                    var degerSpan = tbl.Cell().BorderTop(0.5f).BorderColor("#E0E0E0").Padding(3)
                                        .AlignRight().Text(deger).FontSize(degerPt);
                                    if (vurgu) { lblSpan.Bold(); degerSpan.Bold(); }
                                }

                                TotalRow("Ara toplam :", toplam.ToString("N2", TrKultur));
                                TotalRow("Toplam iskonto :", iskonto.ToString("N2", TrKultur));
                                TotalRow("İskontolu toplam :", iskontoluTutar.ToString("N2", TrKultur));
                                // The header VAT total is used only when no row carries VAT.
                                // Otherwise the per-rate lines replace it.
                                if (kdvOranGrouped.Count == 0)
                                {
                                    TotalRow("Toplam vergi :", kdv.ToString("N2", TrKultur));
                                }
                                else
                                {
                                    foreach (var g2 in kdvOranGrouped)
                                        TotalRow("KDV %" + FormatKdvOrani(g2.Oran) + " :", g2.Tutar.ToString("N2", TrKultur));
                                }
                                TotalRow("Evrak toplamı :", genelToplam.ToString("N2", TrKultur), vurgu: true, degerPt: 13.5f);
                            });
                        });
                    });
                });
            });

            // The image raster DPI is set on the document before it is handed over for output.
            return PdfUretimi.SiraliPdfUret(belge.WithSettings(new() { ImageRasterDpi = 1440 }));
        }

        /// <summary>
        /// Positive balances are labelled as debt and negative ones as credit, both shown as
        /// absolute values. -1234.5 gives "1.234,50 ₺ (Alacak)". Zero returns a fixed closed text.
        /// </summary>
        private static string BakiyeMetni(decimal bakiye)
        {
            var tutar = Math.Abs(bakiye).ToString("N2", TrKultur) + " ₺";
            if (bakiye > 0m) return tutar + " (Borç)";
            if (bakiye < 0m) return tutar + " (Alacak)";
            return "0,00 ₺ (Kapalı)";
        }

        /// <summary>Miktar: tam sayıysa ondalıksız, ondalıklıysa 2 hane.</summary>
        private static string FormatMiktar(decimal miktar) =>
            miktar == Math.Floor(miktar) ? miktar.ToString("0", TrKultur) : miktar.ToString("N2", TrKultur);

        /// <summary>İskonto oranı metni: yalnızca >0 kademeler, aralarında '+',
        /// tam sayı oranlar ondalıksız, tüm kademeler 0 ise boş.</summary>
        private static string FormatIskontoOrani(TeklifSatirDto s)
        {
            // The four discount tiers are always read in order 1–4, so the printed chain keeps
            // tier order.
            var kademeler = new[] { s.Iskonto1Oran, s.Iskonto2Oran, s.Iskonto3Oran, s.Iskonto4Oran };
            // Zero and negative tiers are dropped. Fractional rates use "0.##", so 12.5 prints
            // "12,5" and tiers 10, 5, 0, 0 give "%10+5".
            var anlamli = kademeler.Where(o => o > 0m).Select(o => o == Math.Floor(o) ? o.ToString("0", TrKultur) : o.ToString("0.##", TrKultur)).ToArray();
            return anlamli.Length == 0 ? "" : "%" + string.Join("+", anlamli);
        }

        /// <summary>Son 10 rakam Türkiye cep telefonu formatı (0 ddd ddd dd dd) olarak düzenlenir; 10 rakam değilse ham rakamlarla (başında 0) gösterilir.</summary>
        private static string FormatTelefon(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // All non-digit characters are discarded first, so spaces, brackets and a leading '+'
            // are ignored.
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return "";
            // Only the last ten digits are kept, so a country prefix falls away. "+90 (532) 123 45
            // 67" becomes "5321234567" and prints as "0 532 123 45 67".
            var son10 = digits.Length > 10 ? digits[^10..] : digits;
            if (son10.Length == 10)
                return $"0 {son10[..3]} {son10[3..6]} {son10[6..8]} {son10[8..10]}";
            // Shorter digit strings are printed unformatted after "0 ", so "12345" gives "0
            // 12345".
            return "0 " + son10;
        }

        /// <summary>KDV oranı gösterimi: 18 → "18", 19,5 → "19,5" (FormatMiktar ile aynı tam-sayı/ondalık kuralı).</summary>
        private static string FormatKdvOrani(decimal oran) =>
            oran == Math.Floor(oran) ? oran.ToString("0", TrKultur) : oran.ToString("0.##", TrKultur);

        /// <summary>
        /// Sütun genişlikleri: her sütun taban/tavan arasında içeriğe göre ölçülür; Stok Adı esnek sütundur
        /// ve kalan alanı alır. Sonuç tabloya RelativeColumn olarak geçilir.
        /// </summary>
        private static (float Kod, float Ad, float Miktar, float BirimFiyat, float Iskonto, float Tutar) HesaplaSutunGenislikleri(IReadOnlyList<SatirMetin> satirlar, bool resimliMod)
        {
            // Each column gets a minimum and maximum width and a share of leftover space. Only the
            // code and name columns have a non-zero share (0.30 and 0.70).
            var kod = Sutun("Stok Kodu", 62f, 150f, pay: 0.30f);
            // The name column is marked non-priority and is also passed to Paylastir as the
            // flexible column.
            var ad = Sutun("Stok Adı", 120f, 320f, pay: 0.70f, oncelikli: false);
            var miktar = Sutun("Miktar", 46f, 80f, 0f);
            var birimFiyat = Sutun("Birim Fiyatı", 54f, 85f, 0f);
            var iskonto = Sutun("İskonto", 38f, 65f, 0f);
            var tutar = Sutun("Tutarı", 44f, 70f, 0f);

            // Every row's texts are observed through Gor before distribution, so the widest cell
            // in each column is seen.
            foreach (var m in satirlar)
            {
                kod.Gor(m.Kod);
                ad.Gor(m.Ad);
                miktar.Gor(m.Miktar);
                birimFiyat.Gor(m.BirimFiyat);
                iskonto.Gor(m.Iskonto);
                tutar.Gor(m.Tutar);
            }

            // Resim sütunu sabit genişlikli; esnek alandan önce düşülür, kalan alan paylaştırılır.
            var toplamAlan = PdfSutunGenislik.EsnekAlanPt(MarginHCm, resimliMod ? ResimSutunPt : 0f);
            var sutunlar = new[] { kod, ad, miktar, birimFiyat, iskonto, tutar };
            PdfSutunGenislik.Paylastir(toplamAlan, sutunlar, ad);

            // The widths are used by the table as RelativeColumn weights, so their proportions
            // matter rather than their absolute point values.
            return (kod.Genislik, ad.Genislik, miktar.Genislik, birimFiyat.Genislik, iskonto.Genislik, tutar.Genislik);

            // Every column is measured with the table font size and the 6pt total cell padding,
            // matching how the cells are drawn.
            static PdfSutunGenislik.Sutun Sutun(string baslik, float taban, float tavan, float pay, bool oncelikli = true) =>
                new PdfSutunGenislik.Sutun(baslik, taban, tavan, pay, TabloFontPt, HucrePadPt, oncelikli);
        }

        /// <summary>
        /// All numbers and dates in the PDF are formatted with this culture, so the output does not
        /// depend on the server's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo TrKultur = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Başlık hücresi: siyah metin, #F5F5F5 gri zemin, 8pt, iç boşluk 3pt.
        /// </summary>
        private static void HdrCell(IContainer cell, string txt,
            PdfTabloStilleri.HdrHiza hiza = PdfTabloStilleri.HdrHiza.Orta)
            => PdfTabloStilleri.BaslikHucresi(cell, txt, hiza, 8f, "#F5F5F5", "#000000", 3f);

        /// <summary>Tabloya basılacak satır metinleri; Kod = sıra ön eki + stok kodu.</summary>
        private sealed record SatirMetin(string KodOnEk, string KodGovde, string Ad, string Miktar, string BirimFiyat, string Iskonto, string Tutar)
        {
            /// <summary>
            /// Used only for width measurement. Drawing uses the two parts separately so the prefix
            /// can be gray.
            /// </summary>
            public string Kod => KodOnEk + KodGovde;
        }
    }
}
