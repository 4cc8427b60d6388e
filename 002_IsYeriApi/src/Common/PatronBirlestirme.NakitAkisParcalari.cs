/*
 * Merges per-source cash-flow summaries into one summary by summing amounts and counts.
 * NakitMevcutlari concatenates rows, groups panels by panel name and currency totals by currency.
 * NakitYonu and Topla add up direction totals and their amount/count buckets. NakitKovalari and
 * Doluluk merge keyed series through AyBirlestir, which keeps the order in which keys first
 * appear. When an opening balance is given, included buckets get a running cumulative total.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Birden çok kaynaktan gelen patron özet listelerini anahtara göre birleştirir; tutarlar ve adetler toplanır.
/// </summary>
public static partial class PatronBirlestirme
{
    /// <summary>Nakit mevcutlarını birleştirir; aynı paneller ve aynı döviz cinsleri toplanır, çevrilemeyen kart sayıları da toplanır.</summary>
    private static PatronNakitMevcutlarDto? NakitMevcutlari(IReadOnlyList<PatronNakitAkisDto> d)
    {
        // One source without Mevcutlar makes the whole merged result null, as does an empty input.
        if (d.Count == 0 || d.Any(x => x.Mevcutlar is null))
        {
            return null;
        }

        // The null-forgiving operator rests on the check above.
        var bicime = d.Select(x => x.Mevcutlar!).ToList();
        var satirlar = bicime.SelectMany(x => x.Satirlar).ToList();
        var pano = bicime.SelectMany(x => x.Paneller).ToList();
        // Rows are concatenated without merging. Panels are grouped by ordinal name and take the
        // title of their first occurrence. Currency totals are grouped by currency and sorted by
        // it.
        return new PatronNakitMevcutlarDto
        {
            Satirlar = satirlar,
            Paneller = pano.GroupBy(p => p.Panel, StringComparer.Ordinal).Select(g => new PatronNakitPanelToplamiDto
            {
                Panel = g.Key,
                Baslik = g.First().Baslik,
                ToplamTl = Y(g.Sum(p => p.ToplamTl))
            }).ToList(),
            ToplamTl = Y(bicime.Sum(x => x.ToplamTl)),
            DovizliToplamlar = bicime.SelectMany(x => x.DovizliToplamlar).GroupBy(x => x.DovizCinsi).OrderBy(g => g.Key)
                .Select(g => new PatronNakitDovizToplamiDto { DovizCinsi = g.Key, Toplam = Y(g.Sum(x => x.Toplam)) }).ToList(),
            CevrilemeyenKart = bicime.Sum(x => x.CevrilemeyenKart)
        };
    }

    private static PatronNakitYonuDto NakitYonu(IEnumerable<PatronNakitYonuDto> yonler)
    {
        var liste = yonler.ToList();
        return new PatronNakitYonuDto
        {
            Toplam = Y(liste.Sum(y => y.Toplam)),
            Adet = liste.Sum(y => y.Adet),
            Gecikmis = Topla(liste.Select(y => y.Gecikmis)),
            EskiKapatilmamis = Topla(liste.Select(y => y.EskiKapatilmamis)),
            Sonra = Topla(liste.Select(y => y.Sonra))
        };
    }

    /// <summary>
    /// Nakit kovalarını anahtara göre birleştirir. Açılış verilmişse kümülatif tutar
    /// yalnız ileri toplamaya dahil kovalarda yürütülür.
    /// </summary>
    private static List<PatronNakitKovasiDto> NakitKovalari(IEnumerable<IReadOnlyList<PatronNakitKovasiDto>> listeler, decimal? acilis)
    {
        // A merged bucket counts toward the forward sum if any source marked it so.
        var toplam = AyBirlestir(listeler, k => k.Anahtar, (anahtar, liste) => new PatronNakitKovasiDto
        {
            Anahtar = anahtar,
            Giris = Y(liste.Sum(x => x.Giris)),
            Cikis = Y(liste.Sum(x => x.Cikis)),
            Net = Y(liste.Sum(x => x.Net)),
            GirisAdet = liste.Sum(x => x.GirisAdet),
            CikisAdet = liste.Sum(x => x.CikisAdet),
            IleriToplamaDahil = liste.Any(x => x.IleriToplamaDahil)
        });
        // Without an opening balance, Kumulatif is not set here.
        if (acilis is not { } calisan)
        {
            return toplam;
        }

        // The running total follows AyBirlestir's first-seen key order. Excluded buckets are
        // skipped and do not move it. Example: opening 100 with included nets 20 and -5 gives
        // cumulative values 120 and then 115.
        foreach (var k in toplam.Where(k => k.IleriToplamaDahil))
        {
            calisan += k.Net;
            k.Kumulatif = Y(calisan);
        }

        return toplam;
    }

    internal static List<PatronKirilimDolulukDto> Doluluk(IEnumerable<IReadOnlyList<PatronKirilimDolulukDto>> listeler)
    {
        // The label is the first non-blank Etiket, falling back to the key. The period is the
        // first non-blank Donem, or null when none exists.
        var toplam = AyBirlestir(listeler, x => x.Alan, static (alan, liste) => PatronDoluluk.Olc(
            alan,
            liste.Select(x => x.Etiket).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)) ?? alan,
            liste.Sum(x => x.Dolu),
            liste.Sum(x => x.Toplam),
            liste.Select(x => x.Donem).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e))));
        return toplam;
    }

    private static PatronTutarAdetDto Topla(IEnumerable<PatronTutarAdetDto> liste)
    {
        var x = liste.ToList();
        return new PatronTutarAdetDto { Tutar = Y(x.Sum(y => y.Tutar)), Adet = x.Sum(y => y.Adet) };
    }

    /// <summary>Anahtar serisinde ilk kayıt sırasını koruyarak gruplayıp birleştirir.</summary>
    internal static List<T> AyBirlestir<T>(IEnumerable<IReadOnlyList<T>> listeler, Func<T, string> anahtar, Func<string, List<T>, T> birlestir)
    {
        // The sira list records the order in which keys are first seen, so the output order does
        // not depend on dictionary enumeration.
        List<string> sira = [];
        Dictionary<string, List<T>> gruplar = new(StringComparer.Ordinal);

        foreach (var liste in listeler)
        {
            foreach (var kayit in liste)
            {
                var k = anahtar(kayit);
                if (!gruplar.TryGetValue(k, out var grup))
                {
                    grup = [];
                    gruplar[k] = grup;
                    sira.Add(k);
                }

                grup.Add(kayit);
            }
        }

        // Example: inputs [A,B] and [B,C] produce the order A, B, C, and B's group holds both B
        // records in input order. Empty input yields an empty list.
        return sira.Select(a => birlestir(a, gruplar[a])).ToList();
    }
}
