/*
 * Builds the owner-screen summary of receivables and payables from raw totals. Kur first builds
 * the partner summary with OrtakOzeti, because its amounts and counts are subtracted from the raw
 * totals. When grupIciEle is set, intra-group amounts and counts are subtracted as well and
 * reported in their own panel. Top-N debtor and creditor lists, the pending waybill summary and
 * the foreign-currency summary are built alongside. DovizliOzeti and DovizliBirlestir both end in
 * DovizliKur, which computes per-currency totals and explanatory notes; the merge helpers combine
 * several summaries into one.
 */
using System.Globalization;

using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Patron ekranı için cari özeti.
/// <para>
/// <b>Alacağımız</b> ve <b>Borcumuz</b> ham toplamlardan kurulur; ortak carileri her
/// zaman, istenirse şirketler arası (grup içi) cariler de düşülür.
/// </para>
/// <para>
/// Dövizli cariler ayrıca kendi dövizlerinde gösterilir; kur varsa TL karşılıklarıyla.
/// </para>
/// </summary>
public static class PatronCariHesabi
{
    /// <summary>Dövizli carinin listeye girmesi için gereken en küçük döviz bakiyesi.</summary>
    public const decimal DovizEsik = 1m;

    /// <summary>
    /// Used for the date in the rate note and for N2 amounts, so Turkish separators appear, e.g.
    /// 1.234,50.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Ham toplamlardan patron cari özeti kurar.</summary>
    /// <param name="onekler">Grup içi panelde gösterilecek önekler.</param>
    public static PatronCariDto Kur(
        string firmaKod,
        PatronCariHam ham,
        int n,
        bool grupIciEle,
        IReadOnlyList<string>? onekler = null,
        IReadOnlyList<string>? ortakOnekleri = null,
        PatronDovizKuru? kur = null)
    {
        // A zero or negative n becomes 1, so each top list can still keep one row.
        n = Math.Max(1, n);
        // Balances whose absolute value is under 0.005 are treated as zero here and in OrtakOzeti.
        const decimal esik = 0.005m;

        // Ortak özeti, toplamlardan düşülecek tutar ve sayılar için önce kurulur.
        var ortaklar = OrtakOzeti(firmaKod, ham.OrtakCarileri, ortakOnekleri);
        // OrtakOzeti returns null when no partner has a nonzero balance, so nothing is subtracted.
        var ortakAlacak = ortaklar?.Alacagimiz ?? 0m;
        var ortakBorclu = ortaklar?.BorcluSayisi ?? 0;
        var ortakBorc = ortaklar?.Borcumuz ?? 0m;
        var ortakAlacakli = ortaklar?.AlacakliSayisi ?? 0;

        // The partner, waybill and foreign-currency parts do not depend on grupIciEle.
        var sonuc = new PatronCariDto
        {
            Firma = firmaKod,
            Ortaklar = ortaklar,
            BekleyenIrsaliye = BekleyenIrsaliye(ham.IrsaliyeSatis, ham.IrsaliyeIade, ham.IrsaliyeCariSayisi),
            // Güncel kur denendiyse uygulanan kur, denenmediyse verilen kur kullanılır.
            Dovizli = DovizliOzeti(firmaKod, ham.DovizliCariler, ham.GuncelKurDenendi ? ham.UygulananKur : kur),
        };

        if (!grupIciEle)
        {
            // Ortak carileri toplamlardan düşülür; grup içi cariler listelere katılır.
            sonuc.Alacagimiz = PatronHesapHesabi.Yuvarla(ham.Alacagimiz - ortakAlacak);
            sonuc.BorcluSayisi = ham.BorcluSayisi - ortakBorclu;
            sonuc.Borcumuz = PatronHesapHesabi.Yuvarla(ham.Borcumuz - ortakBorc);
            sonuc.AlacakliSayisi = ham.AlacakliSayisi - ortakAlacakli;
            // Group accounts with a positive balance join the external debtors, and those with a
            // negative balance join the creditors with the sign flipped. For example, -120 becomes
            // 120, so both lists rank by a positive amount.
            sonuc.EnBuyukBorclular = IlkN(
                ham.DisBorclular.Concat(ham.GrupCarileri.Where(g => g.Bakiye >= esik).Select(g => Satir(firmaKod, g.Kod, g.Unvan, g.Bakiye))),
                n);
            sonuc.EnBuyukAlacaklilar = IlkN(
                ham.DisAlacaklilar.Concat(ham.GrupCarileri.Where(g => g.Bakiye <= -esik).Select(g => Satir(firmaKod, g.Kod, g.Unvan, -g.Bakiye))),
                n);
            return sonuc;
        }

        // Grup içi ve ortak carileri toplamlardan düşülür.
        sonuc.Alacagimiz = PatronHesapHesabi.Yuvarla(ham.Alacagimiz - ham.GrupIciAlacak - ortakAlacak);
        sonuc.BorcluSayisi = ham.BorcluSayisi - ham.GrupIciBorclu - ortakBorclu;
        sonuc.Borcumuz = PatronHesapHesabi.Yuvarla(ham.Borcumuz - ham.GrupIciBorc - ortakBorc);
        sonuc.AlacakliSayisi = ham.AlacakliSayisi - ham.GrupIciAlacakli - ortakAlacakli;
        // In this branch, group accounts stay out of the top lists and appear only in
        // GrupIciElenen.
        sonuc.EnBuyukBorclular = IlkN(ham.DisBorclular, n);
        sonuc.EnBuyukAlacaklilar = IlkN(ham.DisAlacaklilar, n);

        // Elenen grup içi cariler; sıfır bakiyeliler listelenmez.
        var satirlar = ham.GrupCarileri.Where(s => Math.Abs(s.Bakiye) >= esik).ToList();
        string? not = null;
        // For example, 5 group accounts with 3 kept gives a note about 2 zero-balance accounts.
        var sifirlar = ham.GrupCarileri.Count - satirlar.Count;
        if (sifirlar > 0)
        {
            not = $"Şirketler arası sayılan {sifirlar} carinin bakiyesi sıfır (listede yok).";
        }

        // The receivable item is paired with the debtor count and the payable item with the
        // creditor count.
        sonuc.GrupIciElenen = new PatronGrupIciDto
        {
            Onekler = onekler ?? [],
            Kalemler =
            [
                PatronGrupIci.Kalem("alacak", "Şirketler arası alacak", ham.GrupIciAlacak, ham.GrupIciBorclu),
                PatronGrupIci.Kalem("borc", "Şirketler arası borç", ham.GrupIciBorc, ham.GrupIciAlacakli),
            ],
            Satirlar = satirlar
                .OrderByDescending(g => Math.Abs(g.Bakiye))
                .ThenBy(g => g.Kod, StringComparer.Ordinal)
                .Select(g => new PatronGrupIciSatiriDto
                {
                    FirmaKod = firmaKod,
                    Kod = g.Kod,
                    Unvan = g.Unvan,
                    Tutar = PatronHesapHesabi.Yuvarla(g.Bakiye),
                })
                .ToList(),
            Fark = PatronHesapHesabi.Yuvarla(ham.GrupIciAlacak - ham.GrupIciBorc),
            Notlar = not is not null ? [not] : [],
        };

        return sonuc;
    }

    /// <summary>
    /// Ortak paneli: alacak-borç yönünden bağımsız tek liste. Sıfır bakiyeli ortaklar
    /// gizlenir; mutlak bakiyeye göre sıralanır. Hiç ortak yoksa null.
    /// </summary>
    private static PatronCariOrtaklarDto? OrtakOzeti(
        string firmaKod,
        IReadOnlyList<PatronCariGrupSatiri>? satirlar,
        IReadOnlyList<string>? onekler)
    {
        const decimal esik = 0.005m;
        var kayitlar = (satirlar ?? [])
            .Where(s => Math.Abs(s.Bakiye) >= esik)
            .ToList();

        // A null result makes Kur subtract zero and leave Ortaklar empty.
        if (kayitlar.Count == 0)
        {
            return null;
        }

        // A positive balance is owed to us, and a negative one is owed by us and negated here. For
        // example, balances 300, -200 and 0.001 give Alacagimiz 300 with 1 debtor and Borcumuz 200
        // with 1 creditor. The 0.001 row is dropped.
        return new PatronCariOrtaklarDto
        {
            Onekler = onekler ?? [],
            Alacagimiz = PatronHesapHesabi.Yuvarla(kayitlar.Where(s => s.Bakiye > 0).Sum(s => s.Bakiye)),
            BorcluSayisi = kayitlar.Count(s => s.Bakiye > 0),
            Borcumuz = PatronHesapHesabi.Yuvarla(-kayitlar.Where(s => s.Bakiye < 0).Sum(s => s.Bakiye)),
            AlacakliSayisi = kayitlar.Count(s => s.Bakiye < 0),
            Satirlar = kayitlar
                .OrderByDescending(s => Math.Abs(s.Bakiye))
                .ThenBy(s => s.Kod, StringComparer.Ordinal)
                .Select(s => Satir(firmaKod, s.Kod, s.Unvan, s.Bakiye))
                .ToList(),
        };
    }

    /// <summary>Ortaklar bölümünün önek paneli (bk. <see cref="PatronHesapKodlari.Panel"/>); önek yoksa null.</summary>
    public static PatronHesapKodlari.Panel? OrtakPaneli(Application.Options.PatronCariOptions? o)
    {
        // Falls back to the default prefixes when the options object or its list is null. If
        // nothing remains after KodlariTemizle, no panel is returned.
        var onekler = PatronHesapKodlari.KodlariTemizle(o?.OrtakCariOnekleri ?? Application.Options.PatronCariOptions.VarsayilanOrtakCariOnekleri);
        return onekler.Count == 0 ? null : new PatronHesapKodlari.Panel("ortak", "Ortaklar", onekler, [], Application.Options.PatronBakiyeYonu.Varlik);
    }

    /// <summary>
    /// Dövizli carilerin özeti; döviz bakiyesi eşiğin altındakiler atlanır, hiç cari
    /// kalmazsa null.
    /// </summary>
    public static PatronCariDovizliDto? DovizliOzeti(string firmaKod, IReadOnlyList<PatronCariDovizSatiri>? ham, PatronDovizKuru? kur)
    {
        // The threshold is one unit of the account's own currency, so a -0.5 balance is skipped.
        // The rate note is written only when a rate object was given.
        var satirlar = (ham ?? [])
            .Where(s => Math.Abs(s.DovizBakiye) >= DovizEsik)
            .Select(s => DovizSatiri(firmaKod, s, kur))
            .ToList();
        return satirlar.Count == 0 ? null : DovizliKur(satirlar, kur is null ? null : DovizKurNotu(kur));
    }

    /// <summary>Dövizli parçaları birleştirir (<see cref="PatronCariDovizliDto.KurNotu"/> ilk dolu olandan alınır).</summary>
    public static PatronCariDovizliDto? DovizliBirlestir(IEnumerable<PatronCariDovizliDto> parcalar)
    {
        // OfType also drops null entries. The combined rows are re-totalled from scratch, and the
        // first non-null rate note is kept.
        var liste = parcalar.OfType<PatronCariDovizliDto>().ToList();
        return liste.Count == 0
            ? null
            : DovizliKur(
                liste.SelectMany(x => x.Satirlar).ToList(),
                liste.Select(x => x.KurNotu).FirstOrDefault(n => n is not null));
    }

    /// <summary>
    /// A zero or positive balance asks for the Varlik-side rate and a negative one for the
    /// Borc-side rate. With a rate of 30, a 100 balance gives TlKarsilik 3000.
    /// </summary>
    private static PatronCariDovizSatiriDto DovizSatiri(string firmaKod, PatronCariDovizSatiri s, PatronDovizKuru? kur)
    {
        // Kur yoksa ya da döviz cinsi için kur bulunamazsa TL karşılık boş kalır.
        var oran = kur?.Kur(s.DovizCinsi, s.DovizBakiye >= 0 ? Application.Options.PatronBakiyeYonu.Varlik : Application.Options.PatronBakiyeYonu.Borc);
        return new PatronCariDovizSatiriDto
        {
            FirmaKod = firmaKod,
            Kod = s.Kod,
            Unvan = s.Unvan,
            DovizCinsi = s.DovizCinsi,
            DovizKodu = PatronKrediHesabi.DovizKodu(s.DovizCinsi),
            DovizBakiye = PatronHesapHesabi.Yuvarla(s.DovizBakiye),
            TlBakiye = PatronHesapHesabi.Yuvarla(s.TlBakiye),
            TlKarsilik = oran is { } o ? PatronHesapHesabi.Yuvarla(s.DovizBakiye * o) : null,
        };
    }

    /// <summary>
    /// Döviz cinsi başına toplamlar; bir cinsin tüm satırları TL'ye çevrilebildiyse
    /// TL karşılığı da toplanır.
    /// </summary>
    private static PatronCariDovizliDto DovizliKur(List<PatronCariDovizSatiriDto> satirlar, string? kurNotu)
    {
        // Groups are ordered by currency type. Positive rows feed Alacagimiz, and negative rows
        // feed Borcumuz after negation. A currency gets a TL total only if every one of its rows
        // was converted, so a single unconverted EUR row leaves the EUR total null.
        var toplamlar = satirlar
            .GroupBy(s => s.DovizCinsi)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var e = g.Where(s => s.DovizBakiye > 0).ToList();
                var a = g.Where(s => s.DovizBakiye < 0).ToList();
                return new PatronCariDovizToplamiDto
                {
                    DovizCinsi = g.Key,
                    DovizKodu = g.First().DovizKodu,
                    Alacagimiz = PatronHesapHesabi.Yuvarla(e.Sum(s => s.DovizBakiye)),
                    BorcluSayisi = e.Count,
                    Borcumuz = PatronHesapHesabi.Yuvarla(-a.Sum(s => s.DovizBakiye)),
                    AlacakliSayisi = a.Count,
                    Net = PatronHesapHesabi.Yuvarla(g.Sum(s => s.DovizBakiye)),
                    TlKarsilik = g.All(s => s.TlKarsilik is not null)
                        ? PatronHesapHesabi.Yuvarla(g.Sum(s => s.TlKarsilik!.Value))
                        : null,
                };
            })
            .ToList();
        // The overall TL total adds only currencies that were converted in full; partly converted
        // currencies are left out entirely.
        var cevrilenler = toplamlar.Where(t => t.TlKarsilik is not null).ToList();

        // The first note depends only on whether a rate note exists.
        var notlar = new List<string>
        {
            kurNotu is not null
                ? "Dövizli cariler Alacağımız / Borcumuz'a GÜNCEL TCMB kuruyla (bize borçlu: alış, borcumuz: satış) katılır; burada kendi dövizlerindeki bakiyeleri."
                : "TCMB kuru okunamadı: dövizli cariler Alacağımız / Borcumuz'a TL tutarlarıyla (işlem günü kuruyla) katılır; burada kendi dövizlerindeki bakiyeleri.",
        };
        // Counts rows whose book TL balance is effectively zero while the currency balance is
        // still open.
        var sifirlar = satirlar.Count(s => Math.Abs(s.TlBakiye) < 0.005m);
        if (sifirlar > 0)
        {
            notlar.Add($"{sifirlar} carinin TL bakiyesi sıfır (kur farkı): toplamlarda görünmez, dövizi açık.");
        }

        var ceviriEksik = satirlar.Count(s => s.TlKarsilik is null);
        if (ceviriEksik > 0)
        {
            notlar.Add($"{ceviriEksik} cari TL'ye çevrilemedi (TCMB kuru yok ya da döviz cinsi tabloda değil): toplamlarda Mikro TL'siyle (işlem günü kuru) yer alır.");
        }

        // Rows rank by absolute TL equivalent, falling back to the book TL balance when there was
        // no conversion. Ties are broken by firm code and then by account code.
        return new PatronCariDovizliDto
        {
            Toplamlar = toplamlar,
            Satirlar = satirlar
                .OrderByDescending(s => Math.Abs(s.TlKarsilik ?? s.TlBakiye))
                .ThenBy(s => s.FirmaKod, StringComparer.Ordinal)
                .ThenBy(s => s.Kod, StringComparer.Ordinal)
                .ToList(),
            CariSayisi = satirlar.Count,
            TlKarsilik = cevrilenler.Count == 0 ? null : PatronHesapHesabi.Yuvarla(cevrilenler.Sum(t => t.TlKarsilik!.Value)),
            KurNotu = kurNotu,
            Not = string.Join(" ", notlar),
        };
    }

    /// <summary>
    /// Formats the rate date as day.month.year with Turkish culture.
    /// </summary>
    private static string DovizKurNotu(PatronDovizKuru kur) =>
        "TCMB " + kur.Tarih.ToString("dd.MM.yyyy", Tr) + " kuru: alacak alış, borç satış.";

    /// <summary>Bekleyen irsaliye özeti; hiçbir şey yoksa null (alt başlığı çizilmez).</summary>
    public static PatronCariBekleyenIrsaliyeDto? BekleyenIrsaliye(decimal satis, decimal iade, int cariSayisi)
    {
        // Rounding happens first, so amounts that round to zero on both sides yield null.
        var s = PatronHesapHesabi.Yuvarla(satis);
        var i = PatronHesapHesabi.Yuvarla(iade);
        if (s == 0 && i == 0)
        {
            return null;
        }

        // For example, sales 1000 and returns 200 give net 800. A negative account count is
        // clamped to 0.
        var net = s - i;
        return new PatronCariBekleyenIrsaliyeDto
        {
            Satis = s,
            Iade = i,
            Net = net,
            CariSayisi = Math.Max(0, cariSayisi),
            Not = BekleyenIrsaliyeNotu(s, i, net),
        };
    }

    /// <summary>
    /// Birden çok bekleyen irsaliye özetini toplar (satış, iade ve cari sayısı);
    /// hiç özet yoksa null.
    /// </summary>
    public static PatronCariBekleyenIrsaliyeDto? BekleyenIrsaliyeBirlestir(IEnumerable<PatronCariBekleyenIrsaliyeDto?> ozetler)
    {
        // Sums the already-rounded parts and runs them back through BekleyenIrsaliye, so the
        // merged result gets its own null rule and note.
        var liste = ozetler.OfType<PatronCariBekleyenIrsaliyeDto>().ToList();
        return liste.Count == 0
            ? null
            : BekleyenIrsaliye(liste.Sum(o => o.Satis), liste.Sum(o => o.Iade), liste.Sum(o => o.CariSayisi));
    }

    internal static string? BekleyenIrsaliyeNotu(decimal satis, decimal iade, decimal net)
    {
        // A zero net writes no note, even when sales and returns are both nonzero.
        if (net == 0m)
        {
            return null;
        }

        // The breakdown appears only when both sides are nonzero, and returns are shown negated.
        // For example, 1000 and 200 give "satış +1.000,00 ₺, iade -200,00 ₺; ".
        var dokum = satis != 0m && iade != 0m
            ? $"satış {Isaretli(satis)}, iade {Isaretli(-iade)}; "
            : "";
        return $"Bunun {Isaretli(net)}'si faturalanmamış irsaliye ({dokum}muhasebede ve nakit akışında henüz yok).";
    }

    /// <summary>
    /// Only positive values get an explicit plus; N2 formatting supplies the minus for negatives.
    /// </summary>
    private static string Isaretli(decimal d) =>
        (d > 0 ? "+" : "") + PatronHesapHesabi.Yuvarla(d).ToString("N2", Tr) + " ₺";

    private static PatronCariSatiriDto Satir(string firmaKod, string kod, string unvan, decimal bakiye) => new()
    {
        FirmaKod = firmaKod,
        Kod = kod,
        Unvan = unvan,
        Bakiye = PatronHesapHesabi.Yuvarla(bakiye),
    };

    /// <summary>
    /// Ranks by signed balance in descending order, with ties broken by ordinal code. Callers pass
    /// positive amounts, so the largest come first.
    /// </summary>
    private static List<PatronCariSatiriDto> IlkN(IEnumerable<PatronCariSatiriDto> satirlar, int n) =>
        satirlar
            .OrderByDescending(s => s.Bakiye)
            .ThenBy(s => s.Kod, StringComparer.Ordinal)
            .Take(n)
            .ToList();
}
