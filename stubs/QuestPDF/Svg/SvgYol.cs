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
                    else if (q != p)
                        yol.AddArc(p, q, new XSize(rx, ry), aci, buyuk, yon ? XSweepDirection.Clockwise : XSweepDirection.Counterclockwise);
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
}
