using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Stok;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Stok listesini A4 PDF'e çevirir. PdfBelgeBase'den türetilir.
/// </summary>
public class StokListePdfService : PdfBelgeBase
{
    public StokListePdfService(IOptions<SaticiOptions> saticiOpts, IWebHostEnvironment env)
        : base(saticiOpts, env) { }

    /// <summary>Tüm dosya için Türkçe kültür — binlik ayırıcı '.', arama kültür duyarlı.</summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Stok listesini PDF'e çevirir.
    ///
    /// <paramref name="resimler"/>: stok kodu → resim verisi (JPEG/PNG/WebP)
    /// — satırlarda küçük kare görsel olarak gösterilir; geçerli resim varsa
    /// listeye "Resim" sütunu eklenir. Boşsa/null ise
    /// çıktı resimsiz (kod · ad · miktar) PDF döner — geriye dönük uyumlu.
    ///
    /// <paramref name="maliyetler"/>: stok kodu → birim maliyet (fiş fiyatı).
    /// <paramref name="karYuzde"/> &gt; 0 ise gösterilen değer SATIŞ FİYATI olur:
    /// maliyet × (1 + yüzde/100). null/0 → sütun "Birim Maliyet" kalır.
    /// Fiş kaydı olmayan satır "—" basar.
    ///
    /// <paramref name="kdvOranlari"/> != null ise Birim Maliyet/Fiyat değeri KDV'li
    /// gösterilir (×(1+oran/100)); birden çok oran varsa her satır kendi
    /// KDV'siyle çarpılır, oranı olmayan satır %20 alır.
    ///
    /// <paramref name="olusturmaZamani"/>: belge "oluşturma" zamanı
    /// (varsayılan: PDF üretim zamanı).
    /// </summary>
    public byte[] Generate(StokListePdfRequestDto req,
                           IReadOnlyDictionary<string, byte[]>? resimler = null,
                           IReadOnlyDictionary<string, decimal>? maliyetler = null,
                           int karYuzde = 0,
                           IReadOnlyDictionary<string, decimal>? kdvOranlari = null,
                           DateTime? olusturmaZamani = null)
    {
        var logoPath = FirmaLogoYolu();

        // Geçerli (non-empty) resim sözlüğünü ön-filtrele — satır döngüsünde
        // her seferinde deneme.
        Dictionary<string, byte[]>? gecerliResimler = null;
        if (resimler != null && resimler.Count > 0)
        {
            // Lookups ignore case, so a picture sent under "ab12" still matches a row coded
            // "AB12". Row codes are trimmed before lookup, but the keys here are not.
            gecerliResimler = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var (kod, ham) in resimler)
            {
                if (ham == null || ham.Length == 0) continue;
                try
                {
                    // The picture is flattened onto white before it is stored, because a
                    // transparent PNG area would otherwise print as black. The flattened bytes,
                    // not the raw ones, are what the table later draws.
                    var beyazli = AlfayiBeyazaYassilastir(ham); // PNG alfa → şeffaflık siyaha dönmesin
                    // Decoding once here means a broken picture is dropped from the dictionary and
                    // its row prints an empty cell, instead of the whole PDF failing during
                    // layout.
                    Image.FromBinaryData(beyazli);             // bozuk görseli burada yakala
                    gecerliResimler[kod] = beyazli;
                }
                catch
                {
                    // Bozuk/okunmayan resim — satırda resim olmadan bas.
                }
            }
        }

        // Picture mode turns on only when at least one picture survives validation. If every image
        // is empty or broken, the picture column is left out entirely.
        bool resimliMod = gecerliResimler != null && gecerliResimler.Count > 0;
        // An empty cost dictionary still turns on cost mode. Then every row shows "—" but the
        // column, the heading and the VAT note still appear.
        bool maliyetliMod = maliyetler != null;
        // Satış fiyatı: maliyet × (1 + %kar). karYuzde 0 veya maliyet yoksa düz maliyet.
        bool karMod = maliyetliMod && karYuzde > 0;
        // The multiplier is computed even when karMod is off; with karYuzde 0 it is 1 and leaves
        // the cost unchanged. A negative karYuzde is not caught here, so −10 gives 0.9 and lowers
        // the shown value.
        decimal karCarpani = 1m + karYuzde / 100m;
        // KDVli satış fiyatı: maliyet × (1+%kar) × (1+%kdv). kdvOranlari varsa aktif.
        bool kdvDahilMod = maliyetliMod && kdvOranlari != null;

        // ——— Sıralama: Miktar DESC → Stok Adı ASC → Stok Kodu ASC ———
        // En çok miktarlı ürünler başta.
        // Stok Adı aynı ise deterministik tie-breaker olarak Stok Kodu (Case-insensitive).
        var siraliSatirlar = req.Satirlar
            .OrderByDescending(s => s.Miktar)
            .ThenBy(s => s.Isim ?? "", System.StringComparer.Create(Tr, ignoreCase: true))
            .ThenBy(s => s.Kod ?? "", System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The count comes from the request's rows, which is the same number as the sorted list.
        // The search text is trimmed only for display.
        var altBilgi = string.IsNullOrWhiteSpace(req.Arama)
            ? $"{req.Satirlar.Count} ürün"
            : $"\"{req.Arama.Trim()}\" araması  •  {req.Satirlar.Count} ürün";

        // The timestamp uses the server's local clock when no time is passed in; the caller
        // supplies a time to control it.
        var olusturma = (olusturmaZamani ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm", Tr);

        var kdvIbaresi = kdvDahilMod ? "Fiyatlara KDV dahildir." : "Fiyatlara KDV dahil değildir.";

        var doc = Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.MarginHorizontal(1f, Unit.Centimetre);
                page.MarginVertical(0.7f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));

                // ——— Footer: sol = tarih, orta = KDV ibaresi, sağ = sayfa no ———
                page.Footer().Row(row =>
                {
                    row.RelativeItem(1).Text($"Oluşturma: {olusturma}")
                       .FontSize(7).FontColor("#888888");
                    // The footer has a centered VAT note only when the cost column exists. The
                    // date and page-number items keep weight 1 either way, so without the note
                    // they split the row in half.
                    if (maliyetliMod)
                    {
                        // KDV dahil/hariç ibaresi — yalnız maliyet/fiyat sütunu varken
                        row.RelativeItem(2).AlignCenter().Text(kdvIbaresi)
                           .FontSize(7.5f).Bold().FontColor("#374151");
                    }
                    row.RelativeItem(1).AlignRight().Text(t =>
                    {
                        t.DefaultTextStyle(x => x.FontSize(7).FontColor("#888888"));
                        t.Span("Sayfa ");
                        t.CurrentPageNumber();
                        t.Span(" / ");
                        t.TotalPages();
                    });
                });

                page.Content().Column(col =>
                {
                    // A logo file takes priority over the text title. The company title is shown
                    // only when there is no logo and the title is not blank.
                    if (logoPath != null)
                    {
                        col.Item().AlignCenter()
                           .GorselKutusu(150)
                           .GorselCiz(logoPath);
                    }
                    else if (!string.IsNullOrWhiteSpace(_s.Unvan))
                    {
                        col.Item().AlignCenter()
                           .Text(_s.Unvan.Trim())
                           .Bold().FontSize(20).FontColor("#1F9D3A");
                    }

                    // Rapor başlığı + filtre özeti
                    var baslik = karMod ? "STOK SATIŞ LİSTESİ"
                               : maliyetliMod ? "STOK MALİYET LİSTESİ"
                               : "STOK LİSTESİ";
                    col.Item().PaddingTop(6).AlignCenter().Text(baslik).Bold().FontSize(16);
                    col.Item().PaddingTop(2).AlignCenter().Text(altBilgi).FontSize(9)
                       .FontColor("#374151");

                    // This empty item only adds a 10 pt gap between the summary and the table.
                    col.Item().PaddingTop(10);
                    col.Item().Table(tbl =>
                    {
                        tbl.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(0.6f); // #
                            if (resimliMod)
                                c.RelativeColumn(2.0f); // Resim
                            c.RelativeColumn(2.24f); // Stok Kodu
                            // The name column absorbs the width taken by the optional picture and
                            // cost columns, so the relative widths always total 12.8. With both
                            // modes on, the name gets 8.72 − 2.0 − 1.7 = 5.02.
                            var adGenislik = 8.72f - (resimliMod ? 2.0f : 0f)
                                                   - (maliyetliMod ? 1.7f : 0f);
                            c.RelativeColumn(adGenislik); // Stok Adı
                            c.RelativeColumn(1.54f); // Miktar
                            if (maliyetliMod)
                                c.RelativeColumn(1.7f); // Birim maliyet
                        });

                        // Satır hücresi: alt çizgi + iç boşluk; resimli modda dikey ortalı.
                        IContainer CellSatir(TableDescriptor tbl)
                        {
                            var c = tbl.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC").Padding(2);
                            return resimliMod ? c.AlignMiddle() : c;
                        }

                        static void BaslikHucresi(IContainer cell, string txt, PdfTabloStilleri.HdrHiza hiza)
                        {
                            PdfTabloStilleri.BaslikHucresi(cell, txt, hiza, 8f, "#F5F5F5", "#000000", 3f);
                        }

                        // Header cells must be added in the same order and under the same mode
                        // conditions as the column definitions, or the captions shift onto the
                        // wrong columns.
                        tbl.Header(header =>
                        {
                            BaslikHucresi(header.Cell(), "#",
                                PdfTabloStilleri.HdrHiza.Orta);
                            if (resimliMod)
                                BaslikHucresi(header.Cell(), "Resim",
                                    PdfTabloStilleri.HdrHiza.Orta);
                            BaslikHucresi(header.Cell(), "Stok Kodu",
                                PdfTabloStilleri.HdrHiza.Sol);
                            BaslikHucresi(header.Cell(), "Stok Adı",
                                PdfTabloStilleri.HdrHiza.Sol);
                            BaslikHucresi(header.Cell(), "Miktar",
                                PdfTabloStilleri.HdrHiza.Sag);
                            if (maliyetliMod)
                                BaslikHucresi(header.Cell(),
                                    karMod ? "Birim Fiyat" : "Birim Maliyet",
                                    PdfTabloStilleri.HdrHiza.Sag);
                        });

                        // The row number follows the sorted order, not the order of the request,
                        // and starts at 1.
                        int i = 1;
                        foreach (var s in siraliSatirlar)
                        {
                            CellSatir(tbl).AlignCenter().Text(
                                (i++).ToString()).FontSize(8);

                            // Resim kolonu (kod bulunduysa gerçek resim, bulunmadıysa boş)
                            if (resimliMod)
                            {
                                // The picture cell is built directly instead of through CellSatir,
                                // so it can be centered horizontally as well.
                                var hucre = tbl.Cell().BorderBottom(0.5f).BorderColor("#CCCCCC")
                                    .Padding(2).AlignCenter().AlignMiddle();
                                if (!string.IsNullOrWhiteSpace(s.Kod) &&
                                    gecerliResimler!.TryGetValue(s.Kod.Trim(), out var raw))
                                {
                                    // Aspect korunur, 50 pt yükseklik.
                                    hucre.Height(50).Image(raw).FitArea();
                                }
                                else
                                {
                                    // Rows without a picture still need a cell here, so the
                                    // following cells stay in their own columns.
                                    hucre.Text("");
                                }
                            }

                            CellSatir(tbl).Text(s.Kod ?? "").FontSize(8);
                            CellSatir(tbl).Text(s.Isim ?? "").FontSize(8);
                            // The unit is joined after the quantity only when it is not blank, for
                            // example "12 adet".
                            var birimEk = string.IsNullOrWhiteSpace(s.Birim) ? "" : " " + s.Birim.Trim();
                            CellSatir(tbl).AlignRight().Text(FormatMiktar(s.Miktar) + birimEk)
                                .Bold().FontSize(8).FontColor("#1F9D3A");

                            if (maliyetliMod)
                            {
                                var kod = s.Kod?.Trim();
                                decimal? deger = null;
                                // Costs of zero or below are treated the same as a missing entry
                                // and print "—", so no 0,00 price is ever shown.
                                if (!string.IsNullOrWhiteSpace(kod)
                                    && maliyetler!.TryGetValue(kod, out var m)
                                    && m > 0)
                                {
                                    deger = m;
                                }
                                // Kar modu → satış fiyatı = maliyet × (1 + %kar)
                                if (deger.HasValue)
                                    deger = deger.Value * karCarpani;
                                // KDV dahil mod → × (1 + %kdv). Birden çok oran varsa
                                // her satır kendi oranıyla; oranı yoksa %20.
                                if (deger.HasValue && kdvDahilMod)
                                {
                                    // A row whose code has no entry in kdvOranlari falls back to
                                    // 20 percent; a stored rate of 0 is used as given, so
                                    // zero-rated items stay unchanged. Example: 100 × 1.25 kar ×
                                    // 1.20 gives 150,00.
                                    decimal oran = kod != null
                                        && kdvOranlari!.TryGetValue(kod, out var k)
                                        ? k : 20m;
                                    deger = deger.Value * (1m + oran / 100m);
                                }
                                // The value is formatted with two decimals and Turkish separators,
                                // for example 1234.5 becomes "1.234,50".
                                CellSatir(tbl).AlignRight()
                                    .Text(deger is null ? "—"
                                          : deger.Value.ToString("#,##0.00", Tr))
                                    .Bold().FontSize(8)
                                    .FontColor(deger is null ? "#9CA3AF" : "#111827");
                            }
                        }
                    });
                });
            });
        }).WithSettings(new DocumentSettings { ImageRasterDpi = 1440 });

        // The finished document is rendered to bytes through the shared helper.
        return PdfUretimi.SiraliPdfUret(doc);
    }

    /// <summary>
    /// decimal → "1.234,567" ya da tam sayı için "1.234". Binlik ayırıcı Türkçe.
    /// </summary>
    private static string FormatMiktar(decimal m)
    {
        // Tam sayı gibi görünüyorsa (Floor == Value) ondalık göstermeyelim
        if (m == Math.Floor(m))
            return m.ToString("#,##0", Tr);
        // En çok 3 ondalık, sondaki sıfırlar yazılmaz
        return m.ToString("#,##0.###", Tr);
    }
}
