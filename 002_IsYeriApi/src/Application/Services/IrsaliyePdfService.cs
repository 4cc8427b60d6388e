/*
 * Builds the e-İRSALİYE PDF for one IrsaliyeDetayDto with QuestPDF on A4 pages. Generate composes
 * the whole document in one fluent pass: a header with seller data, the GİB logo, an optional
 * signature stamp and a QR/logo column; a buyer block beside a document-info table; the ETTN; the
 * item table; an optional related-documents table; notes and carrier boxes; and three signature
 * boxes. Seller fields come from the inherited _s. Per-call settings come from IrsaliyeOptions.
 * BuildQrIcerigi supplies the QR payload, and HesaplaSutunGenislikleri sizes the item columns from
 * the same rows before the table is drawn. TelefonFormatla and SiparisNoDash only change how
 * values are displayed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using QRCoder;
using QuestPDF;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// E-İrsaliye PDF ciktisi (QuestPDF).
/// </summary>
public class IrsaliyePdfService : PdfBelgeBase
{
    /// <summary>
    /// Optional configuration. When it is null, Generate falls back to a default IrsaliyeOptions
    /// instead of reading settings.
    /// </summary>
    private IConfiguration? _yapilandirma;

    /// <summary>
    /// Horizontal page margin in centimetres. It is used for the page margin and again in
    /// HesaplaSutunGenislikleri to work out the usable width, so both stay consistent only while
    /// they share this constant.
    /// </summary>
    private const float MarginHCm = 1.2f;
    /// <summary>
    /// Fixed width in points of the Sıra No column. It is also subtracted from the flexible width
    /// that the other four item columns share.
    /// </summary>
    private const float SiraNoPt = 24f;
    /// <summary>
    /// Font size of the item and related-document tables. It is also given to the width
    /// measurement, so measured text matches rendered text.
    /// </summary>
    private const float TabloFontPt = 8f;
    /// <summary>
    /// Height of the empty signing area under each signature box title.
    /// </summary>
    private const float ImzaKutuYuksekligiPt = 58f;

    /// <summary>
    /// The configuration parameter is optional. Without it, every PDF uses default IrsaliyeOptions
    /// values.
    /// </summary>
    public IrsaliyePdfService(
        IOptions<SaticiOptions> saticiOpts,
        IWebHostEnvironment env,
        IConfiguration? yapilandirma = null)
        : base(saticiOpts, env)
    {
        _yapilandirma = yapilandirma;
    }

    /// <summary>
    /// Returns the finished PDF bytes. Every image, path, option and QR payload is resolved before
    /// Document.Create, and the layout closures below capture them.
    /// </summary>
    public byte[] Generate(IrsaliyeDetayDto i)
    {
        // Options are read on every call rather than cached in the constructor.
        var ayar = _yapilandirma == null ? new IrsaliyeOptions() : IrsaliyeOptions.Oku(_yapilandirma);
        // GİB logosu
        var gibLogo = GibLogosu.Bayt;
        // The firm logo path from the base class. It is handed with the QR bytes to QrLogoSagKolon
        // for the right-hand header column.
        var logoPath = FirmaLogoYolu();
        // Imza kasesi (varsa)
        var imzaPath = KaseYolu(KaseTuru.Imza);
        // The QR PNG encodes the JSON built by BuildQrIcerigi from the same DTO the page shows.
        var qrBytes = QrCodeHelper.GeneratePng(BuildQrIcerigi(i));

        // The composed document goes to PdfUretimi.SiraliPdfUret, and its result is returned as
        // the PDF bytes.
        return PdfUretimi.SiraliPdfUret(Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(MarginHCm, Unit.Centimetre);
                page.MarginVertical(1f, Unit.Centimetre);
                // Base text style for the page. Individual texts override the size, for example
                // the 9pt seller title and the table cells.
                page.DefaultTextStyle(t => t.FontFamily("Arial").FontSize(8));

            page.Content().Column(col =>
            {
                // === FIRMA (solda) / e-İRSALİYE (ortada, mavi) / QR+logo (sağda) ===
                col.Item().Row(row =>
                {
                    // The header row splits its width 4:2:3, so the seller block gets 4/9 of the
                    // width, the centre column 2/9 and the QR/logo column 3/9.
                    row.RelativeItem(4).Column(c =>
                    {
                        c.Item().Text(_s.Unvan ?? "").Bold().FontSize(9);
                        c.Item().Text(_s.Adres ?? "");
                        c.Item().Text($"{_s.PostaKodu} / {_s.Ilce} / {_s.Il}");
                        // Only the phone number goes through TelefonFormatla. The fax value is
                        // printed as stored.
                        c.Item().Text($"Tel: ({TelefonFormatla(_s.Tel)})  Faks: ({_s.Faks})");
                        c.Item().Text("Web Sitesi: " + _s.Web);
                        c.Item().Text("E-Posta: " + _s.Email);
                        c.Item().Text("Vergi Dairesi: " + _s.VergiDairesi);
                        c.Item().Text("VKN: " + _s.Vkn);
                        // Sube satiri (IrsaliyeOptions'dan, opsiyonel) — firma blogunun altinda
                        if (ayar.PdfSubeSatiri.Length > 0)
                        {
                            c.Item().Text(ayar.PdfSubeSatiri);
                        }
                    });

                    row.RelativeItem(2).AlignCenter().Column(c =>
                    {
                        // The GİB logo block is added only when the byte array is non-null. The
                        // e-İRSALİYE title below is always drawn.
                        if (gibLogo != null)
                        {
                            c.Item().AlignCenter().GorselKutusu(60).Image(gibLogo);
                        }

                        // e-İrsaliye: logonun altinda, mavi
                        c.Item().AlignCenter().PaddingTop(4)
                            .Text("e-\u0130RSAL\u0130YE").Bold().FontSize(10).FontColor("#0000AA");

                        // Imza kasesi: gorsel kutusu icinde ortalanir
                        if (imzaPath != null)
                        {
                            // The stamp is drawn only when KaseYolu returned a path, inside an
                            // 80-point image box centred under the title.
                            BelgeGorseli.GorselCiz(
                                c.Item().AlignCenter().PaddingTop(6)
                                    .GorselKutusu(80),
                                imzaPath);
                        }
                    });

                    // The third header column, with weight 3, is filled by the base-class helper.
                    QrLogoSagKolon(row.RelativeItem(3), qrBytes, logoPath);
                });

                col.Item().PaddingTop(6).Row(row =>
                {
                    // === SOL SÜTUN: ALICI ===
                    row.RelativeItem(5).Column(c =>
                    {
                        c.Item().Text("SAYIN").Bold();
                        // Alici unvanindaki bastaki "- " PDF'te temizlenir
                        var aliciAdi = i.Alici?.Unvan?.TrimStart('-', ' ');
                        // Leading dashes and spaces are trimmed first, so "- ABC LTD" prints as
                        // "ABC LTD". If nothing is left, the bold name line is left out entirely.
                        if (!string.IsNullOrWhiteSpace(aliciAdi))
                        {
                            c.Item().PaddingTop(2).Text(aliciAdi).Bold();
                        }
                        // The address line and the postcode line below are always added, even when
                        // empty, while the contact and tax lines that follow appear only when
                        // non-blank.
                        c.Item().Text(i.Alici?.Adres ?? "");
                        // Posta kodu + ilce + il TEK SATIR
                        c.Item().Text($"{i.Alici?.PostaKodu} " +
                            $"{i.Alici?.Ilce?.ToUpper(TrKultur)}/ {i.Alici?.Il?.ToUpper(TrKultur)}");

                        if (!string.IsNullOrWhiteSpace(i.Alici?.Tel))
                        {
                            c.Item().Text("Tel: " + TelefonFormatla(i.Alici.Tel));
                        }

                        if (!string.IsNullOrWhiteSpace(i.Alici?.Email))
                        {
                            c.Item().Text("E-Posta: " + i.Alici.Email);
                        }

                        if (!string.IsNullOrWhiteSpace(i.Alici?.VergiDairesi))
                        {
                            c.Item().Text("Vergi Dairesi: " + i.Alici.VergiDairesi);
                        }

                        if (!string.IsNullOrWhiteSpace(i.Alici?.Vkn))
                        {
                            c.Item().Text("VKN: " + i.Alici.Vkn);
                        }
                        if (!string.IsNullOrWhiteSpace(i.Alici?.Tckn))
                        {
                            c.Item().Text("TCKN: " + i.Alici.Tckn);
                        }
                    });

                    // === SAĞ SÜTUN: İRSALİYE BİLGİLERİ ===
                    row.RelativeItem(4).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Labels get a fixed 82-point column, and values take the rest of the
                            // width.
                            c.ConstantColumn(82);
                            c.RelativeColumn();
                        });

                        // Each call adds exactly two cells. In a two-column table, that makes one
                        // complete label/value row.
                        void Row(string lbl, string val)
                        {
                            t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2)
                                .Text(lbl).Bold();
                            t.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2)
                                .Text(val);
                        }

                        // These three values are passed without a null fallback, unlike the fields
                        // below.
                        Row("Özelleştirme No", i.OzellestirmeNo);
                        Row("Senaryo", i.Senaryo);
                        Row("İrsaliye Tipi", i.IrsaliyeTipi);
                        Row("İrsaliye No", i.IrsaliyeNo ?? "");
                        // Dates print day first with dashes, for example 05-03-2024, and a missing
                        // date prints as an empty value.
                        Row("İrsaliye Tarihi", i.IrsaliyeTarihi?.ToString("dd-MM-yyyy") ?? "");
                        Row("İrsaliye Zamanı", i.IrsaliyeZamani?.ToString("HH:mm:ss") ?? "");
                        Row("Sevk Tarihi", i.SevkTarihi?.ToString("dd-MM-yyyy") ?? "");
                        // Sevk Zamanı is the time part of SevkTarihi, the same source the QR uses
                        // for sevkzamani.
                        Row("Sevk Zamanı",i.SevkTarihi?.ToString("HH:mm:ss") ?? "");

                        // Siparis satirlari
                        if (i.Siparisler.Count > 0)
                        {
                            // All order numbers go on one row, each dashed by SiparisNoDash, so
                            // "AB123" and "CD9" become "AB-123, CD-9".
                            Row("Sipariş No", string.Join(", ",
                                i.Siparisler.Select(s => SiparisNoDash(s.SiparisNo))));
                            // Only orders that have a date contribute. If none do, the Sipariş
                            // Tarihi row is left out.
                            var satirTarih = string.Join(", ",
                                i.Siparisler
                                    .Where(s => s.SiparisTarihi.HasValue)
                                    .Select(s => s.SiparisTarihi!.Value.ToString("dd-MM-yyyy")));
                            if (!string.IsNullOrEmpty(satirTarih))
                            {
                                Row("Sipariş Tarihi", satirTarih);
                            }
                        }

                        // The invoice number row appears only when a non-blank FaturaNo exists.
                        if (!string.IsNullOrWhiteSpace(i.FaturaNo))
                        {
                            Row("Fatura No", i.FaturaNo!);
                        }
                    });
                });

                // ETTN
                col.Item().PaddingTop(4).PaddingBottom(2).Text(t =>
                {
                    t.Span("ETTN: ").Bold();
                    t.Span(i.Ettn ?? "");
                });

                // İrsaliye satırları
                var satirlar = i.Satirlar ?? Array.Empty<IrsaliyeSatirDto>();
                // Column widths are computed from the same rows that the table will render, so
                // measurement and content stay consistent.
                var (wKod, wAd, wMik, wAck) = HesaplaSutunGenislikleri(satirlar);

                col.Item().PaddingTop(4).Table(t =>
                {
                    t.ColumnsDefinition(c =>
                    {
                        // Sıra No is fixed. The other four take the computed point widths as
                        // relative weights, so only their ratios matter.
                        c.ConstantColumn(SiraNoPt); // Sıra No
                        c.RelativeColumn(wKod);    // Mal Kodu
                        c.RelativeColumn(wAd);     // Mal Açıklaması
                        c.RelativeColumn(wMik);    // Miktar
                        c.RelativeColumn(wAck);    // Açıklama
                    });

                    // Header
                    void HeaderCell(string txt) =>
                        PdfTabloStilleri.BaslikHucresi(
                            t.Cell(), txt,
                            PdfTabloStilleri.HdrHiza.Orta,
                            TabloFontPt,
                            "#E8E8E8", "#888888", 3f);

                    // The five header cells must follow the column definition order, because
                    // QuestPDF fills cells left to right.
                    HeaderCell("Sıra No");
                    HeaderCell("Mal Kodu");
                    HeaderCell("Mal Açıklama");
                    HeaderCell("Miktar");
                    HeaderCell("Açıklama");

                    // Data rows
                    void DataCell(string v, bool right = false, bool center = false)
                    {
                        // When both flags are true, right alignment wins, because the right check
                        // comes first.
                        var cell = t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(3);
                        var styled = right
                            ? cell.AlignRight()
                            : center
                                ? cell.AlignCenter()
                                : cell;
                        styled.Text(v).FontSize(TabloFontPt);
                    }

                    foreach (var s in satirlar)
                    {
                        // Each item adds exactly five cells, in header order, so each item fills
                        // one table row.
                        DataCell(s.SiraNo.ToString(), center: true);
                        DataCell(s.StokKodu ?? "");
                        DataCell(s.Isim ?? "");
                        // The quantity uses Turkish formatting with at most two decimals, so 12.5
                        // becomes "12,5" and 3 becomes "3" before the unit. It has to match the
                        // string measured in HesaplaSutunGenislikleri.
                        DataCell(s.Miktar.ToString("0.##", TrKultur) + " " + s.Birim, right: true);
                        DataCell(s.Aciklama ?? "");
                    }
                });

                // === İLGİLİ DÖKÜMANLAR (XsltGuid varsa) ===
                if (ayar.PdfXsltGuid.Length > 0)
                {
                    // A four-column table with a 5:2:2:4 width split, built only when a
                    // PdfXsltGuid is configured.
                    col.Item().PaddingTop(8).Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(5);
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                            c.RelativeColumn(4);
                        });

                        // Baslik — grup hucresi kenarlikli + gri dolgu
                        t.Cell().ColumnSpan(4).Background("#F2F2F2")
                            .Border(0.5f).BorderColor("#888888").Padding(3)
                            .Text("İlgili Dokümanlar").Bold();

                        // Same header style as the item table, but with HdrHiza.Yok instead of
                        // centred alignment.
                        void DocHeaderCell(string txt) =>
                            PdfTabloStilleri.BaslikHucresi(
                                t.Cell(), txt,
                                PdfTabloStilleri.HdrHiza.Yok,
                                TabloFontPt,
                                "#E8E8E8", "#888888", 3f);

                        // Kolon basliklari
                        DocHeaderCell("Doküman No");
                        DocHeaderCell("Tarih");
                        DocHeaderCell("Doküman Tipi");
                        DocHeaderCell("Açıklama");
                        // Degerler
                        void DocValCell(string v) =>
                            t.Cell().Border(0.5f).BorderColor("#CCCCCC").Padding(3)
                                .Text(v).FontSize(TabloFontPt);

                        // A single value row: the configured GUID, the document's date, the fixed
                        // type "XSLT" and an empty description.
                        DocValCell(ayar.PdfXsltGuid);                                // Doküman No
                        DocValCell(i.IrsaliyeTarihi?.ToString("dd-MM-yyyy") ?? "");  // Tarih
                        DocValCell("XSLT");                                          // Doküman Tipi
                        DocValCell("");                                              // Açıklama
                    });
                }

                // Notlar (sol) + Taşıyıcı Bilgileri (sağ)
                col.Item().PaddingTop(8).Row(row =>
                {
                    // The notes and carrier boxes have equal relative width, separated by an
                    // 8-point spacer.
                    row.RelativeItem().Border(0.5f).BorderColor("#CCCCCC").Padding(6).Column(c =>
                    {
                        c.Item().Text("Açıklamalar").Bold();
                        c.Item().PaddingTop(3).Text(t =>
                        {
                            t.Span("Not: ").Bold();
                            // Seri and Sira are interpolated directly. A null value leaves that
                            // side of the dash empty.
                            t.Span($"EVRAK NUMARASI : {i.Seri} - {i.Sira}");
                        });
                        if (!string.IsNullOrWhiteSpace(i.SorumlulukMerkezi))
                        {
                            c.Item().PaddingTop(2).Text(t =>
                            {
                                t.Span("Not: ").Bold();
                                t.Span(i.SorumlulukMerkezi!);
                            });
                        }
                    });

                    row.ConstantItem(8);

                    row.RelativeItem().Border(0.5f).BorderColor("#CCCCCC").Padding(6).Column(c =>
                    {
                        c.Item().Text("Taşıyıcı Bilgileri").Bold();
                        // Tasiyici firma varsa firma satiri; yoksa plaka ve soforler
                        var tas = i.Tasiyici;
                        // A carrier firm code takes precedence, and plate and driver lines are
                        // shown only when there is no firm code.
                        if (!string.IsNullOrWhiteSpace(tas?.FirmaKodu))
                        {
                            c.Item().PaddingTop(3).Text(t =>
                            {
                                t.Span("Taşıyıcı Firma: ").Bold();
                                // The name falls back to FirmaKodu when Unvan is blank. With a
                                // VKN, the line reads "VKN: <vkn>, <name>".
                                var firmaAdi = !string.IsNullOrWhiteSpace(tas.Unvan)
                                    ? tas.Unvan!
                                    : tas.FirmaKodu;
                                t.Span(!string.IsNullOrWhiteSpace(tas.Vkn)
                                    ? "VKN: " + tas.Vkn + ", " + firmaAdi
                                    : firmaAdi);
                            });
                        }
                        else if (!string.IsNullOrWhiteSpace(tas?.AracPlaka)
                                 || tas?.Sofor1 != null
                                 || tas?.Sofor2 != null)
                        {
                            // Inside this branch tas is non-null, because every condition that
                            // enters it dereferences tas.
                            if (!string.IsNullOrWhiteSpace(tas.AracPlaka))
                            {
                                c.Item().PaddingTop(3).Text(t =>
                                {
                                    t.Span("Araç Plaka: ").Bold();
                                    t.Span(tas.AracPlaka!);
                                });
                            }
                            // RenderSofor adds nothing for a null or empty driver, so both calls
                            // can be made unconditionally.
                            RenderSofor(c, tas.Sofor1, "Şoför");
                            RenderSofor(c, tas.Sofor2, "2. Şoför");
                        }
                    });
                });

                // Teslim Eden / Hazırlayan / Teslim Alan imza kutuları (3 sütun)
                col.Item().PaddingTop(10).ShowEntire().Row(row =>
                {
                    // Each call adds an equal-width bordered column. The three boxes are separated
                    // by 8-point spacers, and ShowEntire keeps the whole row together on one page.
                    void ImzaKutu(string baslik)
                    {
                        row.RelativeItem().Border(0.5f).BorderColor("#CCCCCC").Column(c =>
                        {
                            c.Item().Background("#F2F2F2").BorderBottom(0.5f).BorderColor("#CCCCCC")
                                .Padding(3).AlignCenter().Text(baslik).Bold();
                            // The signing space has a fixed height, with the caption pinned to its
                            // bottom edge.
                            c.Item().Height(ImzaKutuYuksekligiPt).AlignBottom().AlignCenter()
                                .PaddingBottom(3).Text("Ad Soyad / İmza").FontSize(7).FontColor("#999999");
                        });
                    }
                    ImzaKutu("Teslim Eden");
                    row.ConstantItem(8);
                    ImzaKutu("Hazırlayan");
                    row.ConstantItem(8);
                    ImzaKutu("Teslim Alan");
                });
            });
            });
        }));
    }

    /// <summary>
    /// Soforun ad soyad ve TCKN (yoksa pasaport no) satirlarini basar.
    /// Sofor bos ise hic satir konmaz.
    /// </summary>
    private static void RenderSofor(ColumnDescriptor c, SoforDto? s, string etiket)
    {
        // A null or IsEmpty driver produces no lines at all.
        if (s == null || s.IsEmpty) return;

        // Ad Soyad
        var adSoyad = (s.Adi + " " + s.Soyadi).Trim();
        // Trim removes the joining space when one name part is missing, so Adi alone prints
        // without a trailing space. A fully blank name skips the line.
        if (!string.IsNullOrWhiteSpace(adSoyad))
        {
            c.Item().PaddingTop(2).Text(t =>
            {
                t.Span(etiket + ": ").Bold();
                t.Span(adSoyad);
            });
        }

        // TCKN, yoksa pasaport no
        if (!string.IsNullOrWhiteSpace(s.Tckn))
        {
            // The TCKN line is preferred. The passport line appears only when TCKN is blank.
            c.Item().PaddingTop(2).Text(t =>
            {
                t.Span(etiket + " TCKN: ").Bold();
                t.Span(s.Tckn!);
            });
        }
        else if (!string.IsNullOrWhiteSpace(s.Pasaport))
        {
            c.Item().PaddingTop(2).Text(t =>
            {
                t.Span(etiket + " Pasaport No: ").Bold();
                t.Span(s.Pasaport!);
            });
        }
    }

    /// <summary>
    /// Telefon numarasini "0" + 10 rakam bicimine getirir.
    /// Baslangictaki 0 ya da 90 atilir, tek 0 eklenir; rakam sayisi 10 degilse
    /// oldugu gibi birakilir. Bos/null aynen doner.
    /// </summary>
    private static string? TelefonFormatla(string? raw)
    {
        // Null, empty and whitespace input are returned unchanged.
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        // Only digits are kept. "+90 212 555 00 00" becomes "902125550000", a 12-digit value
        // starting with 90, which is cut to "2125550000" and returned as "02125550000".
        var d = new string(raw.Where(char.IsDigit).ToArray());
        if (d.Length == 12 && d.StartsWith("90", StringComparison.Ordinal)) d = d[2..];
        else if (d.Length == 11 && d.StartsWith('0')) d = d[1..];
        // Any other digit count returns the original string, with its punctuation untouched.
        if (d.Length != 10) return raw;
        return $"0{d}";
    }

    /// <summary>
    /// Siparis numarasinin sonundaki rakam dizisinin onune tire ekler
    /// (yalnizca gorsel; DTO degerleri degismez).
    /// </summary>
    private static string? SiparisNoDash(string? no)
        => string.IsNullOrWhiteSpace(no)
            ? no
            : System.Text.RegularExpressions.Regex.Replace(no, @"(\d+)$", "-$1");

    /// <summary>
    /// Builds a compact JSON string for the QR code. The buyer's VKN is preferred over the TCKN,
    /// and spaces are stripped from the plate, so "34 ABC 123" becomes "34ABC123".
    /// </summary>
    private string BuildQrIcerigi(IrsaliyeDetayDto i)
    {
        // Invariant culture keeps QR dates and times independent of the server culture, unlike the
        // page text, which uses the formats above.
        var invc = CultureInfo.InvariantCulture;
        // QR icerigi: satici/alici kimlik no, belge ve sevk bilgileri (JSON)
        return new JsonObject
        {
            ["vkntckn"]    = _s.Vkn ?? "",
            ["avkntckn"]   = i.Alici?.Vkn ?? i.Alici?.Tckn ?? "",
            ["senaryo"]    = i.Senaryo,
            ["tip"]        = i.IrsaliyeTipi,
            ["tarih"]      = i.IrsaliyeTarihi?.ToString("yyyy-MM-dd", invc) ?? "",
            ["no"]         = i.IrsaliyeNo ?? "",
            ["ettn"]       = i.Ettn ?? "",
            ["sevktarihi"] = i.SevkTarihi?.ToString("yyyy-MM-dd", invc) ?? "",
            ["sevkzamani"] = i.SevkTarihi?.ToString("HH:mm:ss", invc) ?? "",
            ["tasiyicivkn"]= i.Tasiyici?.Vkn ?? "",
            ["plaka"]      = i.Tasiyici?.AracPlaka?.Replace(" ", "") ?? ""
        }.ToJsonString();
    }

    // --- Sütun genişlik hesabı ---
    // Mantık PdfSutunGenislik'te; bu sınıf yalnız başlıkları ve sınırları verir.
    private static (float wKod, float wAd, float wMik, float wAck) HesaplaSutunGenislikleri(
        IReadOnlyList<IrsaliyeSatirDto> satirlar)
    {
        // Every column is measured at TabloFontPt with the same remaining two arguments. Only
        // title, bounds and pay differ per column.
        PdfSutunGenislik.Sutun YeniSutun(string baslik, float taban, float tavan, float pay)
            => new PdfSutunGenislik.Sutun(baslik, taban, tavan, pay, TabloFontPt, 6f, false);

        // Kırpma payları: Mal Kodu 0.25, Mal Açıklaması 0.6, Miktar 0, Açıklama 0.15.
        var kod = YeniSutun("Mal Kodu", 80, 165, 0.25f);
        var ad  = YeniSutun("Mal Açıklama", 120, 300, 0.6f);
        // Miktar gets a pay of 0, unlike the other three columns.
        var mik = YeniSutun("Miktar", 52, 85, 0f);
        var ack = YeniSutun("Açıklama", 42, 170, 0.15f);

        // Each cell's text is fed to its column with the same formatting the table renders.
        foreach (var s in satirlar)
        {
            kod.Gor(s.StokKodu);
            ad.Gor(s.Isim);
            mik.Gor(s.Miktar.ToString("0.##", TrKultur) + " " + s.Birim);
            ack.Gor(s.Aciklama);
        }

        // The flexible width comes from the page margin and the Sıra No width. The four columns
        // share it, with the Mal Açıklama column also passed separately.
        PdfSutunGenislik.Paylastir(PdfSutunGenislik.EsnekAlanPt(MarginHCm, SiraNoPt), new[] { kod, ad, mik, ack }, ad);
        // Widths are read back after Paylastir has set them, and Generate uses them as relative
        // column weights.
        return (kod.Genislik, ad.Genislik, mik.Genislik, ack.Genislik);
    }

    // Türkçe sayı biçimi (ondalık virgül)
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
}
