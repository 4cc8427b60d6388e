/*
 * Static calculations that turn per-firm current-account rows and due items into report DTOs,
 * keeping no state between calls. Kur filters each firm's rows into cards, builds group options,
 * applies the group filter, merges cards by tax-number or title identity into rows with one cell
 * per firm, and returns totals with a possibly truncated row list. MerkezSatirlari and
 * BekleyenIrsaliyePayi produce a center breakdown and the gap between a row total and that
 * breakdown. VadeKapsami builds a firm-plus-code predicate that VadesiGecmis accepts to skip
 * items, both matching through FirmaCariAnahtari.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Cari hareket matrisi — cari tarafının saf hesabı. `net = alacağımız − borcumuz` ilkesi
/// bakiye sahibi cari kümesine yayıldı.
/// </summary>
public static class PatronCariMatrisHesabi
{
    /// <summary>
    /// Amounts whose absolute value is below this are treated as zero: rows and centers under it
    /// are dropped, and it splits cards into the receivable and payable sides.
    /// </summary>
    private const decimal Esik = 0.005m;

    /// <summary>
    /// Verilen firma sıralı cari listeleri için matrisi kurar. Ortak cariler ve sıfıra yakın bakiyeler atlanır,
    /// grup seçiliyse yalnız o grubun carileri kalır; satırlar VKN ya da unvan anahtarıyla birleştirilir.
    /// </summary>
    public static PatronCariMatrisDto Kur(
        IReadOnlyList<(CalismaFirmasi Firma, IReadOnlyList<PatronCariMatrisSatiri> Satirlar)> firmalar,
        IReadOnlyList<CalismaFirmasi> sutunlar,
        string secim,
        bool konsolide,
        bool grupIciEler,
        string grup,
        string merkez,
        int satirSiniri,
        IReadOnlyDictionary<string, string>? grupAdlari = null)
    {
        // Each card keeps the firm code beside the row, because the per-firm cells later regroup
        // by it after rows from different firms have been merged.
        var kartlar = new List<Kart>();
        foreach (var (firma, firmaSatirlari) in firmalar)
        {
            foreach (var s in firmaSatirlari)
            {
                if (s.Ortak) continue;
                if (grupIciEler && s.Grup) continue;
                if (Math.Abs(s.Bakiye) < Esik) continue; // sıfır bakiyeli cariler hiç gösterilmez — BK028
                kartlar.Add(new Kart(firma.Kod, s));
            }
        }

        // Grup seçenekleri kartların grup kodlarından; ad, sözlükte varsa eklenir (BK023).
        var grupSecenekleri = kartlar
            .Select(k => (k.Satir.GrupKod ?? "").Trim())
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronCariSecenekDto
            {
                Kod = g,
                Ad = grupAdlari != null && grupAdlari.TryGetValue(g, out var ad) ? ad : null,
            })
            .OrderBy(g => string.IsNullOrWhiteSpace(g.Ad) ? g.Kod : g.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The group options above are built before this filter on purpose, so the dropdown still
        // lists every group while one group is selected.
        var grupSuzgeci = (grup ?? "").Trim();
        if (grupSuzgeci.Length > 0)
            kartlar = kartlar.Where(k => string.Equals((k.Satir.GrupKod ?? "").Trim(), grupSuzgeci, StringComparison.OrdinalIgnoreCase)).ToList();

        // No card can fall on neither side, since near-zero balances were already dropped; a
        // balance of exactly 0.005 counts as receivable.
        var alacaklilar = kartlar.Where(k => k.Satir.Bakiye >= Esik).ToList();
        var borclular = kartlar.Where(k => k.Satir.Bakiye <= -Esik).ToList();

        // VKN’siz kayıtlarda ortak anahtar cari adıdır; tek VKN ile gelen aynı unvan kaydı ona katılır —
        // VKN’si girilmemiş cari yüzünden aynı kişi ikiye bölünmesin.
        var unvanVkn = kartlar
            .Select(k => (Unvan: PatronCariAnahtari.UnvanAnahtari(k.Satir.Unvan), Kimlik: PatronCariAnahtari.Coz(k.Satir.VergiNo, k.Satir.Unvan)))
            .Where(x => x.Kimlik.Tur == "vkn")
            .GroupBy(x => x.Unvan, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.Kimlik.Deger).Distinct(StringComparer.Ordinal).ToList(),
                StringComparer.Ordinal);
        // Cards sharing an identity become one matrix row; the key is the identity record, so both
        // its type and value must match.
        var satirlar = kartlar
            .GroupBy(k =>
            {
                var kim = PatronCariAnahtari.Coz(k.Satir.VergiNo, k.Satir.Unvan);
                if (kim.Tur == "vkn") return kim;
                // A card without a tax number joins the tax-number group only when its identity
                // value, used as a title key, maps to exactly one distinct tax number; with two or
                // more candidates it stays under its own key rather than being assigned
                // arbitrarily.
                return unvanVkn.TryGetValue(kim.Deger, out var vknler) && vknler.Count == 1
                    ? new PatronCariAnahtari.Kimlik(vknler[0], "vkn")
                    : kim;
            })
            .Select(g =>
            {
                // Aynı cari aynı firmada iki cari kartıyla da geçti ise hücrede ", " ile toplanır.
                var hucreler = g.GroupBy(f => f.FirmaKod, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new PatronCariMatrisHucreDto
                    {
                        FirmaKod = f.Key,
                        CariKod = string.Join(", ", f.Select(x => x.Satir.Kod).Distinct(StringComparer.OrdinalIgnoreCase)),
                        Bakiye = PatronHesapHesabi.Yuvarla(f.Sum(x => x.Satir.Bakiye)),
                    })
                    .OrderBy(h => SutunSirasi(sutunlar, h.FirmaKod))
                    .ToList();
                // The displayed title comes from the card with the largest absolute balance in the
                // group; for -500 and +200 it is the -500 card, and its code is shown if that
                // title is blank.
                var ornek = g.OrderByDescending(k => Math.Abs(k.Satir.Bakiye)).First();
                return new PatronCariMatrisSatiriDto
                {
                    Anahtar = g.Key.Deger,
                    AnahtarTuru = g.Key.Tur,
                    Unvan = string.IsNullOrWhiteSpace(ornek.Satir.Unvan) ? ornek.Satir.Kod : ornek.Satir.Unvan.Trim(),
                    VergiNo = g.Key.Tur == "vkn" ? g.Key.Deger : null,
                    Firmalar = hucreler,
                    Toplam = PatronHesapHesabi.Yuvarla(hucreler.Sum(h => h.Bakiye)),
                };
            })
            .OrderByDescending(s => Math.Abs(s.Toplam))
            .ThenBy(s => s.Unvan, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // A limit of zero or below still yields one row; CariSayisi below reports the full count,
        // so callers can tell how many were cut.
        var sinir = Math.Max(1, satirSiniri);
        var kirpildi = satirlar.Count > sinir;

        // All sums use every filtered card, not just the rows kept after truncation; for cards
        // +100 and -30 the result is Alacagimiz 100, Borcumuz 30 and Net 70.
        return new PatronCariMatrisDto
        {
            Firma = secim,
            Konsolide = konsolide,
            Firmalar = sutunlar.Select(f => new PatronFirmaDto { Kod = f.Kod, Ad = f.Ad }).ToList(),
            Grup = grupSuzgeci.Length == 0 ? null : grupSuzgeci,
            Merkez = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim(),
            GrupSecenekleri = grupSecenekleri,
            Alacagimiz = PatronHesapHesabi.Yuvarla(alacaklilar.Sum(k => k.Satir.Bakiye)),
            BorcluSayisi = alacaklilar.Count,
            Borcumuz = PatronHesapHesabi.Yuvarla(-borclular.Sum(k => k.Satir.Bakiye)),
            AlacakliSayisi = borclular.Count,
            Net = PatronHesapHesabi.Yuvarla(kartlar.Sum(k => k.Satir.Bakiye)),
            CariSayisi = satirlar.Count,
            Satirlar = kirpildi ? satirlar.Take(sinir).ToList() : satirlar,
            Kirpildi = kirpildi,
        };
    }

    /// <summary>Cari merkezi kırılımı — BK024. Parçalar merkez koduna göre toplanır; merkez adı ilk dolu addır,
    /// firma değerleri firma koduna göre ayrılır. Sıfıra yakın merkezler atlanır, kodsuz merkez en sona gelir.</summary>
    public static IReadOnlyList<PatronCariMerkezSatiriDto> MerkezSatirlari(
        IEnumerable<(string FirmaKod, string MerkezKod, string MerkezAd, decimal Tutar, int Adet)> parcalar)
    {
        // Center codes are compared case-insensitively, and the threshold is applied to the
        // rounded total, so a center whose parts cancel out disappears; sorting by 1 versus 0 puts
        // the empty code last regardless of its size.
        return parcalar
            .GroupBy(x => x.MerkezKod, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronCariMerkezSatiriDto
            {
                MerkezKod = g.Key,
                MerkezAd = g.Select(x => x.MerkezAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                FirmaDegerleri = g.GroupBy(x => x.FirmaKod, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new PatronFirmaDegeriDto
                    {
                        FirmaKod = f.Key,
                        Tutar = PatronHesapHesabi.Yuvarla(f.Sum(x => x.Tutar)),
                    })
                    .OrderBy(f => f.FirmaKod, StringComparer.Ordinal)
                    .ToList(),
                Toplam = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tutar)),
                Adet = g.Sum(x => x.Adet),
            })
            .Where(m => Math.Abs(m.Toplam) >= Esik)
            .OrderBy(m => m.MerkezKod.Length == 0 ? 1 : 0)
            .ThenByDescending(m => Math.Abs(m.Toplam))
            .ToList();
    }

    /// <summary>Satır toplamı ile merkez satırları toplamı arasındaki fark (BK039); fark 0,005'ten küçükse
    /// sıfır döner.</summary>
    public static decimal BekleyenIrsaliyePayi(decimal satirToplami, IReadOnlyList<PatronCariMerkezSatiriDto> merkezler)
    {
        // The center totals are rounded before subtracting and the difference is rounded again;
        // with a row total of 1250.40 and centers summing to 1200.00 the share is 50.40, while a
        // gap below the threshold returns 0.
        var fark = PatronHesapHesabi.Yuvarla(satirToplami - PatronHesapHesabi.Yuvarla(merkezler.Sum(m => m.Toplam)));
        return Math.Abs(fark) >= Esik ? fark : 0m;
    }

    /// <summary>Vade kalemleri için kapsam süzgeci: ortak cariler dışarıda kalır, grup seçiliyse yalnız o grubun
    /// carileri içeride sayılır. Süzülecek bir şey yoksa null döner.</summary>
    public static Func<string, string, bool> VadeKapsami(
        IReadOnlyList<(CalismaFirmasi Firma, IReadOnlyList<PatronCariMatrisSatiri> Satirlar)> firmalar,
        string grup)
    {
        // The group text is trimmed, so a whitespace-only group behaves like no group.
        var grupSuzgeci = (grup ?? "").Trim();
        var disarida = new HashSet<string>(StringComparer.Ordinal);
        var icerde = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (firma, satirlar) in firmalar)
            foreach (var s in satirlar)
            {
                var anahtar = FirmaCariAnahtari(firma.Kod, s.Kod);
                // A shared card is excluded even when its group code matches the selected group,
                // because the else branch never runs for it.
                if (s.Ortak) disarida.Add(anahtar);
                else if (grupSuzgeci.Length > 0 &&
                         string.Equals((s.GrupKod ?? "").Trim(), grupSuzgeci, StringComparison.OrdinalIgnoreCase))
                    icerde.Add(anahtar);
            }
        // Callers must check for null here; VadesiGecmis treats a null predicate as letting every
        // item through.
        if (grupSuzgeci.Length == 0 && disarida.Count == 0) return null!;
        return (firmaKod, cariKod) =>
        {
            var anahtar = FirmaCariAnahtari(firmaKod, cariKod);
            // With a group selected, a firm and code pair never seen in the input is rejected,
            // while without a group it is accepted unless it was marked as shared.
            return !disarida.Contains(anahtar) &&
                   (grupSuzgeci.Length == 0 || icerde.Contains(anahtar));
        };
    }

    /// <summary>
    /// Firms absent from the column list get int.MaxValue, so their cells sort after every known
    /// column.
    /// </summary>
    private static int SutunSirasi(IReadOnlyList<CalismaFirmasi> sutunlar, string firmaKod)
    {
        for (var i = 0; i < sutunlar.Count; i++)
            if (string.Equals(sutunlar[i].Kod, firmaKod, StringComparison.OrdinalIgnoreCase)) return i;
        return int.MaxValue;
    }

    /// <summary>
    /// Vadesi geçmiş cari alacak kalemlerini cari kimliğine göre toplar; firma bazında parçaları ve en eski
    /// vadeyi taşır.
    ///
    /// `kimlikler` firma ve cari koduna göre anahtar ile unvanı verir; eşlemesiz kalemde anahtar yalnız
    /// unvandan türetilir. Kapsam süzgeci verilmişse dışında kalan kalemler atlanır.
    /// </summary>
    public static IReadOnlyList<PatronCariVadesiGecmisDto> VadesiGecmis(
        IEnumerable<PatronNakitKalemiDto> kalemler,
        IReadOnlyDictionary<(string FirmaKod, string Kod), (string Anahtar, string Unvan)> kimlikler,
        Func<string, string, bool>? kapsamda = null)
    {
        // Totals are keyed by the identity key with an ordinal comparer; the first item seen for a
        // key fixes the displayed title.
        var grup = new Dictionary<string, (string Unvan, decimal Tutar, int Adet, DateTime En, Dictionary<string, decimal> Parcalar)>(StringComparer.Ordinal);
        foreach (var k in kalemler)
        {
            if (k.Kaynak != "cari_vade" || !k.Giris || !k.Gecikmis || !k.Dahil || k.Tutar <= 0m) continue;
            // The trimmed code is used both for the scope check and for the identity lookup, so
            // padded codes in the items still match.
            var kod = (k.Kod ?? "").Trim();
            if (kapsamda != null && !kapsamda(k.FirmaKod, kod)) continue; // kapsam dışı cari — WYM009
            string anahtar, unvan;
            // Items without a mapping fall back to a key derived from the title, so unmapped items
            // with equal titles from different firms merge together.
            if (kimlikler.TryGetValue((k.FirmaKod, kod), out var kimlik))
            {
                anahtar = kimlik.Anahtar;
                unvan = kimlik.Unvan;
            }
            else
            {
                unvan = string.IsNullOrWhiteSpace(k.Ad) ? kod : k.Ad.Trim();
                anahtar = PatronCariAnahtari.UnvanAnahtari(unvan);
            }
            // A new entry starts its earliest date at the current item's date, so the comparison
            // on the next line leaves it unchanged for the first item.
            if (!grup.TryGetValue(anahtar, out var cur))
                cur = (unvan, 0m, 0, k.Vade.Date, new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase));
            // The tuple is a value type and is stored back below, but the per-firm dictionary is a
            // shared reference, so it is updated in place; items of 300 due on the 10th and 200
            // due on the 5th give Tutar 500, Adet 2 and the 5th as earliest due date.
            cur.Parcalar[k.FirmaKod] = cur.Parcalar.GetValueOrDefault(k.FirmaKod) + k.Tutar;
            grup[anahtar] = (cur.Unvan, cur.Tutar + k.Tutar, cur.Adet + 1, k.Vade.Date < cur.En ? k.Vade.Date : cur.En, cur.Parcalar);
        }
        return grup
            .Select(x => new PatronCariVadesiGecmisDto
            {
                Anahtar = x.Key,
                Unvan = x.Value.Unvan,
                Tutar = PatronHesapHesabi.Yuvarla(x.Value.Tutar),
                Adet = x.Value.Adet,
                EnEskiVade = x.Value.En,
                FirmaDegerleri = x.Value.Parcalar
                    .OrderBy(f => f.Key, StringComparer.Ordinal)
                    .Select(f => new PatronFirmaDegeriDto
                    {
                        FirmaKod = f.Key,
                        Tutar = PatronHesapHesabi.Yuvarla(f.Value),
                    })
                    .ToList(),
            })
            .OrderByDescending(x => x.Tutar).ThenBy(x => x.Unvan, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Both parts are trimmed and upper-cased with invariant rules so the ordinal sets in
    /// VadeKapsami match regardless of case; the unit separator between them keeps firm AB with
    /// code C apart from firm A with code BC.
    /// </summary>
    internal static string FirmaCariAnahtari(string firmaKod, string cariKod) =>
        $"{firmaKod.Trim().ToUpperInvariant()}\u001F{cariKod.Trim().ToUpperInvariant()}";

    /// <summary>
    /// Pairs a filtered row with the code of the firm it came from for the grouping steps in Kur.
    /// </summary>
    private sealed record Kart(string FirmaKod, PatronCariMatrisSatiri Satir);
}
