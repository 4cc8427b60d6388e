/*
 * Merges the payment plan table with cheque/note and loan-instalment items read from Mikro into
 * one sorted list of payment items. Kur keeps only manually entered or Excel rows as plan items
 * and turns the open ones into items. It builds two skip sets from the table, then walks the
 * output of MikroKalemleri and adds the Mikro items that are not skipped. Items too old to list
 * are only summed into notes. Keys built with the "t:", "cek:" and "kredi:" prefixes are what
 * TabloIdCoz, MikroAnahtariMi and MikroKaynagi later read back.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

public static class OdemePlaniBirlestirme
{
    /// <summary>
    /// A remaining amount at or below this is treated as fully paid, so cheques and instalments
    /// left with a kuruş of rounding are not listed.
    /// </summary>
    private static readonly decimal Esik = 0.01m;
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Cut-off for old Mikro items: today minus 90 days. A due date 91 days back goes into the
    /// notes, while one exactly 90 days back is still listed.
    /// </summary>
    public const int EskiGun = 90;
    /// <summary>
    /// Maximum number of suggestions EnSik returns for each list.
    /// </summary>
    public const int OneriSiniri = 30;

    public static readonly IReadOnlyList<string> EvrakTurleri = new[]
        { "cek", "senet", "taksit", "dbs", "faiz", "yapilandirma", "nakit", "diger" };

    /// <summary>
    /// Status, source and type values are compared against Kanonik output, so they must stay
    /// trimmed and lowercase to ever match.
    /// </summary>
    public const string DurumAcik = "acik";
    public const string DurumOdendi = "odendi";
    public const string DurumIptal = "iptal";
    public const string KaynakElle = "elle";
    public const string KaynakExcel = "excel";
    public const string KaynakMikro = "mikro";
    public const string KalemTablo = "tablo";
    public const string KalemMikroCek = "mikro_cek";
    public const string KalemMikroKredi = "mikro_kredi";

    /// <summary>
    /// Key prefixes that tell table keys apart from Mikro cheque and loan keys; the parsing helpers
    /// below match them ordinally.
    /// </summary>
    public const string TabloOneki = "t:";
    public const string CekOneki = "cek:";
    public const string KrediOneki = "kredi:";

    /// Tablonun açık kalemleriyle Mikro kalemlerini tek listede birleştirir.
    /// Tabloda ödendi/iptal işaretlenmiş Mikro kalemleri ve tablodaki çek/senetle
    /// aynı Belge No'yu taşıyan Mikro çekleri alınmaz; vadesi çok eski olanlar
    /// yalnız notta sayılır.
    public static PatronOdemelerDto Kur(IReadOnlyList<OdemePlaniSatiri>? tablo,
        IReadOnlyList<PatronCekSenetHam>? cekler, PatronKrediHam? kredi,
        DateTime bugun, string? mikroHatasi = null)
    {
        // Truncating to the date makes the old cut-off and the overdue flags compare whole days,
        // whatever the time part of bugun is.
        DateTime gun = bugun.Date;
        DateTime esik = gun.AddDays(-EskiGun);
        // A missing table is treated as empty, while TabloKurulu still reports that no table was
        // supplied.
        IReadOnlyList<OdemePlaniSatiri> konu = tablo ?? Array.Empty<OdemePlaniSatiri>();
        // Rows whose source is "mikro" are table copies of Mikro items. They are excluded from
        // listing and suggestions and are only read for the skip set below.
        List<OdemePlaniSatiri> konuPlani = konu.Where(s => PlanKaynagi(s.Kaynak)).ToList();

        List<PatronOdemeKalemiDto> kalemler = konuPlani
            .Where(s => Kanonik(s.Durum) == DurumAcik)
            .Select(s => TabloKalemi(s, gun))
            .ToList();

        // Document numbers of open or paid table cheques/notes. A Mikro cheque with the same
        // normalized number is skipped so it does not appear twice; cancelled rows do not
        // suppress. Numbers without digits normalize to null and are dropped by OfType.
        HashSet<string> cekTablo = konuPlani
            .Where(s => CekSenetMi(s.EvrakTuru)
                && (Kanonik(s.Durum) == DurumAcik || Kanonik(s.Durum) == DurumOdendi))
            .Select(s => Normalize(s.BelgeNo))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        // Mikro keys that the table already marks as paid or cancelled, compared with the database
        // collation so they match the keys MikroKalemleri builds.
        HashSet<string> islenmis = konu
            .Where(s => Kanonik(s.Kaynak) == KaynakMikro
                && (Kanonik(s.Durum) == DurumOdendi || Kanonik(s.Durum) == DurumIptal)
                && !string.IsNullOrWhiteSpace(s.MikroAnahtar))
            .Select(s => s.MikroAnahtar!.Trim())
            .ToHashSet(DbCollation.Comparer);

        var eskiCek = new EskiSayac();
        var eskiKredi = new EskiSayac();
        var bankalar = new List<string>();

        // The checks run in this order, so an old item that is already processed or duplicated is
        // neither listed nor counted in the notes.
        foreach (OdemePlaniMikroKalemi m in MikroKalemleri(cekler, kredi)) {
            if (islenmis.Contains(m.Anahtar))
                continue;
            // Only cheque items are matched by document number; loan instalments are never
            // suppressed this way.
            if (m.Kaynak == KalemMikroCek && Normalize(m.BelgeNo) is { } no && cekTablo.Contains(no))
                continue;
            if (m.Vade.Date < esik) {
                (m.Kaynak == KalemMikroKredi ? eskiKredi : eskiCek).Ekle(m.Tutar, m.DovizKodu);
                continue;
            }
            kalemler.Add(MikroKalemi(m, gun));
            // Banks of the listed Mikro items also feed the bank suggestions; null banks are
            // dropped later by EnSik.
            bankalar.Add(m.Banka);
        }

        var notlar = new List<string>();
        if (eskiCek.Adet > 0)
            notlar.Add($"Mikro'da vadesi {EskiGun} günden eski, kapatılmamış {eskiCek.Adet} çek/senet ({eskiCek.Metin()}) listeye alınmadı.");
        if (eskiKredi.Adet > 0)
            notlar.Add($"Mikro'da vadesi {EskiGun} günden eski, kapatılmamış {eskiKredi.Adet} kredi taksiti ({eskiKredi.Metin()}) listeye alınmadı.");

        // Vade is a yyyy-MM-dd string, so an ordinal sort is chronological. On the same day the
        // larger amount comes first, and the key gives a fixed order for ties.
        return new PatronOdemelerDto {
            Bugun = Tarih(gun),
            TabloKurulu = tablo != null,
            Kalemler = kalemler
                .OrderBy(k => k.Vade, StringComparer.Ordinal).ThenByDescending(k => k.Tutar)
                .ThenBy(k => k.Anahtar, StringComparer.Ordinal).ToList(),
            Notlar = notlar,
            MikroHatasi = mikroHatasi,
            Oneriler = new PatronOdemeOnerileriDto {
                BorcluFirmalar = EnSik(konuPlani.Select(s => s.BorcluFirma)),
                Bankalar = EnSik(konuPlani.Select(s => s.Banka).Concat(bankalar))
            }
        };
    }

    /// Mikro'daki firma çek/senetleri ve ödenmemiş kredi taksitlerinden açık
    /// kalanları ödeme kalemine çevirir; konumu 4 veya 10 olan evrak ile kalanı
    /// eşiği aşmayan kalemler alınmaz.
    public static IReadOnlyList<OdemePlaniMikroKalemi> MikroKalemleri(
        IReadOnlyList<PatronCekSenetHam>? cekler, PatronKrediHam? kredi)
    {
        var kalemler = new List<OdemePlaniMikroKalemi>();
        foreach (PatronCekSenetHam c in cekler ?? Array.Empty<PatronCekSenetHam>()) {
            // Skips documents that are not the firm's own, those at position 4 or 10, and those
            // whose remaining amount is within the paid threshold.
            if (!PatronCekSenetHesabi.FirmaEvraki(c.Tip)
                || c.Konum is 4 or 10
                || PatronCekSenetHesabi.Kalan(c.Tutar, c.Odenen) <= Esik)
                continue;
            // The creditor falls back from location name to debtor to a dash. Tip 2 becomes "cek"
            // and anything else "senet". The currency is left null, which the old counter sums as
            // TL.
            kalemler.Add(new OdemePlaniMikroKalemi(
                CekAnahtari(c), KalemMikroCek, c.Vade.Date,
                Bosa(c.NeredeAd) ?? Bosa(c.Borclu) ?? "—",
                c.Tip == 2 ? "cek" : "senet",
                PatronHesapHesabi.Yuvarla(PatronCekSenetHesabi.Kalan(c.Tutar, c.Odenen)),
                null, Bosa(c.SahipAd), Bosa(c.BelgeNo)));
        }

        if (kredi is not null) {
            // Contracts are keyed by trimmed code without regard to case; when codes repeat, the
            // first contract wins.
            Dictionary<string, PatronKrediSozlesmesiHam> sozlesmeler = kredi.Sozlesmeler
                .GroupBy(s => Kirp(s.Kod), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (PatronKrediTaksitiHam k in kredi.Taksitler) {
                // Instalments whose contract code has no match are skipped silently.
                if (!sozlesmeler.TryGetValue(Kirp(k.SozlesmeKod), out PatronKrediSozlesmesiHam? s))
                    continue;
                if (PatronKrediHesabi.Odendi(k))
                    continue;
                decimal kalan = PatronCekSenetHesabi.Kalan(k.Taksit, k.OdenenAna);
                if (kalan <= Esik)
                    continue;
                string kod = Kirp(s.Kod);
                // The instalment number is carried in BelgeNo. The description falls back to the
                // contract code, and the currency is null when Doviz resolves nothing.
                kalemler.Add(new OdemePlaniMikroKalemi(
                    KrediAnahtari(kod, k.TaksitNo), KalemMikroKredi, k.Vade.Date,
                    Bosa(s.Aciklama) ?? kod, "taksit",
                    PatronHesapHesabi.Yuvarla(kalan),
                    PatronKrediHesabi.Doviz(s.DovizCinsi) is { } d ? PatronKrediHesabi.DovizKodu(d) : null,
                    Bosa(s.BankaAd), k.TaksitNo.ToString(CultureInfo.InvariantCulture)));
            }
        }
        return kalemler;
    }

    public static PatronOdemeKalemiDto TabloKalemi(OdemePlaniSatiri s, DateTime bugun) => new()
    {
        Anahtar = TabloAnahtari(s.Id), Kaynak = KalemTablo, Id = s.Id,
        Vade = Tarih(s.Vade), Alacakli = s.Alacakli.Trim(), EvrakTuru = Kanonik(s.EvrakTuru),
        Tutar = s.Tutar, DovizKodu = DovizKoduCoz(s.DovizKodu),
        Banka = Bosa(s.Banka), BelgeNo = Bosa(s.BelgeNo), BorcluFirma = Bosa(s.BorcluFirma),
        Aciklama = Bosa(s.Aciklama), Gecikmis = s.Vade.Date < bugun.Date
    };

    /// <summary>
    /// Mikro items have no table id, debtor firm or description. Gecikmis is set when the due day
    /// is before today.
    /// </summary>
    public static PatronOdemeKalemiDto MikroKalemi(OdemePlaniMikroKalemi m, DateTime bugun) => new()
    {
        Anahtar = m.Anahtar, Kaynak = m.Kaynak, Id = null,
        Vade = Tarih(m.Vade), Alacakli = m.Alacakli, EvrakTuru = m.EvrakTuru,
        Tutar = m.Tutar, DovizKodu = m.DovizKodu, Banka = m.Banka, BelgeNo = m.BelgeNo,
        BorcluFirma = null, Aciklama = null,
        Gecikmis = m.Vade.Date < bugun.Date
    };

    /// <summary>
    /// Builds the display item for a row that was taken out of the plan, with its final status, who
    /// changed it and when.
    /// </summary>
    public static PatronOdemeCikarilanKalemiDto CikarilanKalemi(OdemePlaniSatiri s) {
        // Mikro'dan gelmiş kayıt, Mikro anahtarı ve kaynağıyla gösterilir
        bool kopyaKayit = Kanonik(s.Kaynak) == KaynakMikro
            && !string.IsNullOrWhiteSpace(s.MikroAnahtar);
        // A missing DurumZaman becomes DateTime.MinValue. An existing value is only relabelled as
        // UTC, not converted.
        return new PatronOdemeCikarilanKalemiDto
        {
            Id = s.Id,
            Anahtar = kopyaKayit ? s.MikroAnahtar!.Trim() : TabloAnahtari(s.Id),
            Kaynak = kopyaKayit ? MikroKaynagi(s.MikroAnahtar!) : KalemTablo,
            Vade = Tarih(s.Vade),
            Alacakli = s.Alacakli.Trim(), EvrakTuru = Kanonik(s.EvrakTuru),
            Tutar = s.Tutar, DovizKodu = DovizKoduCoz(s.DovizKodu),
            Banka = Bosa(s.Banka), BelgeNo = Bosa(s.BelgeNo), BorcluFirma = Bosa(s.BorcluFirma),
            Aciklama = Bosa(s.Aciklama), Durum = Kanonik(s.Durum),
            Cikaran = Bosa(s.DurumDegistirenAdi),
            CikarmaZamani = DateTime.SpecifyKind(s.DurumZaman.GetValueOrDefault(), DateTimeKind.Utc)
        };
    }

    /// Belge No'yu eşleme anahtarına indirger: yalnız ASCII rakamları kalır,
    /// baştaki sıfırlar atılır. Rakam yoksa null.
    public static string? Normalize(string? no) {
        if (string.IsNullOrEmpty(no))
            return null;
        // For example "No: 000123-A" becomes "123", while "000" or "-" yields null.
        string r = new string(no.Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        return r.Length == 0 ? null : r;
    }

    /// Guid varsa onun standart biçimiyle, yoksa Belge No + vade ile çek
    /// anahtarını kurar.
    public static string CekAnahtari(PatronCekSenetHam c)
    {
        if (!string.IsNullOrWhiteSpace(c.Guid))
        {
            string g = c.Guid.Trim();
            // A parseable Guid is rewritten in lowercase hyphenated "D" form, so differently
            // formatted Guids yield the same key. Any other text is only lowercased.
            return CekOneki + (Guid.TryParse(g, out Guid guid) ? guid.ToString("D") : g.ToLowerInvariant());
        }
        // Without a Guid the key is the trimmed document number plus the due date as yyyyMMdd. The
        // number is not normalized here.
        return $"{CekOneki}no:{Kirp(c.BelgeNo)}:{c.Vade.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// For example ("  K1 ", 3) gives "kredi:K1:3".
    /// </summary>
    public static string KrediAnahtari(string sozlesmeKod, int taksitNo) =>
        KrediOneki + Kirp(sozlesmeKod) + ":" + taksitNo.ToString(CultureInfo.InvariantCulture);

    public static string TabloAnahtari(int id) => TabloOneki + id.ToString(CultureInfo.InvariantCulture);

    public static int? TabloIdCoz(string anahtar)
    {
        if (anahtar == null || !anahtar.StartsWith(TabloOneki, StringComparison.Ordinal))
            return null;
        // NumberStyles.None rejects signs and spaces, so "t:12" gives 12 while "t:0", "t:-1", "t:
        // 5" and overflowing digits give null.
        return int.TryParse(anahtar.AsSpan(TabloOneki.Length), NumberStyles.None,
            CultureInfo.InvariantCulture, out int id) && id > 0 ? id : null;
    }

    /// <summary>
    /// A bare prefix such as "cek:" does not count. The match is case-sensitive, unlike
    /// MikroKaynagi.
    /// </summary>
    public static bool MikroAnahtariMi(string anahtar) =>
        anahtar != null
        && ((anahtar.StartsWith(CekOneki, StringComparison.Ordinal) && anahtar.Length > CekOneki.Length)
            || (anahtar.StartsWith(KrediOneki, StringComparison.Ordinal) && anahtar.Length > KrediOneki.Length));

    /// <summary>
    /// Leading spaces and case are ignored, and any key without the loan prefix is classed as a
    /// cheque.
    /// </summary>
    public static string MikroKaynagi(string anahtar) =>
        anahtar.TrimStart().StartsWith(KrediOneki, StringComparison.OrdinalIgnoreCase)
            ? KalemMikroKredi
            : KalemMikroCek;

    public static string Tarih(DateTime tarih) => tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Kanonik(string? kod) => (kod ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Empty, "TL" and "TRY" become null, which means Turkish lira; other codes are trimmed and
    /// uppercased, so " usd " gives "USD".
    /// </summary>
    public static string? DovizKoduCoz(string? kod)
    {
        string? ham = Bosa(kod)?.ToUpperInvariant();
        return ham == null || ham is "TL" or "TRY" ? null : ham;
    }

    private static bool PlanKaynagi(string kaynak)
    {
        string k = Kanonik(kaynak);
        return k == KaynakElle || k == KaynakExcel;
    }

    private static bool CekSenetMi(string evrakTuru)
    {
        string t = Kanonik(evrakTuru);
        return t == "cek" || t == "senet";
    }

    // Öneri için en sık: önce kullanım, eşitlikte alfabe
    private static List<string> EnSik(IEnumerable<string?> degerler)
    {
        // Values that the collation treats as equal share one count and keep the first spelling
        // seen. For example, ["A","B","B"] gives ["B","A"].
        var sayac = new Dictionary<string, (string Metin, int Adet)>(DbCollation.Comparer);
        foreach (string? d in degerler) {
            string? metin = Bosa(d);
            if (metin != null)
                sayac[metin] = sayac.TryGetValue(metin, out (string Metin, int Adet) v)
                    ? (v.Metin, v.Adet + 1) : (metin, 1);
        }
        return sayac.Values
            .OrderByDescending(v => v.Adet)
            .ThenBy(v => v.Metin, DbCollation.Comparer)
            .Take(OdemePlaniBirlestirme.OneriSiniri)
            .Select(v => v.Metin)
            .ToList();
    }

    private static string Kirp(string? s) => (s ?? "").Trim();

    private static string? Bosa(string? s) => !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>
    /// Counts the old Mikro items left out of the list and sums their amounts per currency, for the
    /// notes.
    /// </summary>
    private sealed class EskiSayac {
        private decimal _tl;
        private readonly SortedDictionary<string, decimal> _dovizli = new(StringComparer.Ordinal);

        public int Adet { get; private set; }

        public void Ekle(decimal tutar, string? dovizKodu) {
            Adet++;
            if (dovizKodu == null)
                _tl += tutar;
            else
                _dovizli[dovizKodu] = _dovizli.GetValueOrDefault(dovizKodu) + tutar;
        }

        public string Metin() {
            var parcalar = new List<string>();
            // The lira part is shown when it is non-zero or when there is no foreign currency, so
            // a lone foreign amount prints without "₺0,00". Foreign codes follow in ordinal order,
            // for example "₺1.234,50 + 200,00 USD".
            if (_tl != 0 || _dovizli.Count == 0)
                parcalar.Add("₺" + PatronHesapHesabi.Yuvarla(_tl).ToString("N2", Tr));
            parcalar.AddRange(_dovizli.Select(x =>
                PatronHesapHesabi.Yuvarla(x.Value).ToString("N2", Tr) + " " + x.Key));
            return string.Join(" + ", parcalar);
        }
    }
}
