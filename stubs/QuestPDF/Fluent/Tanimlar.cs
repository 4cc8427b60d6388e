// Stands in for QuestPDF (not served by the package registry here): the descriptors handed to
// the callers' lambdas for columns, rows, tables, text, images and lines.
using QuestPDF.Infrastructure;
using QuestPDF.Yerlesim;

namespace QuestPDF.Fluent;

public class ColumnDescriptor
{
    internal readonly Sutun Sutun = new();

    public IContainer Item()
    {
        var kap = new Kap();
        Sutun.Ogeler.Add(kap);
        return kap;
    }
}

public class RowDescriptor
{
    internal readonly Satir Satir = new();

    public IContainer RelativeItem(float size = 1) => Ekle(false, size);
    public IContainer ConstantItem(float size) => Ekle(true, size);

    private Kap Ekle(bool sabit, float deger)
    {
        var kap = new Kap();
        Satir.Ogeler.Add((sabit, deger, kap));
        return kap;
    }
}

public class TableDescriptor
{
    internal readonly Tablo Tablo = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(Tablo));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Tablo.Baslik));

    public ITableCellContainer Cell()
    {
        var hucre = new TabloHucresi();
        Tablo.Govde.Add(hucre);
        return hucre;
    }
}

public class TableColumnsDefinitionDescriptor
{
    private readonly Tablo _tablo;
    internal TableColumnsDefinitionDescriptor(Tablo tablo) => _tablo = tablo;

    public void ConstantColumn(float width) => _tablo.Sutunlar.Add((true, width));
    public void RelativeColumn(float width = 1) => _tablo.Sutunlar.Add((false, width));
}

public class TableCellDescriptor
{
    private readonly List<TabloHucresi> _hucreler;
    internal TableCellDescriptor(List<TabloHucresi> hucreler) => _hucreler = hucreler;

    public ITableCellContainer Cell()
    {
        var hucre = new TabloHucresi();
        _hucreler.Add(hucre);
        return hucre;
    }
}

public class TextDescriptor
{
    internal readonly Metin Metin = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Metin.Varsayilan = style(Metin.Varsayilan ?? TextStyle.Default);
    public TextSpanDescriptor Span(string? text) => Ekle(ParcaTuru.Yazi, text ?? "");
    public TextSpanDescriptor CurrentPageNumber() => Ekle(ParcaTuru.SayfaNo, "");
    public TextSpanDescriptor TotalPages() => Ekle(ParcaTuru.ToplamSayfa, "");

    private TextSpanDescriptor Ekle(ParcaTuru tur, string yazi)
    {
        var parca = new Parca { Tur = tur, Yazi = yazi };
        Metin.Parcalar.Add(parca);
        return new TextSpanDescriptor(Metin, parca);
    }
}

/// <summary>Bir metin parçasının biçimi; her yöntem parçayı değiştirip aynı tanımı döner.</summary>
public class TextSpanDescriptor
{
    private readonly Metin _metin;
    private readonly Parca _parca;

    internal TextSpanDescriptor(Metin metin, Parca parca)
    {
        _metin = metin;
        _parca = parca;
    }

    private TextSpanDescriptor Degistir(Func<TextStyle, TextStyle> f)
    {
        _parca.Stil = f(_parca.Stil);
        return this;
    }

    public TextSpanDescriptor FontSize(float value) => Degistir(s => s with { Boyut = value });
    public TextSpanDescriptor FontColor(string color) => Degistir(s => s with { Renk = color });
    public TextSpanDescriptor Bold() => Degistir(s => s with { Kalin = true });
    /// <summary>
    /// SemiBold prints as Bold here; QuestPDF uses a separate semi-bold weight.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor Italic() => Degistir(s => s with { Italik = true });
    public TextSpanDescriptor Underline() => Degistir(s => s with { AltCizgi = true });
    public TextSpanDescriptor Strikethrough() => Degistir(s => s with { UstCizgi = true });
    public TextSpanDescriptor LineHeight(float factor) => Degistir(s => s with { SatirYuksekligi = factor });
    public TextSpanDescriptor LetterSpacing(float value) => Degistir(s => s with { HarfAraligi = value });

    /// <summary>Metin bloğunu en çok <paramref name="maxLines"/> satırla sınırlar; kesilen son satıra
    /// <paramref name="ellipsis"/> eklenir.</summary>
    public TextSpanDescriptor ClampLines(int maxLines, string ellipsis = "…")
    {
        _metin.AzamiSatir = maxLines;
        _metin.UcNokta = ellipsis;
        return this;
    }
}

public class ImageDescriptor
{
    private readonly GorselOge _oge;
    internal ImageDescriptor(GorselOge oge) => _oge = oge;

    public ImageDescriptor FitArea()
    {
        _oge.AlanaSigdir = true;
        return this;
    }
}

public class SvgImageDescriptor
{
    private readonly GorselOge _oge;
    internal SvgImageDescriptor(GorselOge oge) => _oge = oge;

    public SvgImageDescriptor FitArea()
    {
        _oge.AlanaSigdir = true;
        return this;
    }
}

public class LineDescriptor
{
    private readonly YatayCizgi _cizgi;
    internal LineDescriptor(YatayCizgi cizgi) => _cizgi = cizgi;

    public LineDescriptor LineColor(string color)
    {
        _cizgi.Renk = color;
        return this;
    }
}
