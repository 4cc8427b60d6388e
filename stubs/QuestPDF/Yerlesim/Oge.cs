// Stands in for QuestPDF (not served by the package registry here): the layout core. Every
// element is measured against the space left on the page, then drawn; an element that does not
// end on this page keeps its place and goes on on the next one, and starts anew once it is done.
using QuestPDF.Infrastructure;

namespace QuestPDF.Yerlesim;

internal enum PlanTuru { Tam, Kismi, Sigmaz }

/// <summary>Ölçüm sonucu: öğe bu alanda tamamen mi, kısmen mi çizilir, yoksa hiç sığmaz mı.</summary>
internal readonly record struct Plan(PlanTuru Tur, float En, float Boy)
{
    internal const float Pay = 0.01f;
    internal static Plan Tam(float en, float boy) => new(PlanTuru.Tam, en, boy);
    internal static Plan Kismi(float en, float boy) => new(PlanTuru.Kismi, en, boy);
    internal static readonly Plan Sigmaz = new(PlanTuru.Sigmaz, 0, 0);
}

internal abstract class Oge
{
    internal abstract Plan Olc(Baglam b, float en, float boy);
    /// <summary>Verilen dikdörtgene çizer ve bir sonraki sayfa için yerini ilerletir.</summary>
    internal abstract void Ciz(Baglam b, float x, float y, float en, float boy);
}

/// <summary>Tek çocuklu yuva; süsleyiciler (dolgu, kenar, hizalama...) bundan türer.</summary>
internal class Kap : Oge, IContainer
{
    internal Oge? Cocuk { get; set; }

    internal override Plan Olc(Baglam b, float en, float boy)
        => Cocuk?.Olc(b, en, boy) ?? Plan.Tam(0, 0);

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
        => Cocuk?.Ciz(b, x, y, en, boy);

    internal static T Koy<T>(IContainer yuva, T oge) where T : Oge
    {
        ((Kap)yuva).Cocuk = oge;
        return oge;
    }
}

internal sealed class Dolgu : Kap
{
    internal float Sol, Ust, Sag, Alt;

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        var p = base.Olc(b, Math.Max(0, en - Sol - Sag), Math.Max(0, boy - Ust - Alt));
        if (p.Tur == PlanTuru.Sigmaz) return p;
        var w = p.En + Sol + Sag;
        var h = p.Boy + Ust + Alt;
        if (h > boy + Plan.Pay || w > en + Plan.Pay) return Plan.Sigmaz;
        return p with { En = w, Boy = h };
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
        => base.Ciz(b, x + Sol, y + Ust, Math.Max(0, en - Sol - Sag), Math.Max(0, boy - Ust - Alt));
}

/// <summary>Kenar çizgileri yer kaplamaz; öğenin kenarlarına ortalanarak çizilir.</summary>
internal sealed class Kenar : Kap
{
    internal float Sol, Ust, Sag, Alt;
    internal string Renk = "#000000";

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        base.Ciz(b, x, y, en, boy);
        var t = b.Tuval;
        if (t is null) return;
        if (Ust > 0) t.Dikdortgen(x - Sol / 2, y - Ust / 2, en + (Sol + Sag) / 2, Ust, Renk);
        if (Alt > 0) t.Dikdortgen(x - Sol / 2, y + boy - Alt / 2, en + (Sol + Sag) / 2, Alt, Renk);
        if (Sol > 0) t.Dikdortgen(x - Sol / 2, y - Ust / 2, Sol, boy + (Ust + Alt) / 2, Renk);
        if (Sag > 0) t.Dikdortgen(x + en - Sag / 2, y - Ust / 2, Sag, boy + (Ust + Alt) / 2, Renk);
    }
}

internal sealed class Zemin : Kap
{
    internal string Renk = "#FFFFFF";

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        b.Tuval?.Dikdortgen(x, y, en, boy, Renk);
        base.Ciz(b, x, y, en, boy);
    }
}

internal enum Yatay { Sol, Orta, Sag }
internal enum Dikey { Ust, Orta, Alt }

/// <summary>Çocuğunu kendi ölçüsünde, verilen alanın içinde hizalar.</summary>
internal sealed class Hiza : Kap
{
    internal Yatay? Y;
    internal Dikey? D;

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        var p = base.Olc(b, en, boy);
        if (p.Tur == PlanTuru.Sigmaz) return;
        var w = Y is null ? en : Math.Min(p.En, en);
        var h = D is null ? boy : Math.Min(p.Boy, boy);
        var dx = Y switch { Yatay.Orta => (en - w) / 2, Yatay.Sag => en - w, _ => 0 };
        var dy = D switch { Dikey.Orta => (boy - h) / 2, Dikey.Alt => boy - h, _ => 0 };
        base.Ciz(b, x + dx, y + dy, w, h);
    }
}

/// <summary>Sabit genişlik.</summary>
internal sealed class Genislik : Kap
{
    internal float Deger;

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        if (Deger > en + Plan.Pay) return Plan.Sigmaz;
        var p = base.Olc(b, Deger, boy);
        return p.Tur == PlanTuru.Sigmaz ? p : p with { En = Deger };
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
        => base.Ciz(b, x, y, Deger, boy);
}

/// <summary>Sabit yükseklik ya da yükseklik tavanı. Tavanın altındaki görsel tavana sığdırılır.</summary>
internal sealed class Yukseklik : Kap
{
    internal float Deger;
    internal bool Tavan;

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        if (Tavan)
        {
            // Tavan, sayfada kalan yerden bağımsızdır: tavana sığan öğe sayfaya sığmıyorsa
            // küçülmez, sonraki sayfaya geçer.
            GorselSigdir();
            var t = base.Olc(b, en, Deger);
            return t.Tur != PlanTuru.Sigmaz && t.Boy > boy + Plan.Pay ? Plan.Sigmaz : t;
        }
        if (Deger > boy + Plan.Pay) return Plan.Sigmaz;
        var p = base.Olc(b, en, Deger);
        return p.Tur == PlanTuru.Sigmaz ? p : Plan.Tam(p.En, Deger);
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        if (Tavan) GorselSigdir();
        base.Ciz(b, x, y, en, Tavan ? Math.Min(boy, Deger) : Deger);
    }

    private void GorselSigdir()
    {
        var o = Cocuk;
        while (o is Kap k) o = k.Cocuk;
        if (o is GorselOge g) g.AlanaSigdir = true;
    }
}

/// <summary>Kısmen sığan öğeyi bütünüyle sonraki sayfaya iter.</summary>
internal sealed class Butun : Kap
{
    internal override Plan Olc(Baglam b, float en, float boy)
    {
        var p = base.Olc(b, en, boy);
        return p.Tur == PlanTuru.Kismi ? Plan.Sigmaz : p;
    }
}

internal sealed class SayfaSonu : Oge
{
    private bool _kirildi;

    internal override Plan Olc(Baglam b, float en, float boy)
        => _kirildi ? Plan.Tam(0, 0) : Plan.Kismi(0, 0);

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
        => _kirildi = !_kirildi;
}

internal sealed class YatayCizgi : Oge
{
    internal float Kalinlik;
    internal string Renk = "#000000";

    internal override Plan Olc(Baglam b, float en, float boy)
        => Kalinlik > boy + Plan.Pay ? Plan.Sigmaz : Plan.Tam(0, Kalinlik);

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
        => b.Tuval?.Dikdortgen(x, y, en, Kalinlik, Renk);
}
