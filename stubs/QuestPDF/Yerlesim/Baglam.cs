// Stands in for QuestPDF (not served by the package registry here): what a layout pass carries —
// the page numbers, the page's text style, text measuring and, while drawing, the PDFsharp page.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Yerlesim;

internal sealed class Baglam
{
    internal readonly XGraphics Olcum;
    internal readonly DocumentSettings Ayarlar;
    internal Tuval? Tuval;
    internal int SayfaNo;
    internal int? ToplamSayfa;
    internal TextStyle SayfaStili = TextStyle.Default;
    private readonly Dictionary<(float, bool, bool), XFont> _fontlar = new();
    private readonly Dictionary<(string, XFont), float> _genislikler = new();

    internal Baglam(XGraphics olcum, DocumentSettings ayarlar)
    {
        Olcum = olcum;
        Ayarlar = ayarlar;
    }

    internal XFont Font(float boyut, bool kalin, bool italik)
    {
        if (_fontlar.TryGetValue((boyut, kalin, italik), out var f)) return f;
        DejaVu.Kur();
        var stil = (kalin, italik) switch
        {
            (true, true) => XFontStyleEx.BoldItalic,
            (true, false) => XFontStyleEx.Bold,
            (false, true) => XFontStyleEx.Italic,
            _ => XFontStyleEx.Regular,
        };
        // Unicode kodlamayla gömülen yazı tipi Türkçe harfleri de taşır ve metin geri okunabilir.
        f = new XFont(DejaVu.Aile, boyut, stil, new XPdfFontOptions(PdfFontEncoding.Unicode));
        return _fontlar[(boyut, kalin, italik)] = f;
    }

    internal float Olc(string yazi, XFont font, float harfAraligi = 0)
    {
        if (yazi.Length == 0) return 0;
        if (!_genislikler.TryGetValue((yazi, font), out var w))
            _genislikler[(yazi, font)] = w = (float)Olcum.MeasureString(yazi, font).Width;
        return w + harfAraligi * (float)font.Size * yazi.Length;
    }
}

/// <summary>Bir PDF sayfasına çizim.</summary>
internal sealed class Tuval
{
    internal readonly XGraphics G;
    private readonly Dictionary<(Image, int), XImage> _resimler;

    internal Tuval(XGraphics g, Dictionary<(Image, int), XImage> resimler)
    {
        G = g;
        _resimler = resimler;
    }

    internal static XColor? Renk(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var h = metin.Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        if (h.Length == 6) v |= 0xFF000000;
        else if (h.Length != 8) return null;
        var a = (int)(v >> 24);
        return a == 0 ? null : XColor.FromArgb(a, (int)(v >> 16) & 0xFF, (int)(v >> 8) & 0xFF, (int)v & 0xFF);
    }

    internal void Dikdortgen(float x, float y, float en, float boy, string renk)
    {
        if (en <= 0 || boy <= 0 || Renk(renk) is not { } r) return;
        G.DrawRectangle(new XSolidBrush(r), x, y, en, boy);
    }

    internal void Yazi(string yazi, XFont font, string renk, float x, float taban, float harfAraligi)
    {
        if (yazi.Length == 0 || Renk(renk) is not { } r) return;
        var firca = new XSolidBrush(r);
        if (harfAraligi == 0)
        {
            G.DrawString(yazi, font, firca, x, taban, XStringFormats.BaseLineLeft);
            return;
        }
        foreach (var harf in yazi)
        {
            var s = harf.ToString();
            G.DrawString(s, font, firca, x, taban, XStringFormats.BaseLineLeft);
            x += (float)G.MeasureString(s, font).Width + harfAraligi * (float)font.Size;
        }
    }

    /// <summary>Görseli, basılacağı genişlikte <paramref name="dpi"/>'dan fazla ayrıntı taşımayacak
    /// biçimde çizer; aynı görsel belgede bir kez gömülür.</summary>
    internal void Resim(Image resim, float x, float y, float en, float boy, int dpi)
    {
        var hedef = dpi <= 0 ? resim.GenislikPx : Math.Max(1, (int)Math.Ceiling(en / 72f * dpi));
        var px = Math.Min(resim.GenislikPx, hedef);
        if (!_resimler.TryGetValue((resim, px), out var xi))
            _resimler[(resim, px)] = xi = XImage.FromStream(new MemoryStream(resim.Veri(px)));
        G.DrawImage(xi, x, y, en, boy);
    }
}

/// <summary>Makinedeki DejaVu yazı tipleri; her aile adı DejaVu Sans Condensed'a çözülür (belgelerin
/// sütun ölçüleri Arial genişliğine göre hesaplanır, en yakını dar kesimdir). Dar kesim yoksa
/// DejaVu Sans, eğik/kalın dosyası yoksa düz ya da kalın yazı tipinden benzetilir.</summary>
internal sealed class DejaVu : IFontResolver
{
    internal const string Aile = "DejaVu Sans";
    private const string Klasor = "/usr/share/fonts/truetype/dejavu";
    private static readonly object Kilit = new();

    internal static void Kur()
    {
        lock (Kilit)
            GlobalFontSettings.FontResolver ??= new DejaVu();
    }

    private static bool Var(string ad) => File.Exists(Path.Combine(Klasor, ad + ".ttf"));

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var kok = Var("DejaVuSansCondensed") ? "DejaVuSansCondensed" : "DejaVuSans";
        var ad = kok + (bold, italic) switch
        {
            (true, true) => "-BoldOblique",
            (true, false) => "-Bold",
            (false, true) => "-Oblique",
            _ => "",
        };
        if (Var(ad)) return new FontResolverInfo(ad);
        var kalinVar = bold && Var(kok + "-Bold");
        return new FontResolverInfo(kalinVar ? kok + "-Bold" : kok, bold && !kalinVar, italic);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Klasor, faceName + ".ttf"));
}
