using System.Collections.Generic;
using System.Linq;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Secilen tum firmalarin sonuclarini TEK bir sonuca indirir.
/// Konsolide istenmeyip tek firma varsa o firmanin sonucu aynen gecerlidir.
/// </summary>
public static partial class PatronBirlestirme
{
    /// <summary>
    /// Birlesik cari ozeti: her firmanin ortak satirlari birlestirilip net bakiyenin
    /// mutlak degerine gore yeniden siralanir; sinirlama caller'a birakilir.
    /// </summary>
    private static PatronCariOrtaklarDto Ortaklar(IReadOnlyList<PatronCariDto> d)
    {
        // Firms whose Ortaklar is null are dropped; if all are null, the merged result is null
        // too.
        List<PatronCariOrtaklarDto> parcalar = d.Select(x => x.Ortaklar).OfType<PatronCariOrtaklarDto>().ToList();
        if (parcalar.Count == 0)
            return null;
        return new PatronCariOrtaklarDto
        {
            Onekler = parcalar.SelectMany(x => x.Onekler).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList(),
            Alacagimiz = Y(parcalar.Sum(x => x.Alacagimiz)),
            BorcluSayisi = parcalar.Sum(x => x.BorcluSayisi),
            Borcumuz = Y(parcalar.Sum(x => x.Borcumuz)),
            AlacakliSayisi = parcalar.Sum(x => x.AlacakliSayisi),
            Satirlar = parcalar
                .SelectMany(x => x.Satirlar)
                .OrderByDescending(s => System.Math.Abs(s.Bakiye))
                .ThenBy(s => s.FirmaKod, System.StringComparer.Ordinal)
                .ThenBy(s => s.Kod, System.StringComparer.Ordinal)
                .ToList()
        };
    }

    /// <summary>
    /// Secilen firmalarin masraf dagilimlarini tek sonuca birlestirir. Konsolide
    /// istenmeyip tek firma varsa o firmanin sonucu aynen doner; satir siniri
    /// toplamadan sonra uygulanir.
    /// </summary>
    public static PatronMasrafDto Masraf(IReadOnlyList<PatronFirmaSonucu<PatronMasrafDto>> sonuclar,
        string secim, bool konsolide, int satirSiniri)
    {
        List<PatronMasrafDto> d = Degerler(sonuclar);
        // When a consolidated view is requested, even a single firm goes through the merge, so
        // Firma and Konsolide reflect the selection.
        if (!konsolide && d.Count == 1)
            return d[0]; // tek firma: sonucu aynen gecerli

        // With no results this is null, and the period fields fall back to empty strings.
        PatronMasrafDto ilk = d.FirstOrDefault();
        // Rows with the same code from different firms merge case-insensitively into one row
        // before the limit is applied.
        List<PatronMasrafKalemiDto> kalemler = d.SelectMany(x => x.Kalemler)
            .GroupBy(k => k.Kod, System.StringComparer.OrdinalIgnoreCase)
            .Select(Kalem).ToList();
        // The trimmed flag stays true if any single firm had already trimmed its own rows, even
        // when the merged list is under the limit.
        bool kirpildi = d.Any(x => x.KalemlerKirpildi);
        if (satirSiniri > 0 && kalemler.Count > satirSiniri)
        {
            // Sinir toplamadan SONRA uygulanir — "ilk N" limiti firmalarda kendi
            // N'leri toplanip X firma * limit satir dondurmesin.
            kalemler = kalemler.OrderByDescending(k => k.Tutar).ThenBy(k => k.Ad, System.StringComparer.OrdinalIgnoreCase)
                .Take(satirSiniri).ToList();
            // The trim picks rows by the largest amount, but the final order below uses Sira
            // first, so the rows kept are not simply the first N shown.
            kirpildi = true;
        }
        return new PatronMasrafDto
        {
            Firma = secim, Konsolide = konsolide,
            Baslangic = ilk?.Baslangic ?? "", Bitis = ilk?.Bitis ?? "", Kirilim = ilk?.Kirilim ?? "",
            ToplamGider = Y(d.Sum(x => x.ToplamGider)),
            ToplamIade = Y(d.Sum(x => x.ToplamIade)),
            Net = Y(d.Sum(x => x.Net)),
            CikarilanSatis = Topla(d.Select(x => x.CikarilanSatis)),
            Kalemler = kalemler.OrderBy(k => k.Kirilimsiz || k.Kod == "(diğer)" ? 1 : 0).ThenByDescending(k => k.Tutar)
                .ThenBy(k => k.Ad, System.StringComparer.OrdinalIgnoreCase).ToList(),
            AylikSeri = AyBirlestir(d.Select(x => x.AylikSeri), s => s.Etiket, AylikBirlestir),
            YillikSeri = AyBirlestir(d.Select(x => x.YillikSeri), s => s.Etiket, YillikBirlestir),
            Merkez = ilk?.Merkez, Grup = ilk?.Grup,
            Tumu = d.Any(x => x.Tumu),
            MerkezSecenekleri = MasrafSecenekleri(d.Select(x => x.MerkezSecenekleri)),
            GrupSecenekleri = MasrafSecenekleri(d.Select(x => x.GrupSecenekleri)),
            Doluluk = Doluluk(d.Select(x => x.Doluluk)),
            KalemlerKirpildi = kirpildi,
            FirmaHatalari = Hatalar(sonuclar),
            GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, x => x.GrupIciElenen)
        };
    }

    /// <summary>
    /// Aynı kodlu masraf kalemlerini tek satırda toplar; ad ve grup ilk dolu değerden, miktar
    /// yalnız birimler aynıysa birleşir. Birleşik kalem firma kodu taşımaz.
    /// </summary>
    private static PatronMasrafKalemiDto Kalem(IGrouping<string, PatronMasrafKalemiDto> g) => new()
    {
        FirmaKod = "",
        Kod = g.Key,
        Ad = g.Select(x => x.Ad).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? g.Key,
        GrupKod = g.Select(x => x.GrupKod).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
        GrupAd = g.Select(x => x.GrupAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
        Tutar = Y(g.Sum(x => x.Tutar)),
        Adet = g.Sum(x => x.Adet),
        Kirilimsiz = g.Any(x => x.Kirilimsiz),
        Miktar = MiktarBirlestir(g.Select(x => (x.Miktar, x.Birim)), out var birim),
        Birim = birim
    };

    /// <summary>Aynı aya düşen seri noktaları: gider, iade ve net ayrı ayrı toplanır.</summary>
    private static PatronSeriNoktasiDto AylikBirlestir(string etiket, List<PatronSeriNoktasiDto> liste) => new()
    {
        Etiket = etiket,
        Deger = Y(liste.Sum(x => x.Deger)),
        IkinciDeger = Y(liste.Sum(x => x.IkinciDeger ?? 0m)),
        UcuncuDeger = Y(liste.Sum(x => x.UcuncuDeger ?? 0m))
    };

    /// <summary>Yıllık seri aylıkla aynı kuralla birleşir.</summary>
    private static PatronSeriNoktasiDto YillikBirlestir(string etiket, List<PatronSeriNoktasiDto> liste) =>
        AylikBirlestir(etiket, liste);

    /// <summary>
    /// Options without a breakdown always sort last; the ranking uses the absolute amount, so a
    /// large negative total ranks high. The name is the first non-blank one, otherwise the code.
    /// </summary>
    internal static List<PatronMasrafSecenegiDto> MasrafSecenekleri(IEnumerable<IReadOnlyList<PatronMasrafSecenegiDto>> firmalar)
        => firmalar.SelectMany(x => x).GroupBy(s => s.Kod, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronMasrafSecenegiDto
            {
                Kod = g.Key,
                Ad = g.Select(x => x.Ad).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? g.Key,
                Tutar = Y(g.Sum(x => x.Tutar)),
                Adet = g.Sum(x => x.Adet),
                Kirilimsiz = g.Any(x => x.Kirilimsiz)
            })
            .OrderBy(s => s.Kirilimsiz ? 1 : 0).ThenByDescending(s => System.Math.Abs(s.Tutar))
            .ThenBy(s => s.Ad, System.StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Birimleri AYNI olanlarin miktari toplanip o birimle doner; birimler FARKLI
    /// ise (orn. kg + adet) miktar toplanamaz ve sonuc null olur.
    /// </summary>
    internal static decimal? MiktarBirlestir(IEnumerable<(decimal? miktar, string birim)> degerler, out string birim)
    {
        birim = null;
        // Entries missing either a quantity or a unit are ignored; if none remain, the result is
        // null and the unit stays null.
        var liste = degerler.Where(x => x.miktar.HasValue && !string.IsNullOrWhiteSpace(x.birim)).ToList();
        if (liste.Count == 0) return null;
        // Units are trimmed and compared case-insensitively, so "kg" and "KG " count as one unit
        // and the first spelling seen is returned.
        var birimler = liste.Select(x => x.birim.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (birimler.Count != 1) return null; // farkli birimler toplanamaz
        birim = birimler[0].Length == 0 ? null : birimler[0];
        // Every remaining entry has a value because of the earlier filter, so the fallback to zero
        // never adds anything. Example: 2.5 kg + 1 KG gives 3.5 with unit "kg".
        return Y(liste.Sum(x => x.miktar ?? 0m));
    }
}
