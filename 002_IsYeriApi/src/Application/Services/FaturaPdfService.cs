/*
 * Renders one invoice as an A4 PDF from a FaturaDetayDto and returns the bytes produced by
 * PdfUretimi.SiraliPdfUret. Generate first turns every line item into display strings, sizes the
 * item-table columns from those same strings, and then lays out the page top to bottom: an
 * optional draft banner, a seller/logo/QR header, buyer details beside a meta table, the ETTN, the
 * item table, totals, a notes box and an optional bank table. Seller fields come through the base
 * class, bank settings are read once in the constructor, and the static Turkish culture and table
 * constants are shared by the measuring and drawing code.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Fatura;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Each call to Generate builds a new document; the only instance state is the bank settings
/// captured at construction.
/// </summary>
public class FaturaPdfService : PdfBelgeBase
{
    /// <summary>
    /// Read once from options at construction, so bank details changed later in configuration are
    /// not seen by an existing instance.
    /// </summary>
    private readonly FaturaBankasiOptions _banka;

    /// <summary>
    /// Used both as the page's horizontal margin and as the input to EsnekAlanPt when sizing
    /// columns, so the measured table width follows any change here.
    /// </summary>
    private const float MarginHCm = 1.2f;

    /// <summary>
    /// Width of the fixed row-number column; it is also passed to EsnekAlanPt so this width is
    /// excluded from the space shared among the other columns.
    /// </summary>
    private const float SiraNoPt = 20f;
    /// <summary>
    /// Font size used both for drawing table cells and headers and for measuring text when sizing
    /// columns; keeping one constant makes the measured widths match the drawn text.
    /// </summary>
    private const float TabloFontPt = 7f;
    /// <summary>
    /// Padding allowance used when measuring column text and when computing the centring offset for
    /// discount and VAT cells.
    /// </summary>
    private const float HucrePadPt = 4f;

    public FaturaPdfService(
        IOptions<SaticiOptions> saticiOpts,
        IOptions<FaturaBankasiOptions> bankaOpts,
        IWebHostEnvironment env)
        : base(saticiOpts, env)
    {
        // Only the bank options are kept here; the seller options and environment go to the base
        // constructor.
        _banka = bankaOpts.Value;
    }

    /// <summary>
    /// The returned bytes are the whole PDF; a missing Tutarlar value is dereferenced when the
    /// totals block is drawn.
    /// </summary>
    public byte[] Generate(FaturaDetayDto f)
    {
        // A null QR content becomes an empty string, so a QR image is still produced and placed in
        // the header.
        byte[] qrBytes = IsYeriApi.Common.QrCodeHelper.GeneratePng(f.QrKodIcerigi ?? "");
        byte[]? gibLogo = GibLogosu.Bayt;
        string? logoPath = FirmaLogoYolu();

        return PdfUretimi.SiraliPdfUret(Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(MarginHCm, Unit.Centimetre);
                page.MarginVertical(1f, Unit.Centimetre);
                page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(8));

                page.Content().Column(col =>
                {
                    // ── TASLAK BANNERI (e-Fatura / e-Arşiv sisteme gönderilmediyse zorunlu uyarı) ──
                    if (!f.EBelgeGonderildi)
                    {
                        // Shown only while the invoice has not been sent as an electronic
                        // document; the 6pt spacer after it separates the banner from the header.
                        col.Item()
                            .Background("#FEF3C7")
                            .Border(1)
                            .BorderColor("#D97706")
                            .Padding(8)
                            .Row(row =>
                            {
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Text("⚠ TASLAK – SİSTEME GÖNDERİLMEDİ").Bold().FontSize(10).FontColor("#92400E");
                                    c.Item().PaddingTop(2).Text("Bu fatura henüz e-fatura / e-arşiv sistemine iletilmemiştir. Resmi geçerliliği yoktur.")
                                     .FontSize(8).FontColor("#92400E");
                                });
                            });
                        col.Item().Height(6);
                    }

                    // ── HEADER ──
                    col.Item().Row(row =>
                    {
                        // Sol: Şirket bilgileri
                        row.RelativeItem(4).Column(c =>
                        {
                            // A blank trade name is skipped rather than drawn as an empty bold
                            // line.
                            if (!string.IsNullOrWhiteSpace(_s.Unvan))
                                c.Item().Text(_s.Unvan).Bold().FontSize(9);

                            // Boş değerler yazılmaz.
                            void SaticiSatiri(string label, string? value)
                            {
                                // Every seller line goes through this check, so a label such as
                                // "VKN: " is never printed without a value.
                                if (!string.IsNullOrWhiteSpace(value))
                                    c.Item().Text(label + value);
                            }

                            SaticiSatiri("", _s.Adres ?? "");
                            // Empty parts are dropped before joining, so a postcode with no
                            // district or province prints as just the postcode with no stray
                            // separators.
                            SaticiSatiri("", string.Join(" / ",
                                new[] { _s.PostaKodu, _s.Ilce, _s.Il }
                                .Where(x => !string.IsNullOrWhiteSpace(x))));

                            // Phone and fax share one line separated by two spaces; when both are
                            // blank the joined text is empty and the line is skipped.
                            var tel = new List<string>();
                            if (!string.IsNullOrWhiteSpace(_s.Tel)) tel.Add($"Tel: ({_s.Tel})");
                            if (!string.IsNullOrWhiteSpace(_s.Faks)) tel.Add($"Faks: ({_s.Faks})");
                            SaticiSatiri("", string.Join("  ", tel));

                            SaticiSatiri("Web Sitesi: ", _s.Web ?? "");
                            SaticiSatiri("E-Posta: ", _s.Email ?? "");
                            SaticiSatiri("Vergi Dairesi: ", _s.VergiDairesi ?? "");
                            SaticiSatiri("VKN: ", _s.Vkn ?? "");
                            SaticiSatiri("MERSİSNO: ", _s.MersiNo ?? "");
                            // The branch name comes from the invoice, not from the seller
                            // settings.
                            SaticiSatiri("Şube: ", f.SubeAdi ?? "");
                        });

                        // Orta: GİB logosu + e-ARŞİV/e-FATURA + (e-Arşiv kaşe/imza)
                        row.RelativeItem(2).AlignCenter().Column(c =>
                        {
                            // When no logo bytes are available the middle column starts directly
                            // with the document-type label.
                            if (gibLogo is not null)
                                BelgeGorseli.GorselKutusu(c.Item().AlignCenter(), 60).Image(gibLogo);

                            // The label is chosen only from IsEarsiv, so every non-e-Archive
                            // invoice is labelled as e-Invoice.
                            var etiket = f.IsEarsiv ? "e-Arşiv Fatura" : "e-FATURA";
                            c.Item().AlignCenter().PaddingTop(4).Text(etiket).Bold().FontSize(10).FontColor("#0000AA");

                            // Kaşe/imza görseli yalnızca e-ARŞİV'de; e-Fatura'da gösterilmez
                            if (f.IsEarsiv)
                            {
                                // A null path means no signature image is drawn; the label above
                                // still appears.
                                var kase = KaseYolu(IsYeriApi.Common.KaseTuru.Imza);
                                if (kase is not null)
                                    BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item().AlignCenter().PaddingTop(6), 80), kase);
                            }
                        });

                        // Sağ: QR + logo
                        QrLogoSagKolon(row.RelativeItem(3), qrBytes, logoPath);
                    });

                    // ── MÜŞTERİ + FATURA META ──
                    col.Item().PaddingTop(10).Row(row =>
                    {
                        row.RelativeItem(5).Column(c =>
                        {
                            c.Item().Text("SAYIN").Bold();
                            // Leading dashes and spaces are removed, so "- ACME" prints as "ACME";
                            // a name made only of those characters becomes empty and is skipped.
                            var aliciUnvan = f.Alici?.Unvan?.TrimStart('-', ' ');
                            if (!string.IsNullOrWhiteSpace(aliciUnvan))
                                c.Item().PaddingTop(2).Text(aliciUnvan).Bold();

                            // Adres + vergi kimliği: "Etiket: değer" satırları; boş değerler yazılmaz
                            void AliciSatiri(string label, string? value)
                            {
                                if (!string.IsNullOrWhiteSpace(value))
                                    c.Item().Text(label + value);
                            }

                            AliciSatiri("", f.Alici?.Adres);
                            // District and province are upper-cased with Turkish rules, so
                            // "kadıköy" and "istanbul" become "KADIKÖY" and "İSTANBUL", joined as
                            // "KADIKÖY/ İSTANBUL".
                            var ilceIl = string.Join("/ ",
                                new[] { f.Alici?.Ilce?.ToUpper(TrKultur), f.Alici?.Il?.ToUpper(TrKultur) }
                                .Where(x => !string.IsNullOrWhiteSpace(x)));
                            // The postcode is placed before the district/province text, for
                            // example "34000 KADIKÖY/ İSTANBUL"; if both are empty the line is
                            // skipped.
                            AliciSatiri("", string.Join(" ",
                                new[] { f.Alici?.PostaKodu, ilceIl }
                                .Where(x => !string.IsNullOrWhiteSpace(x))));
                            AliciSatiri("E-Posta: ", f.Alici?.Email);
                            AliciSatiri("Tel: ", f.Alici?.Tel);
                            AliciSatiri("Vergi Dairesi: ", f.Alici?.VergiDairesi);
                            AliciSatiri("VKN: ", f.Alici?.Vkn);
                            AliciSatiri("TCKN: ", f.Alici?.Tckn);
                        });

                        row.RelativeItem(4).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(5);
                                c.RelativeColumn(5);
                            });

                            // Each call adds two cells, label then value, which fills one row of
                            // the two-column table; the cell order must stay paired.
                            void MetaSatiri(string lbl, string val)
                            {
                                t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2).Text(lbl).Bold();
                                t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2).Text(val);
                            }

                            // The customization number is a fixed text; scenario and invoice type
                            // fall back to default texts when null.
                            MetaSatiri("Özelleştirme No", "TR1.2");
                            MetaSatiri("Senaryo", f.Senaryo ?? "TİCARİFATURA");
                            MetaSatiri("Fatura Tipi", f.FaturaTipi ?? "SATIS");
                            MetaSatiri("Fatura No", f.FaturaNo ?? "");
                            MetaSatiri("Fatura Tarihi", f.FaturaTarihi?.ToString("dd-MM-yyyy") ?? "");
                            // Dispatch note number and date rows are each added only when present,
                            // so the table grows or shrinks per invoice.
                            if (!string.IsNullOrWhiteSpace(f.IrsaliyeNo))
                                MetaSatiri("İrsaliye No", f.IrsaliyeNo!);
                            if (f.IrsaliyeTarihi.HasValue)
                                MetaSatiri("İrsaliye Tarihi", f.IrsaliyeTarihi.Value.ToString("dd-MM-yyyy"));

                            string? sipNo;
                            string? sipTar;
                            // When a list of orders exists it takes precedence over the single
                            // order fields on the invoice.
                            if (f.Siparisler is { Count: > 0 })
                            {
                                sipNo = string.Join(", ", f.Siparisler.Select(s => s.SiparisNo));
                                // A missing order date becomes "-" so the dates stay in the same
                                // positions as the joined order numbers, e.g. "A1, A2" with
                                // "01-02-2024, -".
                                sipTar = string.Join(", ", f.Siparisler.Select(s => s.SiparisTarihi?.ToString("dd-MM-yyyy") ?? "-"));
                            }
                            else
                            {
                                sipNo = f.SiparisNo;
                                sipTar = f.SiparisTarihi?.ToString("dd-MM-yyyy");
                            }
                            // IsNullOrEmpty is used here, so an order number made only of spaces
                            // would still produce a row.
                            if (!string.IsNullOrEmpty(sipNo))
                                MetaSatiri("Sipariş No", sipNo);
                            if (!string.IsNullOrEmpty(sipTar))
                                MetaSatiri("Sipariş Tarihi", sipTar);

                            // The due date row is always present and shows an empty value when
                            // there is no due date.
                            MetaSatiri("Vade Tarihi", f.VadeTarihi?.ToString("dd-MM-yyyy") ?? "");
                        });
                    });

                    // ── ETTN YAZISI ──
                    col.Item().PaddingTop(4).PaddingBottom(2)
                        .Text(t =>
                        {
                            t.Span("ETTN: ").Bold();
                            t.Span(f.Ettn ?? "");
                        });

                    // ── DETAY TABLOSU ──
                    // Metinler aynı yazı tipiyle ölçülür; Mal Hizmet Adı kalan alanı alır.
                    // Miktarlar “x,xx Birim”; birim fiyat “x,xx TL”.
                    var satirMetinleri = (f.Satirlar ?? Array.Empty<FaturaSatirDto>())
                        .Select((s, ix) => new SatirMetin(
                            Sira: (ix + 1).ToString(),
                            Kod: s.StokKodu ?? "",
                            Ad: s.Isim ?? "",
                            Miktar: $"{s.Miktar.ToString("#,##0.##", TrKultur)} {s.Birim}",
                            BirimFiyat: $"{s.BirimFiyatGosterim.ToString("N2", TrKultur)} TL",
                            Iskonto: FormatIskontoOranlari(s),
                            Kdv: $"%{s.KdvOrani.ToString("0.##", TrKultur)}",
                            Tutar: $"{s.NetTutarGosterim.ToString("N2", TrKultur)} TL"))
                        .ToList();

                    // Widths are computed from satirMetinleri, the same strings drawn below; with
                    // the Turkish culture a quantity of 1500 prints as "1.500" and 2.5 as "2,5",
                    // and a price of 1234.5 prints as "1.234,50 TL".
                    var (wKod, wAd, wMiktar, wBirimFyt, wIsk, wKdv, wTutar) = HesaplaSutunGenislikleri(satirMetinleri);
                    // The computed width is used both as a relative column weight and as a point
                    // width when working out the centring offset.
                    float iskOfs = YuzdeSolBosluk(wIsk, satirMetinleri.Select(m => m.Iskonto));
                    float kdvOfs = YuzdeSolBosluk(wKdv, satirMetinleri.Select(m => m.Kdv));

                    col.Item().PaddingTop(4).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Only the row-number column has a fixed width; the seven computed
                            // widths act as proportions of the remaining space.
                            c.ConstantColumn(SiraNoPt);
                            c.RelativeColumn(wKod);
                            c.RelativeColumn(wAd);
                            c.RelativeColumn(wMiktar);
                            c.RelativeColumn(wBirimFyt);
                            c.RelativeColumn(wIsk);
                            c.RelativeColumn(wKdv);
                            c.RelativeColumn(wTutar);
                        });

                        void BaslikEkle(string txt)
                        {
                            PdfTabloStilleri.BaslikHucresi(
                                t.Cell(),
                                txt,
                                hizala: PdfTabloStilleri.HdrHiza.Orta,
                                yaziPt: TabloFontPt,
                                bg: "#E8E8E8",
                                kenarlik: "#888888",
                                pad: 2f);
                        }

                        // Right-aligned cells hold numbers; the discount and VAT cells are instead
                        // left-aligned with a shared left offset.
                        void HucreEkle(string v, bool right = false, float solBosluk = 0)
                        {
                            // Tüm hücrelerde 0.5pt kenarlık
                            var cl = t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(2);
                            // PaddingLeft after Padding(2) replaces the left padding, so the
                            // offset sets the whole left gap of that cell.
                            if (solBosluk > 0f) cl = cl.PaddingLeft(solBosluk);
                            var txt = right
                                ? cl.AlignRight().Text(v)
                                : cl.Text(v);
                            txt.FontSize(TabloFontPt);
                        }

                        BaslikEkle("Sıra\nNo");
                        BaslikEkle("Mal Hizmet\nKodu");
                        BaslikEkle("Mal Hizmet Adı");
                        BaslikEkle("Miktar");
                        BaslikEkle("Birim\nFiyat");
                        BaslikEkle("İskonto\nOranı");
                        BaslikEkle("KDV\nOranı");
                        BaslikEkle("Mal Hizmet\nTutarı");

                        foreach (var m in satirMetinleri)
                        {
                            // The order of these calls must match the header order above, since
                            // table cells fill left to right row by row.
                            HucreEkle(m.Sira, true);
                            HucreEkle(m.Kod);
                            HucreEkle(m.Ad);
                            HucreEkle(m.Miktar, true);
                            HucreEkle(m.BirimFiyat, true);
                            // Using one offset for every row makes the "%" signs line up
                            // vertically while the widest value sits centred in the column.
                            HucreEkle(m.Iskonto, solBosluk: iskOfs);
                            HucreEkle(m.Kdv, solBosluk: kdvOfs);
                            HucreEkle(m.Tutar, true);
                        }
                    });

                    // ── ALT BLOK: BOŞLUK + TUTARLAR TABLOSU ──
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        // The empty flexible item pushes the 220pt totals table to the right edge.
                        row.RelativeItem(1); // boşluk

                        // Tutarlar tablosu (sağ)
                        row.ConstantItem(220).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(5);
                                c.RelativeColumn(3);
                            });

                            // Adds a label cell and a right-aligned value cell; only the payable
                            // amount row passes bold as true.
                            void TutarSatiri(string lbl, string val, bool bold = false)
                            {
                                var etiket = t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2)
                                    .Text(lbl);
                                if (bold) etiket.Bold();
                                var deger = t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2)
                                    .AlignRight().Text(val);
                                if (bold) deger.Bold();
                            }

                            var tut = f.Tutarlar;

                            TutarSatiri("Mal Hizmet Toplam Tutarı", tut.ToplamMalHizmet.ToString("N2", TrKultur) + " TL", false);
                            TutarSatiri("Toplam İskonto", tut.ToplamIskonto.ToString("N2", TrKultur) + " TL", false);

                            // One row per VAT rate; the rate is formatted with "0", so a rate of
                            // 20 gives the label "Hesaplanan KDV(%20)".
                            foreach (var kd in tut.KdvDetay ?? Array.Empty<KdvDetayDto>())
                                TutarSatiri($"Hesaplanan KDV(%{kd.Oran.ToString("0", TrKultur)})", kd.Tutar.ToString("N2", TrKultur) + " TL", false);

                            // Rows appear in a fixed order: goods total, discount, VAT rows, total
                            // including taxes, optional withholding, then amount payable.
                            TutarSatiri("Vergiler Dahil Toplam Tutar", tut.GenelToplam.ToString("N2", TrKultur) + " TL", false);

                            // The withholding row appears only for a positive amount and is shown
                            // with a leading minus, e.g. 150 prints as "-150,00 TL".
                            if (tut.Tevkifat > 0)
                                TutarSatiri(f.TevkifatEtiketi, "-" + tut.Tevkifat.ToString("N2", TrKultur) + " TL", false);

                            TutarSatiri("Ödenecek Tutar", tut.OdenecekTutar.ToString("N2", TrKultur) + " TL", true);
                        });
                    });

                    // ── NOT KUTUSU ──
                    col.Item().PaddingTop(8)
                        .Border(0.5f).BorderColor("#CCCCCC").Padding(6)
                        .Column(c =>
                        {
                            // Each withholding reason gets its own line; the collection is
                            // iterated directly without a null fallback.
                            foreach (var sebep in f.TevkifatSebepleri)
                                c.Item().PaddingBottom(2)
                                    .Text(t => { t.Span("Tevkifat Sebebi: ").Bold(); t.Span(sebep); });

                            if (f.IrsaliyeYerineGecer)
                                c.Item().PaddingBottom(4).Text("(İrsaliye yerine geçer.)").Bold();

                            if (!string.IsNullOrWhiteSpace(f.IadeEdilenFaturaNo))
                            {
                                var tarih = f.IadeEdilenFaturaTarihi?.ToString("dd-MM-yyyy");
                                // Without a date of the returned invoice the sentence omits the
                                // date part and names only the invoice number.
                                var iadeNot = string.IsNullOrEmpty(tarih)
                                    ? $"{f.IadeEdilenFaturaNo} numaralı faturaya istinaden iade faturası düzenlenmiştir."
                                    : $"{tarih} tarihli {f.IadeEdilenFaturaNo} numaralı faturaya istinaden iade faturası düzenlenmiştir.";
                                c.Item().PaddingBottom(4).Text(iadeNot).Bold().FontColor("#92400E");
                            }

                            // Kullanıcı açıklaması (satır içi \n destekli)
                            if (!string.IsNullOrWhiteSpace(f.Aciklama))
                            {
                                c.Item().PaddingBottom(4).Column(ac =>
                                {
                                    // Lines are split on '\n' and trimmed, which also removes a
                                    // trailing '\r' from Windows line endings; blank lines are
                                    // dropped.
                                    foreach (var satir in f.Aciklama.Split('\n'))
                                        if (!string.IsNullOrWhiteSpace(satir))
                                            ac.Item().Text(satir.Trim());
                                });
                            }

                            // The amount-in-words line is always written; a null value leaves only
                            // "YALNIZ " on the line.
                            c.Item().Text($"YALNIZ {f.YaziylatuTutar?.ToUpperInvariant()}");
                            // The objection notice is printed on every invoice, while the
                            // e-Archive notice below appears only when IsEarsiv is set.
                            c.Item().PaddingTop(4).Text("Fatura 8 gün içinde itiraz edilmezse kabul edilmiş sayılır.");
                            if (f.IsEarsiv)
                                c.Item().PaddingTop(2).Text("e-Arşiv izni kapsamında elektronik ortamda iletilmiştir.");
                        });

                    // ── BANKA BİLGİLERİ (opsiyonel) ──
                    if (_banka.Gecerli())
                    {
                        // The whole bank section, heading included, is drawn only when the bank
                        // settings report themselves as valid.
                        col.Item().PaddingTop(8).Column(c =>
                        {
                            c.Item().AlignCenter().PaddingBottom(3)
                                .Text("— BANKA HESAP BİLGİLERİMİZ —").Bold();

                            c.Item().Table(t =>
                            {
                                t.ColumnsDefinition(d =>
                                {
                                    d.RelativeColumn(3);
                                    d.RelativeColumn(6);
                                    d.RelativeColumn(2);
                                });

                                void BankaBaslik(string txt)
                                {
                                    PdfTabloStilleri.BaslikHucresi(
                                        t.Cell(),
                                        txt,
                                        hizala: PdfTabloStilleri.HdrHiza.Orta,
                                        bg: "#E8E8E8",
                                        kenarlik: "#888888",
                                        pad: 3f);
                                }

                                BankaBaslik("BANKA");
                                BankaBaslik("IBAN");
                                BankaBaslik("CİNSİ");

                                t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(3).Text(_banka.BankaAdi);
                                t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(3).AlignCenter().Text(_banka.Iban);
                                // A blank currency shows "TL" in the currency cell.
                                t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(3).AlignCenter()
                                    .Text(string.IsNullOrWhiteSpace(_banka.ParaBirimi) ? "TL" : _banka.ParaBirimi);
                            });
                        });
                    }
                });
            });
        }));
    }

    // ---- Yardımcılar ----

    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Tablo yazı boyutu ve hücre dolgusuyla bir sütun tanımı oluşturur.</summary>
    internal static PdfSutunGenislik.Sutun SutunTanimi(
        string baslik,
        float taban,
        float tavan,
        float pay,
        bool oncelikli = true)
    {
        // Every item-table column is measured with the same font size and padding used for
        // drawing, so measured and drawn widths agree.
        return new PdfSutunGenislik.Sutun(baslik, taban, tavan, pay, TabloFontPt, HucrePadPt, oncelikli);
    }

    /// <summary>
    /// Sütun genişlikleri metin ölçümünden hesaplanır; taban/tavan sınırları içinde kalan alan
    /// esnek "Mal Hizmet Adı" sütununa verilir. Sıra No sabit genişliktedir ve sonuçta yer almaz.
    /// </summary>
    private static (float Kod, float Ad, float Miktar, float BirimFyt, float Isk, float Kdv, float Tutar)
        HesaplaSutunGenislikleri(IReadOnlyList<SatirMetin> satirlar)
    {
        // Arguments are header, minimum, maximum and share; only the code and name columns get a
        // non-zero share (0.25 and 0.75), and the name column is the one marked non-priority.
        var kodS = SutunTanimi("Mal Hizmet\nKodu", 48, 150f, 0.25f);
        var adS = SutunTanimi("Mal Hizmet Adı", 130, 400f, 0.75f, oncelikli: false);
        var miktarS = SutunTanimi("Miktar", 42, 80f, 0f, oncelikli: true);
        var birimFyt = SutunTanimi("Birim\nFiyat", 46, 85f, 0f, oncelikli: true);
        var iskS = SutunTanimi("İskonto\nOranı", 32, 60f, 0f, oncelikli: true);
        var kdvS = SutunTanimi("KDV\nOranı", 26, 45f, 0f, oncelikli: true);
        var tutarS = SutunTanimi("Mal Hizmet\nTutarı", 48, 95f, 0f, oncelikli: true);

        // Every row's text for each column is passed to that column's definition before the space
        // is divided, so the widest cell of each column is taken into account.
        foreach (var s in satirlar)
        {
            kodS.Gor(s.Kod);
            adS.Gor(s.Ad);
            miktarS.Gor(s.Miktar);
            birimFyt.Gor(s.BirimFiyat);
            iskS.Gor(s.Iskonto);
            kdvS.Gor(s.Kdv);
            tutarS.Gor(s.Tutar);
        }

        // The name column is passed separately as the column that receives the remaining flexible
        // space.
        PdfSutunGenislik.Paylastir(
            PdfSutunGenislik.EsnekAlanPt(MarginHCm, SiraNoPt),
            new[] { kodS, adS, miktarS, birimFyt, iskS, kdvS, tutarS },
            adS);

        // The tuple order must match the deconstruction in Generate, since the values are matched
        // by position.
        return (kodS.Genislik, adS.Genislik, miktarS.Genislik, birimFyt.Genislik, iskS.Genislik, kdvS.Genislik, tutarS.Genislik);
    }

    /// <summary>
    /// İskonto/KDV değerlerini sütun içinde ortalamak için gereken sol dolgu:
    /// (<paramref name="sutunPt"/> − dolgu − 1pt − en geniş değerin genişliği) / 2.
    /// </summary>
    private static float YuzdeSolBosluk(float sutunPt, IEnumerable<string> degerler)
    {
        // Starts at zero so an all-empty column returns no offset.
        float enGenis = 0f;
        foreach (var d in degerler)
        {
            // Empty strings are skipped, which matters for the discount column where rows without
            // discount are blank.
            if (string.IsNullOrEmpty(d)) continue;
            enGenis = Math.Max(enGenis, PdfSutunGenislik.MetinPt(d, TabloFontPt));
        }
        // No measurable text means no offset, leaving such cells at their normal padding.
        if (enGenis <= 0f) return 0f;
        // One extra point beyond the padding is reserved so the widest value does not touch the
        // right border.
        float padSagveBekci = HucrePadPt + 1f;
        // For a 40pt column with a 20pt widest value: (40 − 5 − 20) / 2 = 7.5pt; a negative result
        // is clamped to 0.
        return Math.Max(0f, (sutunPt - padSagveBekci - enGenis) / 2f);
    }

    /// <summary>
    /// İskonto Oranı sütunu: satırda iskonto yoksa boş; varsa sıfırdan büyük oranlar "%15+5+3" biçiminde yazılır.
    /// </summary>
    private static string FormatIskontoOranlari(FaturaSatirDto satir)
    {
        // Rows with no discount amount get an empty cell even if discount rates are set.
        if (satir.IskontoToplamTutar <= 0m) return "";
        // Zero rates are filtered out, so rates 15, 0 and 5 become "15" and "5".
        var araliklar = new[] { satir.Iskonto1Oran, satir.Iskonto2Oran, satir.Iskonto3Oran }
            .Where(oran => oran > 0m)
            .Select(oran => oran.ToString("0.##", TrKultur))
            .ToArray();
        // The result for 15, 0 and 5 is "%15+5"; if every rate is zero the cell stays empty.
        return araliklar.Length == 0 ? "" : "%" + string.Join("+", araliklar);
    }

    /// <summary>
    /// Holds each item row as ready-to-print strings so the same values are both measured for
    /// column widths and drawn in the table.
    /// </summary>
    private sealed record SatirMetin(
        string Sira,
        string Kod,
        string Ad,
        string Miktar,
        string BirimFiyat,
        string Iskonto,
        string Kdv,
        string Tutar);
}
