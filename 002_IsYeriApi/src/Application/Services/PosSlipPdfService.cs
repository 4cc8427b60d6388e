/*
 * Builds a printable PDF receipt for a completed POS card payment. Generate first turns the
 * payment detail into display strings: local time, sale or refund, currency label, installment
 * text, masked card number and amount. It then lays them out with QuestPDF as one narrow bordered
 * column and renders it through PdfUretimi.SiraliPdfUret. Seller details come from the base
 * class's `_s` and logo path. IkiKolon, Satir and Ayrac are shared by every label/value block and
 * separator, and DosyaAdi builds the matching download name from the order id.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// POS ödemesi sonrası üretilen slip/fiş — yazdırılıp müşteriye verilecek belge.
///
/// İçerik: satıcı bilgileri, işlem tarihi, "İŞLEM ONAYLANDI", kart bin+son4, tutar,
/// işlem tipi, taksit, üye işyeri no, varsa banka onay/referans kodları ve
/// 3D Secure notu.
/// </summary>
public class PosSlipPdfService : PdfBelgeBase
{
    public PosSlipPdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
        : base(saticiOpts, env) { }

    public byte[] Generate(OdemeDetayDto d, string uyeIsyeriNo)
    {
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var logoPath = FirmaLogoYolu();
        // İşlem zamanı UTC tutuluyor; fişte yerel saat (UTC+3) gösterilir.
        var zamanUtc = d.CevapZamani ?? d.IstekZamani;
        // The offset is a fixed +3 hours and does not depend on the server's time zone, so 09:15
        // UTC prints as 12:15.
        var yerelZaman = zamanUtc.AddHours(3);
        // A non-blank refund source order marks the slip as a refund. The heading further down
        // compares against this exact "İADE" value.
        var islemTuru = string.IsNullOrWhiteSpace(d.IadeKaynakOrderId) ? "SATIŞ" : "İADE";
        // Only TRY is relabelled as "TL"; any other currency code is printed as stored.
        string para = string.Equals(d.ParaBirimi, "TRY", StringComparison.OrdinalIgnoreCase)
                      ? "TL" : d.ParaBirimi;
        // Zero or one installment prints as "PEŞİN", while 6 prints as "6 TAKSİT".
        var taksitMetni = d.Taksit <= 1 ? "PEŞİN" : $"{d.Taksit} TAKSİT";
        var kartTipi = string.IsNullOrWhiteSpace(d.KartTipi) ? "-" : d.KartTipi.ToUpper(tr);
        // Without a BIN, four masked groups precede the last four digits. With a BIN, the pattern
        // is "BIN ****** last4".
        var kartNo = string.IsNullOrWhiteSpace(d.KartBin)
                     ? "**** **** **** " + d.KartSon4
                     : d.KartBin + " ****** " + d.KartSon4;
        // N2 with tr-TR uses a dot for thousands and a comma for decimals, so 1234.5 becomes
        // "1.234,50 TL".
        var tutarMetni = d.Tutar.ToString("N2", tr) + " " + para;
        string? kartSahibi = string.IsNullOrWhiteSpace(d.KartSahibi)
                             ? null : d.KartSahibi.Trim().ToUpper(tr);

        var belge = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginVertical(1.5f, Unit.Centimetre);
                page.MarginHorizontal(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(9).LineHeight(1.25f));

                // A fixed 250-point width keeps the slip receipt-sized, centred at the top of an
                // A4 page.
                page.Content().AlignTop().AlignCenter().Width(250).Border(0.8f)
                    .BorderColor("#999999").Padding(14).Column(c =>
                {
                    // When a logo file exists it replaces the company title; otherwise the title
                    // is printed as bold text.
                    if (logoPath != null)
                        BelgeGorseli.GorselCiz(BelgeGorseli.GorselKutusu(c.Item().AlignCenter(), 130),
                                               logoPath);
                    else
                        c.Item().AlignCenter().Text(_s.Unvan ?? "").Bold().FontSize(11);

                    if (!string.IsNullOrWhiteSpace(_s.Adres))
                        c.Item().PaddingTop(4).AlignCenter().Text(KisaltAdres())
                         .FontSize(7.5f).FontColor("#555555");
                    // Null parts concatenate as empty strings, so a missing tax office and number
                    // trim down to nothing and the row is skipped.
                    var vd = (_s.VergiDairesi + " " + _s.Vkn).Trim();
                    if (!string.IsNullOrWhiteSpace(vd))
                        c.Item().AlignCenter().Text(vd).FontSize(7.5f).FontColor("#555555");
                    if (!string.IsNullOrWhiteSpace(_s.Tel))
                        c.Item().AlignCenter().Text("Tel: " + _s.Tel).FontSize(7.5f)
                         .FontColor("#555555");

                    Ayrac(c);

                    c.Item().AlignCenter().Text(islemTuru == "İADE" ? "İADE BELGESİ"
                                                                    : "SATIŞ BELGESİ")
                     .Bold().FontSize(12).LetterSpacing(0.05f);
                    c.Item().AlignCenter().Text("MÜŞTERİ NÜSHASI")
                     .FontSize(8).FontColor("#555555");
                    c.Item().PaddingTop(3).AlignCenter().Text("İŞLEM ONAYLANDI")
                     .Bold().FontSize(9).FontColor("#1B7F3B");

                    Ayrac(c);

                    // Each block builds its own two-column table, and conditional rows are left
                    // out entirely rather than shown blank.
                    c.Item().Table(t =>
                    {
                        IkiKolon(t);
                        Satir(t, "Tarih", yerelZaman.ToString("dd.MM.yyyy HH:mm", tr));
                        Satir(t, "POS Bankası", d.BankaAdi);
                        if (!string.IsNullOrWhiteSpace(uyeIsyeriNo))
                            Satir(t, "Üye İşyeri No", uyeIsyeriNo);
                    });

                    Ayrac(c);

                    c.Item().Table(t =>
                    {
                        IkiKolon(t);
                        Satir(t, "Kart No", kartNo);
                        if (kartSahibi != null) Satir(t, "Kart Sahibi", kartSahibi);
                        Satir(t, "Kart Tipi", kartTipi);
                        Satir(t, "İşlem", islemTuru);
                        Satir(t, "Taksit", taksitMetni);
                    });

                    Ayrac(c);

                    // If all three bank codes are blank, this table gets no rows, but the
                    // separator after it is still drawn.
                    c.Item().Table(t =>
                    {
                        IkiKolon(t);
                        if (!string.IsNullOrWhiteSpace(d.BankaAuthCode))
                            Satir(t, "Onay Kodu", d.BankaAuthCode);
                        if (!string.IsNullOrWhiteSpace(d.BankaHostRefNum))
                            Satir(t, "Referans No", d.BankaHostRefNum);
                        if (!string.IsNullOrWhiteSpace(d.BankaTransId))
                            Satir(t, "Banka İşlem No", d.BankaTransId);
                    });

                    Ayrac(c);

                    c.Item().Row(r =>
                    {
                        r.RelativeItem().AlignLeft().Text("TUTAR").Bold().FontSize(11);
                        r.RelativeItem().AlignRight().Text(tutarMetni).Bold().FontSize(13);
                    });

                    Ayrac(c);

                    // The account title is used first, then the account code, and finally an empty
                    // name if both are missing.
                    var musteri = d.CariUnvan;
                    if (string.IsNullOrWhiteSpace(musteri)) musteri = d.CariKod;
                    c.Item().Text(t =>
                    {
                        t.Span("Müşteri: ").FontColor("#555555").FontSize(8);
                        t.Span(musteri ?? "").Bold().FontSize(8.5f);
                    });

                    c.Item().PaddingTop(8).AlignCenter()
                     .Text("İŞLEM 3D SECURE İLE GERÇEKLEŞTİRİLMİŞTİR.").FontSize(7.5f)
                     .FontColor("#555555");
                    c.Item().AlignCenter().Text("İmza gerektirmez.").FontSize(7.5f)
                     .FontColor("#555555");
                    c.Item().PaddingTop(10).AlignCenter()
                     .Text("Bizi tercih ettiğiniz için teşekkür ederiz.").Italic().FontSize(8);
                    c.Item().PaddingTop(6).AlignCenter()
                     .Text("Sipariş: " + d.OrderId).FontSize(6.5f).FontColor("#999999");
                });
            });
        });

        return PdfUretimi.SiraliPdfUret(belge);
    }

    public static string DosyaAdi(string orderId)
    {
        // Only the first eight characters are kept, so "ABCDEFGHIJ" gives "POS Slip ABCDEFGH.pdf".
        var kisa = orderId.Length > 8 ? orderId[..8] : orderId;
        return "POS Slip " + kisa + ".pdf";
    }

    /// <summary>Fiş dar olduğu için adres, ilçe ve il alanlarından oluşan kısa adres.</summary>
    private string KisaltAdres()
    {
        // Blank parts are dropped before joining, which avoids double spaces when the district or
        // city is missing.
        return string.Join(" ", new[] { _s.Adres, _s.Ilce, _s.Il }
                                    .Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    private static void IkiKolon(TableDescriptor t)
    {
        t.ColumnsDefinition(d =>
        {
            // The 2.2 : 3 ratio gives the label column about 42% of the table width.
            d.RelativeColumn(2.2f);
            d.RelativeColumn(3);
        });
    }

    /// <summary>
    /// Each call fills exactly one row with two cells, so the order of calls sets the row order.
    /// </summary>
    private static void Satir(TableDescriptor t, string etiket, string deger)
    {
        t.Cell().PaddingVertical(1).Text(etiket).FontSize(8.5f).FontColor("#555555");
        t.Cell().PaddingVertical(1).AlignRight().Text(deger).FontSize(8.5f).Bold();
    }

    private static void Ayrac(ColumnDescriptor c)
    {
        // Twenty-two repetitions of "- " form a 44-character dashed line that stands in for a
        // receipt tear line.
        c.Item().PaddingVertical(5).AlignCenter()
         .Text(string.Concat(Enumerable.Repeat("- ", 22))).FontSize(7).FontColor("#BBBBBB");
    }
}
