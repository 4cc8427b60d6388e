/*
 * Builds the owner's stock view from raw stock rows and monthly sales rows. Kur walks the stock
 * rows once: when an intra-group rule is given it first subtracts intra-group sales from a row,
 * then drops rows with no balance and no movement. It values each remaining row from its dollar
 * cost and the cost rate, and adds it into overall, per-unit and per-group totals. After the loop,
 * DegerDurumu and KarDurumu classify valuation and profit coverage. Groups, items and units are
 * then sorted on unrounded sums, rounded, and capped by Kirp, while Seri builds the monthly series
 * with the same elimination flag.
 */
using System.Globalization;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>Patronun stok görünümü.</summary>
public static class PatronStokHesabi
{
    /// <summary>Parasal sütunlar dolduruldu — bilinen maliyetten ve bilinen kurdan.</summary>
    public const string DegerHazir = "hazir";

    /// <summary>Maliyet kaydı olan kartlar ile olmayanlar bir arada; tutar yalnız maliyeti bilinenlerin toplamıdır.</summary>
    public const string DegerKismi = "kismi";

    /// <summary>Bu stok için maliyet bilinmiyor — miktar ve ciro gerçek duruyor, parasal değer yok.</summary>
    public const string DegerYok = "veri_yok";

    /// <summary>
    /// DegerDurumu returns this text whenever there is no usable rate or no card with a known cost.
    /// </summary>
    public const string MaliyetYokAciklamasi =
        "Stok maliyeti bu kurulumda hesaplanmamış; miktar ve ciro gösteriliyor, parasal değer yok.";

    /// <summary>Kâr gösterimi kapalı; hiçbir tutar yok.</summary>
    public const string KarKapali = "kapali";

    /// <summary>
    /// Shares its string with DegerHazir; the result object tests KarDurumu against the literals
    /// "hazir" and "kismi", so these constants must keep those values.
    /// </summary>
    public const string KarHazir = "hazir";

    /// <summary>Maliyet kaydı olan satışlar ile olmayanlar bir arada; kâr yalnız maliyetli kısım içindir.</summary>
    public const string KarKismi = "kismi";

    /// <summary>
    /// Returned both when there are no sales and when costed coverage falls below KarEnAzOrani.
    /// </summary>
    public const string KarYok = "veri_yok";

    /// <summary>Maliyetli ciro payı bunun altındaysa kâr kısmi sayılır.</summary>
    public const double KarTamOrani = 0.98;

    /// <summary>Maliyetli ciro payı bunun altındaysa kâr hesaplanmaz.</summary>
    public const double KarEnAzOrani = 0.05;

    /// <summary>Maliyet kaydı olan ciro payına göre kâr durumunu, açıklamasını ve kapsam oranını belirler.</summary>
    public static (string Durum, string? Aciklama, double Kapsam) KarDurumu(decimal toplamCiro, decimal maliyetliCiro)
    {
        // A zero or negative total would make the ratio below meaningless or divide by zero, so
        // the result is no profit with coverage 0.
        if (toplamCiro <= 0)
            return (KarYok, "Seçilen dönemde satış yok; kâr hesaplanmadı.", 0);
        // The ratio is rounded to four places before the thresholds are checked. For example, 49
        // costed out of 1000 gives 0.049, which is below 0.05 and so means no profit. 979.9 out of
        // 1000 gives 0.9799, which is partial. 980 out of 1000 gives 0.98, which is ready.
        var oran = Math.Round((double)(maliyetliCiro / toplamCiro), 4);
        // The percentage is formatted with the tr-TR culture and "0.#", so a ratio of 0.4321 is
        // printed as "43,2".
        if (oran < KarEnAzOrani)
            return (KarYok,
                $"Satış satırlarının yalnız %{(oran * 100).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR"))}'inde maliyet kaydı var; kâr hesaplanmadı.",
                oran);
        if (oran < KarTamOrani)
            return (KarKismi,
                $"Satış cirosunun %{(oran * 100).ToString("0.#", CultureInfo.GetCultureInfo("tr-TR"))}'inde maliyet kaydı var; kâr yalnız o kısım içindir.",
                oran);
        return (KarHazir, "Kâr, satış satırlarının maliyet kaydıyla hesaplandı.", oran);
    }

    /// <summary>Miktarı üç basamağa yuvarlar.</summary>
    public static decimal MiktarYuvarla(decimal deger) => Math.Round(deger, 3, MidpointRounding.AwayFromZero);

    /// <summary>Stok kalemlerinden patronun stok görünümünü kurar. Aylık satış serisi stoklarla aynı aralıktan ve
    /// aynı grup içi elemeyle kurulur.</summary>
    /// <param name="grupIci">Null ise grup içi eleme kapalı.</param>
    public static IsYeriApi.Contracts.Patron.PatronStokDto Kur(string firmaKod,
        IReadOnlyList<PatronStokHam> stoklar, IReadOnlyList<PatronStokSatisAyiHam> aylikSatis,
        PatronTarihAraligi.Aralik aralik, string kirilim, decimal? maliyetKuru,
        DateTime? maliyetKuruTarihi, string varsayilanKirilim = "anagrup", int grupSiniri = 100, int kalemSiniri = 200,
        PatronGrupIciKurali? grupIci = null, bool karGoster = false, bool grupAdlari = false)
    {
        // The resolved breakdown is reported in the result and also picks the label for the
        // fill-rate measurement.
        var kir = PatronStokKirilimi.Coz(kirilim, varsayilanKirilim);
        // A null, zero or negative rate counts as missing, so no row gets a monetary value and the
        // valuation state becomes DegerYok.
        var kur = maliyetKuru is > 0 ? maliyetKuru : null;
        bool eleniyor = grupIci != null;

        var kalemler = new List<IsYeriApi.Contracts.Patron.PatronStokKalemiDto>(stoklar.Count);
        var gruplar = new Dictionary<string, IsYeriApi.Contracts.Patron.PatronStokGrubuDto>(StringComparer.Ordinal);
        // Units are merged case-insensitively, so "Adet" and "ADET" share one bucket, which keeps
        // the spelling seen first.
        var birimler = new Dictionary<string, IsYeriApi.Contracts.Patron.PatronStokBirimDto>(StringComparer.OrdinalIgnoreCase);
        var doluGruplar = new HashSet<string>(StringComparer.Ordinal);
        // The group sales cost and the group costed turnover are kept outside the DTOs because
        // group profit is only derived after the loop.
        var grupSatisMaliyeti = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var grupKar = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Despite its name, kar holds costed sales turnover, not profit; profit is worked out
        // later as kar minus satisMaliyet.
        decimal miktar = 0, ciro = 0, satisMik = 0, deger = 0, kar = 0, satisMaliyet = 0;
        // satirLi counts the rows that survive the zero check and is the denominator for both cost
        // coverage and fill rate; dolGrup counts surviving rows whose breakdown code is not empty.
        int maliyetli = 0, maliyetsiz = 0, dolGrup = 0, satirLi = 0;
        int elenenSatir = 0;                       // döküme gitmeden atılan grup içi parçalar
        decimal elenenCiro = 0, elenenMiktar = 0;  // toplamlardan düşülen ciro ve miktar

        foreach (var sh in stoklar)
        {
            // The incoming row is never modified; a `with` copy replaces it only when intra-group
            // amounts exist.
            var stok = sh;
            if (eleniyor)
            {
                // Eldeki miktar elenmez; yalnız grup içi satışlar düşülür.
                if (sh.GrupIciSatisTutari != 0 || sh.GrupIciSatisMiktari != 0)
                {
                    elenenCiro += sh.GrupIciSatisTutari;
                    elenenMiktar += sh.GrupIciSatisMiktari;
                    elenenSatir++;
                    // Only the four sales fields are reduced; the on-hand Miktar keeps its full
                    // value.
                    stok = sh with
                    {
                        SatisTutari = sh.SatisTutari - sh.GrupIciSatisTutari,
                        SatisMiktari = sh.SatisMiktari - sh.GrupIciSatisMiktari,
                        SatisMaliyeti = sh.SatisMaliyeti - sh.GrupIciSatisMaliyeti,
                        MaliyetliSatisTutari = sh.MaliyetliSatisTutari - sh.GrupIciMaliyetliSatisTutari,
                    };
                }
            }
            // This check runs after elimination, so a card with no stock whose only sales were
            // intra-group is dropped here, but its eliminated amounts still count in elenenCiro
            // and elenenSatir.
            if (stok.Miktar == 0 && stok.SatisTutari == 0 && stok.SatisMiktari == 0)
                continue;   // gerçek bakiyesiz, hareketsiz kart ne sayı ne kalem olur
            satirLi++;
            var kod = PatronDoluluk.Kova(stok.KirilimKod);
            if (!PatronDoluluk.Bos(stok.KirilimKod))
                dolGrup++;
            // A value needs both a positive dollar cost and a rate. For example, a cost of 2.50 at
            // a rate of 32 gives a unit value of 80.00.
            decimal? birimDeger = (stok.DolarMaliyet is > 0 && kur is { } sistem)
                ? PatronHesapHesabi.Yuvarla(stok.DolarMaliyet.Value * sistem)
                : null;
            // The total uses the already rounded unit value, so 10 units at 80.00 give 800.00; a
            // negative quantity gives a negative value.
            decimal? toplamDeger = (birimDeger is { } b)
                ? PatronHesapHesabi.Yuvarla(stok.Miktar * b) : null;
            if (toplamDeger is { } td)
            {
                maliyetli++;
                deger += td;
                doluGruplar.Add(kod);
            }
            else
            {
                maliyetsiz++;
            }
            miktar += stok.Miktar;
            ciro += stok.SatisTutari;
            satisMik += stok.SatisMiktari;
            satisMaliyet += stok.SatisMaliyeti;
            // The cost-bearing portion of turnover feeds the coverage ratio passed to KarDurumu.
            kar += stok.MaliyetliSatisTutari;

            // Miktarlar birim başına toplanır.
            var birimAdi = (stok.Birim ?? "").Trim();
            // A null or blank unit falls into the "" bucket.
            if (!birimler.TryGetValue(birimAdi, out var bu))
                birimler[birimAdi] = bu = new PatronStokBirimDto { Birim = birimAdi };
            bu.Miktar += stok.Miktar;
            bu.KalemSayisi++;

            // When grupAdlari is set, the group name comes from whichever row creates the group
            // first; later rows do not rename it.
            if (!gruplar.TryGetValue(kod, out var gru))
                gruplar[kod] = gru = new PatronStokGrubuDto
                {
                    FirmaKod = firmaKod, Kod = kod,
                    Ad = PatronDoluluk.KovaAdi(kod, grupAdlari ? stok.KirilimAd : null, "GRUPSUZ"),
                    Kirilimsiz = kod == "(yok)",
                };
            gru.Miktar += stok.Miktar;
            gru.Ciro += stok.SatisTutari;
            gru.SatisMiktari += stok.SatisMiktari;
            gru.KalemSayisi++;
            grupSatisMaliyeti[kod] = grupSatisMaliyeti.GetValueOrDefault(kod) + stok.SatisMaliyeti;
            grupKar[kod] = grupKar.GetValueOrDefault(kod) + stok.MaliyetliSatisTutari;
            // Group Deger stays null until a costed row arrives, so groups without costs sort as
            // zero.
            if (toplamDeger is { } td2)
                gru.Deger = (gru.Deger ?? 0) + td2;
            // Item profit columns are filled only when profit display is on and the row has costed
            // turnover; otherwise they stay null rather than showing a misleading zero.
            kalemler.Add(new IsYeriApi.Contracts.Patron.PatronStokKalemiDto
            {
                FirmaKod = firmaKod, Kod = stok.Kod, Ad = (stok.Ad ?? "").Trim(),
                GrupKod = kod, GrupAd = gru.Ad,
                Miktar = MiktarYuvarla(stok.Miktar), Birim = birimAdi, BirimMaliyet = birimDeger, Deger = toplamDeger,
                Ciro = PatronHesapHesabi.Yuvarla(stok.SatisTutari), SatisMiktari = MiktarYuvarla(stok.SatisMiktari),
                SatisMaliyeti = karGoster && stok.MaliyetliSatisTutari != 0
                    ? PatronHesapHesabi.Yuvarla(stok.SatisMaliyeti) : null,
                Kar = karGoster && stok.MaliyetliSatisTutari != 0
                    ? PatronHesapHesabi.Yuvarla(stok.MaliyetliSatisTutari - stok.SatisMaliyeti) : null,
            });
        }

        var (durum, aciklama) = DegerDurumu(kur, maliyetli, maliyetsiz);

        // With profit display off, KarDurumu is not called and the state is KarKapali, with an
        // empty explanation and zero coverage.
        var (karDurumu, karAciklama, karKapsam) = karGoster
            ? KarDurumu(ciro, kar)
            : (KarKapali, "", 0d);

        // Groups are sorted by value, then turnover, then quantity (all descending), then by code,
        // using unrounded sums; rounding happens afterwards.
        var gruplarListe = gruplar.Values.OrderByDescending(g => g.Deger ?? 0).ThenByDescending(g => g.Ciro)
            .ThenByDescending(g => g.Miktar).ThenBy(g => g.Kod, StringComparer.Ordinal).ToList();
        foreach (var g in gruplarListe)
        {
            g.Miktar = MiktarYuvarla(g.Miktar);
            g.Ciro = PatronHesapHesabi.Yuvarla(g.Ciro);
            g.SatisMiktari = MiktarYuvarla(g.SatisMiktari);
            if (g.Deger is { } d)
                g.Deger = PatronHesapHesabi.Yuvarla(d);
            // Group profit appears only for groups that have costed turnover, which mirrors the
            // per-item rule.
            if (karGoster && grupKar.GetValueOrDefault(g.Kod) != 0)
            {
                g.SatisMaliyeti = PatronHesapHesabi.Yuvarla(grupSatisMaliyeti.GetValueOrDefault(g.Kod));
                g.Kar = PatronHesapHesabi.Yuvarla(grupKar[g.Kod] - grupSatisMaliyeti.GetValueOrDefault(g.Kod));
            }
        }
        var kalemlerListe = kalemler.OrderByDescending(k => k.Deger ?? 0)
            .ThenByDescending(k => k.Ciro).ThenBy(k => k.Kod, StringComparer.Ordinal).ToList();
        // Units are ranked by absolute quantity, so a large negative balance still ranks high;
        // rounding is applied after sorting.
        var birimlerListe = birimler.Values.OrderByDescending(b => Math.Abs(b.Miktar)).ThenBy(b => b.Birim, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var b in birimlerListe) b.Miktar = MiktarYuvarla(b.Miktar);

        // Monetary value, rate and rate date are hidden under DegerYok, and sales cost and profit
        // appear only for the ready and partial states. The truncation flags are set only when the
        // limit is positive and exceeded, which matches Kirp.
        return new IsYeriApi.Contracts.Patron.PatronStokDto
        {
            Firma = firmaKod,
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
            Kirilim = kir,
            ToplamMiktar = MiktarYuvarla(miktar),
            Birimler = birimlerListe,
            // Birden çok birim varsa miktarlar birbiriyle toplanamaz.
            CokBirimli = birimlerListe.Count > 1,
            DegerDurumu = durum,
            DegerAciklamasi = aciklama,
            MaliyetliKalem = maliyetli,
            MaliyetsizKalem = maliyetsiz,
            MaliyetKapsamOrani = satirLi == 0 ? 0 : Math.Round((double)maliyetli / satirLi, 4),
            ToplamDeger = durum != DegerYok ? PatronHesapHesabi.Yuvarla(deger) : null,
            MaliyetKuru = durum != DegerYok ? kur : null,
            MaliyetKuruTarihi = durum != DegerYok ? maliyetKuruTarihi : null,
            ToplamCiro = PatronHesapHesabi.Yuvarla(ciro),
            ToplamSatisMiktari = MiktarYuvarla(satisMik),
            KarDurumu = karDurumu,
            KarAciklamasi = karAciklama,
            KarKapsamOrani = karKapsam,
            MaliyetliCiro = karGoster ? PatronHesapHesabi.Yuvarla(kar) : 0,
            SatisMaliyeti = karDurumu is "hazir" or "kismi" ? PatronHesapHesabi.Yuvarla(satisMaliyet) : null,
            Kar = karDurumu is "hazir" or "kismi" ? PatronHesapHesabi.Yuvarla(kar - satisMaliyet) : null,
            Gruplar = Kirp(gruplarListe, grupSiniri),
            GruplarKirpildi = gruplarListe.Count > grupSiniri && grupSiniri > 0,
            Kalemler = Kirp(kalemlerListe, kalemSiniri),
            KalemlerKirpildi = kalemlerListe.Count > kalemSiniri && kalemSiniri > 0,
            AylikSeri = Seri(aylikSatis, aralik, eleniyor),
            Doluluk = [PatronDoluluk.Olc(kir, Etiket(kir), dolGrup, satirLi, "Stok kartlarının")],
            // Grup içi eleme kapalıysa rapor yok.
            GrupIciElenen = grupIci is null ? null : new IsYeriApi.Contracts.Patron.PatronGrupIciDto
            {
                Onekler = grupIci.Gorunum(),
                Kalemler =
                [
                    // Ciro, firmaya akan para; miktar, stoktan çıkan mal. Ciroyu miktar diye basmak patrona yalan söyler.
                    PatronGrupIci.Kalem("ciro", "Şirketler arası satış (KDV hariç)", elenenCiro, elenenSatir),
                    new PatronGrupIciKalemiDto
                    {
                        Anahtar = "satis_miktari", Etiket = "Şirketler arası satış miktarı",
                        Tutar = MiktarYuvarla(elenenMiktar), Adet = elenenSatir,
                    },
                ],
                Fark = null,
                Notlar = ["Eldeki miktar ve değer elenmez; gerçekleşmemiş grup içi kâr kapsam dışı."],
            },
        };
    }

    /// <summary>Gerçek maliyet yoksa parasal değer gösterilmez.</summary>
    public static (string Durum, string Aciklama) DegerDurumu(decimal? kur, int maliyetli, int maliyetsiz)
    {
        // If there is no rate or no costed card, no value is shown, even if other cards have cost
        // data.
        if (kur is null || maliyetli == 0)
            return (DegerYok, MaliyetYokAciklamasi);
        // For example, with 3 uncosted and 7 costed cards the state is partial, and the value is
        // the sum of those 7 cards.
        if (maliyetsiz > 0)
            return (DegerKismi, $"{maliyetsiz} stok kartının maliyeti bilinmiyor; parasal değer {maliyetli} kartın toplamıdır.");
        return (DegerHazir, "Stok değeri güncel maliyet ve güncel kur ile hesaplandı.");
    }

    /// <summary>
    /// Maps a breakdown key to the label used in the fill-rate measurement; an unrecognised key
    /// gets the generic label.
    /// </summary>
    public static string Etiket(string kirilim) => kirilim switch
    {
        "anagrup" => "Ana grup kodu",
        "altgrup" => "Alt grup kodu",
        "kategori" => "Kategori kodu",
        "reyon" => "Reyon kodu",
        "marka" => "Marka kodu",
        "model" => "Model kodu",
        "sektor" => "Sektör kodu",
        "muhasebe" => "Muhasebe kodu",
        _ => "Kırılım kodu",
    };

    private static List<IsYeriApi.Contracts.Patron.PatronSeriNoktasiDto> Seri(
        IReadOnlyList<PatronStokSatisAyiHam> aylikSatis, PatronTarihAraligi.Aralik aralik,
        bool grupIciEle = false)
    {
        // Rows are grouped by month key and summed before rounding. With elimination on, each
        // month's intra-group amount and quantity are subtracted, matching what Kur does to the
        // stock rows.
        var sozluk = aylikSatis.GroupBy(a => a.Ay, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => grupIciEle
                ? (Tutar: g.Sum(x => x.Tutar - x.GrupIciTutar), Miktar: g.Sum(x => x.Miktar - x.GrupIciMiktar))
                : (Tutar: g.Sum(x => x.Tutar), Miktar: g.Sum(x => x.Miktar)), StringComparer.Ordinal);
        // Every month in the range produces a point, so months without sales still appear.
        return PatronTarihAraligi.Aylar(aralik)
            .Select(ay =>
            {
                // A month with no sales leaves the default tuple, giving 0 for both amount and
                // quantity.
                sozluk.TryGetValue(ay, out var aySatis);
                return new IsYeriApi.Contracts.Patron.PatronSeriNoktasiDto
                {
                    Etiket = ay, Deger = PatronHesapHesabi.Yuvarla(aySatis.Tutar), IkinciDeger = MiktarYuvarla(aySatis.Miktar),
                };
            })
            .ToList();
    }

    /// <summary>Listeyi sınıra göre kırpar; sınır sıfır ya da eksiyse liste olduğu gibi döner.</summary>
    private static IReadOnlyList<T> Kirp<T>(List<T> liste, int sinir)
        => sinir > 0 && liste.Count > sinir ? liste.Take(sinir).ToList() : liste;
}
