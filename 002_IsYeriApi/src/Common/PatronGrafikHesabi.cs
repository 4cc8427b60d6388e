/*
 * Turns already-loaded panel data (bank and card balances, loan contracts, cheques,
 * current-account movements and expense rows) into chart-ready DTOs, each amount split by company.
 * FirmaDegerleri is the core step: it sums values per company ignoring case, rounds once, drops
 * zero results and orders companies by the configured list. Kalem wraps that step into one chart
 * item, and Buyukten orders items by absolute total. Each chart method groups its input by a key,
 * builds items through Kalem and adds explanatory notes. The expense methods collect figures in
 * private accumulator classes created fresh for each call. TumuKirp works on a result that Gider
 * has already built.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Patron Paneli'nin <b>grafikleri</b> için saf hesap: sayfalar bu sayıları çizer, <b>hesaplamaz</b>.
/// Tutarlar TL'dir ve yuvarlanmış döner; her kalem firma kırılımıyla birlikte gelir.
/// </summary>
public static class PatronGrafikHesabi
{
    /// <summary>Çek vade dilimlerinin sabit anahtarları.</summary>
    public const string Gecmis = "gecmis";
    /// <summary>
    /// Bucket key for cheques due at or beyond the horizon; Kredi also sorts any schedule month
    /// equal to this key after all other months.
    /// </summary>
    public const string Sonra = "sonra";
    /// <summary>
    /// Code for the unclassified expense bucket and for the "(yok)" group bucket; SinifAdi compares
    /// against the same literal "-".
    /// </summary>
    public const string SinifsizKod = "-";
    public const string SinifsizAd = "SINIFSIZ";

    public const int KrediTakvimAySayisi = 36;

    /// <summary>Çek vade dağılımının ileri ufku (ay); daha uzak vadeler "Sonra" dilimine düşer.</summary>
    public const int CekTakvimAySayisi = 36;

    /// <summary>
    /// Every amount here is rounded through PatronHesapHesabi.Yuvarla, so these charts use the same
    /// rounding as the account panel.
    /// </summary>
    private static decimal Yuvarla(decimal d) => PatronHesapHesabi.Yuvarla(d);

    /// <summary>
    /// Firma değerlerini firma firma toplar; sıfır tutarlar atılır. Sıra <paramref name="firmaSirasi"/>'na
    /// göredir, orada olmayan firmalar sonda, koda göre.
    /// </summary>
    public static IReadOnlyList<PatronFirmaDegeriDto> FirmaDegerleri(
        IEnumerable<(string FirmaKod, decimal Deger)> degerler, IReadOnlyList<string> firmaSirasi)
    {
        // The comparer is case-insensitive, so "a01" and "A01" merge into one entry, and the
        // dictionary keeps the spelling it saw first.
        var h = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Raw values are summed before any rounding, so each company is rounded once on its total
        // rather than once per input value.
        foreach (var (firma, deger) in degerler)
            h[firma] = h.GetValueOrDefault(firma) + deger;

        // Rounding comes before the zero filter, so a company whose sum rounds to zero disappears.
        // With firmaSirasi ["B","A"] and sums C:5, A:3, B:-2, the output order is B, A, C; C is
        // unlisted and gets int.MaxValue from Sira.
        return h
            .Select(kv => new PatronFirmaDegeriDto { FirmaKod = kv.Key, Tutar = Yuvarla(kv.Value) })
            .Where(x => x.Tutar != 0m)
            .OrderBy(x => Sira(firmaSirasi, x.FirmaKod))
            .ThenBy(x => x.FirmaKod, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Bir grafik kalemi: kod, ad, firma dilimleri ve yuvarlanmış dilimlerin toplamı.</summary>
    public static PatronGrafikKalemDto Kalem(string kod, string ad,
        IEnumerable<(string FirmaKod, decimal Deger)> degerler, IReadOnlyList<string> firmaSirasi)
    {
        // Toplam is the sum of the already-rounded slices, so a chart total always equals its
        // visible slices; with no non-zero slices it is 0 and the list is empty.
        var firmalar = FirmaDegerleri(degerler, firmaSirasi);
        return new PatronGrafikKalemDto { Kod = kod, Ad = ad, Toplam = firmalar.Sum(x => x.Tutar), FirmaDegerleri = firmalar };
    }

    /// <summary>
    /// Linear, case-insensitive search; if a code appears twice in firmaSirasi, the first position
    /// wins.
    /// </summary>
    private static int Sira(IReadOnlyList<string> firmaSirasi, string kod)
    {
        for (var i = 0; i < firmaSirasi.Count; i++)
            if (string.Equals(firmaSirasi[i], kod, StringComparison.OrdinalIgnoreCase)) return i;
        return int.MaxValue;   // tanımsız şirket sonda
    }

    /// <summary>Mutlak değerce büyükten küçüğe, eşitse ada göre a-z.</summary>
    private static List<PatronGrafikKalemDto> Buyukten(IEnumerable<PatronGrafikKalemDto> kalemler) =>
        kalemler.OrderByDescending(k => Math.Abs(k.Toplam)).ThenBy(k => k.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Currency codes come from PatronKrediHesabi, so all charts label currencies the same way.
    /// </summary>
    public static string DovizKodu(int dovizCinsi) => PatronKrediHesabi.DovizKodu(dovizCinsi);

    /// <summary>
    /// Görünen gruplar: ayarda elle yazılmış bir liste varsa o; yoksa kodunda ya da adında verilen
    /// sözcüklerden biri geçen tanımlı gruplar.
    /// </summary>
    public static IReadOnlyList<string> GrupSec(
        IReadOnlyList<PatronCariSecenekDto> tanimli, IReadOnlyList<string> ayar, IReadOnlyList<string> sozcukler)
    {
        // A null setting counts as empty; blank entries are dropped, the rest trimmed and
        // de-duplicated ignoring case, keeping the first spelling.
        var elle = (ayar ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Any manual entry wins outright; the entries are not checked against the defined groups.
        if (elle.Count > 0) return elle;
        // The words are compared ordinally against the folded code and name, so they must already
        // be written in the form Katla produces; a group matches if any word appears in either
        // field.
        return tanimli
            .Where(g => sozcukler.Any(s => Katla(g.Kod).Contains(s, StringComparison.Ordinal)
                                        || Katla(g.Ad).Contains(s, StringComparison.Ordinal)))
            .Select(g => g.Kod.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Used both for Turkish uppercasing in Katla and Kart and for "N0" amount formatting in the
    /// expense notes.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Null becomes "" and is uppercased with Turkish rules (for example "i" becomes "İ") before
    /// PatronBankaDokumu.Katla folds it.
    /// </summary>
    private static string Katla(string? s) => PatronBankaDokumu.Katla((s ?? "").ToUpper(Tr));

    /// <summary>Ayarda boş olmayan en az bir değer yazılı mı.</summary>
    public static bool ElleYazili(IReadOnlyList<string>? ayar) =>
        ayar != null && ayar.Any(a => !string.IsNullOrWhiteSpace(a));

    /// <summary>Borç tarafının kod önekleri: ayarda yazılı olanlar, yoksa <c>320</c>.</summary>
    public static IReadOnlyList<string> BorcOnekleri(IReadOnlyList<string>? ayar)
    {
        // Same normalisation as the manual list in GrupSec; when nothing is left, the shared
        // VarsayilanBorcOnekleri instance is returned.
        var liste = (ayar ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return liste.Count > 0 ? liste : VarsayilanBorcOnekleri;
    }

    /// <summary>Önek listesinin ekrandaki adı.</summary>
    public static string OnekKapsamAdi(IReadOnlyList<string> onekler) =>
        onekler.Count == 1 && onekler[0] == "320" ? "320 SATICILAR"
        : onekler.Count == 1 && onekler[0] == "120" ? "120 ALICILAR"
        : string.Join(", ", onekler) + " KODLU CARİLER";

    /// <summary>Alacak tarafının kod önekleri: ayarda yazılı olanlar, yoksa <c>120</c>.</summary>
    public static IReadOnlyList<string> AlacakOnekleri(IReadOnlyList<string>? ayar)
    {
        // Mirrors BorcOnekleri, falling back to the shared VarsayilanAlacakOnekleri instance.
        var liste = (ayar ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return liste.Count > 0 ? liste : VarsayilanAlacakOnekleri;
    }

    /// <summary>
    /// Prefixes are joined with " ya da ", so ["120","121"] produces "Kodu 120 ya da 121 ile
    /// başlayan cariler ...".
    /// </summary>
    public static string AlacakKapsamNotu(IReadOnlyList<string> onekler) =>
        "Kodu " + string.Join(" ya da ", onekler) + " ile başlayan cariler gösteriliyor; müşteri grubuna "
        + "bakılmıyor çünkü her müşterinin grubu girilmemiş. Yalnız bir cari grubunu görmek için "
        + "\"Cari grubu\" listesinden seçin.";

    /// <summary>
    /// A null bosGrupAdi means no supplier group exists, and a name means that group exists but has
    /// no balanced accounts; this choice sets both the opening clause and the closing sentence. A
    /// non-null haricAdi inserts an exclusion clause between them.
    /// </summary>
    public static string YedekKapsamNotu(string? bosGrupAdi, IReadOnlyList<string> onekler, string? haricAdi) =>
        (bosGrupAdi == null ? "Adında \"Tedarikçi\" geçen bir cari grubu yok" : bosGrupAdi + " grubunda bakiyeli cari yok")
        + "; bu yüzden kodu " + string.Join(" ya da ", onekler) + " ile başlayan cariler gösteriliyor"
        + (haricAdi == null ? "" : ", " + haricAdi + " grubundakiler hariç (onlar Hakedişler sayfasında)")
        + ". " + (bosGrupAdi == null
            ? "Mikro'da bir tedarikçi grubu açılıp tedarikçi carilere girildiğinde sayfa kendiliğinden o gruba geçer."
            : "Mikro'da tedarikçi carilere " + bosGrupAdi + " grubu girildiğinde sayfa kendiliğinden o gruba geçer.");

    /// <summary>
    /// "Aylık hareket" özeti: firma firma, ay ay borç ve alacak; bakiye devirden başlayarak
    /// her ay borç − alacak kadar birikir.
    /// </summary>
    public static IReadOnlyList<PatronGrafikCariAyDto> CariAylari(
        IReadOnlyList<(string FirmaKod, PatronGrafikCariAyHam Ham)> firmalar,
        IReadOnlyList<string> aylar, IReadOnlyList<string> firmaSirasi)
    {
        // Companies are ordered as in FirmaDegerleri, so each month's company list comes out in
        // the same stable order.
        var firmaSirali = firmalar.OrderBy(f => Sira(firmaSirasi, f.FirmaKod))
            .ThenBy(f => f.FirmaKod, StringComparer.Ordinal).ToList();
        // Holds each company's running balance, starting from its opening amount; ToDictionary
        // throws if the same company code appears twice, ignoring case.
        var devir = firmaSirali.ToDictionary(f => f.FirmaKod, f => f.Ham.Devir, StringComparer.OrdinalIgnoreCase);
        // Rows for the same month are summed first, so duplicate month entries for one company add
        // up instead of overwriting each other.
        var tablo = firmaSirali.ToDictionary(f => f.FirmaKod,
            f => f.Ham.Aylar.GroupBy(a => a.Ay, StringComparer.Ordinal)
                  .ToDictionary(g => g.Key, g => (Borc: g.Sum(x => x.Borc), Alacak: g.Sum(x => x.Alacak)), StringComparer.Ordinal),
            StringComparer.OrdinalIgnoreCase);

        // One row per requested month, in the given order; a month with no movement still appears
        // and carries the balance forward.
        var sonuc = new List<PatronGrafikCariAyDto>(aylar.Count);
        foreach (var ay in aylar)
        {
            var firmalarY = new List<PatronGrafikCariAyFirmaDto>(firmaSirali.Count);
            foreach (var f in firmaSirali)
            {
                // A month missing for this company returns the default tuple (0, 0), leaving the
                // balance unchanged.
                var (borc, alacak) = tablo[f.FirmaKod].GetValueOrDefault(ay);
                // The balance grows by borc − alacak in the order of aylar, so aylar must be
                // chronological. Example: an opening of 100 and a month with borc 30 and alacak 50
                // gives 80.
                devir[f.FirmaKod] += borc - alacak;
                // The mapping is crossed: alacak is reported as Borclanma and borc as Odeme;
                // Bakiye is the rounded running balance.
                firmalarY.Add(new PatronGrafikCariAyFirmaDto
                {
                    FirmaKod = f.FirmaKod, Borclanma = Yuvarla(alacak), Odeme = Yuvarla(borc), Bakiye = Yuvarla(devir[f.FirmaKod])
                });
            }
            // Month totals add up the rounded per-company figures, so they match the companies
            // shown for that month.
            sonuc.Add(new PatronGrafikCariAyDto
            {
                Ay = ay,
                Borclanma = firmalarY.Sum(x => x.Borclanma),
                Odeme = firmalarY.Sum(x => x.Odeme),
                Bakiye = firmalarY.Sum(x => x.Bakiye),
                Firmalar = firmalarY
            });
        }
        return sonuc;
    }

    /// <summary>
    /// Bir matristen <b>"sıra"</b> grafiğinin kalemleri: satırlar anahtarla birleşir, hücreler firma firma;
    /// ad, mutlak toplamı en büyük satırın unvanıdır.
    /// </summary>
    public static IReadOnlyList<PatronGrafikKalemDto> Cariler(
        IEnumerable<PatronCariMatrisSatiriDto> satirlar, IReadOnlyList<string> firmaSirasi)
    {
        // Rows whose keys differ only in case form one item.
        var gruplar = satirlar.GroupBy(s => s.Anahtar, StringComparer.OrdinalIgnoreCase);
        return Buyukten(gruplar.Select(g =>
        {
            // The displayed name comes from the row with the largest absolute Toplam; on a tie the
            // stable sort keeps the earliest row.
            var ilk = g.OrderByDescending(s => Math.Abs(s.Toplam)).First();
            // Every company cell of every row under the key is flattened and summed per company by
            // Kalem; the item total is rebuilt from the cells and does not reuse the rows' Toplam.
            return Kalem(g.Key, ilk.Unvan,
                g.SelectMany(s => s.Firmalar).Select(h => (h.FirmaKod, h.Bakiye)), firmaSirasi);
        }));
    }

    /// <summary>
    /// Ekrana giden evrak numarası: evrak türünün etiketi, ardından seri-sıra ve belge numarası
    /// (ikisi de varsa " / " ile). İkisi de boşsa yalnız etiket döner.
    /// </summary>
    public static string? EvrakNo(PatronGrafikCariHareketSatiri s)
    {
        // A serial number counts only when Sira is positive, with Seri prefixed when present; Seri
        // "A", Sira 12 and BelgeNo "F-9" give "A-12 / F-9".
        var no = s.Sira > 0
            ? string.IsNullOrWhiteSpace(s.Seri)
                ? s.Sira.ToString(CultureInfo.InvariantCulture)
                : s.Seri + "-" + s.Sira.ToString(CultureInfo.InvariantCulture)
            : null;
        if (!string.IsNullOrWhiteSpace(s.BelgeNo)) no = no == null ? s.BelgeNo : no + " / " + s.BelgeNo;
        // The document-type label comes from PatronTicariHesabi, and the iade flag is taken into
        // account.
        var tur = PatronTicariHesabi.EvrakEtiketi(s.EvrakTip, s.Iade);
        // The label goes first, as in "<label> A-12 / F-9"; with neither number present, only the
        // label is returned.
        return no == null ? tur : tur + " " + no;
    }

    // ================================================================= BAKİYE

    /// <summary>
    /// Bakiye grafiği: banka ya da kart kalemleri, firma dilimleri, TL ve dövizli toplamlar, hesap listesi
    /// ve aylık bakiye serisi.
    /// </summary>
    public static PatronGrafikBakiyeDto Bakiye(
        PatronHesapPaneliDto? panel, bool banka, IReadOnlyDictionary<string, string>? eslemeler,
        IReadOnlyList<string> firmaSirasi)
    {
        // A missing panel yields Tanimli = false, with every other field left at its default.
        if (panel is null) return new PatronGrafikBakiyeDto { Tanimli = false };

        // TL accounts go in first and foreign-currency accounts after them; the dovizli flag
        // passed to Kart decides whether currency data and the converted amount are copied.
        var kartlar = new List<(PatronGrafikHesapDto H, string GrupAnahtari, string GrupAdi)>();
        foreach (var h in panel.Hesaplar) kartlar.Add(Kart(h, false, banka, eslemeler));
        foreach (var h in panel.DovizliHesaplar) kartlar.Add(Kart(h, true, banka, eslemeler));

        // Kuru bulunamayan dövizli kartlar kalemlere ve toplamlara girmez; tabloda kendi dövizinde kalır.
        var cevrilenler = kartlar.Where(k => k.H.TlKarsiligi is not null).ToList();
        // Cards are grouped by the key Kart produced, and each group takes its name from its first
        // card.
        var gruplar = cevrilenler.GroupBy(k => k.GrupAnahtari, StringComparer.Ordinal)
            .Select(g => Kalem(g.Key, g.First().GrupAdi, g.Select(k => (k.H.FirmaKod, k.H.TlKarsiligi!.Value)), firmaSirasi));
        // Only cards with a TL value feed the company split, so unconverted foreign cards are left
        // out of it.
        var firmaDegerleri = FirmaDegerleri(cevrilenler.Select(k => (k.H.FirmaKod, k.H.TlKarsiligi!.Value)), firmaSirasi);

        // The TL part uses the raw balances of panel.Hesaplar; Kart gives each of these cards
        // TlKarsiligi = Bakiye, so every TL card is also in cevrilenler.
        var tlToplamKart = Yuvarla(panel.Hesaplar.Sum(h => h.Bakiye));
        // Kart sets DovizCinsi only for accounts from DovizliHesaplar, so this sums the converted
        // foreign-currency cards that carry a currency.
        var dovizliToplamTl = Yuvarla(cevrilenler.Where(k => k.H.DovizCinsi is not null).Sum(k => k.H.TlKarsiligi!.Value));
        // TL cards always have a value, so only foreign cards without a rate can be counted here.
        var cevrilemeyen = kartlar.Count(k => !k.H.TlKarsiligi.HasValue);

        var notlar = new List<string>();
        // The first note reports how many cards were left out of the TL totals.
        if (cevrilemeyen > 0)
            notlar.Add(cevrilemeyen + " dövizli hesabın kuru bulunamadı; TL toplamına girmedi (tabloda kendi dövizinde).");
        // The second note appears whenever foreign accounts exist, because the monthly series is
        // built from BakiyeSeriler and not from current converted values.
        if (panel.DovizliHesaplar.Count > 0)
            notlar.Add("Aylık bakiye çizgisi yalnız TL hesaplardan; dövizli hesaplar bugünkü TL karşılığıyla toplamda.");

        // ToplamTl rounds the sum of two already-rounded parts. Hesaplar is sorted by absolute TL
        // value, with an unconverted card counted as 0 so it sinks, then by company order and
        // code.
        return new PatronGrafikBakiyeDto
        {
            Tanimli = true,
            ToplamTl = Yuvarla(tlToplamKart + dovizliToplamTl),
            TlKartlar = tlToplamKart,
            DovizliTl = dovizliToplamTl,
            CevrilemeyenKart = cevrilemeyen,
            FirmaDegerleri = firmaDegerleri,
            Kalemler = Buyukten(gruplar),
            Hesaplar = kartlar.Select(k => k.H).OrderByDescending(h => Math.Abs(h.TlKarsiligi.GetValueOrDefault()))
                            .ThenBy(h => Sira(firmaSirasi, h.FirmaKod))
                            .ThenBy(h => h.Kod, StringComparer.Ordinal).ToList(),
            Aylar = BakiyeAylari(panel.BakiyeSeriler, firmaSirasi),
            Notlar = notlar
        };
    }

    /// <summary>Tek hesabın grafikteki satırı, grup anahtarı ve grup adı.</summary>
    private static (PatronGrafikHesapDto H, string GrupAnahtari, string GrupAdi) Kart(
        PatronHesapDto h, bool dovizli, bool banka, IReadOnlyDictionary<string, string>? eslemeler)
    {
        string anahtar, adi;
        // In bank mode, key and name come from PatronBankaDokumu.Kimlik with the configured
        // mappings, so differently named accounts of one bank can share a group.
        if (banka)
        {
            var k = PatronBankaDokumu.Kimlik(h.Ad, h.Kod, eslemeler);
            anahtar = k.Anahtar; adi = k.Ad;
        }
        else
        {
            // Card mode uses the trimmed name, or the code when the name is blank; the folded form
            // groups the cards, and the Turkish-uppercase form is displayed.
            var raw = string.IsNullOrWhiteSpace(h.Ad) ? h.Kod.Trim() : h.Ad.Trim();
            anahtar = Katla(raw); adi = raw.ToUpper(Tr);
        }

        // BankaAd is filled only in bank mode; a TL account's TlKarsiligi is its own balance,
        // while a foreign account takes the converted value it was given.
        var dokum = new PatronGrafikHesapDto
        {
            FirmaKod = h.FirmaKod, Kod = h.Kod, Ad = h.Ad, BankaAd = banka ? adi : null,
            Bakiye = h.Bakiye,
            DovizCinsi = dovizli ? h.DovizCinsi : null,
            DovizKodu = dovizli && h.DovizCinsi is int cins ? DovizKodu(cins) : null,
            TlKarsiligi = dovizli ? h.TlKarsiligi : h.Bakiye
        };
        return (dokum, anahtar, adi);
    }

    /// <summary>
    /// "Aylık bakiye" çizgisi: "toplam" serisi dışındaki firma serilerinden ay ay kalemler.
    /// </summary>
    public static IReadOnlyList<PatronGrafikKalemDto> BakiyeAylari(
        IReadOnlyList<PatronBakiyeSerisiDto> seriler, IReadOnlyList<string> firmaSirasi)
    {
        // Only a series named exactly "toplam" (ordinal, case-sensitive) is skipped; every other
        // series key is treated as a company code.
        var firmaSerileri = seriler.Where(s => !string.Equals(s.Anahtar, "toplam", StringComparison.Ordinal)).ToList();

        // The union of months across all series is sorted ordinally, so the chart is chronological
        // only if month keys sort that way.
        var aylar = firmaSerileri.SelectMany(s => s.Noktalar.Select(n => n.Ay)).Distinct(StringComparer.Ordinal)
            .OrderBy(a => a, StringComparer.Ordinal).ToList();
        // Each month becomes an item whose key and name are the month; a company with no point for
        // that month contributes nothing.
        return aylar.Select(ay => Kalem(ay, ay,
            firmaSerileri.SelectMany(s => s.Noktalar.Where(n => n.Ay == ay).Select(n => (s.Anahtar, n.Bakiye))), firmaSirasi)).ToList();
    }

    // ================================================================= KREDİ

    /// <summary>
    /// Kredi grafiği: bankaya göre kalan ana para, aylık taksit takvimi (planlanan + tahmini) ve dövizli
    /// sözleşmeler. Kuru bulunamayan dövizli sözleşmeler TL toplamına girmez.
    /// </summary>
    public static PatronGrafikKrediDto Kredi(
        IReadOnlyList<(string FirmaKod, PatronKrediSozlesmeleriDto Krediler)> firmalar,
        PatronDovizKuru? kur, IReadOnlyDictionary<string, string>? eslemeler, IReadOnlyList<string> firmaSirasi)
    {
        // All contracts of all companies are collected; with none, the chart is Tanimli = false.
        var tumu = firmalar.SelectMany(f => f.Krediler.Sozlesmeler).ToList();
        if (tumu.Count == 0) return new PatronGrafikKrediDto { Tanimli = false };

        // TL sözleşme kendi kalanıyla; dövizli sözleşme kurla çevrilir, kur yoksa null.
        decimal? Tl(PatronKrediSozlesmesiDto s)
        {
            // A TL contract returns its unrounded remaining principal; FirmaDegerleri rounds it
            // later together with the others.
            if (s.DovizCinsi is not int d) return s.KalanAnapara;
            // The borc-direction rate is used; a missing rate source or a missing rate both lead
            // to null.
            var kur2 = kur?.Kur(d, PatronBakiyeYonu.Borc);
            return kur2 is null ? null : Yuvarla(s.KalanAnapara * kur2.Value);
        }
        // Each conversion is computed once and reused for the company split, the bank items and
        // the count of unconverted contracts.
        var tlSozlesmeler = tumu.Select(s => (Sozlesme: s, Tl: Tl(s))).ToList();

        var bilinenler = tlSozlesmeler.Where(t => t.Tl.HasValue).ToList();
        var firmaDegerleri = FirmaDegerleri(bilinenler.Select(t => (t.Sozlesme.FirmaKod, t.Tl!.Value)), firmaSirasi);

        // Banks are grouped by the Kimlik key of BankaAd and BankaKod, and each item is named
        // after its group's first contract.
        var kalemler = Buyukten(bilinenler
            .Select(t => (t.Sozlesme, t.Tl, Kimlik: PatronBankaDokumu.Kimlik(t.Sozlesme.BankaAd, t.Sozlesme.BankaKod, eslemeler)))
            .GroupBy(t => t.Kimlik.Anahtar, StringComparer.Ordinal)
            .Select(g => Kalem(g.Key, g.First().Kimlik.Ad, g.Select(t => (t.Sozlesme.FirmaKod, t.Tl!.Value)), firmaSirasi)));

        // Schedule months from every company are merged into one set, so every company is looked
        // up for each month.
        var firmaAylari = firmalar.SelectMany(f => f.Krediler.Takvim.Select(t => t.Ay)).Distinct(StringComparer.Ordinal);
        // The Sonra key is forced after the dated months; each month's value per company is
        // Planlanan + Tahmini.
        var aylar = firmaAylari.OrderBy(a => a == Sonra ? 1 : 0).ThenBy(a => a, StringComparer.Ordinal)
            .Select(ay => Kalem(ay, ay,
                firmalar.SelectMany(f => f.Krediler.Takvim.Where(t => t.Ay == ay).Select(t => (f.FirmaKod, t.Planlanan + t.Tahmini))),
                firmaSirasi))
            .ToList();
        // Takvimin sonundaki boş aylar grafiğe girmez.
        while (aylar.Count > 0 && aylar[^1].Toplam == 0m) aylar.RemoveAt(aylar.Count - 1);

        // Foreign-currency totals are listed per company and currency with their own Kalan;
        // TlKarsiligi stays null without a rate, and entries with Adet 0 are dropped.
        var dovizli = firmalar.SelectMany(f => f.Krediler.DovizliToplamlar.Select(d =>
        {
            var k = kur?.Kur(d.DovizCinsi, PatronBakiyeYonu.Borc);
            return new PatronGrafikDovizliDto
            {
                FirmaKod = f.FirmaKod, DovizCinsi = d.DovizCinsi, DovizKodu = DovizKodu(d.DovizCinsi),
                Tutar = d.Kalan, TlKarsiligi = k is null ? null : Yuvarla(d.Kalan * k.Value), Adet = d.Adet
            };
        })).Where(d => d.Adet > 0).ToList();

        var notlar = new List<string>();
        // Counts contracts whose Tl came out null, which can only happen for foreign-currency
        // contracts.
        var cevrilemeyen = tlSozlesmeler.Count(t => !t.Tl.HasValue);
        if (cevrilemeyen > 0)
            notlar.Add(cevrilemeyen + " dövizli sözleşmenin kuru bulunamadı; TL toplamına girmedi.");
        if (dovizli.Count > 0)
            notlar.Add("Aylık taksit grafiği TL sözleşmelerden; dövizli sözleşmeler kalanıyla (TL karşılığı) ayrıca yazılır.");

        // Adds up each company's HesabiTutmayanSozlesme count for the note.
        var takvimsiz = firmalar.Sum(f => f.Krediler.HesabiTutmayanSozlesme);
        if (takvimsiz > 0)
            notlar.Add(takvimsiz + " sözleşmenin hesap bakiyesi Mikro'da sıfır ya da eksi; taksitleri aylık grafikte, kalan ana paraya katılmadı.");
        // The estimated share is rounded once over all companies; the note appears only when it is
        // positive.
        var tahminTutari = Yuvarla(firmalar.Sum(f => f.Krediler.Takvim.Sum(t => t.Tahmini)));
        if (tahminTutari > 0)
            notlar.Add("Bazı taksitlerin planı Mikro'da yok; sözleşme koşullarından tahmin edildi.");

        // KalanTl sums the rounded company values, so unconverted contracts are excluded from it,
        // while AktifSozlesme counts every contract.
        return new PatronGrafikKrediDto
        {
            Tanimli = true,
            KalanTl = firmaDegerleri.Sum(x => x.Tutar),
            AktifSozlesme = tumu.Count,
            FirmaDegerleri = firmaDegerleri,
            Bankalar = kalemler,
            Aylar = aylar,
            TahminiToplam = tahminTutari,
            Dovizli = dovizli,
            Notlar = notlar
        };
    }

    // ================================================================= ÇEK

    /// <summary>
    /// "Çek vade dağılımı": vadesi geçmişler, bu aydan ufuk içindeki son vadenin ayına kadar ay ay dilimler,
    /// ufkun ötesi "Sonra". Ayrıca firma firma, keşideciye göre dilimler.
    /// </summary>
    public static (IReadOnlyList<PatronGrafikKalemDto> Kalemler, IReadOnlyList<PatronGrafikFirmaDilimleriDto> Firmalar) Cek(
        IReadOnlyList<PatronCekSenetKalemiDto> kalemler, DateTime bugun, IReadOnlyList<string> firmaSirasi)
    {
        // ay0 is the first day of the current month, and sinir is the first day of the month
        // CekTakvimAySayisi months later.
        var ay0 = new DateTime(bugun.Year, bugun.Month, 1);
        var sinir = ay0.AddMonths(CekTakvimAySayisi);

        var anahtarlanmis = kalemler.Select(k =>
        {
            // A cheque flagged Gecikmis, or due before today's date, goes to Gecmis; one due at or
            // after sinir goes to Sonra; any other cheque gets its month key.
            var dilim = k.Gecikmis || k.Vade.Date < bugun.Date ? Gecmis
                : k.Vade >= sinir ? Sonra : PatronTarihAraligi.AyAnahtari(k.Vade);
            return (Kalem: k, Dilim: dilim);
        }).ToList();

        var dilimler = new List<PatronGrafikKalemDto>();
        // The overdue slice comes first, and only when at least one cheque is overdue.
        if (anahtarlanmis.Any(x => x.Dilim == Gecmis))
            dilimler.Add(Kalem(Gecmis, "Vadesi geçmiş", anahtarlanmis.Where(x => x.Dilim == Gecmis).Select(x => (x.Kalem.FirmaKod, x.Kalem.Tutar)), firmaSirasi));

        // Boş aylar da çizilir: bu aydan son vadenin ayına kadar her ay bir dilim.
        var sonVade = anahtarlanmis.Where(x => x.Dilim != Gecmis && x.Dilim != Sonra).Select(x => x.Kalem.Vade)
            .DefaultIfEmpty(ay0).Max();
        // Every month from ay0 through the month of the latest in-horizon due date gets a slice,
        // even an empty one; with no such cheque, DefaultIfEmpty(ay0) still yields one empty slice
        // for the current month.
        for (var ay = ay0; ay <= new DateTime(sonVade.Year, sonVade.Month, 1); ay = ay.AddMonths(1))
        {
            var anahtar = PatronTarihAraligi.AyAnahtari(ay);
            // Month key and display name are the same string; cheques are matched to the month by
            // comparing keys.
            dilimler.Add(Kalem(anahtar, anahtar, anahtarlanmis.Where(x => x.Dilim == anahtar).Select(x => (x.Kalem.FirmaKod, x.Kalem.Tutar)), firmaSirasi));
        }

        // The Sonra slice closes the list, and only when some cheque lies beyond the horizon.
        if (anahtarlanmis.Any(x => x.Dilim == Sonra))
            dilimler.Add(Kalem(Sonra, "Sonra", anahtarlanmis.Where(x => x.Dilim == Sonra).Select(x => (x.Kalem.FirmaKod, x.Kalem.Tutar)), firmaSirasi));

        // The per-company breakdown uses every cheque, overdue and beyond-horizon ones included.
        // Within a company, cheques are grouped by payee name, ignoring case under the current
        // culture. Kod is the group's first non-blank CariKod, or "" if none.
        var firmalar = kalemler
            .GroupBy(k => k.FirmaKod, StringComparer.OrdinalIgnoreCase).OrderBy(g => Sira(firmaSirasi, g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new PatronGrafikFirmaDilimleriDto
            {
                FirmaKod = g.Key, Toplam = Yuvarla(g.Sum(k => k.Tutar)),
                Dilimler = g.GroupBy(k => AliciAdi(k), StringComparer.CurrentCultureIgnoreCase)
                    .Select(a => new PatronGrafikDilimDto
                    {
                        Kod = a.Select(k => k.CariKod).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? "",
                        Ad = a.Key, Tutar = Yuvarla(a.Sum(k => k.Tutar)), Adet = a.Count()
                    }).OrderByDescending(d => d.Tutar).ThenBy(d => d.Ad, StringComparer.CurrentCultureIgnoreCase).ToList()
            }).ToList();

        return (dilimler, firmalar);
    }

    /// <summary>Çekin karşı tarafı: cari adı, o boşsa cari kodu, o da boşsa "Cari girilmemiş".</summary>
    private static string AliciAdi(PatronCekSenetKalemiDto k) =>
        string.IsNullOrWhiteSpace(k.CariAd) ? (string.IsNullOrWhiteSpace(k.CariKod) ? "Cari girilmemiş" : k.CariKod.Trim()) : k.CariAd.Trim();

    // ================================================================= GİDER

    /// <summary>
    /// Bir masraf satırının net gideri; iade eksi yazılır. Şirketler arası masraf faturaları elenir
    /// (<paramref name="elendi"/>), gider sayılmayan satırlar <c>null</c> döner.
    /// </summary>
    public static decimal? NetGider(string firmaKod, PatronMasrafHam s, PatronGrupIciKurali? grupIci, out bool elendi)
    {
        // A row is eliminated only when all of these hold: a rule is given, CariCins is 0, the
        // rule covers this company and account, and EvrakTip is 0 or 63. The out flag lets callers
        // tell this case apart from other null results.
        elendi = grupIci is not null && s.CariCins == 0 && grupIci.Kapsar(firmaKod, s.CariKod) && s.EvrakTip is 0 or 63;
        if (elendi) return null;
        // Classification uses evrak type, iade and Tip; Haric rows return null without being
        // eliminated.
        var sinif = PatronMasrafHesabi.Sinifla(s.EvrakTip, s.Iade, s.Tip);
        if (sinif == PatronMasrafHesabi.MasrafSinifi.Haric) return null;
        var tutar = PatronMasrafHesabi.Tutar(s);
        // The Gider class keeps the amount's sign as Tutar gives it, and every other class that is
        // not Haric is negated.
        return sinif == PatronMasrafHesabi.MasrafSinifi.Gider ? tutar : -tutar;
    }

    /// <summary>Masraf sınıfının kovası; boş kod <see cref="SinifsizKod"/>'a düşer.</summary>
    public static string SinifKovasi(string? sinifKod) => PatronDoluluk.Bos(sinifKod) ? SinifsizKod : sinifKod!.Trim();

    /// <summary>Satırın masraf kartı bulunamadı: ad, grup, sınıf, tip ve muhasebe kodlarının hepsi boş.</summary>
    public static bool MasrafKartiYok(PatronMasrafHam s) =>
        PatronDoluluk.Bos(s.Ad) && PatronDoluluk.Bos(s.GrupKod) && PatronDoluluk.Bos(s.SinifKod)
     && PatronDoluluk.Bos(s.TipKod) && PatronDoluluk.Bos(s.MuhKod);

    /// <summary>Sınıf kovasının adı; çevirisi yoksa kodun kendisi, kova <c>-</c> ise sınıfsız.</summary>
    public static string SinifAdi(string kova, IReadOnlyDictionary<string, string> sinifAdlari) =>
        kova == "-" ? SinifsizAd
        : sinifAdlari.TryGetValue(kova, out var ad) && !string.IsNullOrWhiteSpace(ad) ? ad : kova;

    /// <summary>
    /// The literal "(yok)" bucket is shown under SinifsizKod; any other bucket keeps its own code.
    /// </summary>
    private static string GrupKodu(string kova) => kova == "(yok)" ? SinifsizKod : kova;
    /// <summary>
    /// The "(yok)" bucket is named GRUPSUZ; otherwise the trimmed group name is used, or the bucket
    /// code when the name is blank.
    /// </summary>
    private static string GrupAdi(string kova, string? ad) =>
        kova == "(yok)" ? "GRUPSUZ" : string.IsNullOrWhiteSpace(ad) ? kova : ad!.Trim();

    /// <summary>
    /// "Aylık gider özeti": sınıf sınıf, ay ay, firma kırılımlı; grup ve merkez seçenekleriyle birlikte.
    /// Sınıfsız masraf <see cref="SinifsizKod"/>'lı ayrı kovada, sonda durur.
    /// </summary>
    public static PatronGrafikGiderDto Gider(IReadOnlyList<GiderGirdisi> firmalar, IReadOnlyDictionary<string, string> sinifAdlari,
        PatronTarihAraligi.Aralik aralik, PatronMasrafHesabi.Suzgec suzgec, PatronGrupIciKurali? grupIci, IReadOnlyList<string> firmaSirasi)
    {
        // The range's months become the column set shared by every class.
        var aylar = PatronTarihAraligi.Aylar(aralik);
        var siniflar = new Dictionary<string, SinifSepeti>(StringComparer.OrdinalIgnoreCase);
        var sozGruplari = new Dictionary<string, SecenekSepeti>(StringComparer.OrdinalIgnoreCase);
        var sozMerkezleri = new Dictionary<string, SecenekSepeti>(StringComparer.OrdinalIgnoreCase);
        // These counters feed the notes only; eliminated and cardless rows never reach the class
        // totals.
        var elenSayi = 0; decimal elenTutar = 0;
        var sinifsizSayi = 0; decimal sinifsizTutar = 0;

        foreach (var firma in firmalar)
            foreach (var satir in firma.Satirlar)
            {
                var tarih = satir.Tarih.Date;
                // Both ends of the range are inclusive and compared by date only.
                if (tarih < aralik.Baslangic.Date || tarih > aralik.Bitis.Date) continue;
                var net = NetGider(firma.FirmaKod, satir, grupIci, out var elendi);
                // Eliminated rows are totalled with the gross Tutar, not a signed net value.
                if (elendi) { elenSayi++; elenTutar += PatronMasrafHesabi.Tutar(satir); continue; }
                if (net is not decimal v) continue;
                // Rows without a masraf card are counted for the note and then skipped.
                if (MasrafKartiYok(satir)) { sinifsizSayi++; sinifsizTutar += v; continue; }

                var merkez = PatronDoluluk.Kova(satir.SorumlulukKod);
                var grup = PatronDoluluk.Kova(satir.GrupKod);
                // Options are recorded before the centre and group filter, so the pickers list
                // every group and centre in range, whatever is currently selected.
                Secenek(sozGruplari, grup, satir.GrupAd, v);
                Secenek(sozMerkezleri, merkez, satir.SorumlulukAd, v);
                // Only rows passing both filters reach the class buckets.
                if (!suzgec.MerkezEslesir(merkez) || !suzgec.GrupEslesir(grup)) continue;

                var sinif = SinifKovasi(satir.SinifKod);
                if (!siniflar.TryGetValue(sinif, out var sepet)) siniflar[sinif] = sepet = new SinifSepeti(sinif);
                // The class, month, company and group totals are updated together for each row.
                sepet.Ekle(firma.FirmaKod, PatronTarihAraligi.AyAnahtari(tarih), grup, satir.GrupAd, v);
            }

        // Each class gets a value for every month of the range, and a month with no data becomes
        // an empty item; its groups put "(yok)" last, then sort by total descending, then by name.
        var sinifListesi = siniflar.Values.Select(s => new PatronGrafikSinifDto
        {
            Kod = s.Kod, Ad = SinifAdi(s.Kod, sinifAdlari), Sinifsiz = s.Kod == SinifsizKod, Adet = s.Adet,
            FirmaDegerleri = FirmaDegerleri(s.Firmalar.Select(kv => (kv.Key, kv.Value)), firmaSirasi),
            Aylar = aylar.Select(ay => Kalem(ay, ay,
                s.Aylar.TryGetValue(ay, out var o) ? o.Select(kv => (kv.Key, kv.Value)) : Array.Empty<(string, decimal)>(), firmaSirasi)).ToList(),
            Gruplar = s.Gruplar.Values.Select(g => Kalem(GrupKodu(g.Kod), GrupAdi(g.Kod, g.Ad),
                    g.Firmalar.Select(kv => (kv.Key, kv.Value)), firmaSirasi))
                .OrderBy(k => k.Kod == SinifsizKod ? 1 : 0).ThenByDescending(k => k.Toplam)
                .ThenBy(k => k.Ad, StringComparer.CurrentCultureIgnoreCase).ToList()
        }).ToList();

        // A class total is the sum of its rounded company values, so it matches its slices.
        foreach (var s in sinifListesi) s.Toplam = s.FirmaDegerleri.Sum(x => x.Tutar);
        // The unclassified class goes last; the other classes sort by signed total descending,
        // then by name.
        sinifListesi = sinifListesi.OrderBy(s => s.Sinifsiz ? 1 : 0).ThenByDescending(s => s.Toplam)
            .ThenBy(s => s.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The overall company split re-sums the rounded class values, so it agrees with the class
        // charts.
        var firmaDegerleri = FirmaDegerleri(sinifListesi.SelectMany(s => s.FirmaDegerleri).Select(x => (x.FirmaKod, x.Tutar)), firmaSirasi);
        var toplam = firmaDegerleri.Sum(x => x.Tutar);

        var notlar = new List<string>();
        // The eliminated total is formatted as "N0" under Turkish culture.
        if (elenSayi > 0) notlar.Add($"{elenSayi} şirketler arası masraf faturası ({elenTutar.ToString("N0", Tr)} ₺) konsolide görünümde elendi.");
        var sinifsiz = sinifListesi.FirstOrDefault(s => s.Kod == SinifsizKod);
        // The note appears when unclassified spending is at least 20% of the absolute total; with
        // a total of 1000 and 250 unclassified, it shows.
        if (sinifsiz is not null && toplam != 0 && Math.Abs(sinifsiz.Toplam) >= Math.Abs(toplam) * 0.2m)
            notlar.Add("Masraf kartlarının bir kısmında sınıf kodu girilmemiş; bu tutarlar \"SINIFSIZ\" sayfasında.");
        if (sinifsizSayi > 0)
            notlar.Add($"{sinifsizSayi} evrakın masraf kartı Mikro'da bulunamadığı için "
                       + $"({sinifsizTutar.ToString("N0", Tr)} ₺) masraf hareketi sayılmadı, "
                       + "toplama girmedi: masraf kodu boş ya da kod bir masraf kartı değil (hizmet kartı, muhasebe hesabı).");

        // The filters are echoed back trimmed, or as null when blank.
        return new PatronGrafikGiderDto
        {
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
            Merkez = string.IsNullOrWhiteSpace(suzgec.Merkez) ? null : suzgec.Merkez.Trim(),
            Grup = string.IsNullOrWhiteSpace(suzgec.Grup) ? null : suzgec.Grup.Trim(),
            Aylar = aylar,
            Toplam = toplam,
            FirmaDegerleri = firmaDegerleri,
            Siniflar = sinifListesi,
            GrupSecenekleri = SecenekSonucu(sozGruplari, "GRUPSUZ"),
            MerkezSecenekleri = SecenekSonucu(sozMerkezleri, "MERKEZSİZ"),
            Notlar = notlar
        };
    }

    /// <summary>
    /// Baştaki, hiçbir sınıfta tutarı olmayan ayları kırpar; en az bir ay kalır ve başlangıç ilk kalan aya çekilir.
    /// </summary>
    public static void TumuKirp(PatronGrafikGiderDto d)
    {
        var ilk = 0;
        // The loop advances while every class is empty in that month and stops at the last month,
        // so at least one month remains. It relies on each class's Aylar being aligned with
        // d.Aylar, as Gider builds them. With no classes at all, All is true and only the last
        // month is kept.
        while (ilk < d.Aylar.Count - 1
               && d.Siniflar.All(s => s.Aylar[ilk].Toplam == 0m && s.Aylar[ilk].FirmaDegerleri.Count == 0))
            ilk++;
        // Leading data means nothing needs to be trimmed.
        if (ilk == 0) return;

        d.Aylar = d.Aylar.Skip(ilk).ToList();
        foreach (var s in d.Siniflar) s.Aylar = s.Aylar.Skip(ilk).ToList();
        // Only the start moves, to the first remaining month key plus "-01"; Bitis stays as it
        // was.
        d.Baslangic = d.Aylar[0] + "-01";
    }

    /// <summary>
    /// Gider grafiğinin kalemleri: ay, firma, sınıf, grup ve masraf kartına göre toplanmış satırlar;
    /// en yeni ay önce, ay içinde büyükten küçüğe.
    /// </summary>
    public static IReadOnlyList<PatronGrafikGiderKalemiDto> GiderKalemleri(IReadOnlyList<GiderGirdisi> firmalar,
        IReadOnlyDictionary<string, string> sinifAdlari, PatronTarihAraligi.Aralik aralik, PatronMasrafHesabi.Suzgec suzgec,
        PatronGrupIciKurali? grupIci, string? sinif, IReadOnlyList<string> firmaSirasi)
    {
        // A blank class filter means every class is included.
        var onSinif = string.IsNullOrWhiteSpace(sinif) ? null : sinif!.Trim();
        // One bucket per month, company, class, group and card; the key parts are uppercased so
        // buckets merge regardless of case.
        var sepetler = new Dictionary<(string Ay, string Firma, string Sinif, string Grup, string Kart), KalemSepeti>();

        foreach (var firma in firmalar)
            foreach (var s in firma.Satirlar)
            {
                var tarih = s.Tarih.Date;
                if (tarih < aralik.Baslangic.Date || tarih > aralik.Bitis.Date) continue;

                var net = NetGider(firma.FirmaKod, s, grupIci, out var elendi);
                // Eliminated and non-expense rows are skipped without being counted, unlike in
                // Gider.
                if (elendi || net is not decimal) continue;
                if (MasrafKartiYok(s)) continue;

                var merkez = PatronDoluluk.Kova(s.SorumlulukKod);
                var grup = PatronDoluluk.Kova(s.GrupKod);
                if (!suzgec.MerkezEslesir(merkez) || !suzgec.GrupEslesir(grup)) continue;

                var sinifKovasi = SinifKovasi(s.SinifKod);
                // The filter is compared with the bucket case-insensitively, so "-" selects the
                // unclassified rows.
                if (onSinif is not null && !string.Equals(onSinif, sinifKovasi, StringComparison.OrdinalIgnoreCase)) continue;

                var anahtar = (PatronTarihAraligi.AyAnahtari(tarih), firma.FirmaKod.ToUpperInvariant(),
                               sinifKovasi.ToUpperInvariant(), grup.ToUpperInvariant(), PatronDoluluk.Kova(s.Kod).ToUpperInvariant());
                if (!sepetler.TryGetValue(anahtar, out var k))
                {
                    // Display fields come from the first row that creates the bucket. The card
                    // name falls back to the trimmed code and then to "KARTSIZ".
                    sepetler[anahtar] = k = new KalemSepeti
                    {
                        Ay = anahtar.Item1, FirmaKod = firma.FirmaKod, SinifKod = sinifKovasi,
                        SinifAd = SinifAdi(sinifKovasi, sinifAdlari), GrupKod = GrupKodu(grup), GrupAd = GrupAdi(grup, s.GrupAd),
                        KartKod = PatronDoluluk.Bos(s.Kod) ? null : s.Kod.Trim(),
                        KartAd = PatronDoluluk.Bos(s.Ad) ? PatronDoluluk.Bos(s.Kod) ? "KARTSIZ" : s.Kod.Trim() : s.Ad.Trim()
                    };
                }
                // Net amounts add up with their signs, so returns reduce the bucket.
                k.Tutar += net.Value;
                k.Adet++;
                // A blank centre is stored as "", which MerkezMetni later drops.
                k.Merkezler.Add(PatronDoluluk.Bos(s.SorumlulukKod) ? "" :
                                PatronDoluluk.Bos(s.SorumlulukAd) ? s.SorumlulukKod.Trim() : s.SorumlulukAd.Trim());

                // Quantity is taken as an absolute value and given the sign of the net amount, so
                // a return subtracts from the quantity; each unit seen is recorded.
                var brut = Math.Abs(s.Miktar ?? 0);
                if (brut > 0)
                {
                    k.MiktarVar = true;
                    k.Miktar += net.Value >= 0 ? brut : -brut;
                    k.Birimler.Add(PatronDoluluk.Bos(s.Birim) ? "" : s.Birim!.Trim());
                }
            }

        // Quantity and unit are shown only when the bucket's quantified rows share exactly one
        // unit, and the unit only when it is non-empty. Rows sort newest month first, then by
        // amount descending, company order and card name.
        return sepetler.Values
            .Select(k => new PatronGrafikGiderKalemiDto
            {
                Ay = k.Ay, FirmaKod = k.FirmaKod, SinifKod = k.SinifKod, SinifAd = k.SinifAd,
                GrupKod = k.GrupKod, GrupAd = k.GrupAd, KartKod = k.KartKod, KartAd = k.KartAd,
                MerkezAd = MerkezMetni(k.Merkezler), Tutar = Yuvarla(k.Tutar), Adet = k.Adet,
                Miktar = k.MiktarVar && k.Birimler.Count == 1 ? Yuvarla(k.Miktar) : null,
                Birim = k.MiktarVar && k.Birimler.Count == 1 && k.Birimler.First().Length > 0 ? k.Birimler.First() : null
            })
            .OrderByDescending(k => k.Ay, StringComparer.Ordinal)
            .ThenByDescending(k => k.Tutar).ThenBy(k => Sira(firmaSirasi, k.FirmaKod))
            .ThenBy(k => k.KartAd, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Sorumluluk merkezlerinin ilk üçü; fazlası "…" ile belirtilir, hiç yoksa null.</summary>
    private static string? MerkezMetni(HashSet<string> merkezler)
    {
        // Blank entries are dropped and names sorted; five centres A–E give "A, B, C, …".
        var liste = merkezler.Where(m => m.Length > 0).OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (liste.Count == 0) return null;
        var ilk = string.Join(", ", liste.Take(3));
        return liste.Count <= 3 ? ilk : ilk + ", …";
    }

    private static void Secenek(Dictionary<string, SecenekSepeti> sozluk, string kova, string? ad, decimal net)
    {
        // A bucket is created on first sight, and every row adds to its amount and count.
        if (!sozluk.TryGetValue(kova, out var k)) sozluk[kova] = k = new SecenekSepeti { Kod = kova };
        k.Tutar += net;
        k.Adet++;
        // The first non-blank name wins; later names for the same bucket are ignored.
        if (string.IsNullOrWhiteSpace(k.Ad) && !string.IsNullOrWhiteSpace(ad)) k.Ad = ad!.Trim();
    }

    private static List<PatronMasrafSecenegiDto> SecenekSonucu(Dictionary<string, SecenekSepeti> sozluk, string kirilimsizAd) =>
        sozluk.Values.Select(k =>
        {
            // The "(yok)" bucket is exposed with code "-" and the caller's name, is flagged
            // Kirilimsiz and sorts last; the others sort by absolute amount, then by name.
            var grupsuz = k.Kod == "(yok)";
            return new PatronMasrafSecenegiDto
            {
                Kod = grupsuz ? SinifsizKod : k.Kod,
                Ad = grupsuz ? kirilimsizAd : string.IsNullOrWhiteSpace(k.Ad) ? k.Kod : k.Ad,
                Tutar = Yuvarla(k.Tutar), Adet = k.Adet, Kirilimsiz = grupsuz
            };
        }).OrderBy(s => s.Kirilimsiz ? 1 : 0).ThenByDescending(s => Math.Abs(s.Tutar))
          .ThenBy(s => s.Ad, StringComparer.CurrentCultureIgnoreCase).ToList();

    public static readonly IReadOnlyList<string> BorcSozcukleri = ["TEDARIK"];
    public static readonly IReadOnlyList<string> HakedisSozcukleri = ["HAKEDIS", "TASERON"];
    /// <summary>
    /// BorcOnekleri returns this same shared instance when no prefix is configured.
    /// </summary>
    public static readonly IReadOnlyList<string> VarsayilanBorcOnekleri = ["320"];
    public static readonly IReadOnlyList<string> VarsayilanAlacakOnekleri = ["120"];

    /// <summary>
    /// The expense rows of one company; Gider and GiderKalemleri read the company code from here
    /// rather than from the rows.
    /// </summary>
    public sealed record GiderGirdisi(string FirmaKod, IReadOnlyList<PatronMasrafHam> Satirlar);

    /// <summary>
    /// Per-class accumulator used by Gider: company totals, month → company totals, group buckets,
    /// and a row count in Adet.
    /// </summary>
    private sealed class SinifSepeti(string kod)
    {
        public string Kod { get; } = kod;
        public readonly Dictionary<string, decimal> Firmalar = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Dictionary<string, decimal>> Aylar = new(StringComparer.Ordinal);
        public readonly Dictionary<string, GrupSepeti> Gruplar = new(StringComparer.OrdinalIgnoreCase);
        public int Adet;

        /// <summary>
        /// One call updates every view of the class, so company, month and group sums always agree.
        /// </summary>
        public void Ekle(string firma, string ay, string grupKova, string? grupAd, decimal net)
        {
            Adet++;
            Firmalar[firma] = Firmalar.GetValueOrDefault(firma) + net;
            if (!Aylar.TryGetValue(ay, out var a)) Aylar[ay] = a = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            a[firma] = a.GetValueOrDefault(firma) + net;
            if (!Gruplar.TryGetValue(grupKova, out var g)) Gruplar[grupKova] = g = new GrupSepeti { Kod = grupKova };
            // The group keeps the first non-blank name it receives.
            if (string.IsNullOrWhiteSpace(g.Ad) && !string.IsNullOrWhiteSpace(grupAd)) g.Ad = grupAd!.Trim();
            g.Firmalar[firma] = g.Firmalar.GetValueOrDefault(firma) + net;
        }
    }

    /// <summary>
    /// Company totals for one group within one class; Kod is the group bucket.
    /// </summary>
    private sealed class GrupSepeti
    {
        public string Kod = "";
        public string? Ad;
        public readonly Dictionary<string, decimal> Firmalar = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Running amount, count and first non-blank name for one group or centre option.
    /// </summary>
    private sealed class SecenekSepeti
    {
        public string Kod = "";
        public string? Ad;
        public decimal Tutar;
        public int Adet;
    }

    /// <summary>
    /// Accumulator for one row of GiderKalemleri; display fields are fixed at creation and the
    /// amounts grow per row.
    /// </summary>
    private sealed class KalemSepeti
    {
        public string Ay = "", FirmaKod = "", SinifKod = "", SinifAd = "", GrupKod = "", GrupAd = "", KartAd = "";
        public string? KartKod;
        public decimal Tutar;
        public int Adet;
        /// <summary>
        /// Centre names that differ only in case under the current culture count as one.
        /// </summary>
        public readonly HashSet<string> Merkezler = new(StringComparer.CurrentCultureIgnoreCase);
        public readonly HashSet<string> Birimler = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once any row in the bucket has a non-zero quantity; the unit check happens when the
        /// result is built.
        /// </summary>
        public bool MiktarVar;
        public decimal Miktar;
    }
}
