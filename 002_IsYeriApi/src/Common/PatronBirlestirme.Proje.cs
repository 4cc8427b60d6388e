/*
 * Merges the project results of several companies into one response. Items that share a code,
 * compared case-insensitively, are summed into one row. When a positive row limit is exceeded, the
 * rows with the largest absolute income-minus-expense gap are kept and the rest are folded into
 * one "(diğer)" row. Header fields come from the first value, while notes, errors, fill status and
 * intra-group eliminations are gathered from every result.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// İki+ firmanın Patron sonuçlarını tek konsolide cevapta toplar.
/// </summary>
public static partial class PatronBirlestirme
{
    public static PatronProjeDto Proje(
        IReadOnlyList<PatronFirmaSonucu<PatronProjeDto>> sonuclar,
        string secim,
        bool konsolide,
        int satirSiniri)
    {
        var degerler = Degerler(sonuclar);
        // A single unconsolidated value is returned as is. With several values, the merge runs
        // even when konsolide is false.
        if (!konsolide && degerler.Count == 1) return degerler[0];

        // ilk is null when there are no values, so the header fields below fall back to empty
        // strings.
        var ilk = degerler.FirstOrDefault();
        // Aynı kodlu kalemler firmalar arasında tek satırda toplanır.
        var kalemler = degerler
            .SelectMany(p => p.Projeler)
            .GroupBy(x => x.Kod, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Count() == 1
                ? g.First()
                : new PatronProjeKalemiDto
                {
                    FirmaKod = g.First().FirmaKod,
                    Kod = g.First().Kod,
                    Ad = g.First().Ad,
                    Gelir = Y(g.Sum(x => x.Gelir)),
                    Gider = Y(g.Sum(x => x.Gider)),
                    Net = Y(g.Sum(x => x.Net)),
                    CariBakiye = Y(g.Sum(x => x.CariBakiye)),
                    StokHareketTutari = Y(g.Sum(x => x.StokHareketTutari)),
                    GrupIciGelir = ToplaNull(g.Select(x => x.GrupIciGelir)),
                    GrupIciGider = ToplaNull(g.Select(x => x.GrupIciGider))
                })
            .ToList();
        // Rows with zero income and zero expense are left out of the ranking. A satirSiniri of
        // zero or less turns the limit off.
        var anlamli = kalemler.Where(x => x.Gelir != 0 || x.Gider != 0).ToList();
        if (satirSiniri > 0 && anlamli.Count > satirSiniri)
        {
            // Limit aşıldı → en büyükleri koru, kalanı tek "(diğer)" kalemine topla.
            var ustGiderler = anlamli
                .OrderByDescending(x => Math.Abs(x.Gelir - x.Gider))
                .ThenBy(x => x.FirmaKod, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // For example, with satirSiniri 2 and ranked gaps 9, 7, 5, 3 and 1, the rows with gaps
            // 9 and 7 are kept. The other three, plus every zero row, are summed into "(diğer)",
            // including their Net and balance fields.
            var kestiler = kalemler
                .Where(x => x.Gelir == 0 && x.Gider == 0)
                .Concat(ustGiderler.Skip(satirSiniri))
                .ToList();
            kalemler = ustGiderler.Take(satirSiniri).ToList();
            kalemler.Add(new PatronProjeKalemiDto
            {
                FirmaKod = "",
                Kod = "(diğer)",
                Ad = "DİĞER",
                Gelir = Y(kestiler.Sum(x => x.Gelir)),
                Gider = Y(kestiler.Sum(x => x.Gider)),
                Net = Y(kestiler.Sum(x => x.Net)),
                CariBakiye = Y(kestiler.Sum(x => x.CariBakiye)),
                StokHareketTutari = Y(kestiler.Sum(x => x.StokHareketTutari)),
                GrupIciGelir = ToplaNull(kestiler.Select(x => x.GrupIciGelir)),
                GrupIciGider = ToplaNull(kestiler.Select(x => x.GrupIciGider))
            });
        }

        // "(diğer)" always sorts last, and the other rows follow by Gelir descending, then Kod. If
        // the limit was not exceeded, zero rows stay in the output.
        return new PatronProjeDto
        {
            Firma = secim,
            Konsolide = konsolide,
            Baslangic = ilk?.Baslangic ?? "",
            Bitis = ilk?.Bitis ?? "",
            Projeler = kalemler.OrderBy(x => x.Kod == "(diğer)" ? 1 : 0).ThenByDescending(x => x.Gelir).ThenBy(x => x.Kod, StringComparer.OrdinalIgnoreCase).ToList(),
            Doluluk = Doluluk(degerler.Select(d => d.Doluluk)),
            Kaynak = ilk?.Kaynak ?? "",
            Notlar = FirmaOnekli(sonuclar, x => x.Notlar),
            FirmaHatalari = Hatalar(sonuclar),
            GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, x => x.GrupIciElenen, PatronGrupIci.ProjeFarkNotu)
        };
    }

    /// <summary>Dolu değerlerin toplamı; hiç dolu değer yoksa null.</summary>
    private static decimal? ToplaNull(IEnumerable<decimal?> degerler) =>
        degerler.Where(x => x.HasValue).ToList() is { Count: > 0 } l ? Y(l.Sum(x => x!.Value)) : null;
}
