using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace IsYeriApi.Application.Services;

/// <summary>Ortak PDF tablo hücre stilleri: başlık, standart, tek satıra kırpılan ve toplam hücreleri.</summary>
public static class PdfTabloStilleri
{
    public enum HdrHiza { Yok, Sol, Orta, Sag }   // BaslikHucresi satır-hizalama seçimi
    public const string HeaderBg = "#E8E8E8", ToplamBg = "#F0F0F0", CizgiKoyu = "#333333", CizgiAcik = "#CCCCCC";

    /// <summary>Ortak tablo başlık hücresi: zemin, .5 kenarlık, padding; hizalama ve isteğe bağlı
    /// font boyutu, kalın yazı.</summary>
    public static void BaslikHucresi(IContainer cell, string txt, HdrHiza hizala = HdrHiza.Orta,
        float? yaziPt = null, string bg = HeaderBg, string kenarlik = "#888888", float pad = 3f)
    {
        // Zemin ve kenarlık padding'den önce uygulanır ki hücrenin tamamını kaplasın; padding
        // yalnız metni içeri iter.
        var k = cell.Background(bg).Border(.5f).BorderColor(kenarlik).Padding(pad);
        // Yok seçilirse hizalama eklenmez ve QuestPDF'in varsayılan yerleşimi geçerli olur.
        IContainer ayarli = hizala switch { HdrHiza.Sag => k.AlignRight(), HdrHiza.Sol => k.AlignLeft(), HdrHiza.Orta => k.AlignCenter(), _ => k };
        var yz = ayarli.Text(txt).Bold();
        // Boyut verilmezse belge ya da sayfa düzeyindeki varsayılan yazı boyutu kullanılır.
        if (yaziPt.HasValue) yz.FontSize(yaziPt.Value);
    }

    /// <summary>Tablo başlık hücresi: 8pt bold, #E8E8E8 zemin, #888 .5 kenarlık, 3pt padding;
    /// right=true sağa, aksi halde sola hizalı.</summary>
    public static void Hdr(TableCellDescriptor h, string txt, bool right = false)
        => BaslikHucresi(h.Cell(), txt, right ? HdrHiza.Sag : HdrHiza.Sol, 8f);

    /// <summary>Standart hücre. right=true sağa hizalama (sayı); baseSize isteğe bağlı.</summary>
    public static void Cell(TableDescriptor t, string txt, bool right = false, float? baseSize = null)
    {
        var k = t.Cell().Border(.5f).BorderColor(CizgiAcik).PaddingVertical(2f).PaddingHorizontal(3f);
        var td = (right ? k.AlignRight() : k.AlignLeft()).Text(txt);
        if (baseSize.HasValue) td.FontSize(baseSize.Value);
    }

    /// <summary>Tek satıra kırpılan hücre: taşan metin üç nokta olmadan kesilir.</summary>
    public static void CellClamp(TableDescriptor t, string txt, float? baseSize = null)
    {
        var yz = t.Cell().Border(.5f).BorderColor(CizgiAcik).PaddingVertical(2f).PaddingHorizontal(3f).Text(txt);
        if (baseSize.HasValue) yz.FontSize(baseSize.Value);
        // Boş bir üç nokta dizgesi verilerek kırpılan metnin sonuna işaret eklenmez.
        yz.ClampLines(1, "");                                    // üç noktasız kes
    }

    /// <summary>Toplam hücresi: zemin + üst kenarlık, sağa hizalı kalın; columnSpan > 1 ise birleşik.</summary>
    public static void ToplamHucre(TableDescriptor t, string txt, int columnSpan = 1, float? baseSize = null)
    {
        var k = t.Cell();
        // ColumnSpan yalnız 1'den büyükken uygulanır; 0 ya da negatif değer tek sütunluk hücre
        // gibi davranır.
        if (columnSpan > 1) k = k.ColumnSpan((uint)columnSpan);
        // Üstteki koyu 1 pt çizgi, toplam satırını 0,5 pt açık renkli veri hücrelerinden ayırır.
        var yz = k.Background(ToplamBg).BorderTop(1f).BorderColor(CizgiKoyu)
                  .PaddingVertical(3f).PaddingHorizontal(3f).AlignRight().Text(txt).Bold();
        if (baseSize.HasValue) yz.FontSize(baseSize.Value);
    }
}
