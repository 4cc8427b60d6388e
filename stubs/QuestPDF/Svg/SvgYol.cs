// Stands in for QuestPDF (not served by the package registry here): SVG path data ("d") turned
// into a PDFsharp path — moves, lines, cubic and quadratic curves, arcs and closes.
using System.Globalization;
using PdfSharp.Drawing;

namespace QuestPDF.Svg;

internal sealed partial class SvgBelge
{
    private static XGraphicsPath Yol(string d)
    {
        var yol = new XGraphicsPath();
        var i = 0;
        char komut = ' ';
        XPoint p = default, bas = default, kontrol = default;
        char onceki = ' ';

        void Bosluk()
        {
            while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
        }

        bool SayiVar()
        {
            Bosluk();
            return i < d.Length && (char.IsDigit(d[i]) || d[i] is '-' or '+' or '.');
        }

        double Sayi()
        {
            Bosluk();
            var b = i;
            if (i < d.Length && d[i] is '-' or '+') i++;
            var nokta = false;
            while (i < d.Length && (char.IsDigit(d[i]) || (d[i] == '.' && !nokta)))
            {
                if (d[i] == '.') nokta = true;
                i++;
            }
            if (i < d.Length && d[i] is 'e' or 'E' && i + 1 < d.Length && (char.IsDigit(d[i + 1]) || d[i + 1] is '-' or '+'))
            {
                i += 2;
                while (i < d.Length && char.IsDigit(d[i])) i++;
            }
            return double.Parse(d.AsSpan(b, i - b), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // Yay bayrakları ayırıcısız yazılabilir ("a1 1 0 01 5 5").
        bool Bayrak()
        {
            Bosluk();
            return i < d.Length && d[i++] == '1';
        }

        XPoint Nokta(bool goreli)
        {
            var x = Sayi();
            var y = Sayi();
            return goreli ? new XPoint(p.X + x, p.Y + y) : new XPoint(x, y);
        }

        while (true)
        {
            Bosluk();
            if (i >= d.Length) break;
            if (char.IsLetter(d[i]) && d[i] is not ('e' or 'E')) komut = d[i++];
            else if (komut == ' ') break;
            var goreli = char.IsLower(komut);
            switch (char.ToUpperInvariant(komut))
            {
                case 'M':
                    p = Nokta(goreli);
                    bas = p;
                    yol.StartFigure();
                    // M'den sonra gelen ek noktalar çizgidir.
                    komut = goreli ? 'l' : 'L';
                    break;
                case 'L':
                {
                    var q = Nokta(goreli);
                    yol.AddLine(p, q);
                    p = q;
                    break;
                }
                case 'H':
                {
                    var x = Sayi();
                    var q = new XPoint(goreli ? p.X + x : x, p.Y);
                    yol.AddLine(p, q);
                    p = q;
                    break;
                }
                case 'V':
                {
                    var y = Sayi();
                    var q = new XPoint(p.X, goreli ? p.Y + y : y);
                    yol.AddLine(p, q);
                    p = q;
                    break;
                }
                case 'C' or 'S':
                {
                    XPoint k1;
                    if (char.ToUpperInvariant(komut) == 'C') k1 = Nokta(goreli);
                    else k1 = onceki is 'C' or 'S' ? new XPoint(2 * p.X - kontrol.X, 2 * p.Y - kontrol.Y) : p;
                    var k2 = Nokta(goreli);
                    var q = Nokta(goreli);
                    yol.AddBezier(p, k1, k2, q);
                    kontrol = k2;
                    p = q;
                    break;
                }
                case 'Q' or 'T':
                {
                    XPoint k;
                    if (char.ToUpperInvariant(komut) == 'Q') k = Nokta(goreli);
                    else k = onceki is 'Q' or 'T' ? new XPoint(2 * p.X - kontrol.X, 2 * p.Y - kontrol.Y) : p;
                    var q = Nokta(goreli);
                    // İkinci dereceden eğri kübiğe çevrilir.
                    yol.AddBezier(p, new XPoint(p.X + 2 / 3d * (k.X - p.X), p.Y + 2 / 3d * (k.Y - p.Y)),
                        new XPoint(q.X + 2 / 3d * (k.X - q.X), q.Y + 2 / 3d * (k.Y - q.Y)), q);
                    kontrol = k;
                    p = q;
                    break;
                }
                case 'A':
                {
                    var rx = Math.Abs(Sayi());
                    var ry = Math.Abs(Sayi());
                    var aci = Sayi();
                    var buyuk = Bayrak();
                    var yon = Bayrak();
                    var q = Nokta(goreli);
                    if (rx == 0 || ry == 0) yol.AddLine(p, q);
                    else if (q != p) Yay(yol, p, q, rx, ry, aci, buyuk, yon);
                    p = q;
                    break;
                }
                case 'Z':
                    yol.CloseFigure();
                    p = bas;
                    break;
                default:
                    return yol;
            }
            onceki = char.ToUpperInvariant(komut);
            // Komut harfi tekrarlanmadan gelen sayılar aynı komutu sürdürür; Z'den sonra sayı gelmez.
            if (onceki == 'Z' && SayiVar()) break;
        }
        return yol;
    }

    /// <summary>Uç noktalarıyla verilen eliptik yayı merkezine çevirip çeyrek dilimlik kübik eğrilerle çizer.</summary>
    private static void Yay(XGraphicsPath yol, XPoint p, XPoint q, double rx, double ry, double aciDerece, bool buyuk, bool yon)
    {
        var fi = aciDerece * Math.PI / 180;
        double cos = Math.Cos(fi), sin = Math.Sin(fi);
        double dx = (p.X - q.X) / 2, dy = (p.Y - q.Y) / 2;
        double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
        var l = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        if (l > 1) { rx *= Math.Sqrt(l); ry *= Math.Sqrt(l); }
        var pay = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
        var payda = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        var k = Math.Sqrt(Math.Max(0, pay / payda)) * (buyuk == yon ? -1 : 1);
        double cx1 = k * rx * y1 / ry, cy1 = -k * ry * x1 / rx;
        double cx = cos * cx1 - sin * cy1 + (p.X + q.X) / 2, cy = sin * cx1 + cos * cy1 + (p.Y + q.Y) / 2;
        static double Aci(double ux, double uy, double vx, double vy) => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        double ux = (x1 - cx1) / rx, uy = (y1 - cy1) / ry, vx = (-x1 - cx1) / rx, vy = (-y1 - cy1) / ry;
        var bas = Aci(1, 0, ux, uy);
        var fark = Aci(ux, uy, vx, vy);
        if (!yon && fark > 0) fark -= 2 * Math.PI;
        else if (yon && fark < 0) fark += 2 * Math.PI;
        var n = Math.Max(1, (int)Math.Ceiling(Math.Abs(fark) / (Math.PI / 2) - 1e-9));
        var d = fark / n;
        var t = 4 / 3d * Math.Tan(d / 4);
        XPoint N(double a) => new(cx + rx * Math.Cos(a) * cos - ry * Math.Sin(a) * sin, cy + rx * Math.Cos(a) * sin + ry * Math.Sin(a) * cos);
        XVector T(double a) => new(-rx * Math.Sin(a) * cos - ry * Math.Cos(a) * sin, -rx * Math.Sin(a) * sin + ry * Math.Cos(a) * cos);
        for (var i = 0; i < n; i++)
        {
            double a1 = bas + i * d, a2 = a1 + d;
            yol.AddBezier(i == 0 ? p : N(a1), N(a1) + t * T(a1), N(a2) - t * T(a2), i == n - 1 ? q : N(a2));
        }
    }
}
