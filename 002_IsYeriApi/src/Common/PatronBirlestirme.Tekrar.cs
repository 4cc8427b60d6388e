/*
 * Merges a list of partial report DTOs into one result per report kind: account panel, expense,
 * project and stock. Each method flattens the lists of all parts, merges rows that share a code or
 * label, sums their amounts, keeps the first non-blank text for names, and sorts the result.
 * Decimal totals in the first three methods pass through Y, while the stock merge sums raw values.
 * The methods share no state and can be called in any order. Each part's lists must be non-null,
 * because SelectMany throws on a null inner sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

public static partial class PatronBirlestirme
{
    /// <summary>
    /// Combines account panel parts. An empty list gives empty lists and zero for every summed
    /// field.
    /// </summary>
    public static PatronHesapPaneliDto BirlestirHesap(IReadOnlyList<PatronHesapPaneliDto> parcalar)
    {
        // Accounts from all parts stay as separate rows and are not merged by code. They are
        // ordered by the size of the balance, ignoring sign, so a balance of -900 sorts before one
        // of 500. Ties fall back to firm code, then account code.
        var sonuc = new PatronHesapPaneliDto
        {
            Hesaplar = parcalar.SelectMany((PatronHesapPaneliDto x) => x.Hesaplar).OrderByDescending((PatronHesapDto h) => Math.Abs(h.Bakiye)).ThenBy((PatronHesapDto h) => h.FirmaKod).ThenBy((PatronHesapDto h) => h.Kod).ToList()
        };
        sonuc.Toplam = Y(parcalar.Sum((PatronHesapPaneliDto x) => x.Toplam));
        // Dates are taken as the latest value across parts, not summed.
        sonuc.SonKayitTarihi = parcalar.Max((PatronHesapPaneliDto x) => x.SonKayitTarihi);
        sonuc.MuhasebeSonFisTarihi = parcalar.Max((PatronHesapPaneliDto x) => x.MuhasebeSonFisTarihi);
        // Foreign-currency accounts use the same row-keeping and ordering as Hesaplar above.
        sonuc.DovizliHesaplar = parcalar.SelectMany((PatronHesapPaneliDto x) => x.DovizliHesaplar).OrderByDescending((PatronHesapDto h) => Math.Abs(h.Bakiye)).ThenBy((PatronHesapDto h) => h.FirmaKod).ThenBy((PatronHesapDto h) => h.Kod).ToList();
        // Groups with the same code are merged ignoring case, so "ab" and "AB" become one group
        // keyed by whichever casing came first. Balances and account counts add up; for example,
        // groups with 2 and 3 accounts give 5.
        sonuc.Gruplar = parcalar.SelectMany((PatronHesapPaneliDto x) => x.Gruplar).GroupBy((PatronHesapGrubuDto g) => g.Kod, StringComparer.OrdinalIgnoreCase).Select(delegate (IGrouping<string, PatronHesapGrubuDto> g)
        {
            PatronHesapGrubuDto patronHesapGrubuDto = new PatronHesapGrubuDto();
            patronHesapGrubuDto.Kod = g.Key;
            // The first non-blank name wins. If every part's name is blank, the merged name stays
            // null.
            patronHesapGrubuDto.Ad = g.Select((PatronHesapGrubuDto x) => x.Ad).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a));
            patronHesapGrubuDto.Bakiye = Y(g.Sum((PatronHesapGrubuDto x) => x.Bakiye));
            patronHesapGrubuDto.HesapSayisi = g.Sum((PatronHesapGrubuDto x) => x.HesapSayisi);
            return patronHesapGrubuDto;
        }).OrderBy((PatronHesapGrubuDto g) => g.Kod).ToList();
        sonuc.Notlar = parcalar.SelectMany((PatronHesapPaneliDto x) => x.Notlar).ToList();
        // Flow rows are sorted by month before grouping, because GroupBy keeps first-occurrence
        // order, so the groups come out in month order. Months match case-sensitively and sort as
        // strings, so the order is chronological only when Ay is written in a sortable form.
        sonuc.Akis = (from a in parcalar.SelectMany((PatronHesapPaneliDto x) => x.Akis)
                      orderby a.Ay
                      select a).GroupBy((PatronAkisAyiDto a) => a.Ay).Select(delegate (IGrouping<string, PatronAkisAyiDto> g)
        {
            return new PatronAkisAyiDto
            {
                Ay = g.Key,
                Artis = Y(g.Sum((PatronAkisAyiDto x) => x.Artis)),
                Azalis = Y(g.Sum((PatronAkisAyiDto x) => x.Azalis)),
                Net = Y(g.Sum((PatronAkisAyiDto x) => x.Net))
            };
        }).ToList();
        // Bank rows are not merged. They are ordered by firm code, and within a firm the largest
        // absolute balance comes first.
        sonuc.Bankalar = parcalar.SelectMany((PatronHesapPaneliDto x) => x.Bankalar).OrderBy((PatronBankaDto b) => b.FirmaKod).ThenByDescending((PatronBankaDto b) => Math.Abs(b.Bakiye)).ToList();
        return sonuc;
    }

    /// <summary>
    /// Merges expense parts. Items that share a code, ignoring case, become one row whose FirmaKod
    /// is set to empty.
    /// </summary>
    public static PatronMasrafDto BirlestirMasraf(IReadOnlyList<PatronMasrafDto> parcalar)
    {
        // Catch-all items, meaning those marked Kirilimsiz or with code "(diğer)", are sorted to
        // the end. The rest are ranked by amount descending, then by code. KalemlerKirpildi is
        // true if any part was trimmed. Tumu uses All, so it is true only when every part is true,
        // and also true for an empty list. GrupIciElenen comes from the first part that has one.
        return new PatronMasrafDto
        {
            Kalemler = parcalar.SelectMany((PatronMasrafDto x) => x.Kalemler).GroupBy((PatronMasrafKalemiDto k) => k.Kod, StringComparer.OrdinalIgnoreCase).Select(delegate (IGrouping<string, PatronMasrafKalemiDto> g)
            {
                // birim is filled through the out argument of MiktarBirlestir. It is read by Birim
                // afterwards, which works because object initializer members run in written order,
                // so Miktar must stay above Birim.
                string birim;
                // Ad falls back to the code itself when every part's name is blank, while GrupKod
                // and GrupAd may stay null. Kirilimsiz is set if any part marks the item.
                return new PatronMasrafKalemiDto
                {
                    FirmaKod = "",
                    Kod = g.Key,
                    Ad = g.Select((PatronMasrafKalemiDto x) => x.Ad).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)) ?? g.Key,
                    GrupKod = g.Select((PatronMasrafKalemiDto x) => x.GrupKod).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                    GrupAd = g.Select((PatronMasrafKalemiDto x) => x.GrupAd).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                    Tutar = Y(g.Sum((PatronMasrafKalemiDto x) => x.Tutar)),
                    Adet = g.Sum((PatronMasrafKalemiDto x) => x.Adet),
                    Kirilimsiz = g.Any((PatronMasrafKalemiDto x) => x.Kirilimsiz),
                    Miktar = MiktarBirlestir(g.Select((PatronMasrafKalemiDto x) => (x.Miktar, x.Birim)), out birim),
                    Birim = birim
                };
            }).OrderBy((PatronMasrafKalemiDto k) => (k.Kirilimsiz || k.Kod == "(diğer)") ? 1 : 0).ThenByDescending((PatronMasrafKalemiDto k) => k.Tutar).ThenBy((PatronMasrafKalemiDto k) => k.Kod).ToList(),
            KalemlerKirpildi = parcalar.Any((PatronMasrafDto x) => x.KalemlerKirpildi),
            ToplamGider = Y(parcalar.Sum((PatronMasrafDto x) => x.ToplamGider)),
            ToplamIade = Y(parcalar.Sum((PatronMasrafDto x) => x.ToplamIade)),
            Net = Y(parcalar.Sum((PatronMasrafDto x) => x.Net)),
            CikarilanSatis = new PatronTutarAdetDto
            {
                Tutar = Y(parcalar.Sum((PatronMasrafDto x) => x.CikarilanSatis?.Tutar ?? 0m)),
                Adet = parcalar.Sum((PatronMasrafDto x) => x.CikarilanSatis?.Adet ?? 0)
            },
            AylikSeri = (from n in parcalar.SelectMany((PatronMasrafDto x) => x.AylikSeri)
                         orderby n.Etiket
                         select n).GroupBy((PatronSeriNoktasiDto n) => n.Etiket).Select(delegate (IGrouping<string, PatronSeriNoktasiDto> g)
            {
                // Monthly points are sorted by label and then grouped, so the output follows label
                // order. Missing second and third values count as zero, so the merged point always
                // has them set; for example, null and 4 give 4.
                return new PatronSeriNoktasiDto
                {
                    Etiket = g.Key,
                    Deger = Y(g.Sum((PatronSeriNoktasiDto x) => x.Deger)),
                    IkinciDeger = new decimal?(Y(g.Sum((PatronSeriNoktasiDto x) => x.IkinciDeger.GetValueOrDefault()))),
                    UcuncuDeger = new decimal?(Y(g.Sum((PatronSeriNoktasiDto x) => x.UcuncuDeger.GetValueOrDefault())))
                };
            }).ToList(),
            YillikSeri = (from n in parcalar.SelectMany((PatronMasrafDto x) => x.YillikSeri)
                          orderby n.Etiket
                          select n).GroupBy((PatronSeriNoktasiDto n) => n.Etiket).Select(delegate (IGrouping<string, PatronSeriNoktasiDto> g)
            {
                // Yearly points merge the same way as monthly ones: sorted by label, grouped, and
                // with missing extra values counted as zero.
                return new PatronSeriNoktasiDto
                {
                    Etiket = g.Key,
                    Deger = Y(g.Sum((PatronSeriNoktasiDto x) => x.Deger)),
                    IkinciDeger = new decimal?(Y(g.Sum((PatronSeriNoktasiDto x) => x.IkinciDeger.GetValueOrDefault()))),
                    UcuncuDeger = new decimal?(Y(g.Sum((PatronSeriNoktasiDto x) => x.UcuncuDeger.GetValueOrDefault())))
                };
            }).ToList(),
            Tumu = parcalar.All((PatronMasrafDto x) => x.Tumu),
            MerkezSecenekleri = parcalar.SelectMany((PatronMasrafDto x) => x.MerkezSecenekleri).ToList(),
            GrupSecenekleri = parcalar.SelectMany((PatronMasrafDto x) => x.GrupSecenekleri).ToList(),
            Doluluk = parcalar.SelectMany((PatronMasrafDto x) => x.Doluluk).ToList(),
            GrupIciElenen = parcalar.Select((PatronMasrafDto x) => x.GrupIciElenen).FirstOrDefault((PatronGrupIciDto g) => g != null)
        };
    }

    /// <summary>
    /// Merges project parts by project code. Unlike the expense and stock merges, this grouping is
    /// case-sensitive, so "p1" and "P1" remain separate rows.
    /// </summary>
    public static PatronProjeDto BirlestirProje(IReadOnlyList<PatronProjeDto> parcalar)
    {
        // The query is deferred and runs once, when the sorted list below is materialised by
        // ToList.
        var projeler = from k in parcalar.SelectMany((PatronProjeDto x) => x.Projeler)
                       group k by k.Kod into g
                       select new PatronProjeKalemiDto
                       {
                           // Merged projects carry an empty firm code. Text fields take the first
                           // non-blank value and can end up null. The intra-group income and
                           // expense columns are combined through ToplaNull from the per-part
                           // values, not through Sum.
                           FirmaKod = "",
                           Kod = g.Key,
                           Ad = g.Select((PatronProjeKalemiDto x) => x.Ad).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                           Durum = g.Select((PatronProjeKalemiDto x) => x.Durum).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                           GrupKod = g.Select((PatronProjeKalemiDto x) => x.GrupKod).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                           MerkezKod = g.Select((PatronProjeKalemiDto x) => x.MerkezKod).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)),
                           Gelir = Y(g.Sum((PatronProjeKalemiDto x) => x.Gelir)),
                           Gider = Y(g.Sum((PatronProjeKalemiDto x) => x.Gider)),
                           Net = Y(g.Sum((PatronProjeKalemiDto x) => x.Net)),
                           CariBakiye = Y(g.Sum((PatronProjeKalemiDto x) => x.CariBakiye)),
                           StokHareketTutari = Y(g.Sum((PatronProjeKalemiDto x) => x.StokHareketTutari)),
                           Kirilimsiz = g.Any((PatronProjeKalemiDto x) => x.Kirilimsiz),
                           GrupIciGelir = ToplaNull(g.Select((PatronProjeKalemiDto x) => x.GrupIciGelir)),
                           GrupIciGider = ToplaNull(g.Select((PatronProjeKalemiDto x) => x.GrupIciGider))
                       };

        // Catch-all projects go last. The rest are ranked by net result descending, then by code.
        return new PatronProjeDto
        {
            Projeler = (from k in projeler
                        orderby (k.Kirilimsiz || k.Kod == "(diğer)") ? 1 : 0, k.Net descending, k.Kod
                        select k).ToList(),
            ProjelerKirpildi = parcalar.Any((PatronProjeDto x) => x.ProjelerKirpildi),
            Doluluk = parcalar.SelectMany((PatronProjeDto x) => x.Doluluk).ToList(),
            Notlar = parcalar.SelectMany((PatronProjeDto x) => x.Notlar).ToList(),
            GrupIciElenen = parcalar.Select((PatronProjeDto x) => x.GrupIciElenen).FirstOrDefault((PatronGrupIciDto g) => g != null)
        };
    }

    /// <summary>
    /// Merges stock parts. Counts and amounts here are summed directly, without going through Y.
    /// </summary>
    public static PatronStokDto BirlestirStok(IReadOnlyList<PatronStokDto> parcalar)
    {
        // MaliyetKuru takes the first positive rate, skipping null and zero entries, and is null
        // if no part has a positive rate. Currency codes are ranked by how often they occur across
        // all parts, then alphabetically, so USD, EUR, USD gives USD, EUR.
        return new PatronStokDto
        {
            MaliyetliKalem = parcalar.Sum((PatronStokDto x) => x.MaliyetliKalem),
            MaliyetsizKalem = parcalar.Sum((PatronStokDto x) => x.MaliyetsizKalem),
            MaliyetKuru = parcalar.Select((PatronStokDto x) => x.MaliyetKuru).FirstOrDefault((decimal? k) => k.HasValue && k.GetValueOrDefault() > 0m),
            MaliyetDovizKodlari = (from k in parcalar.SelectMany((PatronStokDto x) => x.MaliyetDovizKodlari)
                                   where !string.IsNullOrEmpty(k)
                                   group k by k).OrderByDescending((IGrouping<string, string> g) => g.Count()).ThenBy((IGrouping<string, string> g) => g.Key)
                                       .Select(g => g.Key)
                                       .ToList(),
            MaliyetTutar = parcalar.Sum((PatronStokDto x) => x.MaliyetTutar),
            MaliyetTutarGuncel = parcalar.Sum((PatronStokDto x) => x.MaliyetTutarGuncel),
            Gruplar = (from g in parcalar.SelectMany((PatronStokDto x) => x.Gruplar)
                       orderby g.Kod == "(kodsuz)"
                       select g).GroupBy((PatronStokGrubuDto g) => g.Kod, StringComparer.OrdinalIgnoreCase).Select(g => new PatronStokGrubuDto
                      {
                          // Before grouping, rows coded exactly "(kodsuz)" are sorted after all
                          // others, since false sorts before true and the other rows keep their
                          // order, so that group comes last. Grouping itself ignores case.
                          // TurKodlari joins the trimmed, non-empty, sorted and distinct codes of
                          // all members, so "B, A" and "A,C" give "A, B, C".
                          Kod = g.Key,
                          Ad = g.Select((PatronStokGrubuDto x) => x.Ad).FirstOrDefault((string a) => !string.IsNullOrWhiteSpace(a)) ?? g.Key,
                          TurKodlari = string.Join(", ", (from x in g
                                                          from t in (x.TurKodlari ?? "").Split(',')
                                                          let tk = t.Trim()
                                                          where tk.Length > 0
                                                          orderby tk
                                                          select tk).Distinct()),
                          MaliyetlenenKalem = g.Sum((PatronStokGrubuDto x) => x.MaliyetlenenKalem),
                          MaliyetTutar = g.Sum((PatronStokGrubuDto x) => x.MaliyetTutar),
                          SatisTutari = g.Sum((PatronStokGrubuDto x) => x.SatisTutari),
                          SatistanToplam = g.Sum((PatronStokGrubuDto x) => x.SatistanToplam),
                          GelirGider = g.Sum((PatronStokGrubuDto x) => x.GelirGider),
                          Brut = g.Sum((PatronStokGrubuDto x) => x.Brut),
                          MaliyetToplami = g.Sum((PatronStokGrubuDto x) => x.MaliyetToplami),
                          Miktar = g.Sum((PatronStokGrubuDto x) => x.Miktar)
                      }).ToList()
        };
    }
}
