// Stands in for QuestPDF (not served by the package registry here): columns, rows and tables.
namespace QuestPDF.Yerlesim;

/// <summary>Alt alta öğeler; sayfaya sığmayan öğeden sonraki sayfada devam edilir.</summary>
internal sealed class Sutun : Oge
{
    internal readonly List<Kap> Ogeler = new();
    private int _sira;

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        float w = 0, h = 0;
        for (var i = _sira; i < Ogeler.Count; i++)
        {
            var p = Ogeler[i].Olc(b, en, boy - h);
            if (p.Tur == PlanTuru.Sigmaz)
                return i == _sira ? Plan.Sigmaz : Plan.Kismi(w, h);
            w = Math.Max(w, p.En);
            h += p.Boy;
            if (p.Tur == PlanTuru.Kismi) return Plan.Kismi(w, h);
        }
        return Plan.Tam(w, h);
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        float h = 0;
        while (_sira < Ogeler.Count)
        {
            var oge = Ogeler[_sira];
            var p = oge.Olc(b, en, boy - h);
            if (p.Tur == PlanTuru.Sigmaz) return;
            oge.Ciz(b, x, y + h, en, p.Boy);
            h += p.Boy;
            if (p.Tur == PlanTuru.Kismi) return;
            _sira++;
        }
        _sira = 0;
    }
}

/// <summary>Yan yana öğeler: sabit genişlikli ve kalan yeri oranla paylaşan.</summary>
internal sealed class Satir : Oge
{
    internal readonly List<(bool Sabit, float Deger, Kap Kap)> Ogeler = new();
    private bool[] _bitti = Array.Empty<bool>();

    private float[] Genislikler(float en)
    {
        var sabit = Ogeler.Where(o => o.Sabit).Sum(o => o.Deger);
        var oran = Ogeler.Where(o => !o.Sabit).Sum(o => o.Deger);
        var kalan = Math.Max(0, en - sabit);
        return Ogeler.Select(o => o.Sabit ? o.Deger : oran > 0 ? kalan * o.Deger / oran : 0).ToArray();
    }

    private void Hazirla()
    {
        if (_bitti.Length != Ogeler.Count) _bitti = new bool[Ogeler.Count];
    }

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        Hazirla();
        var g = Genislikler(en);
        float h = 0;
        var kismi = false;
        for (var i = 0; i < Ogeler.Count; i++)
        {
            if (_bitti[i]) continue;
            var p = Ogeler[i].Kap.Olc(b, g[i], boy);
            if (p.Tur == PlanTuru.Sigmaz) return Plan.Sigmaz;
            h = Math.Max(h, p.Boy);
            kismi |= p.Tur == PlanTuru.Kismi;
        }
        var w = Math.Min(en, g.Sum());
        return kismi ? Plan.Kismi(w, h) : Plan.Tam(w, h);
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        Hazirla();
        var g = Genislikler(en);
        var solX = x;
        for (var i = 0; i < Ogeler.Count; solX += g[i], i++)
        {
            if (_bitti[i]) continue;
            var kap = Ogeler[i].Kap;
            var p = kap.Olc(b, g[i], boy);
            if (p.Tur == PlanTuru.Sigmaz) continue;
            // Biten öğe satırın tüm yüksekliğini alır (zemin/kenar satırı doldursun); kısmen
            // çizilen öğe ise tam ölçtüğü kadarını, ki kaldığı yer ölçümle aynı olsun.
            kap.Ciz(b, solX, y, g[i], p.Tur == PlanTuru.Tam ? boy : p.Boy);
            if (p.Tur == PlanTuru.Tam) _bitti[i] = true;
        }
        if (_bitti.All(d => d)) Array.Clear(_bitti);
    }
}

internal sealed class TabloHucresi : Kap, Infrastructure.ITableCellContainer
{
    internal int Yayilim = 1;
    internal int Satir, Sutun;
}

/// <summary>Sütun tanımlı tablo; hücreler soldan sağa, satır satır yerleşir. Başlık her sayfada
/// yinelenir; satırlar bölünmeden sayfalara dağıtılır.</summary>
internal sealed class Tablo : Oge
{
    internal readonly List<(bool Sabit, float Deger)> Sutunlar = new();
    internal readonly List<TabloHucresi> Baslik = new();
    internal readonly List<TabloHucresi> Govde = new();
    private List<List<TabloHucresi>>? _baslikSatirlari, _govdeSatirlari;
    private int _sira;

    private static List<List<TabloHucresi>> Diz(List<TabloHucresi> hucreler, int sutunSayisi)
    {
        var satirlar = new List<List<TabloHucresi>>();
        int satir = 0, sutun = 0;
        foreach (var h in hucreler)
        {
            h.Yayilim = Math.Clamp(h.Yayilim, 1, Math.Max(1, sutunSayisi));
            if (sutun + h.Yayilim > sutunSayisi) { satir++; sutun = 0; }
            while (satirlar.Count <= satir) satirlar.Add(new List<TabloHucresi>());
            // Cells are always placed left to right here, so a row or column set on a cell is
            // overwritten. QuestPDF keeps cells placed with Row and Column.
            h.Satir = satir;
            h.Sutun = sutun;
            satirlar[satir].Add(h);
            sutun += h.Yayilim;
            if (sutun >= sutunSayisi) { satir++; sutun = 0; }
        }
        return satirlar;
    }

    private float[] SolKenarlar(float en)
    {
        var sabit = Sutunlar.Where(s => s.Sabit).Sum(s => s.Deger);
        var oran = Sutunlar.Where(s => !s.Sabit).Sum(s => s.Deger);
        var kalan = Math.Max(0, en - sabit);
        var kenar = new float[Sutunlar.Count + 1];
        for (var i = 0; i < Sutunlar.Count; i++)
            kenar[i + 1] = kenar[i] + (Sutunlar[i].Sabit ? Sutunlar[i].Deger : oran > 0 ? kalan * Sutunlar[i].Deger / oran : 0);
        return kenar;
    }

    /// <summary>Satırın yüksekliği; hücrelerden biri kalan alana tam sığmazsa null.</summary>
    private static float? SatirBoyu(Baglam b, List<TabloHucresi> satir, float[] kenar, float boy)
    {
        float h = 0;
        foreach (var c in satir)
        {
            var p = c.Olc(b, kenar[c.Sutun + c.Yayilim] - kenar[c.Sutun], boy);
            // Rows never split in this stub: a cell that does not wholly fit sends the whole row
            // to the next page. QuestPDF lets cell content go on across pages.
            if (p.Tur != PlanTuru.Tam) return null;
            h = Math.Max(h, p.Boy);
        }
        return h;
    }

    private void Hazirla()
    {
        _baslikSatirlari ??= Diz(Baslik, Sutunlar.Count);
        _govdeSatirlari ??= Diz(Govde, Sutunlar.Count);
    }

    private (float Baslik, List<float> Satirlar, bool Tam)? Planla(Baglam b, float en, float boy)
    {
        Hazirla();
        var kenar = SolKenarlar(en);
        float h = 0;
        foreach (var s in _baslikSatirlari!)
        {
            var sb = SatirBoyu(b, s, kenar, boy - h);
            if (sb is null) return null;
            h += sb.Value;
        }
        var baslik = h;
        var boylar = new List<float>();
        for (var i = _sira; i < _govdeSatirlari!.Count; i++)
        {
            var sb = SatirBoyu(b, _govdeSatirlari[i], kenar, boy - h);
            if (sb is null) break;
            boylar.Add(sb.Value);
            h += sb.Value;
        }
        var kalan = _govdeSatirlari.Count - _sira;
        if (boylar.Count == 0 && kalan > 0) return null;
        return (baslik, boylar, boylar.Count == kalan);
    }

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        var plan = Planla(b, en, boy);
        if (plan is null) return Plan.Sigmaz;
        var h = plan.Value.Baslik + plan.Value.Satirlar.Sum();
        return plan.Value.Tam ? Plan.Tam(en, h) : Plan.Kismi(en, h);
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        var plan = Planla(b, en, boy);
        if (plan is null) return;
        var kenar = SolKenarlar(en);
        var h = 0f;
        void SatirCiz(List<TabloHucresi> satir, float sb)
        {
            foreach (var c in satir)
                c.Ciz(b, x + kenar[c.Sutun], y + h, kenar[c.Sutun + c.Yayilim] - kenar[c.Sutun], sb);
            h += sb;
        }
        foreach (var s in _baslikSatirlari!) SatirCiz(s, SatirBoyu(b, s, kenar, boy - h) ?? 0);
        foreach (var sb in plan.Value.Satirlar) SatirCiz(_govdeSatirlari![_sira++], sb);
        if (_sira >= _govdeSatirlari!.Count) _sira = 0;
    }
}
