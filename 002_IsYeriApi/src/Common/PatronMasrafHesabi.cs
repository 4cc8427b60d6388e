/*
 * Sorts raw expense rows into expense (Gider), refund (Iade) or excluded (Haric), and builds the
 * expense dashboard result and a filtered list of single movements from them. Kur walks the rows
 * once. For each row it works out the amount and class, sets intra-group invoice rows aside into
 * their own totals, and counts excluded rows. Matching rows go into monthly buckets for the
 * requested range, a trailing twelve-month series, breakdown buckets keyed by the chosen field,
 * and option lists for center and group. Hareketler applies the same date, intra-group, class and
 * filter rules but returns one entry per row. The nested bucket classes hold running sums only for
 * the length of one call.
 */
using System.Globalization;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

public static class PatronMasrafHesabi
{
    /// <summary>
    /// These Cins values feed MasrafHareketiMi: Cins 8 always counts as an expense movement, while
    /// Cins 5 counts only when the counter type is also 5.
    /// </summary>
    public const int MasrafCinsi = 8;
    public const int DekontCinsi = 5;
    public const int MasrafKartiKarsiTuru = 5;

    /// <summary>
    /// Compared against the row's Tip in Sinifla; on a non-invoice row any Tip other than 1 is
    /// treated as a refund, not only 0.
    /// </summary>
    public const int GiderTipi = 1;

    public const int IadeTipi = 0;

    /// <summary>
    /// Decision table: a non-invoice row with Tip 1 is Gider and with any other Tip is Iade. An
    /// invoice without the Iade flag is Gider only for Tip 1, and an invoice with the flag is Iade
    /// only for Tip 0. Every other invoice combination is Haric.
    /// </summary>
    public static MasrafSinifi Sinifla(int evrakTip, bool iade, int tip)
    {
        // evrakTip=0 ve 63 fatura sayılır.
        bool fatura = evrakTip is 0 or 63;

        // A non-invoice row is never Haric, so the callers' Haric branches only ever see invoice
        // rows.
        if (!fatura) return tip == GiderTipi ? MasrafSinifi.Gider : MasrafSinifi.Iade;

        // For example, an invoice with Iade false and Tip 0 lands here as Haric, as does a flagged
        // invoice with Tip 1.
        if (!iade) return tip == GiderTipi ? MasrafSinifi.Gider : MasrafSinifi.Haric;
        return tip == IadeTipi ? MasrafSinifi.Iade : MasrafSinifi.Haric;
    }

    /// <summary>
    /// Satırın tutarı: faturada KdvHaric varsa o, yoksa Meblag'ın mutlak değeri.
    /// </summary>
    public static decimal Tutar(PatronMasrafHam s)
    {
        var evrakTipi = s.EvrakTip;

        // Uses the same invoice test as Sinifla (types 0 and 63).
        bool gider = evrakTipi is 0 or 63;

        // A non-null KdvHaric on an invoice is returned as it is, sign included. In every other
        // case Meblag is made positive, so a Meblag of -250 yields 250 and the sign comes later
        // from the class.
        if (gider && s.KdvHaric is { } kdvHaric)
        {
            return kdvHaric;
        }

        return Math.Abs(s.Meblag);
    }

    /// <summary>
    /// Hangi satırın masraf hareketi sayılacağı:
    /// Cins = 8, ya da Cins = 5 ile karşı tür = 5 (Masraf Kartı).
    /// </summary>
    public static bool MasrafHareketiMi(int cinsi, int karsiHizmet) =>
        cinsi == MasrafCinsi ||
        (cinsi == DekontCinsi && karsiHizmet == MasrafKartiKarsiTuru);

    /// <summary>
    /// The three keys are in the same order as the values Kur writes into each series point: Deger
    /// is expense, IkinciDeger is refund, UcuncuDeger is net.
    /// </summary>
    public static IReadOnlyList<PatronSeriAlaniDto> SeriAlanlari() =>
    [
        new()
        {
            Anahtar = "gider",
            Etiket = "Gider",
            Seri = 1
        },

        new()
        {
            Anahtar = "iade",
            Etiket = "İade",
            Seri = 2
        },

        new()
        {
            Anahtar = "net",
            Etiket = "Net",
            Seri = 3
        }
    ];

    /// <summary>
    /// Builds the dashboard. A satirSiniri of zero or less turns off truncation of items. A null
    /// grupIci turns off intra-group separation and leaves GrupIciElenen null. A null suzgec
    /// matches every row.
    /// </summary>
    public static PatronMasrafDto Kur(string firmaKod,
        IReadOnlyList<PatronMasrafHam> satirlar, PatronTarihAraligi.Aralik aralik, string kirilim,
        int satirSiniri, PatronGrupIciKurali grupIci = null, Suzgec suzgec = null)
    {
        // Filled only when grupIci is given and a row's counterparty is covered by it.
        decimal grupIciGider = 0, grupIciIade = 0, grupIciSatisNet = 0, disGider = 0, disIade = 0;
        int grupIciGiderAdet = 0, grupIciIadeAdet = 0, grupIciSatisAdet = 0, disAdet = 0;

        // The resolved key is what Kova and KovaKodu switch on; any value other than kart, proje,
        // muhasebe or merkez falls to the group code.
        var kirilimAnahtari = PatronMasrafKirilimi.Coz(kirilim, "grup");

        var s = suzgec ?? Suzgec.Yok;
        var aylar = PatronTarihAraligi.Aylar(aralik);

        var seri =
            new Dictionary<string, AySepeti>(StringComparer.Ordinal);

        // Every month of the range is seeded up front, so a month with no rows still yields a zero
        // point. Rows whose month key is absent are skipped by TryGetValue instead of adding new
        // keys.
        foreach (var ay in aylar) seri[ay] = new AySepeti();

        var yilSonu = aralik.Bitis.Date;
        // The trailing year is the twelve calendar months ending with the month of the range end;
        // a range ending in mid-March covers April of the previous year through March. The window
        // stops at the end date itself, not at the end of that month.
        var yilBaslangic = new DateTime(yilSonu.Year, yilSonu.Month, 1).AddMonths(-11);
        var yilAylari = Enumerable.Range(0, 12).Select(i => PatronTarihAraligi.AyAnahtari(yilBaslangic.AddMonths(i))).ToList();

        var yilSeri =
            new Dictionary<string, AySepeti>(StringComparer.Ordinal);

        foreach (var ay in yilAylari) yilSeri[ay] = new AySepeti();

        // Keys ignore case, so codes that differ only in letter case merge into one breakdown
        // item.
        var kovalar =
            new Dictionary<string, Sepet>(StringComparer.OrdinalIgnoreCase);

        var merkezSecenekleri =
            new Dictionary<string, SecenekSepeti>(StringComparer.OrdinalIgnoreCase);

        var grupSecenekleri =
            new Dictionary<string, SecenekSepeti>(StringComparer.OrdinalIgnoreCase);

        // gider and iade take only rows that pass the filter. The counts on the next line take
        // every in-range, non-excluded row that is not an intra-group invoice, whatever the
        // filter.
        decimal gider = 0, iade = 0, cikarilanTutar = 0;
        int toplamAdet = 0, kartluAdet = 0, gruplu = 0, projeli = 0, merkezli = 0, cikarilanAdet = 0;

        foreach (var ham in satirlar)
        {
            var tarih = ham.Tarih.Date;
            var aralikta = tarih >= aralik.Baslangic.Date && tarih <= aralik.Bitis.Date;
            var aySonundan =
                tarih >= yilBaslangic && tarih <= yilSonu;

            // A row can fall in the range, in the trailing year, in both or in neither; only the
            // last case is dropped here. The range may reach back before the trailing year.
            if (!aralikta && !aySonundan) continue;

            var tutar = Tutar(ham);
            var sinif = Sinifla(ham.EvrakTip, ham.Iade, ham.Tip);

            // Covered counterparties (CariCins 0) are split by document type. Invoice rows are
            // kept out of every later total: outside the range they are dropped, inside it they
            // are tallied in the intra-group figures. Non-invoice rows are counted as "dis" and
            // still fall through to normal processing.
            if (grupIci != null && ham.CariCins == 0 &&
                grupIci.Kapsar(firmaKod, ham.CariKod)
               )
            {
                var tur = ham.EvrakTip;

                bool fatura =
                    tur is 0 or 63;

                if (fatura)
                {
                    if (!aralikta) continue;

                    switch (sinif)
                    {
                        case MasrafSinifi.Gider:
                            grupIciGider += tutar;
                            grupIciGiderAdet++;
                            break;
                        case MasrafSinifi.Iade:
                            grupIciIade += tutar;
                            grupIciIadeAdet++;
                            break;
                        default:
                            // A Haric invoice here is treated as a service sale: a sale adds and a
                            // return subtracts, so a sale of 100 with a return of 30 nets to 70.
                            grupIciSatisNet += ham.Iade ? -tutar : tutar;
                            grupIciSatisAdet++;
                            break;
                    }

                    continue;
                }

                if (aralikta)
                {
                    disAdet++;
                    // A non-invoice row can only be Gider or Iade, so the else branch is always a
                    // refund.
                    if (sinif == MasrafSinifi.Gider) disGider += tutar;
                    else disIade += tutar;
                }
            }

            // Masraf olmayan satırlar yalnız çıkarılan satış olarak sayılır.
            if (sinif == MasrafSinifi.Haric)
            {
                // Excluded rows count only inside the range; in either case they never reach the
                // series or the breakdown.
                if (aralikta)
                {
                    cikarilanTutar += tutar;
                    cikarilanAdet++;
                }

                continue;
            }

            // Normalised bucket keys for group and center; these are what the filters compare, and
            // the key "(yok)" is what the "-" filter value matches.
            var gg = PatronDoluluk.Kova(ham.GrupKod);
            var ss = PatronDoluluk.Kova(ham.SorumlulukKod);
            var detayEslesir =
                s.MerkezEslesir(ss) && s.GrupEslesir(gg);

            // The trailing-year series honours the filter but not the range, so it can include
            // months before the range start.
            if (aySonundan && detayEslesir && yilSeri.TryGetValue(
                    PatronTarihAraligi.AyAnahtari(tarih), out var ayGelenKova
                ))
            {
                if (sinif == MasrafSinifi.Gider) ayGelenKova.Gider += tutar;
                else ayGelenKova.Iade += tutar;
            }

            if (!aralikta) continue;

            // The fill-rate counts and the option lists below are taken before the filter check.
            // That way the center and group choices keep listing every value even while one is
            // selected.
            toplamAdet++;
            if (!PatronDoluluk.Bos(ham.Kod)) kartluAdet++;
            if (!PatronDoluluk.Bos(ham.GrupKod)) gruplu++;
            if (!PatronDoluluk.Bos(ham.ProjeKod)) projeli++;
            if (!PatronDoluluk.Bos(ham.SorumlulukKod)) merkezli++;

            // Signed amount for the option lists: expense positive, refund negative.
            var net = sinif == MasrafSinifi.Gider ? tutar : -tutar;

            Secenek(merkezSecenekleri, ss, ham.SorumlulukAd, net);
            Secenek(grupSecenekleri, gg, ham.GrupAd, net);
            if (detayEslesir is not true) continue;

            if (sinif == MasrafSinifi.Gider) gider += tutar;
            else iade += tutar;

            var ayAnahtari = PatronTarihAraligi.AyAnahtari(tarih);
            // Only seeded month keys receive amounts; the totals above have already been updated
            // either way.
            if (seri.TryGetValue(ayAnahtari, out var ayKova))
            {
                if (sinif == MasrafSinifi.Gider) ayKova.Gider += tutar;
                else ayKova.Iade += tutar;
            }

            var kova = Kova(kovalar, kirilimAnahtari, ham);
            if (sinif == MasrafSinifi.Gider) kova.Gider += tutar;
            else kova.Iade += tutar;

            kova.Adet++;
            // Quantity is added with the same sign rule as the amount, so refunds lower the
            // bucket's quantity.
            kova.MiktarEkle(ham, sinif == MasrafSinifi.Gider);
        }

        // Each item's Tutar is expense minus refund for its bucket, rounded.
        var kalemler = kovalar.Values.Select(k =>
        {
            var (miktar, birim) = k.MiktarSonucu();

            return new PatronMasrafKalemiDto
            {
                FirmaKod = firmaKod,
                Kod = k.Kod,
                Ad = k.Ad,
                GrupKod = k.GrupKod,
                GrupAd = k.GrupAd,
                Tutar = PatronHesapHesabi.Yuvarla(k.Gider - k.Iade),
                Adet = k.Adet,
                Kirilimsiz = k.Kirilimsiz,
                Miktar = miktar,
                Birim = birim
            };
        }).ToList();

        // Truncation runs only when the limit is positive and exceeded. Items are ranked by
        // absolute amount, ties by code, and the rest are summed into one DİĞER row; 12 items with
        // a limit of 10 give the top 10 plus DİĞER, 11 rows in all. The DİĞER row sums amounts
        // that were already rounded.
        var kalemlerKirpildi = kalemler.Count > satirSiniri && satirSiniri > 0;

        if (kalemlerKirpildi)
        {
            var tumu = kalemler.OrderByDescending(k => Math.Abs(k.Tutar))
                .ThenBy(k => k.Kod, StringComparer.OrdinalIgnoreCase).ToList();

            var kalanlar = tumu.Skip(satirSiniri).ToList();
            kalemler = tumu.Take(satirSiniri).ToList();
            kalemler.Add(new PatronMasrafKalemiDto
            {
                FirmaKod = firmaKod,
                Kod = DigerKod,
                Ad = DigerAd,
                Tutar = PatronHesapHesabi.Yuvarla(kalanlar.Sum(k => k.Tutar)),
                Adet = kalanlar.Sum(k => k.Adet)
            });
        }

        // The final order puts normal items first and the no-code and DİĞER rows last. Within each
        // group it sorts by signed amount, descending, so items with a negative net sink to the
        // bottom.
        kalemler = kalemler.OrderBy(k => k.Kirilimsiz || k.Kod == DigerKod ? 1 : 0).ThenByDescending(k => k.Tutar)
            .ThenBy(k => k.Kod, StringComparer.OrdinalIgnoreCase).ToList();

        return new PatronMasrafDto
        {
            Firma = firmaKod,
            Konsolide = false,
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
            Kirilim = kirilimAnahtari,
            ToplamGider = PatronHesapHesabi.Yuvarla(gider),
            ToplamIade = PatronHesapHesabi.Yuvarla(iade),
            Net = PatronHesapHesabi.Yuvarla(gider - iade),
            CikarilanSatis = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(cikarilanTutar),
                Adet = cikarilanAdet
            },
            Kalemler = kalemler,
            AylikSeri = aylar.Select(a => new PatronSeriNoktasiDto
            {
                Etiket = a,
                Deger = PatronHesapHesabi.Yuvarla(seri[a].Gider),
                IkinciDeger = PatronHesapHesabi.Yuvarla(seri[a].Iade),
                UcuncuDeger = PatronHesapHesabi.Yuvarla(seri[a].Gider - seri[a].Iade)
            }).ToList(),
            YillikSeri = yilAylari.Select(a => new PatronSeriNoktasiDto
            {
                Etiket = a,
                Deger = PatronHesapHesabi.Yuvarla(yilSeri[a].Gider),
                IkinciDeger = PatronHesapHesabi.Yuvarla(yilSeri[a].Iade),
                UcuncuDeger = PatronHesapHesabi.Yuvarla(yilSeri[a].Gider - yilSeri[a].Iade)
            }).ToList(),
            Merkez = string.IsNullOrWhiteSpace(s.Merkez) ? null : s.Merkez.Trim(),
            Grup = string.IsNullOrWhiteSpace(s.Grup) ? null : s.Grup.Trim(),
            MerkezSecenekleri = SecenekSonucu(merkezSecenekleri, "MERKEZSİZ"),
            GrupSecenekleri = SecenekSonucu(grupSecenekleri, "GRUPSUZ"),
            // Süzgeçten bağımsız: aralıktaki tüm masraf satırları üzerinden ölçülür.
            Doluluk =
            [
                PatronDoluluk.Olc(alan: "kart", etiket: "Masraf kartı kodu", dolu: kartluAdet, toplam: toplamAdet),
                PatronDoluluk.Olc(alan: "grup", etiket: "Masraf kartı grup kodu", dolu: gruplu, toplam: toplamAdet),
                PatronDoluluk.Olc(alan: "proje", etiket: "Proje kodu", dolu: projeli, toplam: toplamAdet),
                PatronDoluluk.Olc(alan: "sorumluluk", etiket: "Sorumluluk merkezi kodu", dolu: merkezli, toplam: toplamAdet)
            ],
            KalemlerKirpildi = kalemlerKirpildi,
            GrupIciElenen = grupIci == null
                ? null
                : GrupIciElenen(grupIci, grupIciGider, grupIciGiderAdet, grupIciIade, grupIciIadeAdet,
                    grupIciSatisNet, grupIciSatisAdet, disAdet, disGider, disIade)
        };
    }

    /// <summary>
    /// Finds or creates the option for the key and adds the signed amount. The first non-blank name
    /// seen is kept, and later names are ignored.
    /// </summary>
    private static void Secenek(Dictionary<string, SecenekSepeti> sozluk, string kova,
        string ad, decimal net)
    {
        if (!sozluk.TryGetValue(kova, out var s))
            sozluk[kova] = s = new SecenekSepeti
            {
                Kod = kova
            };

        s.Tutar += net;
        s.Adet++;
        if (string.IsNullOrWhiteSpace(s.Ad) && !string.IsNullOrWhiteSpace(ad)) s.Ad = ad.Trim();
    }

    /// <summary>Kırılımsız seçenek sona düşer.</summary>
    private static List<PatronMasrafSecenegiDto> SecenekSonucu(
        Dictionary<string, SecenekSepeti> sozluk, string kirilimsizAd
    ) => sozluk.Values.Select(s =>
            {
                // The "(yok)" bucket is shown with code "-", which is the value Suzgec.Eslesir
                // maps back to "(yok)", so choosing it filters to rows without a code. It is named
                // with the given fallback text and sorted last; the rest sort by absolute amount,
                // then by name in the current culture.
                var yokMu = s.Kod == "(yok)";

                return new PatronMasrafSecenegiDto
                {
                    Kod = yokMu ? "-" : s.Kod,
                    Ad = yokMu ? kirilimsizAd : string.IsNullOrWhiteSpace(s.Ad) ? s.Kod : s.Ad,
                    Tutar = PatronHesapHesabi.Yuvarla(s.Tutar),
                    Adet = s.Adet,
                    Kirilimsiz = yokMu
                };
            })
            .OrderBy(s => s.Kirilimsiz ? 1 : 0).ThenByDescending(s => Math.Abs(s.Tutar))
            .ThenBy(s => s.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Lists single movements within the range. Intra-group invoice rows are dropped entirely,
    /// while non-invoice intra-group rows stay. A row must pass both the center and the group
    /// filter, and a non-blank kod must match the row's breakdown key; kod "-" selects rows without
    /// that code.
    /// </summary>
    public static IReadOnlyList<PatronMasrafHareketiDto> Hareketler(string firmaKod,
        IReadOnlyList<PatronMasrafHam> satirlar, PatronTarihAraligi.Aralik aralik, string kirilim,
        string kod, Suzgec suzgec, PatronGrupIciKurali grupIci = null
    )
    {
        var anahtar = PatronMasrafKirilimi.Coz(kirilim, "grup");
        var s = suzgec ?? Suzgec.Yok;
        var liste = new
            List<PatronMasrafHareketiDto>();

        foreach (var ham in satirlar)
        {
            var tarih = ham.Tarih.Date;
            if (tarih < aralik.Baslangic.Date || tarih > aralik.Bitis.Date) continue;

            var sinif = Sinifla(ham.EvrakTip, ham.Iade, ham.Tip);

            if (grupIci != null && ham.CariCins == 0 &&
                grupIci.Kapsar(firmaKod, ham.CariKod)
               )
            {
                var tur = ham.EvrakTip;

                bool fatura =
                    tur is 0 or 63;

                if (fatura) continue;
            }

            if (sinif == MasrafSinifi.Haric) continue;

            if (s.MerkezEslesir(PatronDoluluk.Kova(ham.SorumlulukKod)) != true ||
                s.GrupEslesir(PatronDoluluk.Kova(ham.GrupKod)) != true
               ) continue;

            if (!string.IsNullOrWhiteSpace(kod) &&
                !Suzgec.Eslesir(kod, KovaKodu(anahtar, ham))
               ) continue;

            var gider = sinif == MasrafSinifi.Gider;

            var tutarTek = Tutar(ham);
            var evrakNo = Bosa(ham.EvrakSeri);
            // A sequence of zero or less gives no number. Series "A" with sequence 42 gives
            // "A-42", and with no series gives "42". A non-blank BelgeNo is then appended as "A-42
            // / X", or used alone.
            var belgeNoRaw =
                ham.EvrakSira <= 0
                    ? null
                    : evrakNo != null
                        ? $"{evrakNo}-{ham.EvrakSira}"
                        : ham.EvrakSira.ToString(CultureInfo.InvariantCulture);

            // A missing quantity becomes zero, which leaves both Miktar and Birim null on the
            // movement.
            var miktar = Math.Abs(ham.Miktar.GetValueOrDefault());

            var belgeNo = Bosa(ham.BelgeNo);

            liste.Add(new PatronMasrafHareketiDto
            {
                FirmaKod = firmaKod,
                Tarih = tarih,
                KartKod = Bosa(ham.Kod),
                KartAd = Bosa(ham.Ad),
                GrupKod = Bosa(ham.GrupKod),
                GrupAd = Bosa(ham.GrupAd),
                MerkezKod = Bosa(ham.SorumlulukKod),
                MerkezAd = Bosa(ham.SorumlulukAd),
                ProjeKod = Bosa(ham.ProjeKod),
                Aciklama = Bosa(ham.Aciklama),
                BelgeNo = belgeNoRaw is not null
                    ? belgeNo is not null
                        ? belgeNoRaw + " / " + belgeNo
                        : belgeNoRaw
                    : belgeNo,
                Miktar = miktar <= 0 ? null : miktar,
                Birim = miktar > 0 ? Bosa(ham.Birim) : null,
                Tutar = PatronHesapHesabi.Yuvarla(gider ? tutarTek : -tutarTek),
                Iade = !gider
            });
        }

        // Sorted by date, then firm and document number using ordinal comparison.
        return liste.OrderBy(h => h.Tarih).ThenBy(h => h.FirmaKod, StringComparer.Ordinal)
            .ThenBy(h => h.BelgeNo, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Chooses the same code field as the first element of the switch in Kova, normalised the same
    /// way, so the kod filter in Hareketler lines up with the item codes from Kur.
    /// </summary>
    private static string KovaKodu(string kirilim, PatronMasrafHam s) => PatronDoluluk.Kova(kirilim switch
    {
        "kart" => s.Kod,
        "proje" => s.ProjeKod,
        "muhasebe" => s.MuhKod,
        "merkez" => s.SorumlulukKod,
        _ => s.GrupKod
    });

    private static PatronGrupIciDto GrupIciElenen(PatronGrupIciKurali grupIci, decimal gider,
        int giderAdet, decimal iade, int iadeAdet, decimal satisNet, int satisAdet,
        int disAdet, decimal disGider, decimal disIade)
    {
        var notlar = new List<string>();
        // The note appears only when intra-group non-invoice rows existed; those rows stayed in
        // the totals.
        if (disAdet > 0)
            notlar.Add($"{disAdet} fatura dışı şirketler arası masraf satırı (gider {PatronGrupIci.Para(disGider)}, " +
                       $"iade {PatronGrupIci.Para(disIade)}) elenmedi: yansıtmaysa gider ve iade birlikte şişer ama net doğrudur."
            );
        notlar.Add("Karşı taraf kıyası fatura bazında proje panelinde.");

        return new PatronGrupIciDto
        {
            Onekler = grupIci.Gorunum(),
            Kalemler =
            [
                PatronGrupIci.Kalem(anahtar: "gider", etiket: "Şirketler arası masraf faturası", tutar: gider, adet: giderAdet),
                PatronGrupIci.Kalem(anahtar: "iade", etiket: "Şirketler arası masraf iadesi", tutar: iade, adet: iadeAdet),
                PatronGrupIci.Kalem(anahtar: "hizmet_satisi_net", etiket: "Şirketler arası hizmet satışı (net)", tutar: satisNet, adet: satisAdet)
            ],
            Fark = null,
            Notlar = notlar
        };
    }

    private static Sepet Kova(Dictionary<string, Sepet> kovalar, string kirilim,
        PatronMasrafHam s
    )
    {
        // The muhasebe breakdown has no name source, so KovaAdi gets a null name together with the
        // HESAPSIZ label.
        var (ham, ad, yer) = kirilim switch
        {
            "kart" => (s.Kod, s.Ad, "KARTSIZ"),
            "proje" => (s.ProjeKod, s.ProjeAd, "PROJESİZ"),
            "muhasebe" => (s.MuhKod, (string)null, KirilimsizMuhasebe),
            "merkez" => (s.SorumlulukKod, s.SorumlulukAd, "MERKEZSİZ"),
            _ => (s.GrupKod, s.GrupAd, "GRUPSUZ")
        };

        var kod = PatronDoluluk.Kova(ham);

        // Name and group fields come from the first row seen for each key; later rows with the
        // same key but different names do not change them.
        if (kovalar.TryGetValue(kod, out var kova)) return kova;

        var yeni = new Sepet
        {
            Kod = kod,
            Ad = PatronDoluluk.KovaAdi(kod, ad, yer),
            Kirilimsiz = kod == "(yok)",
            GrupKod = kirilim == "kart" ? Bosa(s.GrupKod) : null,
            GrupAd = kirilim == "kart" ? Bosa(s.GrupAd) : null
        };

        kovalar[kod] = yeni;

        return yeni;
    }

    /// <summary>
    /// Turns blank or whitespace into null and trims everything else.
    /// </summary>
    private static string Bosa(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Masraf ekranının merkez ve grup süzgeci.
    /// </summary>
    public sealed record Suzgec(
        string Merkez = null,
        string Grup = null
    )
    {
        public const string Kirilimsiz = "-";

        public bool Var => Dolu(Merkez) || Dolu(Grup);

        private static bool Dolu(string v) => !string.IsNullOrWhiteSpace(v);

        /// <summary>
        /// A blank filter matches everything. The filter "-" matches only the "(yok)" key. Any
        /// other filter is trimmed and compared to the key ignoring case; the key itself is not
        /// trimmed.
        /// </summary>
        internal static bool Eslesir(string suzgec, string kova)
        {
            if (!Dolu(suzgec)) return true;

            return suzgec.Trim() == "-"
                ? kova == "(yok)"
                : string.Equals(kova, suzgec.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        internal bool MerkezEslesir(string anahtar) => Eslesir(Merkez, anahtar);
        internal bool GrupEslesir(string anahtar) => Eslesir(Grup, anahtar);

        /// <summary>
        /// Both filters are null, so every Eslesir check passes.
        /// </summary>
        public static readonly Suzgec Yok = new Suzgec((string)null
        );
    }

    private sealed class Sepet
    {
        public decimal Gider;
        public decimal Iade;
        public string Kod = "";
        public string Ad = "";
        public string GrupKod;
        public string GrupAd;
        public int Adet;
        public bool Kirilimsiz;
        /// <summary>
        /// Units compare ignoring case, so "KG" and "kg" count as one unit.
        /// </summary>
        public readonly HashSet<string> Birimler = new HashSet<string>(StringComparer
            .OrdinalIgnoreCase);

        public decimal Miktar;
        public bool MiktarVar;

        public void MiktarEkle(PatronMasrafHam s, bool gider)
        {
            // A missing or zero quantity is ignored and adds no unit. A blank unit is stored as an
            // empty string, so it still counts as a distinct unit.
            var m = Math.Abs(s.Miktar.GetValueOrDefault());
            if (m <= 0) return;

            MiktarVar = true;
            Miktar += gider ? m : -m;

            Birimler.Add(Bosa(s.Birim) ?? "");
        }

        public (decimal? miktar, string birim) MiktarSonucu()
        {
            // A quantity is reported only when exactly one unit was seen; mixing "kg" with "adet"
            // yields no quantity and no unit. A single blank unit yields the quantity with a null
            // unit.
            if (!MiktarVar || Birimler.Count != 1) return (default(decimal?), default);

            var tek = Birimler.First();

            return (PatronHesapHesabi.Yuvarla(Miktar), tek.Length == 0 ? null : tek);
        }
    }

    private sealed class
        SecenekSepeti
    {
        public string Kod = "";
        public string Ad;
        public decimal Tutar;
        public int Adet;
    }

    private sealed class AySepeti
    {
        public decimal Gider;
        public decimal Iade;
    }

    /// <summary>
    /// Serves both as the code of the overflow row and as the marker that sorts it last.
    /// </summary>
    public const string DigerKod = "(diğer)";

    public const string DigerAd = "DİĞER";

    /// <summary>
    /// Name given to the empty bucket in the muhasebe breakdown.
    /// </summary>
    public const string KirilimsizMuhasebe = "HESAPSIZ";

    public enum MasrafSinifi
    {
        Gider,
        Iade,

        /// <summary>Masraf değil: yalnız çıkarılan satış olarak sayılır.</summary>
        Haric
    }
}
