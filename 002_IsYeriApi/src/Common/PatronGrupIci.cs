/*
 * Builds the group-internal elimination view for the boss reports. It holds the limits and fixed
 * note texts, formats money for Turkish readers, and writes data-status notes about intercompany
 * account cards. Birlestir merges each firm's PatronGrupIciDto into one: it sums items, sorts and
 * caps rows, nets the difference, and writes shared notes once. Zincir matches cheques and notes
 * across firms by a document key, assigns each one a role, eliminates matched pairs, and records
 * per-firm amount offsets and notes.
 */
using System.Globalization;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Grup-içi eleme: ölçü sabitleri, kalem toplama, firma sonuçlarının birleştirilmesi,
/// not kalıpları ve şirketler arası evrak zinciri.
/// </summary>
public static class PatronGrupIci
{
    /// <summary>Kartlı detay listelerinin üst sınırı.</summary>
    public const int SatirSiniri = 50;

    /// <summary>
    /// Notes listed in SabitNotlar are written only once by Birlestir when every firm carries them.
    /// EtkinOnekYokNotu and NakitCekElenmediNotu are not in that set, so they always keep their
    /// firm prefix.
    /// </summary>
    public const string TekFirmaNotu = "Kurulumda tek firma var; şirketler arası eleme yapılmadı.";

    public const string EtkinOnekYokNotu =
        "Bu firmada etkin şirketler arası önek yok; bu firmada eleme yapılmaz.";

    public const string ZincirHatasiNotu =
        "Şirketler arası evrak eşleştirmesi yapılamadı; çek/senet elenmedi.";

    public const string NakitCekElenmediNotu =
        "Bu firmada şirketler arası evrak eşleştirmesi yapılamadı (çek/senet okunamadı); çek/senet vadeleri elenmedi.";

    public const string MasrafFarkNotu = "Karşı taraf kıyası fatura bazında proje panelinde.";

    public const string ProjeMuhasebeNotu =
        "Gelir-gider muhasebe fişinden; şirketler arası faturalar elenemedi, yalnız cari ve stok satırları elendi.";

    public const string StokKapsamNotu = "Eldeki miktar ve değer elenmez; gerçekleşmemiş grup içi kâr kapsam dışı.";

    /// <summary>Satış miktarı kaleminin anahtarı; Tutar'ı miktardır ve toplamaya girmez.</summary>
    public const string SatisMiktariAnahtari = "satis_miktari";

    public const int GenisOnekSiniri = 50;

    /// <summary>Veri durumu notunda adı yazılan bakiyeli kart sayısının tavanı.</summary>
    public const int VeriDurumuKartSayisi = 10;

    /// <summary>
    /// ToplamaGirer returns false for these keys, so their amounts stay out of totals.
    /// </summary>
    private static readonly HashSet<string> ToplanmayanAnahtarlar = new(StringComparer.Ordinal)
    {
        SatisMiktariAnahtari,
        "cari_bakiye",
        "stok_hareket",
    };

    /// <summary>
    /// Birlestir uses this set to detect notes that are shared by all firms.
    /// </summary>
    private static readonly HashSet<string> SabitNotlar = new(StringComparer.Ordinal)
    {
        TekFirmaNotu,
        ZincirHatasiNotu,
        MasrafFarkNotu,
        ProjeMuhasebeNotu,
        StokKapsamNotu,
    };

    /// <summary>
    /// KalipNot checks against these texts, both bare and with a "firm: " prefix as Birlestir
    /// writes them.
    /// </summary>
    private static readonly string[] KalipNotlar = { MasrafFarkNotu, StokKapsamNotu };

    /// <summary>
    /// Para formats with this culture, so a value prints as "1.234,50 ₺" with dot thousands and
    /// comma decimals.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    // Müşteri evrakının hâlâ elde sayıldığı konumlar.
    private static readonly HashSet<int> ElindeKonumlari = new() { 0, 2, 3, 9, 6, 7, 8 };

    /// <summary>Fark notunun yazıldığı alt eşik.</summary>
    public const decimal FarkEsigi = 1m;

    public static bool MiktarKalemi(PatronGrupIciKalemiDto k) => k.Anahtar == SatisMiktariAnahtari;

    public static bool ToplamaGirer(PatronGrupIciKalemiDto k) => !ToplanmayanAnahtarlar.Contains(k.Anahtar);

    /// <summary>
    /// Matches the exact text or the prefixed form, so "X: " + StokKapsamNotu counts as a template
    /// note.
    /// </summary>
    public static bool KalipNot(string n) => KalipNotlar.Any(k => n == k || n.EndsWith(": " + k, StringComparison.Ordinal));

    /// <summary>
    /// The amount is rounded with PatronHesapHesabi.Yuvarla before it is stored. Birlestir uses
    /// this for every merged key except the sales quantity key.
    /// </summary>
    public static PatronGrupIciKalemiDto Kalem(string anahtar, string etiket, decimal tutar, int adet) =>
        new() { Anahtar = anahtar, Etiket = etiket, Tutar = PatronHesapHesabi.Yuvarla(tutar), Adet = adet };

    /// <summary>
    /// Rounds first, then prints two decimals in tr-TR followed by the lira sign.
    /// </summary>
    public static string Para(decimal d) => PatronHesapHesabi.Yuvarla(d).ToString("N2", Tr) + " ₺";

    /// <summary>
    /// The list parameter exists only so the method fits Birlestir's farkNotu delegate.
    /// </summary>
    public static string CariFarkNotu(decimal fark, IReadOnlyList<PatronGrupIciKalemiDto> _) =>
        "Şirketler arası net bakiyelerin toplamı " + Para(fark) + "; sıfır olmalı (mutabakatsız kayıt, zamanlama ya da kurulum dışı bir karşı taraf).";

    public static string CekFarkNotu(decimal fark, IReadOnlyList<PatronGrupIciKalemiDto> _) =>
        "Firmalar arası eşleşen evrakta alınanların kalanı ile verilenlerin kalanı " + Para(fark) +
        " farklı; kısmi ödeme yalnız bir tarafta işlenmiş olabilir.";

    /// <summary>
    /// Reads the "gelir" and "gider" items from the merged list and uses 0 when one is missing, so
    /// the note still shows both sides next to the difference.
    /// </summary>
    public static string ProjeFarkNotu(decimal fark, IReadOnlyList<PatronGrupIciKalemiDto> kalemler)
    {
        var gelir = kalemler.FirstOrDefault(k => k.Anahtar == "gelir")?.Tutar ?? 0m;
        var gider = kalemler.FirstOrDefault(k => k.Anahtar == "gider")?.Tutar ?? 0m;
        return $"Grup içi gelir {Para(gelir)} ile grup içi gider {Para(gider)} tutmuyor (fark {Para(fark)}): " +
               "dönem sınırı, tek tarafta işlenmiş ya da farklı sınıflanmış (ör. demirbaş) fatura.";
    }

    public static IReadOnlyList<string> VeriDurumuNotlari(
        IReadOnlyList<string> onekler, IReadOnlyList<PatronCariGrupSatiri> grupCarileri)
    {
        // If there is no card at all, a single fixed note replaces the summary line.
        if (grupCarileri.Count == 0)
        {
            return ["Bu firmada şirketler arası önekli hareketli cari yok."];
        }

        // Balances under 0.005 in absolute value round to zero at two decimals, so they count as
        // no balance. Cards are ordered by size, then by code for a stable order.
        var bakiyeliler = grupCarileri
            .Where(g => Math.Abs(g.Bakiye) >= 0.005m)
            .OrderByDescending(g => Math.Abs(g.Bakiye))
            .ThenBy(g => g.Kod, StringComparer.Ordinal)
            .ToList();
        var satir = $"Şirketler arası cari ({string.Join(", ", onekler)}): {grupCarileri.Count} kart";
        if (bakiyeliler.Count == 0)
        {
            satir += "; hiçbirinin bakiyesi yok.";
        }
        else
        {
            // A positive balance is printed as "alacak" and any other as "borç", always with the
            // absolute amount. A title is appended only when it is non-blank.
            satir += "; bakiyeli olanlar: " + string.Join("; ", bakiyeliler
                .Take(VeriDurumuKartSayisi)
                .Select(g => $"{g.Kod}{(string.IsNullOrWhiteSpace(g.Unvan) ? "" : " " + g.Unvan.Trim())} {(g.Bakiye > 0 ? "alacak" : "borç")} {Para(Math.Abs(g.Bakiye))}"));
            // With 13 cards that have a balance, 10 are named and the line ends with "(ilk 10,
            // gerisi +3)".
            if (bakiyeliler.Count > VeriDurumuKartSayisi)
            {
                satir += $" (ilk {VeriDurumuKartSayisi}, gerisi +{bakiyeliler.Count - VeriDurumuKartSayisi})";
            }

            satir += ".";
        }

        var notlar = new List<string> { satir };
        // The card count is compared with SatirSiniri, not the balance count. More than 50 cards
        // adds a warning that the prefix may be too broad.
        if (grupCarileri.Count > SatirSiniri)
        {
            notlar.Add($"Şirketler arası sayılan {grupCarileri.Count} cari var; önek fazla geniş olabilir.");
        }

        return notlar;
    }

    public static IReadOnlyList<string> KonsolideVeriDurumuNotlari(
        IReadOnlyDictionary<string, IReadOnlyList<PatronCariGrupSatiri>> firmalar, PatronGrupIciKurali kural)
    {
        // Sums every card balance of every firm. Intercompany balances should cancel, so a
        // non-zero total is reported even when it is exactly zero.
        var fark = firmalar.Values.SelectMany(x => x).Sum(g => g.Bakiye);
        var notlar = new List<string>
        {
            "Şirketler arası net bakiyelerin toplamı " + Para(fark) +
            "; sıfır olmalı (mutabakatsız kayıt, zamanlama ya da kurulum dışı bir karşı taraf).",
        };

        foreach (var (ad, firma, onek) in kural.OnekGirdileri())
        {
            // A null firm in the rule entry means the prefix is searched in all firms, otherwise
            // only in the firm with that name, ignoring case. An entry that covers no card code
            // gets a note.
            var bulundu = firmalar.Where(kv => firma == null || kv.Key.Equals(firma, StringComparison.OrdinalIgnoreCase))
                .Any(kv => kv.Value.Any(g => PatronHesapKodlari.Kapsar(onek, g.Kod.Trim())));
            if (!bulundu)
            {
                notlar.Add(
                    $"'{ad}' hiçbir firmada hareketli cari kapsamadı; yazım hatası olabilir ('3' yalnız '3' ve '3.*' kodlarını kapsar, '301.*'i kapsamaz).");
            }
        }

        return notlar;
    }

    public static PatronGrupIciDto? Birlestir<T>(
        IReadOnlyList<PatronFirmaSonucu<T>> sonuclar, Func<T, PatronGrupIciDto?> sec,
        Func<decimal, IReadOnlyList<PatronGrupIciKalemiDto>, string>? farkNotu = null) where T : class
    {
        // A firm counts as filled only if its result and the selected section are both non-null. A
        // firm whose result exists but whose section is null is neither merged nor reported as
        // unreadable.
        var dolu = sonuclar.Where(s => s.Deger != null && sec(s.Deger) != null)
            .Select(s => (Kod: PatronBirlestirme.FirmaEtiketi(s.Firma), Deger: sec(s.Deger)!)).ToList();
        // Returns null when no firm has the section, so callers can hide it.
        if (dolu.Count == 0)
        {
            return null;
        }

        var okunamayan = sonuclar.Where(s => s.Deger == null).Select(s => PatronBirlestirme.FirmaEtiketi(s.Firma)).ToList();
        // Each firm's items are passed to AyBirlestir keyed on Anahtar. For each key, the lambda
        // sums Tutar and Adet and takes the label from the first item. The quantity key is rounded
        // with MiktarYuvarla instead of money rounding.
        var kalemler = PatronBirlestirme.AyBirlestir(
            dolu.Select(x => x.Deger.Kalemler), k => k.Anahtar,
            (anahtar, liste) => anahtar == SatisMiktariAnahtari
                ? new PatronGrupIciKalemiDto
                {
                    Anahtar = anahtar,
                    Etiket = liste[0].Etiket,
                    Tutar = PatronStokHesabi.MiktarYuvarla(liste.Sum(k => k.Tutar)),
                    Adet = liste.Sum(k => k.Adet),
                }
                : Kalem(anahtar, liste[0].Etiket, liste.Sum(k => k.Tutar), liste.Sum(k => k.Adet)));
        // The rows are sorted before truncation, so the 50 kept rows have the largest absolute
        // amounts.
        var satirlar = dolu.SelectMany(x => x.Deger.Satirlar).OrderByDescending(s => Math.Abs(s.Tutar))
            // Eşit tutarda önce firma, sonra kart koduna göre.
            .ThenBy(s => s.FirmaKod, StringComparer.Ordinal).ThenBy(s => s.Kod, StringComparer.Ordinal).ToList();
        var notlar = new List<string>();
        decimal? fark = null;
        // Okunamayan firma varken fark hesaplanmaz; karşı taraf eksik kalırdı.
        if (farkNotu != null && okunamayan.Count == 0 && dolu.All(x => x.Deger.Fark != null))
        {
            // Example: firm differences of 120.40 and -120.00 give 0.40. This is below FarkEsigi,
            // so fark is set but no note is written.
            fark = PatronHesapHesabi.Yuvarla(dolu.Sum(x => x.Deger.Fark!.Value));
        }

        // Her firmada görünen sabit notlar firma öneki olmadan bir kez yazılır.
        var ortak = dolu.Count >= 2 ? dolu[0].Deger.Notlar.Where(n =>
            SabitNotlar.Contains(n) && dolu.All(x => x.Deger.Notlar.Contains(n))).Distinct().ToList() : [];

        foreach (var (kod, deger) in dolu)
        {
            // All other notes get the firm label as a prefix. KalipNot relies on this "label:
            // note" form.
            notlar.AddRange(deger.Notlar.Where(n => !ortak.Contains(n)).Select(n => kod + ": " + n));
        }

        // The count uses the full row list, before Take trims it to SatirSiniri.
        if (satirlar.Count > SatirSiniri)
        {
            notlar.Add($"Elenen {satirlar.Count} kartın ilk {SatirSiniri} tanesi listelendi (en büyük bakiyeler).");
        }

        // Reached only when all firms were readable and every firm reported a difference.
        if (fark is { } f && farkNotu != null && Math.Abs(f) >= FarkEsigi)
        {
            notlar.Add(farkNotu(f, kalemler));
        }

        foreach (var kod in okunamayan)
        {
            // The wording changes when there is a farkNotu, because then a counterpart comparison
            // was expected.
            notlar.Add(farkNotu == null
                ? kod + " okunamadı; eleme öteki firmalarda yapıldı."
                : kod + " okunamadı; eleme öteki firmalarda yapıldı, karşı taraf kıyası yapılamadı.");
        }

        // Shared notes go last and appear once, without a prefix.
        notlar.AddRange(ortak);
        return new PatronGrupIciDto
        {
            Onekler = dolu.SelectMany(x => x.Deger.Onekler).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Kalemler = kalemler,
            Satirlar = satirlar.Take(SatirSiniri).ToList(),
            Fark = fark,
            Notlar = notlar,
        };
    }

    /// <summary>
    /// Şirketler arası evrak zinciri. Eşleşme yalnız belge no + vade + tutar anahtarıyla ve en az
    /// iki firmada; anahtarsız ya da eşleşmeyen evrak elenmez, kalan tutarı için not düşülür.
    /// </summary>
    public static PatronCekEslesmesi Zincir(
        IReadOnlyList<(string Firma, IReadOnlyList<PatronCekSenetHam> Satirlar)> firmalar, PatronGrupIciKurali kural)
    {
        // Every firm is registered in the result before any matching, including firms with no
        // candidate documents.
        var sonuc = new PatronCekEslesmesi();
        var adaylar = new List<Aday>();
        foreach (var (firma, satirlar) in firmalar)
        {
            sonuc.FirmaEkle(firma);
            foreach (var s in satirlar)
            {
                if (RolBul(firma, s, kural) is { } rol)
                {
                    // Documents with no role are dropped here. The rest carry their key, which may
                    // be null.
                    adaylar.Add(new Aday(firma, s, rol, Anahtar(s)));
                }
            }
        }

        // Anahtarsız evrak zincire girmez; eşleşmemiş sayılır.
        var kabul = adaylar.Where(a => a.Anahtar == null).ToList();
        // Documents are grouped by exact key. A group that appears in only one firm, firm names
        // compared without case, goes to kabul as unmatched.
        foreach (var grup in adaylar.Where(a => a.Anahtar != null).GroupBy(a => a.Anahtar!, StringComparer.Ordinal))
        {
            var aday = grup.ToList();
            if (aday.Select(a => a.Firma).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2)
            {
                kabul.AddRange(aday);
                continue;
            }

            // Aynı anahtarda birden çok keşide ya da portföy kaydı varsa seçim yapılmaz.
            if (aday.Count(a => a.Rol == Rol.Kesideci) > 1 || aday.Count(a => a.Rol == Rol.Elinde) > 1)
            {
                // The note is written only on the first document's firm. These documents are
                // neither eliminated nor added to kabul, so the unmatched notes below skip them.
                var oz = aday[0];
                sonuc.NotEkle(oz.Firma,
                    $"Belirsiz zincir ({aday.Count} evrak, {Para(aday.Sum(a => a.Kalan))}; belge {oz.Satir.BelgeNo?.Trim()}, " +
                    $"vade {oz.Satir.Vade.ToString("dd.MM.yyyy", Tr)}): aynı evrak birden çok keşide ya da portföy kaydıyla eşleşiyor; elenmedi.");
                continue;
            }

            // The flag named keşide is true when the group has a holding (Elinde) record, and the
            // one named elinde is true when it has an issuer (Kesideci) record. These flags are
            // used as they stand below.
            var keşide = aday.Any(a => a.Rol == Rol.Elinde);
            var elinde = aday.Any(a => a.Rol == Rol.Kesideci);
            foreach (var a in aday)
            {
                // An issuer record is eliminated only if someone holds it, and a holder only if an
                // issuer exists. Endorsement inside the group is always eliminated. Endorsement
                // outside goes through the default arm and needs an issuer.
                if (!(a.Rol switch
                    {
                        Rol.Kesideci => keşide,
                        Rol.Elinde => elinde,
                        Rol.GrubaCiro => true,
                        _ => elinde,
                    }))
                {
                    continue;
                }

                // Only holder and issuer records shift the firm's difference. Endorsed documents
                // are eliminated without a difference entry.
                sonuc.Ele(a.Firma, a.Satir.Guid);
                // Elde tutulan evrakın kalanı artı, keşide edilenin kalanı eksi yazılır.
                if (a.Rol == Rol.Elinde)
                {
                    sonuc.FarkEkle(a.Firma, a.Kalan);
                }
                else if (a.Rol == Rol.Kesideci)
                {
                    sonuc.FarkEkle(a.Firma, -a.Kalan);
                }
            }
        }

        // Eşleşmeyen evrak için firma bazında not düşülür; farka dokunulmaz.
        foreach (var (firma, _) in firmalar)
        {
            // Only unmatched issuer and holder documents with a positive remaining amount are
            // counted. Documents that were eliminated or ambiguous never reach kabul.
            var verilmis = kabul.Where(a =>
                a.Firma == firma && a.Rol == Rol.Kesideci && a.Kalan > 0).ToList();
            if (verilmis.Count > 0)
            {
                sonuc.NotEkle(firma,
                    $"Grup carisine verilmiş, karşı firmada kaydı bulunamayan {verilmis.Count} " +
                    $"kendi evrakımız ({Para(verilmis.Sum(a => a.Kalan))}) kaldı; evrak gruptan çıkmış olabilir.");
            }

            var ciro = kabul.Where(a =>
                a.Firma == firma && a.Rol == Rol.Elinde && a.Kalan > 0).ToList();
            if (ciro.Count > 0)
            {
                sonuc.NotEkle(firma,
                    $"Grup carisinden alınmış, keşide kaydıyla eşleşmeyen {ciro.Count} evrak ({Para(ciro.Sum(a => a.Kalan))}) " +
                    "kaldı; üçüncü kişi evrakıysa doğrudur, grup firmasının kendi evrakıysa iki kez sayılıyor (Ö-GI2 ile ölçülür).");
            }
        }

        return sonuc;
    }

    private static Rol? RolBul(string firma, PatronCekSenetHam s, PatronGrupIciKurali kural)
    {
        // A firm's own document becomes Kesideci unless its position is 4 or 10 or the place it
        // went to is not a group card.
        if (PatronCekSenetHesabi.FirmaEvraki(s.Tip))
        {
            if (s.Konum is 4 or 10 || !Kapsar(s.NeredeCins, s.NeredeKod))
            {
                return null;
            }

            return PatronGrupIci.Rol.Kesideci;
        }

        if (!PatronCekSenetHesabi.MusteriEvraki(s.Tip))
        {
            return null;
        }

        // A customer document in one of the listed positions counts as held only when its owner is
        // a group card.
        if (ElindeKonumlari.Contains(s.Konum))
        {
            return Kapsar(s.SahipCins, s.SahipKod) ? PatronGrupIci.Rol.Elinde : null;
        }

        // In position 1, a group target makes GrubaCiro. Otherwise, a group owner makes
        // DisariCiro, and anything else has no role.
        if (s.Konum == 1)
        {
            if (Kapsar(s.NeredeCins, s.NeredeKod))
            {
                return PatronGrupIci.Rol.GrubaCiro;
            }

            if (Kapsar(s.SahipCins, s.SahipKod))
            {
                return PatronGrupIci.Rol.DisariCiro;
            }
        }

        return null;

        // A card counts as group only when its type is 0 and the rule covers the code for this
        // firm.
        bool Kapsar(int cins, string kod) => cins == 0 && kural.Kapsar(firma, kod);
    }

    /// <summary>
    /// Zincir anahtarı: tür, temizlenmiş belge no, vade ve tutar. Belge no ya da kimlik yoksa anahtar yok.
    /// </summary>
    internal static string? Anahtar(PatronCekSenetHam s)
    {
        // Returns null when the document number is blank or the document has no Guid, so the
        // document stays out of matching.
        var belge = BelgeNo(s.BelgeNo);
        if (belge == null || string.IsNullOrWhiteSpace(s.Guid))
        {
            return null;
        }

        // Tip 0 or 2 is keyed as "cek", any other type as "senet".
        var tur = s.Tip is 0 or 2 ? "cek" : "senet";
        // Example: number " 000101 ", Tip 0 and Tutar 1500.005 give "cek|101|<vade
        // yyyyMMdd>|1500.01", because rounding is away from zero.
        var tutar = Math.Round(s.Tutar, 2, MidpointRounding.AwayFromZero)
            .ToString("0.00", CultureInfo.InvariantCulture);
        return $"{tur}|{belge}|{s.Vade:yyyyMMdd}|{tutar}";
    }

    // Belge no: boşluklar atılır, büyük harfe çevrilir; yalnız rakamsa baştaki sıfırlar silinir ("000101" = "101").
    internal static string? BelgeNo(string? no)
    {
        if (string.IsNullOrWhiteSpace(no))
        {
            return null;
        }

        // All whitespace is removed, not only at the ends, so "A 12 b" becomes "A12B".
        var temiz = new string(no.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // Only ASCII digits count as numeric. An all-zero number such as "000" keeps one "0" and
        // does not become empty.
        if (temiz.Length > 0 && temiz.All(char.IsAsciiDigit))
        {
            temiz = temiz.TrimStart('0');
            if (temiz.Length == 0)
            {
                temiz = "0";
            }
        }

        return temiz;
    }

    private sealed record Aday(string Firma, PatronCekSenetHam Satir, Rol Rol, string? Anahtar)
    {
        /// <summary>
        /// The remaining amount comes from PatronCekSenetHesabi.Kalan using the amount and the paid
        /// sum. Zincir uses it for differences and note totals.
        /// </summary>
        public decimal Kalan => PatronCekSenetHesabi.Kalan(Satir.Tutar, Satir.Odenen);
    }

    /// <summary>
    /// A document's part in the chain: issuer, holder, endorsed into the group, or endorsed out of
    /// the group.
    /// </summary>
    private enum Rol
    {
        Kesideci,
        Elinde,
        GrubaCiro,
        DisariCiro,
    }
}
