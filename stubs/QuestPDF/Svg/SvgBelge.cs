// Stands in for QuestPDF (not served by the package registry here): SVG drawings parsed and
// drawn as vectors on the PDF page (paths, basic shapes, groups, use, transforms, class styles,
// embedded raster images and plain text). A gradient is painted with its first stop colour.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Yerlesim;

namespace QuestPDF.Svg;

internal sealed partial class SvgBelge
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly XElement _kok;
    private readonly Dictionary<string, XElement> _kimlikler = new();
    private readonly List<(string Secici, Dictionary<string, string> Ozellik)> _kurallar = new();
    private readonly float _vx, _vy, _vw, _vh;

    /// <summary>Çizimin kendi ölçüsü (en/boy oranı için).</summary>
    internal float En { get; }
    internal float Boy { get; }

    private SvgBelge(XElement kok)
    {
        _kok = kok;
        foreach (var e in kok.DescendantsAndSelf())
        {
            if ((string?)e.Attribute("id") is { Length: > 0 } id) _kimlikler.TryAdd(id, e);
            if (e.Name.LocalName == "style") StilAyristir(e.Value);
            // Yol verisi burada bir kez çözülür ki bozuk çizim açılışta reddedilsin.
            if (e.Name.LocalName == "path") Yol((string?)e.Attribute("d") ?? "");
        }
        var vb = Sayilar((string?)kok.Attribute("viewBox"));
        var en = Uzunluk((string?)kok.Attribute("width"));
        var boy = Uzunluk((string?)kok.Attribute("height"));
        if (vb.Count == 4 && vb[2] > 0 && vb[3] > 0)
        {
            (_vx, _vy, _vw, _vh) = (vb[0], vb[1], vb[2], vb[3]);
            En = en ?? _vw;
            Boy = boy ?? _vh;
        }
        else if (en is > 0 && boy is > 0)
        {
            (_vw, _vh) = (en.Value, boy.Value);
            (En, Boy) = (en.Value, boy.Value);
        }
        else throw new FormatException("SVG'nin ölçüsü yok (viewBox ya da width/height).");
        if (!(En > 0 && Boy > 0)) throw new FormatException("SVG'nin ölçüsü geçersiz.");
    }

    internal static SvgBelge Ayristir(string metin)
    {
        var ayar = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var okuyucu = XmlReader.Create(new StringReader(metin), ayar);
        var kok = XDocument.Load(okuyucu).Root;
        if (kok is null || kok.Name.LocalName != "svg") throw new FormatException("Kök öğe <svg> değil.");
        return new SvgBelge(kok);
    }

    /// <summary>Çizimi (x, y, en, boy) kutusuna, oranını koruyup ortalayarak çizer.</summary>
    internal void Ciz(XGraphics g, float x, float y, float en, float boy)
    {
        var s = Math.Min(en / _vw, boy / _vh);
        var durum = g.Save();
        g.TranslateTransform(x + (en - _vw * s) / 2, y + (boy - _vh * s) / 2);
        g.ScaleTransform(s);
        g.TranslateTransform(-_vx, -_vy);
        g.IntersectClip(new XRect(_vx, _vy, _vw, _vh));
        Cocuklar(g, _kok, Stil.Kok, 0);
        g.Restore(durum);
    }

    private sealed record Stil(string Dolgu, string Cizgi, float CizgiKalinligi, float Saydamlik, float DolguSaydamlik,
        float CizgiSaydamlik, bool CiftTek, string Renk, float YaziBoyu, string YaziHizasi, bool Kalin, string Birlesim, string Uc)
    {
        internal static readonly Stil Kok = new("black", "none", 1, 1, 1, 1, false, "black", 16, "start", false, "miter", "butt");
    }

    private void Cocuklar(XGraphics g, XElement e, Stil stil, int derinlik)
    {
        foreach (var c in e.Elements()) Oge(g, c, stil, derinlik);
    }

    private void Oge(XGraphics g, XElement e, Stil ust, int derinlik)
    {
        if (derinlik > 64) return;
        var ad = e.Name.LocalName;
        // These elements are never drawn. As a result, clip-path and mask attributes have no
        // effect here, and a pattern fill paints nothing or only its fallback colour. QuestPDF's
        // Skia-based renderer applies clip paths, masks and patterns.
        if (ad is "defs" or "symbol" or "clipPath" or "mask" or "linearGradient" or "radialGradient" or "pattern"
            or "style" or "title" or "desc" or "metadata" or "marker" or "filter") return;
        var oz = Ozellikler(e);
        if (oz.GetValueOrDefault("display") == "none" || oz.GetValueOrDefault("visibility") == "hidden") return;
        var stil = StilCoz(ust, oz);
        var durum = g.Save();
        if (oz.TryGetValue("transform", out var donusum)) g.MultiplyTransform(Donusum(donusum), XMatrixOrder.Prepend);
        float A(string n, float v = 0) => Uzunluk((string?)e.Attribute(n)) ?? v;
        switch (ad)
        {
            case "g" or "a" or "switch":
                Cocuklar(g, e, stil, derinlik + 1);
                break;
            case "svg":
                g.TranslateTransform(A("x"), A("y"));
                Cocuklar(g, e, stil, derinlik + 1);
                break;
            case "use":
                var href = ((string?)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href"))?.Trim();
                if (href is { Length: > 1 } && href[0] == '#' && _kimlikler.TryGetValue(href[1..], out var hedef)
                    && !hedef.AncestorsAndSelf().Contains(e))
                {
                    g.TranslateTransform(A("x"), A("y"));
                    if (hedef.Name.LocalName == "symbol") Cocuklar(g, hedef, stil, derinlik + 1);
                    else Oge(g, hedef, stil, derinlik + 1);
                }
                break;
            case "path":
                Boya(g, Yol((string?)e.Attribute("d") ?? ""), stil);
                break;
            case "rect":
            {
                float w = A("width"), h = A("height");
                if (w <= 0 || h <= 0) break;
                var rx = Uzunluk((string?)e.Attribute("rx"));
                var ry = Uzunluk((string?)e.Attribute("ry")) ?? rx ?? 0;
                var yol = new XGraphicsPath();
                if ((rx ?? ry) > 0)
                    yol.AddRoundedRectangle(A("x"), A("y"), w, h, 2 * Math.Min(rx ?? ry, w / 2), 2 * Math.Min(ry, h / 2));
                else yol.AddRectangle(A("x"), A("y"), w, h);
                Boya(g, yol, stil);
                break;
            }
            case "circle" or "ellipse":
            {
                var r = A("r");
                float rx = ad == "circle" ? r : A("rx"), ry = ad == "circle" ? r : A("ry");
                if (rx <= 0 || ry <= 0) break;
                var yol = new XGraphicsPath();
                yol.AddEllipse(A("cx") - rx, A("cy") - ry, 2 * rx, 2 * ry);
                Boya(g, yol, stil);
                break;
            }
            case "line":
            {
                var yol = new XGraphicsPath();
                yol.AddLine(A("x1"), A("y1"), A("x2"), A("y2"));
                Boya(g, yol, stil with { Dolgu = "none" });
                break;
            }
            case "polyline" or "polygon":
            {
                var n = Sayilar((string?)e.Attribute("points"));
                if (n.Count < 4) break;
                var noktalar = Enumerable.Range(0, n.Count / 2).Select(i => new XPoint(n[2 * i], n[2 * i + 1])).ToArray();
                var yol = new XGraphicsPath();
                yol.AddLines(noktalar);
                if (ad == "polygon") yol.CloseFigure();
                Boya(g, yol, stil);
                break;
            }
            case "image":
                Resim(g, e, A("x"), A("y"), A("width"), A("height"));
                break;
            case "text":
                Yazi(g, e, stil, A("x"), A("y"));
                break;
        }
        g.Restore(durum);
    }

    private void Boya(XGraphics g, XGraphicsPath yol, Stil s)
    {
        yol.FillMode = s.CiftTek ? XFillMode.Alternate : XFillMode.Winding;
        var dolgu = Renk(s.Dolgu, s.Renk, s.Saydamlik * s.DolguSaydamlik);
        var cizgi = Renk(s.Cizgi, s.Renk, s.Saydamlik * s.CizgiSaydamlik);
        XPen? kalem = cizgi is { } c && s.CizgiKalinligi > 0
            ? new XPen(c, s.CizgiKalinligi)
            {
                LineJoin = s.Birlesim switch { "round" => XLineJoin.Round, "bevel" => XLineJoin.Bevel, _ => XLineJoin.Miter },
                LineCap = s.Uc switch { "round" => XLineCap.Round, "square" => XLineCap.Square, _ => XLineCap.Flat },
            }
            : null;
        if (dolgu is { } d && kalem is not null) g.DrawPath(kalem, new XSolidBrush(d), yol);
        else if (dolgu is { } d2) g.DrawPath(new XSolidBrush(d2), yol);
        else if (kalem is not null) g.DrawPath(kalem, yol);
    }

    private static void Resim(XGraphics g, XElement e, float x, float y, float en, float boy)
    {
        var href = ((string?)e.Attributes().FirstOrDefault(a => a.Name.LocalName == "href"))?.Trim() ?? "";
        var virgul = href.IndexOf(',');
        if (!href.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) || virgul < 0) return;
        var resim = Infrastructure.Image.FromBinaryData(Convert.FromBase64String(href[(virgul + 1)..]));
        using var xi = XImage.FromStream(new MemoryStream(resim.Veri(int.MaxValue)));
        float iw = resim.GenislikPx, ih = resim.YukseklikPx;
        if (en <= 0) en = iw;
        if (boy <= 0) boy = ih;
        var s = Math.Min(en / iw, boy / ih);
        g.DrawImage(xi, x + (en - iw * s) / 2, y + (boy - ih * s) / 2, iw * s, ih * s);
    }

    private static void Yazi(XGraphics g, XElement e, Stil s, float x, float y)
    {
        var metin = string.Join("", e.DescendantNodes().OfType<XText>().Select(t => t.Value)).Trim();
        if (metin.Length == 0 || Renk(s.Dolgu, s.Renk, s.Saydamlik * s.DolguSaydamlik) is not { } renk) return;
        DejaVu.Kur();
        var font = new XFont(DejaVu.Aile, s.YaziBoyu, s.Kalin ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));
        var en = g.MeasureString(metin, font).Width;
        var dx = s.YaziHizasi switch { "middle" => -en / 2, "end" => -en, _ => 0 };
        g.DrawString(metin, font, new XSolidBrush(renk), x + dx, y, XStringFormats.BaseLineLeft);
    }

    // ---- stil ----

    private Dictionary<string, string> Ozellikler(XElement e)
    {
        var oz = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in e.Attributes())
            if (a.Name.NamespaceName.Length == 0) oz[a.Name.LocalName] = a.Value.Trim();
        var siniflar = ((string?)e.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var id = (string?)e.Attribute("id");
        foreach (var (secici, kural) in _kurallar)
        {
            var uyar = secici == e.Name.LocalName || secici == "*"
                || (secici.StartsWith('.') && siniflar.Contains(secici[1..]))
                || (secici.StartsWith('#') && secici[1..] == id);
            if (uyar) foreach (var (k, v) in kural) oz[k] = v;
        }
        if ((string?)e.Attribute("style") is { } stil) foreach (var (k, v) in Bildirimler(stil)) oz[k] = v;
        return oz;
    }

    private void StilAyristir(string css)
    {
        css = Regex.Replace(css, @"/\*.*?\*/", "", RegexOptions.Singleline);
        foreach (Match m in Regex.Matches(css, @"([^{}]+)\{([^}]*)\}"))
        {
            var bildirim = Bildirimler(m.Groups[2].Value);
            foreach (var secici in m.Groups[1].Value.Split(','))
                if (secici.Trim() is { Length: > 0 } s) _kurallar.Add((s, bildirim));
        }
    }

    private static Dictionary<string, string> Bildirimler(string metin)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parca in metin.Split(';'))
        {
            var i = parca.IndexOf(':');
            if (i > 0) d[parca[..i].Trim()] = parca[(i + 1)..].Trim();
        }
        return d;
    }

    private Stil StilCoz(Stil u, Dictionary<string, string> oz)
    {
        string? D(string n) => oz.TryGetValue(n, out var v) && v != "inherit" ? v : null;
        float O(string n) => D(n) is { } v && float.TryParse(v.TrimEnd('%'), NumberStyles.Float, Inv, out var f)
            ? Math.Clamp(v.EndsWith('%') ? f / 100 : f, 0, 1) : 1;
        var renk = D("color") ?? u.Renk;
        return new Stil(
            Boya(D("fill")) ?? u.Dolgu,
            Boya(D("stroke")) ?? u.Cizgi,
            Uzunluk(D("stroke-width")) ?? u.CizgiKalinligi,
            u.Saydamlik * O("opacity"),
            D("fill-opacity") is null ? u.DolguSaydamlik : O("fill-opacity"),
            D("stroke-opacity") is null ? u.CizgiSaydamlik : O("stroke-opacity"),
            D("fill-rule") is { } fr ? fr == "evenodd" : u.CiftTek,
            renk,
            Uzunluk(D("font-size")) ?? u.YaziBoyu,
            D("text-anchor") ?? u.YaziHizasi,
            D("font-weight") is { } fw ? fw is "bold" or "bolder" or "600" or "700" or "800" or "900" : u.Kalin,
            D("stroke-linejoin") ?? u.Birlesim,
            D("stroke-linecap") ?? u.Uc);
    }

    /// <summary>url(#gradyan) boyasını gradyanın ilk durağının rengine çevirir.</summary>
    private string? Boya(string? deger)
    {
        if (deger is null || !deger.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) return deger;
        var m = Regex.Match(deger, @"url\(\s*['""]?#([^)'""]+)['""]?\s*\)");
        var hedef = m.Success && _kimlikler.TryGetValue(m.Groups[1].Value, out var h) ? h : null;
        for (var derinlik = 0; hedef is not null && derinlik < 8; derinlik++)
        {
            var durak = hedef.Elements().FirstOrDefault(x => x.Name.LocalName == "stop");
            if (durak is not null)
            {
                var oz = Ozellikler(durak);
                return oz.GetValueOrDefault("stop-color") ?? "black";
            }
            var href = ((string?)hedef.Attributes().FirstOrDefault(a => a.Name.LocalName == "href"))?.Trim();
            hedef = href is { Length: > 1 } && _kimlikler.TryGetValue(href[1..], out var sonraki) ? sonraki : null;
        }
        var yedek = deger[(deger.IndexOf(')') + 1)..].Trim();
        return yedek.Length > 0 ? yedek : "none";
    }

    private static readonly Dictionary<string, string> Adlar = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "000000", ["white"] = "FFFFFF", ["red"] = "FF0000", ["green"] = "008000", ["blue"] = "0000FF",
        ["yellow"] = "FFFF00", ["gray"] = "808080", ["grey"] = "808080", ["orange"] = "FFA500", ["purple"] = "800080",
        ["navy"] = "000080", ["silver"] = "C0C0C0", ["maroon"] = "800000", ["lime"] = "00FF00", ["teal"] = "008080",
        ["aqua"] = "00FFFF", ["cyan"] = "00FFFF", ["fuchsia"] = "FF00FF", ["magenta"] = "FF00FF", ["olive"] = "808000",
        ["darkgray"] = "A9A9A9", ["darkgrey"] = "A9A9A9", ["lightgray"] = "D3D3D3", ["lightgrey"] = "D3D3D3",
        ["darkblue"] = "00008B", ["darkred"] = "8B0000", ["darkgreen"] = "006400", ["gold"] = "FFD700",
    };

    private static XColor? Renk(string deger, string mevcutRenk, float saydamlik)
    {
        deger = deger.Trim();
        if (deger.Equals("currentColor", StringComparison.OrdinalIgnoreCase)) deger = mevcutRenk;
        if (deger is "none" or "transparent" || saydamlik <= 0) return null;
        int r, gg, b;
        if (deger.StartsWith('#'))
        {
            var h = deger[1..];
            if (h.Length is 3 or 4) h = string.Concat(h.Take(3).Select(c => $"{c}{c}"));
            if (h.Length < 6 || !int.TryParse(h[..6], NumberStyles.HexNumber, Inv, out var v)) return null;
            (r, gg, b) = (v >> 16 & 0xFF, v >> 8 & 0xFF, v & 0xFF);
        }
        else if (deger.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            var p = deger[(deger.IndexOf('(') + 1)..].TrimEnd(')').Split(',', ' ', '/').Where(x => x.Length > 0).ToArray();
            int K(string s) => s.EndsWith('%')
                ? (int)Math.Round(float.Parse(s.TrimEnd('%'), Inv) * 2.55f)
                : (int)Math.Round(float.Parse(s, Inv));
            if (p.Length < 3) return null;
            (r, gg, b) = (Math.Clamp(K(p[0]), 0, 255), Math.Clamp(K(p[1]), 0, 255), Math.Clamp(K(p[2]), 0, 255));
        }
        else if (Adlar.TryGetValue(deger, out var hex)) return Renk("#" + hex, mevcutRenk, saydamlik);
        else return null;
        return XColor.FromArgb((int)Math.Round(255 * Math.Clamp(saydamlik, 0, 1)), r, gg, b);
    }

    // ---- sayılar, uzunluklar, dönüşümler ----

    [GeneratedRegex(@"[+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?")]
    private static partial Regex SayiDeseni();

    private static List<float> Sayilar(string? metin)
        => metin is null ? new() : SayiDeseni().Matches(metin).Select(m => float.Parse(m.Value, Inv)).ToList();

    /// <summary>Birimli uzunluğu SVG birimine (px) çevirir; yüzde ve okunamayan değer null.</summary>
    private static float? Uzunluk(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin) || metin.Contains('%')) return null;
        var m = SayiDeseni().Match(metin);
        if (!m.Success || !float.TryParse(m.Value, NumberStyles.Float, Inv, out var v)) return null;
        var birim = metin[(m.Index + m.Length)..].Trim().ToLowerInvariant();
        return birim switch
        {
            "pt" => v * 4 / 3f, "pc" => v * 16, "mm" => v * 96 / 25.4f, "cm" => v * 96 / 2.54f, "in" => v * 96,
            _ => v,
        };
    }

    private static XMatrix Donusum(string metin)
    {
        var sonuc = XMatrix.Identity;
        foreach (Match m in Regex.Matches(metin, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
        {
            var n = Sayilar(m.Groups[2].Value);
            float N(int i, float v = 0) => i < n.Count ? n[i] : v;
            var x = XMatrix.Identity;
            switch (m.Groups[1].Value)
            {
                case "matrix" when n.Count >= 6: x = new XMatrix(n[0], n[1], n[2], n[3], n[4], n[5]); break;
                case "translate": x.TranslatePrepend(N(0), N(1)); break;
                case "scale": x.ScalePrepend(N(0, 1), N(1, N(0, 1))); break;
                case "rotate": x.RotateAtPrepend(N(0), new XPoint(N(1), N(2))); break;
                case "skewX": x.SkewPrepend(N(0), 0); break;
                case "skewY": x.SkewPrepend(0, N(0)); break;
            }
            sonuc.Prepend(x);
        }
        return sonuc;
    }
}
