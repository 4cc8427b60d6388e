/*
 * Builds a construction profit-and-loss report by sorting raw ledger rows into cost, finance,
 * sales and collection amounts for each responsibility centre. Kur filters rows by date and by the
 * optional intra-group rule, classifies each one with Sinifla, and adds it into a Sepet keyed by
 * centre. It then produces rounded, sorted rows, a total row, fill-rate metrics and notes.
 * Birlestir merges several firms' reports by centre code. Kirilim and Hareketler drill into one
 * centre and measure through Uyanlar, which repeats Kur's filtering and classification so that
 * drill-down amounts come from the same rows.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

// İnşaat raporu: hareketler sorumluluk merkezlerine Maliyet / Finans / Satış / Tahsilat olarak dağıtılır,
// merkez başına net kâr/zarar hesaplanır.
//  - Tutar KDV hariç satır tutarıdır (yoksa meblağın mutlak değeri); iadeler eksiye düşer,
//  - MALİYET = gelen faturalar + masraf kartı hareketleri; rolü "finans" olan projelerinkiler Finans'a gider,
//  - SATIŞ = giden faturalar; projeliyse yalnız rolü "satış" olan projelerinkiler,
//  - TAHSİLAT = kodu müşteri öneklerinden biriyle başlayan cariden gelen tahsilat evrakları.
// Sorumluluk merkezi boşsa projenin merkezi, o da boşsa "Merkezsiz" kartına düşer. Rolü bilinmeyen projeli
// hareketler ayrı sayılır; rolü satış olmayan projelerin giden faturaları nota yazılır.
public static class PatronInsaatHesabi
{
    public const string GruplamaMasrafGrubu = "masraf_grubu";
    public const string GruplamaCari = "cari";

    /// <summary>
    /// Kur picks one of these two labels from netFinansDuser, the same flag that decides whether
    /// Net subtracts Finans.
    /// </summary>
    public const string FormulSatisMaliyet = "Satış − Maliyet";
    public const string FormulSatisMaliyetFinans = "Satış − Maliyet − Finans";

    // Tahsilat müşteriden mi geldi? Ada değil KODA bakılır: cari kodu müşteri öneklerinden biriyle
    // başlıyorsa müşteri sayılır.
    public static bool MusteriMi(string? cariKod, IReadOnlyList<string>? musteriOnekleri)
    {
        // A null or blank code is never treated as a customer, so such a collection falls through
        // to the later checks.
        var kod = cariKod?.Trim();
        if (string.IsNullOrEmpty(kod)) return false;
        // The prefixes come from PatronGrafikHesabi.AlacakOnekleri applied to the caller's list,
        // and matching ignores case: a code "120.01" matches the prefix "120".
        foreach (var onek in PatronGrafikHesabi.AlacakOnekleri(musteriOnekleri))
            if (kod.StartsWith(onek, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Olcut is one of "maliyet", "finans", "satis" or "tahsilat", or null when the row enters no
    /// measure. Tutar is signed. RolsuzDalreza marks a project row whose role does not resolve, and
    /// RolsuzSatis marks an outgoing invoice left out of Satış.
    /// </summary>
    public readonly record struct Sinif(string? Olcut, decimal Tutar, bool RolsuzDalreza, bool RolsuzSatis = false);

    // Satır → ölçüt. Fatura ve EvrakTip 0 satırlarında tutar KDV hariçtir, iade eksiye döner.
    // Masraf hareketi ve tahsilatta yön "Tip" alanından gelir: Tip 1 pozitif, diğerleri negatif.
    public static Sinif Sinifla(PatronInsaatHam s, PatronProjeSiniflari siniflar,
        IReadOnlyList<string>? musteriOnekleri = null)
    {
        var iade = s.EvrakTip is 0 or 63;
        // The net amount wins when present; otherwise the gross is made positive, so a Meblag of
        // -1200 with no KdvHaric gives 1200.
        var mutlak = s.KdvHaric ?? Math.Abs(s.Meblag);
        // The collection check runs before any invoice or project logic and needs CariCins 0. The
        // amount uses the gross Meblag, not KdvHaric: Meblag 500 with Tip 2 gives -500.
        if (s.EvrakTip is 1 or 2 or 34 && s.CariCins == 0 && MusteriMi(s.CariKod, musteriOnekleri))
            return new Sinif("tahsilat", s.Tip == 1 ? Math.Abs(s.Meblag) : -Math.Abs(s.Meblag), false);

        if (s.EvrakTip == 63) // giden fatura → SATIŞ; projesinin rolü satış değilse ayrı sayılır.
            // Proje kullanılmadığında her giden fatura satışa girer.
        {
            // The refund flag flips the sign, so a net 1000 with Iade set becomes -1000.
            var satisTutari = s.Iade ? -mutlak : mutlak;
            // RolsuzSatis is also set when the project resolves to cost or finance, not only when
            // it has no role.
            if (string.IsNullOrWhiteSpace(s.ProjeKod)
                || PatronProjeRolu.Coz(s.ProjeGrup, s.ProjeAd, siniflar).Rol == "satis")
                return new Sinif("satis", satisTutari, false);
            return new Sinif(null, satisTutari, false, true);
        }

        // Type 0 rows take the net amount with the refund sign. Other rows count only when
        // MasrafHareketiMi accepts them, and their sign comes from Tip. Every remaining row yields
        // null.
        decimal? kesinTutar = s.EvrakTip == 0 ? (s.Iade ? -mutlak : mutlak)
            : (!iade && PatronMasrafHesabi.MasrafHareketiMi(s.Cinsi, s.KarsiHizmet))
                ? (s.Tip == 1 ? Math.Abs(s.Meblag) : -Math.Abs(s.Meblag)) // masraf hareketi: yön Tip alanından
                : null;
        // The 0 here is not what gets reported: Kur adds |Meblag| to Siniflanmayan for these rows.
        if (kesinTutar is not decimal tutar) return new Sinif(null, 0m, false); // hiçbir ölçüte girmeyen satır

        var projeli = !string.IsNullOrWhiteSpace(s.ProjeKod);
        var rol = projeli ? PatronProjeRolu.Coz(s.ProjeGrup, s.ProjeAd, siniflar).Rol : null;
        // A project code whose group resolves to no role goes to RolsuzDalreza and is kept out of
        // every centre, so cost is never guessed for it.
        if (projeli && rol == null) return new Sinif(null, tutar, true); // rolsüz projeli hareket ayrı sayılır
        // Any resolved role other than "finans" lands in Maliyet, including "satis", so an
        // incoming invoice on a sales project still counts as cost.
        return new Sinif(rol == "finans" ? "finans" : "maliyet", tutar, false);
    }

    /// <summary>
    /// The empty string is the key of the "Merkezsiz" bucket. Both sources are trimmed, and a blank
    /// value falls through to the next one.
    /// </summary>
    public static string MerkezKodu(PatronInsaatHam s)
        => Bosa(s.MerkezKod) ?? Bosa(s.ProjeMerkez) ?? "";

    /// <summary>
    /// The name follows the source of the code. When the row has its own centre code, a blank own
    /// name gives null even if the project has a centre name.
    /// </summary>
    public static string? MerkezAdi(PatronInsaatHam s)
        => Bosa(s.MerkezKod) is null ? Bosa(s.ProjeMerkezAd) : Bosa(s.MerkezAd);

    /// <summary>
    /// Whitespace-only text becomes null, so "??" chains skip it.
    /// </summary>
    private static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Cari anahtarı: ünvan varsa ünvandan, yoksa cari kodundan üretilir; ikisi de boşsa boş anahtar.
    public static string CariAnahtari(PatronInsaatHam s)
        => Bosa(s.CariKod) is null && Bosa(s.CariAd) is null
            ? ""
            : PatronCariAnahtari.UnvanAnahtari(Bosa(s.CariAd) ?? s.CariKod);

    // ---------- Firma başına toplama ----------
    public static PatronInsaatDto Kur(string firmaKod, IReadOnlyList<PatronInsaatHam> satirlar,
        PatronTarihAraligi.Aralik aralik, PatronProjeSiniflari siniflar, bool netFinansDuser,
        PatronGrupIciKurali? grupIci = null, IReadOnlyList<string>? musteriOnekleri = null)
    {
        // Keys are compared case-insensitively, so "M01" and "m01" share one bucket.
        var sepetler = new Dictionary<string, Sepet>(StringComparer.OrdinalIgnoreCase);
        var sinifsiz = new PatronTutarAdetDto();
        var rolsuzDalreza = new PatronTutarAdetDto();
        var rolsuzSatis = new PatronTutarAdetDto();
        // toplam counts only rows that reach a centre. projeli also counts both kinds of roleless
        // rows, so it is the denominator of the proje_rol fill rate.
        int toplam = 0, merkezDolu = 0, merkezHareket = 0, projeli = 0, projeRolu = 0, grupIciDislanan = 0;

        foreach (var s in satirlar)
        {
            var t = s.Tarih.Date;
            // The range is inclusive at both ends and compares dates only, so a time of day never
            // excludes a row on the end date.
            if (t < aralik.Baslangic.Date || t > aralik.Bitis.Date) continue;

            // Excluded rows are only counted for the note; they are never classified or added
            // anywhere.
            if (grupIci is not null && s.CariCins == 0 && grupIci.Kapsar(firmaKod, s.CariKod))
            {
                grupIciDislanan++;
                continue;
            }

            var sinif = Sinifla(s, siniflar, musteriOnekleri);
            // These rows raise projeli but never projeRolu, because their role is null, and this
            // lowers the proje_rol fill rate.
            if (sinif.RolsuzDalreza) { rolsuzDalreza.Tutar += sinif.Tutar; rolsuzDalreza.Adet++; projeli++; continue; }
            if (sinif.RolsuzSatis)
            {
                rolsuzSatis.Tutar += sinif.Tutar; rolsuzSatis.Adet++;
                projeli++;
                // A non-sales project can still have a resolved role such as cost, and it then
                // counts toward projeRolu.
                if (PatronProjeRolu.Coz(s.ProjeGrup, s.ProjeAd, siniflar).Rol is not null) projeRolu++;
                continue;
            }
            // The gross absolute amount is used because Sinifla returns 0 for these rows.
            if (sinif.Olcut is null) { sinifsiz.Tutar += Math.Abs(s.Meblag); sinifsiz.Adet++; continue; }

            toplam++;
            var merkezKod = MerkezKodu(s);
            // merkezDolu accepts a centre from either the row or its project.
            if (merkezKod.Length > 0) merkezDolu++;
            // Dolulukta hareketin kendi merkezi ayrıca sayılır; merkezi yalnız projesinden gelen
            // hareketler burada dolu görünmez.
            if (Bosa(s.MerkezKod) is not null) merkezHareket++;
            if (!string.IsNullOrWhiteSpace(s.ProjeKod))
            {
                projeli++;
                if (PatronProjeRolu.Coz(s.ProjeGrup, s.ProjeAd, siniflar).Rol is not null) projeRolu++;
            }

            if (!sepetler.TryGetValue(merkezKod, out var s2))
                sepetler[merkezKod] = s2 = new Sepet { Kod = merkezKod };
            // The first non-blank name seen for a centre is kept, and later rows do not overwrite
            // it.
            if (string.IsNullOrWhiteSpace(s2.Ad)) s2.Ad = MerkezAdi(s);

            switch (sinif.Olcut)
            {
                case "maliyet": s2.Maliyet += sinif.Tutar; break;
                case "finans": s2.Finans += sinif.Tutar; break;
                case "satis": s2.Satis += sinif.Tutar; break;
                case "tahsilat": s2.Tahsilat += sinif.Tutar; break;
            }
            // Adet counts rows of all four measures, including Tahsilat.
            s2.Adet++;
        }

        var satirDizisi = sepetler.Values.Select(m => SatirDto(m, netFinansDuser)).ToList();
        // Rows without a centre go last. The rest are ordered by descending absolute Net, then by
        // name (or code when the name is blank), ignoring case under the current culture.
        var siraliSatirlar = satirDizisi
            .OrderBy(x => x.MerkezKod.Length == 0 ? 1 : 0)
            .ThenByDescending(x => Math.Abs(x.Net))
            .ThenBy(x => string.IsNullOrWhiteSpace(x.MerkezAd) ? x.MerkezKod : x.MerkezAd, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var notlar = new List<string>
        {
            "Maliyet: gelen faturalar (KDV hariç, iade düşülmüş) ve masraf kartı hareketleri; rolü “finans” olan projelerin alışları Finans'a gider.",
            "Satış: rolü “satış” olan projelerin giden faturaları (KDV hariç, iade düşülmüş). Tahsilat: müşteri tahsilat makbuzları ve gelen havaleler.",
            "Proje rolü (maliyet / finans / satış) projenin grup kodundan gelir.",
            "Sorumluluk merkezi: hareketin kendi merkezi; boşsa projenin merkezi; o da boşsa “Merkezsiz”."
        };
        // The amount is rounded, then shown in Turkish number format with two decimals. It appears
        // only in this note and in no DTO field.
        if (rolsuzSatis.Adet > 0)
            notlar.Add($"{rolsuzSatis.Adet} giden fatura satırı ({PatronHesapHesabi.Yuvarla(rolsuzSatis.Tutar).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} ₺) projesinin rolü satış olmadığı için Satış'a alınmadı (proje grup kodu satış değil).");
        if (grupIciDislanan > 0)
            notlar.Add($"{grupIciDislanan} şirketler arası hareket (Patron:Konsolide) rapora alınmadı.");

        // Toplam is summed from the already rounded rows, so it equals the sum of the displayed
        // cells. The merkez fill rates use toplam as denominator, and proje_rol uses projeli.
        return new PatronInsaatDto
        {
            Firma = firmaKod, Baslangic = aralik.BaslangicMetni, Bitis = aralik.BitisMetni,
            NetFormulu = netFinansDuser ? FormulSatisMaliyetFinans : FormulSatisMaliyet,
            Satirlar = siraliSatirlar,
            Toplam = ToplamSatiri(siraliSatirlar, netFinansDuser),
            Siniflanmayan = new PatronTutarAdetDto { Tutar = PatronHesapHesabi.Yuvarla(sinifsiz.Tutar), Adet = sinifsiz.Adet },
            RolsuzDalreza = new PatronTutarAdetDto { Tutar = PatronHesapHesabi.Yuvarla(rolsuzDalreza.Tutar), Adet = rolsuzDalreza.Adet },
            Doluluk =
            [
                PatronDoluluk.Olc("merkez", "Sorumluluk merkezi (hareket ya da proje)", merkezDolu, toplam),
                PatronDoluluk.Olc("merkez_hareket", "Hareketin kendi sorumluluk merkezi kodu", merkezHareket, toplam),
                PatronDoluluk.Olc("proje_rol", "Rolü belirlenebilen proje (hareketlerin projesi)", projeRolu, projeli)
            ],
            Notlar = notlar
        };
    }

    /// <summary>
    /// Each measure is rounded first and Net is computed from the rounded values, so Net always
    /// matches the displayed Satış, Maliyet and Finans.
    /// </summary>
    private static PatronInsaatSatiriDto SatirDto(Sepet m, bool netFinansDuser)
    {
        var maliyet = PatronHesapHesabi.Yuvarla(m.Maliyet);
        var finans = PatronHesapHesabi.Yuvarla(m.Finans);
        var satis = PatronHesapHesabi.Yuvarla(m.Satis);
        return new PatronInsaatSatiriDto
        {
            MerkezKod = m.Kod, MerkezAd = m.Ad,
            Maliyet = maliyet, Finans = finans, Satis = satis,
            Tahsilat = PatronHesapHesabi.Yuvarla(m.Tahsilat),
            Net = Net(satis, maliyet, finans, netFinansDuser), Adet = m.Adet
        };
    }

    /// <summary>
    /// With Satış 1000, Maliyet 600 and Finans 150, Net is 250 when finance is subtracted and 400
    /// otherwise.
    /// </summary>
    internal static decimal Net(decimal satis, decimal maliyet, decimal finans, bool finansDuser)
        => PatronHesapHesabi.Yuvarla(satis - maliyet - (finansDuser ? finans : 0m));

    /// <summary>
    /// Sums rows that are already rounded and rounds again. The empty code and the name "Toplam"
    /// mark this as the total row.
    /// </summary>
    private static PatronInsaatSatiriDto ToplamSatiri(IReadOnlyList<PatronInsaatSatiriDto> satirlar, bool netFinansDuser)
    {
        var maliyet = PatronHesapHesabi.Yuvarla(satirlar.Sum(x => x.Maliyet));
        var finans = PatronHesapHesabi.Yuvarla(satirlar.Sum(x => x.Finans));
        var satis = PatronHesapHesabi.Yuvarla(satirlar.Sum(x => x.Satis));
        return new PatronInsaatSatiriDto
        {
            MerkezKod = "", MerkezAd = "Toplam",
            Maliyet = maliyet, Finans = finans, Satis = satis,
            Tahsilat = PatronHesapHesabi.Yuvarla(satirlar.Sum(x => x.Tahsilat)),
            Net = Net(satis, maliyet, finans, netFinansDuser), Adet = satirlar.Sum(x => x.Adet)
        };
    }

    // ---------- Birlik toplaması ----------
    public static PatronInsaatDto Birlestir(IReadOnlyList<PatronInsaatDto> firmalar, bool netFinansDuser)
    {
        // Header fields, including NetFormulu, come from the first firm. An empty list gives empty
        // strings, no rows and zero totals.
        var ilk = firmalar.FirstOrDefault();

        // Centre codes merge case-insensitively across firms. The name is the first non-blank one
        // in firm order, and the ordering repeats Kur's.
        var satirlar = firmalar.SelectMany(f => f.Satirlar)
            .GroupBy(x => x.MerkezKod, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var maliyet = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Maliyet));
                var finans = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Finans));
                var satis = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Satis));
                return new PatronInsaatSatiriDto
                {
                    MerkezKod = g.Key,
                    MerkezAd = g.Select(x => x.MerkezAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                    Maliyet = maliyet, Finans = finans, Satis = satis,
                    Tahsilat = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tahsilat)),
                    Net = Net(satis, maliyet, finans, netFinansDuser), Adet = g.Sum(x => x.Adet)
                };
            })
            .OrderBy(x => x.MerkezKod.Length == 0 ? 1 : 0)
            .ThenByDescending(x => Math.Abs(x.Net))
            .ThenBy(x => string.IsNullOrWhiteSpace(x.MerkezAd) ? x.MerkezKod : x.MerkezAd, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return new PatronInsaatDto
        {
            Firma = ilk?.Firma ?? "", Baslangic = ilk?.Baslangic ?? "", Bitis = ilk?.Bitis ?? "",
            NetFormulu = ilk?.NetFormulu ?? "",
            Satirlar = satirlar,
            Toplam = ToplamSatiri(satirlar, netFinansDuser),
            Siniflanmayan = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(firmalar.Sum(f => f.Siniflanmayan.Tutar)),
                Adet = firmalar.Sum(f => f.Siniflanmayan.Adet)
            },
            RolsuzDalreza = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(firmalar.Sum(f => f.RolsuzDalreza.Tutar)),
                Adet = firmalar.Sum(f => f.RolsuzDalreza.Adet)
            },
            Doluluk = firmalar.SelectMany(f => f.Doluluk)
                .GroupBy(d => d.Alan, StringComparer.Ordinal)
                .Select(g => PatronDoluluk.Olc(g.Key, g.First().Etiket ?? g.Key, g.Sum(x => x.Dolu), g.Sum(x => x.Toplam)))
                .ToList(),
            Notlar = firmalar.SelectMany(f => f.Notlar).Distinct(StringComparer.Ordinal).ToList()
        };
    }

    // ---------- Drill-down ----------
    public static bool MerkezEslesir(string? suzgec, string merkezKod)
    {
        // A blank filter matches every centre, "-" matches only the empty centre, and any other
        // value must equal the code ignoring case, so "m01" matches "M01".
        if (string.IsNullOrWhiteSpace(suzgec)) return true;
        var s = suzgec.Trim();
        return s == "-"
            ? merkezKod.Length == 0
            : string.Equals(s, merkezKod, StringComparison.OrdinalIgnoreCase);
    }

    private static string GrupKodu(PatronInsaatHam s) => Bosa(s.KartGrupKod) ?? "";

    /// <summary>
    /// Rows enumerate lazily. A row whose Olcut is null never equals the requested measure, so
    /// roleless and unclassified rows never appear in drill-downs.
    /// </summary>
    private static IEnumerable<(PatronInsaatHam Satir, decimal Tutar)> Uyanlar(
        string firmaKod, IReadOnlyList<PatronInsaatHam> satirlar, PatronTarihAraligi.Aralik aralik,
        PatronProjeSiniflari siniflar, string olcut, string merkez, PatronGrupIciKurali? grupIci,
        IReadOnlyList<string>? musteriOnekleri = null)
    {
        foreach (var s in satirlar)
        {
            var t = s.Tarih.Date;
            if (t < aralik.Baslangic.Date || t > aralik.Bitis.Date) continue;
            if (grupIci is not null && s.CariCins == 0 && grupIci.Kapsar(firmaKod, s.CariKod)) continue;

            var sinif = Sinifla(s, siniflar, musteriOnekleri);
            if (sinif.Olcut != olcut) continue;
            if (!MerkezEslesir(merkez, MerkezKodu(s))) continue;

            yield return (s, sinif.Tutar);
        }
    }

    // Kırılım: maliyet → masraf kartı grubuna, diğer ölçütler → cariye göre. Miktar/birim yalnız
    // maliyette ve YALNIZ kovadaki birim tek tipse dolar.
    public static IReadOnlyList<PatronInsaatKirilimSatiriDto> Kirilim(string firmaKod,
        IReadOnlyList<PatronInsaatHam> satirlar, PatronTarihAraligi.Aralik aralik, PatronProjeSiniflari siniflar,
        string olcut, string merkez, PatronGrupIciKurali? grupIci = null,
        IReadOnlyList<string>? musteriOnekleri = null)
    {
        var maliyet = olcut == "maliyet";
        var kovalar = new Dictionary<string, (string Ad, decimal Tutar, int Adet, decimal Miktar, bool BirimVar, HashSet<string> Birimler)>(StringComparer.OrdinalIgnoreCase);

        foreach (var (s, tutar) in Uyanlar(firmaKod, satirlar, aralik, siniflar, olcut, merkez, grupIci, musteriOnekleri))
        {
            // Cost rows group by card-group code and other measures by the account key; a missing
            // key groups under "".
            var kod = maliyet ? GrupKodu(s) : CariAnahtari(s);
            var ad = maliyet ? Bosa(s.KartGrupAd) ?? Bosa(s.KartGrupKod) ?? "" : Bosa(s.CariAd) ?? Bosa(s.CariKod) ?? "";
            if (!kovalar.TryGetValue(kod, out var k)) k = (ad, 0m, 0, 0m, false, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // A bucket created from a row with no name takes the first non-empty name that arrives
            // later.
            if (k.Ad.Length == 0 && ad.Length > 0) k.Ad = ad;
            k.Tutar += tutar;
            k.Adet++;
            // The quantity takes the amount's sign: Tutar -200 with Miktar 5 adds -5.
            var miktar = Math.Abs(s.Miktar ?? 0m);
            if (maliyet && miktar > 0m)
            {
                k.BirimVar = true;
                k.Miktar += tutar >= 0 ? miktar : -miktar;
                // A blank unit is recorded as "", so "kg" mixed with a blank unit counts as two
                // units.
                k.Birimler.Add(Bosa(s.Birim) ?? "");
            }
            kovalar[kod] = k;
        }

        return kovalar
            .Select(x =>
            {
                // The empty key is shown as "-", and Hareketler maps "-" back to "", so the
                // drill-down from this row finds the same rows.
                var kirilimsiz = x.Key.Length == 0;
                // Quantity is shown only when every quantity row in the bucket used the same unit:
                // kg and kg shows a total, while kg and m gives null.
                var birimTek = x.Value.BirimVar && x.Value.Birimler.Count == 1;
                return new PatronInsaatKirilimSatiriDto
                {
                    Kod = kirilimsiz ? "-" : x.Key,
                    Ad = kirilimsiz ? (maliyet ? "Masraf kartı grubu yok" : "Cari yok") : (x.Value.Ad.Length == 0 ? x.Key : x.Value.Ad),
                    Tutar = PatronHesapHesabi.Yuvarla(x.Value.Tutar), Adet = x.Value.Adet,
                    Miktar = birimTek ? PatronHesapHesabi.Yuvarla(x.Value.Miktar) : null,
                    Birim = birimTek && x.Value.Birimler.First().Length > 0 ? x.Value.Birimler.First() : null,
                    Kirilimsiz = kirilimsiz
                };
            })
            .OrderBy(x => x.Kirilimsiz ? 1 : 0)
            .ThenByDescending(x => Math.Abs(x.Tutar))
            .ThenBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static IReadOnlyList<PatronInsaatHareketiDto> Hareketler(string firmaKod,
        IReadOnlyList<PatronInsaatHam> satirlar, PatronTarihAraligi.Aralik aralik,
        PatronProjeSiniflari siniflar, string olcut, string merkez, string kod, PatronGrupIciKurali? grupIci = null,
        IReadOnlyList<string>? musteriOnekleri = null)
    {
        var maliyet = olcut == "maliyet";
        var liste = new List<PatronInsaatHareketiDto>();

        foreach (var (s, tutar) in Uyanlar(firmaKod, satirlar, aralik, siniflar, olcut, merkez, grupIci, musteriOnekleri))
        {
            // A blank kod skips bucket filtering and returns every matching row of the centre and
            // measure.
            if (!string.IsNullOrWhiteSpace(kod))
            {
                var kovaKodu = maliyet ? GrupKodu(s) : CariAnahtari(s);
                var aranan = kod.Trim() == "-" ? "" : kod.Trim();
                if (!string.Equals(kovaKodu, aranan, StringComparison.OrdinalIgnoreCase)) continue;
            }

            var seri = Bosa(s.EvrakSeri);
            // EvrakSira of zero or less gives no sequence part. Invariant formatting keeps digits
            // free of grouping separators, giving "A-1234" or "1234".
            var sira = s.EvrakSira > 0 ? (seri is null ? s.EvrakSira.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{seri}-{s.EvrakSira.ToString(System.Globalization.CultureInfo.InvariantCulture)}") : null;

            // BelgeNo joins the sequence and the document number as "A-1234 / 5678", or uses
            // whichever of them exists.
            liste.Add(new PatronInsaatHareketiDto
            {
                FirmaKod = firmaKod,
                Tarih = s.Tarih.Date,
                MerkezKod = Bosa(MerkezKodu(s)), MerkezAd = MerkezAdi(s),
                ProjeKod = Bosa(s.ProjeKod), ProjeAd = Bosa(s.ProjeAd),
                CariKod = Bosa(s.CariKod), CariAd = Bosa(s.CariAd),
                KartAd = Bosa(s.KartAd), GrupAd = Bosa(s.KartGrupAd) ?? Bosa(s.KartGrupKod),
                Aciklama = Bosa(s.Aciklama), BelgeNo = Bosa(s.BelgeNo) is { } no ? (sira is null ? no : sira + " / " + no) : sira,
                Miktar = maliyet && Math.Abs(s.Miktar ?? 0m) > 0 ? (tutar >= 0 ? Math.Abs(s.Miktar ?? 0m) : -Math.Abs(s.Miktar ?? 0m)) : null,
                Birim = maliyet && Math.Abs(s.Miktar ?? 0m) > 0 ? Bosa(s.Birim) : null,
                Tutar = PatronHesapHesabi.Yuvarla(tutar)
            });
        }

        // Ordinal ordering of BelgeNo puts null numbers first within the same date and firm.
        return liste
            .OrderBy(h => h.Tarih)
            .ThenBy(h => h.FirmaKod, StringComparer.Ordinal)
            .ThenBy(h => h.BelgeNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// This is a mutable class held by reference, so changes made through TryGetValue persist in
    /// the dictionary without a write-back. Its amounts stay unrounded until SatirDto.
    /// </summary>
    private sealed class Sepet
    {
        public string Kod = "";
        public string? Ad;
        public decimal Maliyet, Finans, Satis, Tahsilat;
        public int Adet;
    }
}
