// Stands in for QuestPDF (not served by the package registry here): the fluent calls on a
// container. Each call puts an element into the slot and returns the element's own slot.
using QuestPDF.Infrastructure;
using QuestPDF.Yerlesim;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    private static IContainer Dolgu(IContainer c, float sol, float ust, float sag, float alt, Unit birim)
        => Kap.Koy(c, new Dolgu
        {
            Sol = Birimler.Nokta(sol, birim), Ust = Birimler.Nokta(ust, birim),
            Sag = Birimler.Nokta(sag, birim), Alt = Birimler.Nokta(alt, birim),
        });

    public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, value, value, value, value, unit);
    public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, value, 0, value, 0, unit);
    public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, 0, value, 0, value, unit);
    public static IContainer PaddingLeft(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, value, 0, 0, 0, unit);
    public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, 0, value, 0, 0, unit);
    public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, 0, 0, value, 0, unit);
    public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Dolgu(c, 0, 0, 0, value, unit);

    /// <summary>Art arda kenar çağrıları aynı kenar öğesini değiştirir.</summary>
    private static IContainer Kenar(IContainer c, float? sol, float? ust, float? sag, float? alt)
    {
        var k = c is Kenar { Cocuk: null } mevcut ? mevcut : Kap.Koy(c, new Kenar());
        k.Sol = sol ?? k.Sol;
        k.Ust = ust ?? k.Ust;
        k.Sag = sag ?? k.Sag;
        k.Alt = alt ?? k.Alt;
        return k;
    }

    public static IContainer Border(this IContainer c, float value) => Kenar(c, value, value, value, value);
    public static IContainer BorderTop(this IContainer c, float value) => Kenar(c, null, value, null, null);
    public static IContainer BorderBottom(this IContainer c, float value) => Kenar(c, null, null, null, value);
    public static IContainer BorderLeft(this IContainer c, float value) => Kenar(c, value, null, null, null);

    public static IContainer BorderColor(this IContainer c, string color)
    {
        // This stub throws unless the slot is already a border element; QuestPDF adds a border
        // instead.
        var k = c as Kenar ?? throw new InvalidOperationException("BorderColor, bir kenar çağrısının ardından gelmeli.");
        k.Renk = color;
        return k;
    }

    public static IContainer Background(this IContainer c, string color) => Kap.Koy(c, new Zemin { Renk = color });

    private static IContainer Hizala(IContainer c, Yatay? y, Dikey? d) => Kap.Koy(c, new Hiza { Y = y, D = d });
    public static IContainer AlignLeft(this IContainer c) => Hizala(c, Yatay.Sol, null);
    public static IContainer AlignCenter(this IContainer c) => Hizala(c, Yatay.Orta, null);
    public static IContainer AlignRight(this IContainer c) => Hizala(c, Yatay.Sag, null);
    public static IContainer AlignTop(this IContainer c) => Hizala(c, null, Dikey.Ust);
    public static IContainer AlignMiddle(this IContainer c) => Hizala(c, null, Dikey.Orta);
    public static IContainer AlignBottom(this IContainer c) => Hizala(c, null, Dikey.Alt);

    public static IContainer Width(this IContainer c, float value) => Kap.Koy(c, new Genislik { Deger = value });
    public static IContainer Height(this IContainer c, float value) => Kap.Koy(c, new Yukseklik { Deger = value });
    public static IContainer MaxHeight(this IContainer c, float value) => Kap.Koy(c, new Yukseklik { Deger = value, Tavan = true });
    public static IContainer ShowEntire(this IContainer c) => Kap.Koy(c, new Butun());
    public static void PageBreak(this IContainer c) => Kap.Koy(c, new SayfaSonu());

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Kap.Koy(c, d.Sutun);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Kap.Koy(c, d.Satir);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Kap.Koy(c, d.Tablo);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var d = new TextDescriptor();
        Kap.Koy(c, d.Metin);
        return d.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        Kap.Koy(c, d.Metin);
    }

    public static ImageDescriptor Image(this IContainer c, Image image) => new(Kap.Koy(c, new GorselOge { Resim = image }));
    public static ImageDescriptor Image(this IContainer c, byte[] imageData) => c.Image(Infrastructure.Image.FromBinaryData(imageData));
    public static ImageDescriptor Image(this IContainer c, string filePath) => c.Image(Infrastructure.Image.FromFile(filePath));

    public static SvgImageDescriptor Svg(this IContainer c, SvgImage image) => new(Kap.Koy(c, new GorselOge { Svg = image }));
    public static SvgImageDescriptor Svg(this IContainer c, string filePath) => c.Svg(SvgImage.FromFile(filePath));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness)
        => new(Kap.Koy(c, new YatayCizgi { Kalinlik = thickness }));

    public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint columns)
    {
        ((TabloHucresi)c).Yayilim = (int)columns;
        return c;
    }
}
