/*
 * Merges per-firm stock results into one PatronStokDto. Counts, sales and values are summed across
 * firms, groups and units are combined by key, and items are concatenated and ranked. Value and
 * profit status are recomputed from the summed totals through PatronStokHesabi. The group and item
 * lists are cut to the given limits, and the truncation flags also carry over from any source
 * firm.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

public static partial class PatronBirlestirme
{
    /// <summary>
    /// secim becomes the Firma label of the merged result; grupSiniri and kalemSiniri cap the group
    /// and item lists, and a value of 0 or less keeps them whole.
    /// </summary>
    public static PatronStokDto Stok(IReadOnlyList<PatronFirmaSonucu<PatronStokDto>> sonuclar, string secim, bool konsolide,
        int grupSiniri, int kalemSiniri)
    {
        var degerler = Degerler(sonuclar);
        // Outside consolidated mode a single firm's DTO is returned unchanged, so the limits and
        // the secim label are not applied to it.
        if (!konsolide && degerler.Count == 1)
        {
            return degerler[0];
        }

        // Period dates and Kirilim are taken from the first value; with no values they fall back
        // to empty strings.
        var ilk = degerler.FirstOrDefault();
        var maliyetli = degerler.Sum(d => d.MaliyetliKalem);
        var maliyetsiz = degerler.Sum(d => d.MaliyetsizKalem);
        // The first firm with a positive cost rate supplies the rate; if none has one, the type's
        // default is used.
        var kur = degerler.Select(d => d.MaliyetKuru).FirstOrDefault(k => k > 0);
        var (durum, aciklama) = PatronStokHesabi.DegerDurumu(kur, maliyetli, maliyetsiz);

        // Groups from different firms merge on an exact, case-sensitive Kod. Deger stays null only
        // when every entry lacks it, so null and 5 merge to 5, and null ranks as 0 when sorting.
        var grupTumu = degerler
            .SelectMany(d => d.Gruplar)
            .GroupBy(g => g.Kod, StringComparer.Ordinal)
            .Select(g => new PatronStokGrubuDto
            {
                Kod = g.Key,
                Ad = g.Select(x => x.Ad).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "",
                Miktar = g.Sum(x => x.Miktar),
                KalemSayisi = g.Sum(x => x.KalemSayisi),
                Ciro = g.Sum(x => x.Ciro),
                Deger = g.Any(x => x.Deger is not null) ? g.Sum(x => x.Deger ?? 0) : null,
            })
            .OrderByDescending(g => g.Deger ?? 0)
            .ThenByDescending(g => g.Ciro)
            .ThenByDescending(g => g.Miktar)
            .ThenBy(g => g.Kod, StringComparer.Ordinal)
            .ToList();

        // Items are not merged, so the same Kod from two firms stays as two rows; FirmaKod is the
        // last tie-breaker so equal rows keep a fixed order.
        var kalemlerTumu = degerler
            .SelectMany(d => d.Kalemler)
            .OrderByDescending(k => k.Miktar)
            .ThenByDescending(k => k.Ciro)
            .ThenBy(k => k.Kod, StringComparer.Ordinal)
            .ThenBy(k => k.FirmaKod, StringComparer.Ordinal)
            .ToList();

        // Units merge ignoring case, so kg and KG add up, and the merged entry keeps the spelling
        // seen first.
        var birimlerTumu = degerler
            .SelectMany(d => d.Birimler)
            .GroupBy(b => b.Birim, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronStokBirimDto
            {
                Birim = g.Key,
                Miktar = g.Sum(x => x.Miktar),
                KalemSayisi = g.Sum(x => x.KalemSayisi),
            })
            .OrderByDescending(b => b.Miktar)
            .ThenBy(b => b.Birim, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var toplamKalem = maliyetli + maliyetsiz;
        // With no firm values, or with every firm reporting KarKapali, profit is reported as
        // kapali with zero coverage instead of being recomputed.
        var ticariKapali = degerler.Count == 0 || degerler.All(d => d.KarDurumu == PatronStokHesabi.KarKapali);
        var (karDurumu, karAciklamasi, karKapsamOrani) = ticariKapali
            ? ("kapali", "", 0)
            : PatronStokHesabi.KarDurumu(degerler.Sum(d => d.ToplamCiro), degerler.Sum(d => d.MaliyetliCiro));

        // Under veri_yok the total value, rate and rate date are nulled. Cost coverage is costed
        // items over all items to four decimals, so 3 and 1 give 0.75. Cost of sales and profit
        // are filled only for hazir or kismi.
        return new PatronStokDto
        {
            Firma = secim,
            Konsolide = konsolide,
            Baslangic = ilk?.Baslangic ?? "",
            Bitis = ilk?.Bitis ?? "",
            Kirilim = ilk?.Kirilim ?? "",
            ToplamMiktar = PatronStokHesabi.MiktarYuvarla(degerler.Sum(d => d.ToplamMiktar)),
            Birimler = birimlerTumu,
            CokBirimli = birimlerTumu.Count > 1,
            DegerDurumu = durum,
            DegerAciklamasi = aciklama,
            ToplamDeger = durum == "veri_yok" ? null : Y(degerler.Sum(d => d.ToplamDeger ?? 0)),
            MaliyetKuru = durum == "veri_yok" ? null : kur,
            MaliyetKuruTarihi = durum == "veri_yok" ? null : degerler
                .Select(d => d.MaliyetKuruTarihi)
                .FirstOrDefault(t => t != null),
            MaliyetliKalem = maliyetli,
            MaliyetsizKalem = maliyetsiz,
            MaliyetKapsamOrani = toplamKalem == 0 ? 0 : Math.Round((double)maliyetli / (double)toplamKalem, 4),
            ToplamCiro = Y(degerler.Sum(d => d.ToplamCiro)),
            ToplamSatisMiktari = PatronStokHesabi.MiktarYuvarla(degerler.Sum(d => d.ToplamSatisMiktari)),
            SatisMaliyeti = karDurumu is "hazir" or "kismi"
                ? Y(degerler.Sum(d => d.SatisMaliyeti ?? 0))
                : null,
            Kar = karDurumu is "hazir" or "kismi"
                ? Y(degerler.Sum(d => d.Kar ?? 0))
                : null,
            KarDurumu = karDurumu,
            KarAciklamasi = karAciklamasi,
            KarKapsamOrani = karKapsamOrani,
            MaliyetliCiro = Y(degerler.Sum(d => d.MaliyetliCiro)),
            Gruplar = grupSiniri > 0 && grupTumu.Count > grupSiniri
                ? grupTumu.Take(grupSiniri).ToList()
                : grupTumu,
            GruplarKirpildi = degerler.Any(d => d.GruplarKirpildi) || (grupSiniri > 0 && grupTumu.Count > grupSiniri),
            Kalemler = kalemSiniri > 0 && kalemlerTumu.Count > kalemSiniri
                ? kalemlerTumu.Take(kalemSiniri).ToList()
                : kalemlerTumu,
            KalemlerKirpildi = degerler.Any(d => d.KalemlerKirpildi) || (kalemSiniri > 0 && kalemlerTumu.Count > kalemSiniri),
            AylikSeri = AyBirlestir(
                degerler.Select(d => d.AylikSeri),
                n => n.Etiket,
                (donem, noktalar) => new PatronSeriNoktasiDto
                {
                    Etiket = donem,
                    Deger = Y(noktalar.Sum(x => x.Deger)),
                    IkinciDeger = PatronStokHesabi.MiktarYuvarla(noktalar.Sum(x => x.IkinciDeger ?? 0))
                }),
            Doluluk = Doluluk(degerler.Select(d => d.Doluluk)),
            FirmaHatalari = Hatalar(sonuclar),
            GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, d => d.GrupIciElenen, null)
        };
    }
}
