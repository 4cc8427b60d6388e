// Stands in for QuestPDF (not served by the package registry here): text blocks made of spans,
// broken into lines at spaces and line breaks and spread over pages line by line.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Yerlesim;

internal enum ParcaTuru { Yazi, SayfaNo, ToplamSayfa }

internal sealed class Parca
{
    internal ParcaTuru Tur;
    internal string Yazi = "";
    internal TextStyle Stil = TextStyle.Default;
}

internal sealed class Metin : Oge
{
    /// <summary>DejaVu Sans'ın yükselen ve inen payı (em).</summary>
    private const float Yukselen = 0.928f, Inen = 0.236f;

    internal readonly List<Parca> Parcalar = new();
    internal TextStyle? Varsayilan;
    internal int? AzamiSatir;
    internal string UcNokta = "…";
    private int _sira;
    private (float En, int Sayfa, int Toplam, TextStyle? Sayfa2) _anahtar = (-1, 0, 0, null);
    private List<Satir> _satirlar = new();

    private sealed class Kesit
    {
        internal string Yazi = "";
        internal float X, En;
        internal required Cozulmus Stil;
    }

    private sealed record Cozulmus(XFont Font, float Boyut, string Renk, bool AltCizgi, bool UstCizgi, float SatirOrani, float HarfAraligi)
    {
        internal float SatirBoyu => Boyut * (Yukselen + Inen) * SatirOrani;
    }

    private sealed class Satir
    {
        internal readonly List<Kesit> Kesitler = new();
        internal float En;
        internal float Boy;
        internal float Taban;
    }

    private Cozulmus Coz(Baglam b, TextStyle stil)
    {
        var s = b.SayfaStili.Ustune(Varsayilan).Ustune(stil);
        var boyut = s.Boyut ?? 12f;
        return new Cozulmus(b.Font(boyut, s.Kalin ?? false, s.Italik ?? false), boyut, s.Renk ?? "#000000",
            s.AltCizgi ?? false, s.UstCizgi ?? false, s.SatirYuksekligi ?? 1f, s.HarfAraligi ?? 0f);
    }

    private List<Satir> Dagit(Baglam b, float en)
    {
        var anahtar = (en, b.SayfaNo, b.ToplamSayfa ?? b.SayfaNo, b.SayfaStili);
        var sayfaliMi = Parcalar.Any(p => p.Tur != ParcaTuru.Yazi);
        if (_anahtar.En == en && _anahtar.Sayfa2 == b.SayfaStili
            && (!sayfaliMi || (_anahtar.Sayfa == anahtar.Item2 && _anahtar.Toplam == anahtar.Item3)))
            return _satirlar;

        var satirlar = new List<Satir>();
        var satir = new Satir();
        var sarildi = false;
        Cozulmus? son = null;

        void Bitir(Cozulmus stil)
        {
            // Satır sonundaki boşluklar genişliğe sayılmaz.
            while (satir.Kesitler.Count > 0 && satir.Kesitler[^1].Yazi.Trim(' ').Length == 0)
                satir.Kesitler.RemoveAt(satir.Kesitler.Count - 1);
            if (satir.Kesitler.Count > 0)
            {
                var k = satir.Kesitler[^1];
                var kirpik = k.Yazi.TrimEnd(' ');
                if (kirpik.Length != k.Yazi.Length) { k.Yazi = kirpik; k.En = b.Olc(kirpik, k.Stil.Font, k.Stil.HarfAraligi); }
            }
            satir.En = satir.Kesitler.Count == 0 ? 0 : satir.Kesitler[^1].X + satir.Kesitler[^1].En;
            var enBuyuk = satir.Kesitler.Count == 0 ? stil : satir.Kesitler.MaxBy(k => k.Stil.SatirBoyu)!.Stil;
            satir.Boy = enBuyuk.SatirBoyu;
            satir.Taban = (satir.Boy - enBuyuk.Boyut * (Yukselen + Inen)) / 2 + enBuyuk.Boyut * Yukselen;
            satirlar.Add(satir);
            satir = new Satir();
        }

        void Ekle(string yazi, Cozulmus stil, float w)
        {
            var x = satir.En;
            if (satir.Kesitler.Count > 0 && ReferenceEquals(satir.Kesitler[^1].Stil, stil))
            {
                var k = satir.Kesitler[^1];
                k.Yazi += yazi;
                k.En += w;
            }
            else satir.Kesitler.Add(new Kesit { Yazi = yazi, X = x, En = w, Stil = stil });
            satir.En = x + w;
        }

        foreach (var p in Parcalar)
        {
            var stil = Coz(b, p.Stil);
            son = stil;
            var yazi = p.Tur switch
            {
                ParcaTuru.SayfaNo => b.SayfaNo.ToString(),
                ParcaTuru.ToplamSayfa => (b.ToplamSayfa ?? b.SayfaNo).ToString(),
                _ => p.Yazi,
            };
            foreach (var parca in Bol(yazi))
            {
                if (parca == "\n") { Bitir(stil); sarildi = false; continue; }
                var w = b.Olc(parca, stil.Font, stil.HarfAraligi);
                if (parca[0] == ' ')
                {
                    if (satir.Kesitler.Count > 0 || !sarildi) Ekle(parca, stil, w);
                    continue;
                }
                var bosMu = satir.Kesitler.All(k => k.Yazi.Trim(' ').Length == 0);
                if (satir.En + w <= en + Plan.Pay || (bosMu && w <= en + Plan.Pay)) { Ekle(parca, stil, w); continue; }
                if (!bosMu) { Bitir(stil); sarildi = true; }
                else { satir.Kesitler.Clear(); satir.En = 0; }
                if (w <= en + Plan.Pay) { Ekle(parca, stil, w); continue; }
                // Satıra tek başına sığmayan sözcük harf harf bölünür.
                var kalan = parca;
                while (kalan.Length > 0)
                {
                    var n = 1;
                    while (n < kalan.Length && b.Olc(kalan[..(n + 1)], stil.Font, stil.HarfAraligi) <= en + Plan.Pay) n++;
                    var dilim = kalan[..n];
                    Ekle(dilim, stil, b.Olc(dilim, stil.Font, stil.HarfAraligi));
                    kalan = kalan[n..];
                    if (kalan.Length > 0) { Bitir(stil); sarildi = true; }
                }
            }
        }
        Bitir(son ?? Coz(b, TextStyle.Default));

        if (AzamiSatir is int azami && satirlar.Count > azami)
        {
            satirlar.RemoveRange(azami, satirlar.Count - azami);
            if (azami > 0 && UcNokta.Length > 0) UcNoktaEkle(b, satirlar[^1], en);
        }
        _anahtar = anahtar;
        _satirlar = satirlar;
        return satirlar;
    }

    private void UcNoktaEkle(Baglam b, Satir satir, float en)
    {
        if (satir.Kesitler.Count == 0) return;
        var k = satir.Kesitler[^1];
        var nokta = b.Olc(UcNokta, k.Stil.Font, k.Stil.HarfAraligi);
        while (k.Yazi.Length > 0 && k.X + b.Olc(k.Yazi, k.Stil.Font, k.Stil.HarfAraligi) + nokta > en + Plan.Pay)
            k.Yazi = k.Yazi[..^1];
        k.Yazi = k.Yazi.TrimEnd(' ') + UcNokta;
        k.En = b.Olc(k.Yazi, k.Stil.Font, k.Stil.HarfAraligi);
        satir.En = k.X + k.En;
    }

    /// <summary>Sözcüklere, boşluk dizilerine ve satır sonlarına böler.</summary>
    private static IEnumerable<string> Bol(string yazi)
    {
        var i = 0;
        while (i < yazi.Length)
        {
            if (yazi[i] == '\r') { i++; continue; }
            if (yazi[i] == '\n') { i++; yield return "\n"; continue; }
            var bas = i;
            var bosluk = yazi[i] == ' ';
            while (i < yazi.Length && yazi[i] != '\n' && yazi[i] != '\r' && (yazi[i] == ' ') == bosluk) i++;
            yield return yazi[bas..i];
        }
    }

    private (int Adet, float Boy, float En) Sigan(Baglam b, float en, float boy)
    {
        var satirlar = Dagit(b, en);
        float h = 0, w = 0;
        var n = 0;
        for (var i = _sira; i < satirlar.Count; i++, n++)
        {
            if (h + satirlar[i].Boy > boy + Plan.Pay) break;
            h += satirlar[i].Boy;
            w = Math.Max(w, satirlar[i].En);
        }
        return (n, h, w);
    }

    internal override Plan Olc(Baglam b, float en, float boy)
    {
        var (n, h, w) = Sigan(b, en, boy);
        var kalan = _satirlar.Count - _sira;
        if (n == 0 && kalan > 0) return Plan.Sigmaz;
        return n == kalan ? Plan.Tam(w, h) : Plan.Kismi(w, h);
    }

    internal override void Ciz(Baglam b, float x, float y, float en, float boy)
    {
        var (n, _, _) = Sigan(b, en, boy);
        var satirlar = _satirlar;
        for (var i = 0; i < n; i++)
        {
            var s = satirlar[_sira++];
            if (b.Tuval is { } t)
                foreach (var k in s.Kesitler)
                {
                    var taban = y + s.Taban;
                    t.Yazi(k.Yazi, k.Stil.Font, k.Stil.Renk, x + k.X, taban, k.Stil.HarfAraligi);
                    var kalinlik = k.Stil.Boyut * 0.05f;
                    if (k.Stil.AltCizgi) t.Dikdortgen(x + k.X, taban + k.Stil.Boyut * 0.1f, k.En, kalinlik, k.Stil.Renk);
                    if (k.Stil.UstCizgi) t.Dikdortgen(x + k.X, taban - k.Stil.Boyut * 0.3f, k.En, kalinlik, k.Stil.Renk);
                }
            y += s.Boy;
        }
        if (_sira >= satirlar.Count) _sira = 0;
    }
}
