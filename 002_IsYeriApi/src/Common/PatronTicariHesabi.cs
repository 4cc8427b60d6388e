/*
 * Builds the ticari panels for cash, bank, credit and credit cards. PanelKartlari picks and tags
 * cards from the raw card list by Cins and the exclusion settings. Kur then joins each card to its
 * monthly rows through a shared Cins|Kod key, works out the balances, and splits TL accounts from
 * foreign-currency ones. It also adds up a monthly flow from the start month and attaches two
 * lists of notes: one shown with the panel and one of setup hints. Hareketler separately turns a
 * ledger extract into rows with a running balance, and DovizliTlKur converts foreign balances when
 * a rate source is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Kasa, banka, kredi ve kredi kartı panellerini ticari kartlardan kurar.
/// Paneller şu ayarlarla daraltılır: KasaHaric, BankaHaric, KrediHaric, KrediKartiHaric,
/// MevduatGruplari, BankaAdEslemeleri (Patron:Ticari:* - PatronTicariSecenekleri).
/// </summary>
public static class PatronTicariHesabi
{
    /// <summary>Ticari hareket satırlarının fiş türü.</summary>
    public const int TicariFisTuru = -1;

    /// <summary>Notlarda dikkate alınan en küçük tutar.</summary>
    public const decimal NotEsigi = 1m;

    /// <summary>
    /// Banka kartı, ayarlarda kredi kartı olarak listelenmişse ya da muhasebe kodu
    /// 300/400 altındaysa kredi hesabıdır.
    /// </summary>
    public static bool KrediHesabiMi(PatronTicariKart k, PatronTicariSecenekleri s)
    {
        // A code listed in KrediBankaKartlari counts as credit whatever its accounting code is.
        if (s.KrediBankaKartlari.Contains(k.Kod))
            return true;

        // A null or blank MuhKod makes an unlisted card an ordinary bank account; the code is
        // trimmed before Kapsar sees it.
        var m = k.MuhKod?.Trim();
        return !string.IsNullOrEmpty(m)
               && (PatronHesapKodlari.Kapsar("300", m) || PatronHesapKodlari.Kapsar("400", m));
    }

    /// <summary>Bir taraf için kart paneli listesi.</summary>
    public static IReadOnlyList<PatronPanelKarti> PanelKartlari(
        PatronHesapKodlari.Panel panel, PatronTicariHam ham, PatronTicariSecenekleri s,
        PatronKrediSozlesmeleriDto kredi, List<string>? notlar = null)
    {
        // Cards keep the raw list order within each Cins pass; KasaNotlari later names kasa codes
        // in this order.
        var kartlar = new List<PatronPanelKarti>();

        // An unknown panel key matches no case and yields an empty list, which Kur turns into a
        // panel with zero total.
        switch (panel.Anahtar)
        {
            case "kasa":
                foreach (var k in Kartlar(ham, 4))
                {
                    // A kasa card needs Tip 0, must not be outside cash flow and must not be in
                    // KasaHaric; it is not group-filtered, so every monthly row counts.
                    if (k.Tip != 0 || k.NakitAkisDisi || s.KasaHaric.Contains(k.Kod)) continue;
                    kartlar.Add(Kart(k, "kasa", grupSuzgecli: false));
                }

                break;

            case "banka":
                foreach (var k in Kartlar(ham, 2))
                {
                    // Cards accepted by KrediHesabiMi are skipped here and taken by the kredi case
                    // instead, so each Cins 2 card lands in at most one of the two panels.
                    if (s.BankaHaric.Contains(k.Kod) || KrediHesabiMi(k, s)) continue;
                    // With grupSuzgecli set, Kur counts only rows whose Grup is in MevduatGruplari
                    // and reports the other groups as a setup hint.
                    kartlar.Add(Kart(k, "banka", grupSuzgecli: true));
                }

                break;

            case "kredi":
                // Contract codes are trimmed and compared case-insensitively; without contracts
                // the set is empty and no Cins 11 card is added.
                var kredili = new HashSet<string>(
                    (kredi?.Sozlesmeler ?? []).Select(x => x.Kod.Trim()), StringComparer.OrdinalIgnoreCase);

                foreach (var k in Kartlar(ham, 2))
                {
                    if (s.BankaHaric.Contains(k.Kod) || !KrediHesabiMi(k, s)) continue;
                    kartlar.Add(Kart(k, "banka_kredi", grupSuzgecli: true));
                }

                // A Cins 11 card appears only when a contract with the same code exists.
                foreach (var k in Kartlar(ham, 11))
                {
                    if (kredili.Contains(k.Kod))
                        kartlar.Add(Kart(k, "kredi_sozlesmesi", grupSuzgecli: false));
                }

                // Every active Cins 0 card with a code is added without further filtering.
                foreach (var k in Kartlar(ham, 0))
                    kartlar.Add(Kart(k, "cari_kredi", grupSuzgecli: false));

                // The expired-contract note needs both a notes list and contract data; because Kur
                // passes its list, this note comes before all later notes.
                if (notlar is not null && kredi is not null)
                {
                    var (sayi, anapara) = PatronKrediHesabi.VadesiBitmisOzeti(kredi);
                    if (sayi > 0)
                        notlar.Add($"Vadesi bitmiş {sayi} sözleşmenin kapanmamış bakiyesi " +
                                   $"({anapara}) toplama katılmadı; ayrıntı 'Kredi Taksitleri' kartında.");
                }

                break;

            case "kredi_karti":
                foreach (var k in Kartlar(ham, 13))
                {
                    if (s.KrediKartiHaric.Contains(k.Kod)) continue;
                    kartlar.Add(Kart(k, "kredi_karti", grupSuzgecli: false));
                }

                break;
        }

        return kartlar;
    }

    /// <summary>Tek taraf için panel özeti.</summary>
    public static PatronHesapPaneliDto Kur(
        PatronHesapKodlari.Panel panel, string firmaKod, PatronTicariHam ham, PatronTicariSecenekleri s,
        PatronKrediSozlesmeleriDto? kredi, DateTime akisBaslangic, int akisAySayisi, PatronDovizKuru? kur = null)
    {
        // notlar is shown with the panel; kurulumNotlari collects configuration hints.
        var notlar = new List<string>();
        var kurulumNotlari = new List<string>();
        var kartlar = PanelKartlari(panel, ham, s, kredi, notlar);

        var mevduat = s.MevduatGruplari.ToHashSet();

        // Rows are grouped by the same Cins|Kod key the cards use, ignoring case, so each card
        // finds all its months with one lookup.
        var aylar = ham.Aylar.GroupBy(a => Anahtar(a.Cins, a.Kod), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // When several contracts share a trimmed code, only the first contract's KalanAnapara is
        // kept.
        var faturali = (kredi?.Sozlesmeler ?? [])
            .GroupBy(x => x.Kod.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().KalanAnapara, StringComparer.OrdinalIgnoreCase);

        var hesaplar = new List<PatronHesapDto>();
        var dovizli = new List<PatronHesapDto>();

        var akisAylari = new List<PatronTicariAy>();
        // A SortedDictionary keeps group numbers ascending, so the setup hint lists groups in
        // numeric order.
        var mevduatDisiNetler = new SortedDictionary<int, decimal>();

        foreach (var k in kartlar)
        {
            // A card without monthly rows gets an empty list and therefore a zero balance.
            var tanim = aylar.GetValueOrDefault(Anahtar(k.Cins, k.Kod)) ?? new List<PatronTicariAy>();
            // bilinen keeps only deposit-group rows for filtered cards, while tanim keeps all rows
            // for the excluded-group tally below.
            var bilinen = k.GrupSuzgecli
                ? tanim.Where(a => mevduat.Contains(a.Grup)).ToList()
                : tanim;

            // Dövizli kartın bakiyesi kendi dövizinde listelenir.
            var doviz = KartDovizi(k);

            // A TL contract card with a matching contract takes the negated remaining principal
            // instead of summing rows, e.g. KalanAnapara 50,000 gives −50,000 before Isaretle.
            // Other TL cards sum AnaBorc − AnaAlacak, and foreign cards sum the Orj columns.
            var bakiye = doviz is null && k.KartTuru == "kredi_sozlesmesi" && faturali.TryGetValue(k.Kod, out var an)
                ? -an
                : doviz is null
                    ? bilinen.Sum(a => a.AnaBorc - a.AnaAlacak)
                    : bilinen.Sum(a => a.OrjBorc - a.OrjAlacak);

            // GrupKod is set to the card type, so Gruplar groups accounts by the type chosen in
            // PanelKartlari.
            var dto = new PatronHesapDto
            {
                FirmaKod = firmaKod,
                Kod = k.Kod,
                Ad = k.Ad,
                GrupKod = k.KartTuru,
                KartTuru = k.KartTuru,
                Bakiye = PatronHesapHesabi.Yuvarla(PatronHesapHesabi.Isaretle(panel.Yon, bakiye)),
                SonHareketTarihi = k.SonHareketTarihi,
                DovizCinsi = doviz,
            };

            // Only TL cards feed the monthly flow and the excluded-group totals, so both stay in
            // one currency. A contract card's flow still comes from its rows even though its
            // balance came from the contract.
            if (doviz is null)
            {
                akisAylari.AddRange(bilinen);
                if (k.GrupSuzgecli)
                    foreach (var a in tanim.Where(a => !mevduat.Contains(a.Grup)))
                        mevduatDisiNetler[a.Grup] = mevduatDisiNetler.GetValueOrDefault(a.Grup) + (a.AnaBorc - a.AnaAlacak);
            }

            // A balance under 0.005 hides the card unless its last movement is on or after
            // akisBaslangic. A hidden card has already contributed to the flow and group totals
            // above.
            if (Math.Abs(dto.Bakiye) < 0.005m && (dto.SonHareketTarihi is not { } so || so < akisBaslangic))
                continue;

            (doviz is null ? hesaplar : dovizli).Add(dto);
        }

        // Sorting by absolute balance descending, then by code, puts the largest accounts first,
        // so notes built from hesaplar name the biggest ones.
        hesaplar = Sirala(hesaplar);
        dovizli = Sirala(dovizli);

        // Must run before PanelNotlari, because it sets the TlKarsiligi values that PanelNotlari
        // counts for the unconverted-card note.
        var dovizTl = DovizliTlKur(panel.Yon, dovizli, kur);

        // Year*100+Month gives an integer in which any later month compares greater, so the filter
        // keeps rows from the start month onward.
        var pencere = akisBaslangic.Year * 100 + akisBaslangic.Month;
        // Borc and alacak are summed per month across all TL cards; there is no upper bound here,
        // and Akis receives the month count instead.
        var akis = akisAylari.Where(a => a.Yil * 100 + a.Ay >= pencere)
            .GroupBy(a => (a.Yil, a.Ay))
            .Select(g => new PatronMuhasebeAkisi(g.Key.Yil, g.Key.Ay, g.Sum(x => x.AnaBorc), g.Sum(x => x.AnaAlacak)))
            .ToList();

        // Checks on accounting code and name apply only to the kasa panel.
        if (panel.Anahtar == "kasa")
            KasaNotlari(kartlar, hesaplar, notlar, kurulumNotlari);

        PanelNotlari(panel, ham, hesaplar, dovizli, mevduatDisiNetler, s, notlar, kurulumNotlari);

        // The total covers only TL accounts that survived the zero filter; foreign balances are
        // reported separately through DovizliTl.
        var toplam = PatronHesapHesabi.Yuvarla(hesaplar.Sum(h => h.Bakiye));

        var akisSatirlari = PatronHesapHesabi.Akis(panel.Yon, akis, akisBaslangic, akisAySayisi);
        // The balance series is derived from the total and the flow rows; a null result becomes an
        // empty BakiyeSeriler list.
        var bakiyeSerisi = PatronBankaDokumu.BakiyeSerisi(firmaKod, toplam, akisSatirlari);

        return new PatronHesapPaneliDto
        {
            Anahtar = panel.Anahtar,
            Baslik = panel.Baslik,
            Yon = PatronHesapHesabi.YonMetni(panel.Yon),
            Firma = firmaKod,
            Kaynak = "ticari",
            Onekler = [],
            Toplam = toplam,
            MuhasebeSonFisTarihi = null,
            SonKayitTarihi = ham.SonHareketTarihi,
            Hesaplar = hesaplar,
            DovizliHesaplar = dovizli,
            Gruplar = Gruplar(hesaplar),
            Akis = akisSatirlari,
            Bankalar = PatronBankaDokumu.Bankalar(hesaplar, s.BankaAdEslemeleri),
            BakiyeSeriler = bakiyeSerisi is null ? [] : [bakiyeSerisi],
            Notlar = notlar,
            KurulumNotlari = kurulumNotlari,
            DovizliTl = dovizTl,
        };
    }

    /// <summary>
    /// Dövizli kartların TL karşılığı; kuru bulunamayan kartlar çevrilmeden kalır.
    /// Hiçbir kart çevrilemezse null döner.
    /// </summary>
    internal static PatronDovizliTlDto? DovizliTlKur(PatronBakiyeYonu yon, IReadOnlyList<PatronHesapDto> dovizliler, PatronDovizKuru? kur)
    {
        // When this returns null early, no TlKarsiligi is set, so PanelNotlari counts every
        // foreign card as unconverted.
        if (dovizliler.Count == 0 || kur is null)
            return null;

        var cevrilenler = 0;
        var toplam = 0m;

        foreach (var h in dovizliler)
        {
            // A card is skipped if it has no currency or if the rate source has no rate for that
            // currency in this direction.
            if (h.DovizCinsi is not { } cins || kur.Kur(cins, yon) is not { } oran)
                continue;

            // The rounded TL value is written back onto the account DTO, e.g. a balance of 1,000
            // at rate 32.5 gives 32,500.
            h.TlKarsiligi = PatronHesapHesabi.Yuvarla(h.Bakiye * oran);
            // Already-rounded values are added up, and the total is rounded once more at the end.
            toplam += h.TlKarsiligi.Value;
            cevrilenler++;
        }

        return cevrilenler == 0
            ? null
            : new PatronDovizliTlDto
            {
                Toplam = PatronHesapHesabi.Yuvarla(toplam),
                KartSayisi = cevrilenler,
                CevrilemeyenKart = dovizliler.Count - cevrilenler,
                KurTarihi = kur.Tarih,
                KurTuru = PatronDovizKuru.Turu(yon),
            };
    }

    /// <summary>
    /// Groups by GrupKod with ordinal comparison and orders the result by code; with fewer than two
    /// groups the result is empty.
    /// </summary>
    public static IReadOnlyList<PatronHesapGrubuDto> Gruplar(IEnumerable<PatronHesapDto> hesaplar)
    {
        var gruplar = hesaplar.GroupBy(h => h.GrupKod, StringComparer.Ordinal).ToList();

        // Tek bir türden oluşuyorsa gruplamak anlamsız.
        if (gruplar.Count < 2)
            return [];

        return gruplar.Select(g => new PatronHesapGrubuDto
        {
            Kod = g.Key,
            Ad = PatronKartTuru.Ad(g.Key),
            Bakiye = PatronHesapHesabi.Yuvarla(g.Sum(h => h.Bakiye)),
            HesapSayisi = g.Count(),
        }).OrderBy(g => g.Kod, StringComparer.Ordinal).ToList();
    }

    /// <summary>Kartın tanımdaki dövizi (0 döviz sayılmaz).</summary>
    public static int? KartDovizi(PatronPanelKarti kart) =>
        kart.TanimDovizi is { } d and not 0 ? d : null;

    /// <summary>
    /// Kartın hareketleri; bakiye devirden başlayarak satır satır yürütülür.
    /// </summary>
    public static PatronHesapHareketleriDto Hareketler(
        PatronHesapKodlari.Panel panel, string firmaKod, PatronPanelKarti kart,
        DateTime baslangic, DateTime bitis, PatronTicariMuavinHam ham, int? dovizCinsi)
    {
        // devir starts at the opening balance and adds each row's net. For example, an opening of
        // 100 with rows +50 and −30 gives running balances of 150 and then 120 before Isaretle.
        var devir = ham.DevirBorcEksiAlacak;

        var satirlar = new List<PatronHesapHareketiDto>(ham.Satirlar.Count);

        foreach (var s in ham.Satirlar)
        {
            devir += s.BorcEksiAlacak;

            var seri = Bosa(s.Seri);
            // The document number is Sira alone, or Seri-Sira when a series exists; when a BelgeNo
            // exists it is appended after " / ".
            var no = seri is null
                ? s.Sira.ToString(CultureInfo.InvariantCulture)
                : seri + "-" + s.Sira.ToString(CultureInfo.InvariantCulture);
            var belge = Bosa(s.BelgeNo);
            // The counterparty name is preferred, with the code used when the name is blank.
            var karsi = Bosa(s.KarsiAd) ?? Bosa(s.KarsiKod);

            var tur = EvrakEtiketi(s.EvrakTip, s.Iade);
            // The label, counterparty and description are joined with a middle dot, leaving out
            // blanks; an empty result becomes null.
            var aciklama = string.Join(" · ", new[] { tur, karsi, Bosa(s.Aciklama) }.Where(x => !string.IsNullOrEmpty(x)));

            // The signed net is split into two columns: a net of −75 gives Borc 0 and Alacak 75,
            // while +75 gives the reverse.
            satirlar.Add(new PatronHesapHareketiDto
            {
                Tarih = s.Tarih,
                YevmiyeNo = s.Sira,
                FisTuru = TicariFisTuru,
                Aciklama = aciklama.Length == 0 ? null : aciklama,
                BelgeNo = belge is null ? no : no + " / " + belge,
                Borc = PatronHesapHesabi.Yuvarla(Math.Max(0, s.BorcEksiAlacak)),
                Alacak = PatronHesapHesabi.Yuvarla(Math.Max(0, -s.BorcEksiAlacak)),
                Bakiye = PatronHesapHesabi.Yuvarla(PatronHesapHesabi.Isaretle(panel.Yon, devir)),
                EvrakTipi = s.EvrakTip,
                EvrakEtiketi = tur,
                KarsiTaraf = karsi,
                MerkezKod = Bosa(s.MerkezKod),
                MerkezAd = Bosa(s.MerkezAd),
            });
        }

        // Devir reports the extract's own opening figure. KapanisBakiyesi uses the extract's
        // closing value when one is given, otherwise the running balance after the last row.
        return new PatronHesapHareketleriDto
        {
            PanelAnahtar = panel.Anahtar,
            Firma = firmaKod,
            HesapKod = kart.Kod,
            HesapAd = kart.Ad,
            Yon = PatronHesapHesabi.YonMetni(panel.Yon),
            Baslangic = baslangic.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Bitis = bitis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Devir = PatronHesapHesabi.Yuvarla(PatronHesapHesabi.Isaretle(panel.Yon, ham.DevirBorcEksiAlacak)),
            KapanisBakiyesi = PatronHesapHesabi.Yuvarla(PatronHesapHesabi.Isaretle(panel.Yon, ham.KapanisBorcEksiAlacak ?? devir)),
            Satirlar = satirlar,
            Kirpildi = ham.Kirpildi,
            DonemBorc = ham.ToplamBorc is { } tb ? PatronHesapHesabi.Yuvarla(tb) : null,
            DonemAlacak = ham.ToplamAlacak is { } ta ? PatronHesapHesabi.Yuvarla(ta) : null,
            Kaynak = "ticari",
            KartTuru = kart.KartTuru,
            DovizCinsi = dovizCinsi,
        };
    }

    /// <summary>Evrak tipinin okunur etiketi.</summary>
    public static string EvrakEtiketi(int evrakTip, bool iade) => evrakTip switch
    {
        63 => iade ? "Giden iade faturası" : "Giden fatura",
        0 => iade ? "Gelen iade faturası" : "Gelen fatura",
        1 => "Tahsilat makbuzu",
        64 => "Tediye makbuzu",
        34 => "Gelen havale",
        35 => "Gönderilen havale",
        _ => "Evrak " + evrakTip.ToString(CultureInfo.InvariantCulture),
    };
    // ── iç yardımcılar ────────────────────────────────────────────────────

    private static IEnumerable<PatronTicariKart> Kartlar(PatronTicariHam ham, int cins) =>
        ham.Kartlar.Where(k => k.Cins == cins && !k.Iptal && !string.IsNullOrWhiteSpace(k.Kod));

    /// <summary>
    /// A blank name or MuhKod becomes null and is otherwise trimmed, while Kod is kept exactly as
    /// stored.
    /// </summary>
    private static PatronPanelKarti Kart(PatronTicariKart k, string tur, bool grupSuzgecli) =>
        new(k.Cins, k.Kod, string.IsNullOrWhiteSpace(k.Ad) ? null : k.Ad.Trim(), tur, grupSuzgecli,
            string.IsNullOrWhiteSpace(k.MuhKod) ? null : k.MuhKod.Trim(), k.DovizCinsi, k.SonHareketTarihi);

    /// <summary>
    /// The Cins|Kod key links cards, monthly rows and cancelled definitions; for example, Cins 2
    /// and code B1 give "2|B1".
    /// </summary>
    private static string Anahtar(int cins, string kod) => cins.ToString(CultureInfo.InvariantCulture) + "|" + kod;

    /// <summary>
    /// Ties in absolute balance are ordered by code with ordinal comparison, so the order is stable
    /// between calls.
    /// </summary>
    private static List<PatronHesapDto> Sirala(List<PatronHesapDto> liste) =>
        liste.OrderByDescending(h => Math.Abs(h.Bakiye)).ThenBy(h => h.Kod, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Aktif tanımı olmayan bir kodun hangi panele düşeceği; iptal edilmiş tanım varsa
    /// karar ona göre verilir.
    /// </summary>
    private static string? BagsizKodunPaneli(int cins, PatronTicariKart? tanim, PatronTicariSecenekleri s) =>
        cins switch
        {
            4 => tanim is null || (tanim.Tip == 0 && !tanim.NakitAkisDisi
                                   && !s.KasaHaric.Contains(tanim.Kod))
                ? "kasa"
                : null,
            2 => tanim is null
                ? "banka"
                : s.BankaHaric.Contains(tanim.Kod)
                    ? null
                    : KrediHesabiMi(tanim, s) ? "kredi" : "banka",
            0 or 11 => "kredi",
            13 => tanim is not null && s.KrediKartiHaric.Contains(tanim.Kod) ? null : "kredi_karti",
            _ => null,
        };

    /// <summary>
    /// Shared wording for the count of foreign cards left out of the TL total.
    /// </summary>
    internal static string DovizliKartNotu(int adet) =>
        $"{adet} dövizli kart TL toplamına dahil değil (ayrı listede, kendi dövizinde).";

    private static void KasaNotlari(IReadOnlyList<PatronPanelKarti> kasalar,
        IReadOnlyList<PatronHesapDto> hesaplar, List<string> notlar, List<string> kurulum)
    {
        // Only kasa cards with an accounting code are checked; those without one never appear in
        // this note.
        var disarida = kasalar.Where(k => k.MuhKod is not null && !PatronHesapKodlari.Kapsar("100", k.MuhKod)).ToList();
        // The setup hint is added whenever such cards exist, but the visible note only when their
        // share of the total is at least 1.
        if (disarida.Count > 0)
        {
            var kodlar = IlkUcu(disarida.Select(k => k.Kod));
            var pay = TopladakiPay(disarida, hesaplar);
            if (pay is not null)
                notlar.Add($"Muhasebe kodu 100 dışında ({kodlar})" + pay);
            kurulum.Add($"Muhasebe kodu 100 dışındaki kasa ({kodlar}) ortak/avans kasasıysa Patron:Ticari:KasaHaric'e yazın.");
        }

        // Names are matched with DevirKasaAdi, whose character classes cover both cases and the
        // Turkish letter forms.
        var uzakta = kasalar.Where(k => k.Ad is not null && DevirKasaAdi.IsMatch(k.Ad)).ToList();
        if (uzakta.Count > 0)
        {
            var kodlar = IlkUcu(uzakta.Select(k => k.Kod));
            var pay = TopladakiPay(uzakta, hesaplar);
            if (pay is not null) notlar.Add($"Devir kasası olabilir ({kodlar})" + pay);
            kurulum.Add($"Devir/aktarım adlı kasa ({kodlar}) gerçek nakit değilse Patron:Ticari:KasaHaric'e yazın.");
        }
    }

    /// <summary>
    /// Kartların toplamdaki payını anlatan ek; pay 1 TL'nin altındaysa null.
    /// </summary>
    private static string? TopladakiPay(IEnumerable<PatronPanelKarti> kartlar, IReadOnlyList<PatronHesapDto> hesaplar)
    {
        // Codes are matched ignoring case against the displayed accounts only, so hidden near-zero
        // cards add nothing.
        var kodlar = new HashSet<string>(kartlar.Select(k => k.Kod), StringComparer.OrdinalIgnoreCase);
        var toplam = PatronHesapHesabi.Yuvarla(hesaplar.Where(h => kodlar.Contains(h.Kod)).Sum(h => h.Bakiye));
        // The rounded share must be at least 1 in absolute value; for example, 0.80 yields null
        // and suppresses the visible note.
        return Math.Abs(toplam) >= 1 ? $"; toplamın {Para(toplam)} kadarı bu kartlarda." : null;
    }

    private static void PanelNotlari(PatronHesapKodlari.Panel panel, PatronTicariHam ham,
        List<PatronHesapDto> hesaplar, List<PatronHesapDto> dovizliler,
        SortedDictionary<int, decimal> mevduatDisi, PatronTicariSecenekleri s,
        List<string> notlar, List<string> kurulum)
    {
        // Applies only to a credit-card panel in the Borc direction, where a signed balance of −1
        // or less is called a reverse balance.
        if (panel.Yon == PatronBakiyeYonu.Borc && panel.Anahtar == "kredi_karti")
        {
            var famitied = hesaplar.Where(h => h.Bakiye <= -NotEsigi).ToList();
            if (famitied.Count > 0)
            {
                var kodlar = IlkUcu(famitied.Select(h => h.Kod));
                // The sum is negated so that the note shows a positive excess amount.
                var toplu = PatronHesapHesabi.Yuvarla(-famitied.Sum(h => h.Bakiye));
                notlar.Add($"Ters bakiye ({kodlar}): karta işlenen ödeme, işlenen harcamadan {Para(toplu)} fazla; " +
                           "harcamalar karta işlenmiyor olabilir.");
                kurulum.Add($"Ters bakiyeli kartları ({kodlar}) Mikro'nun föyüyle karşılaştırın; harcamalar karta " +
                            "değil doğrudan satıcı carisine işleniyorsa kart panelde yalnız ödemeleri gösterir.");
            }
        }

        // Counts foreign accounts without a TL value, which is every foreign account when
        // DovizliTlKur returned early.
        var dovizsiz = dovizliler.Count(h => h.TlKarsiligi is null);
        if (dovizsiz > 0) notlar.Add(DovizliKartNotu(dovizsiz));

        // Negative balances are reported only when Yon equals the enum's default value.
        if (panel.Yon == default)
        {
            var ters = hesaplar.Where(h => h.Bakiye < 0).ToList();
            if (ters.Count > 0)
            {
                var kodlar = IlkUcu(ters.Select(h => h.Kod));
                notlar.Add($"{ters.Count} kartın bakiyesi eksi ({kodlar}).");
                kurulum.Add($"Eksi bakiyeli kartlar ({kodlar}): açılış bakiyesi girilmemiş ya da bazı hareketler " +
                            "ticari kayda işlenmemiş olabilir; Mikro'nun föyüyle karşılaştırın.");
            }
        }

        // Only excluded groups whose net is at least 1 in absolute value are mentioned.
        var gruplar = mevduatDisi.Where(g => Math.Abs(g.Value) >= NotEsigi).ToList();
        if (gruplar.Count > 0)
        {
            // Group nets are summed before sign and rounding, so opposite-signed groups offset
            // each other.
            var net = PatronHesapHesabi.Yuvarla(
                PatronHesapHesabi.Isaretle(panel.Yon, gruplar.Sum(g => g.Value)));
            kurulum.Add($"Mevduat dışındaki alt hesaplarda (grup {string.Join(", ", gruplar.Select(g => g.Key.ToString(CultureInfo.InvariantCulture)))}) " +
                        $"{Para(net)} net bakiye var; panele katılmadı (çek/senet/POS alt hesapları).");
        }

        // bagli holds every active card, including cards PanelKartlari filtered out, so excluded
        // cards are never counted as orphans.
        var bagli = new HashSet<string>(ham.Kartlar.Where(k => !k.Iptal).Select(k => Anahtar(k.Cins, k.Kod)),
            StringComparer.OrdinalIgnoreCase);
        // When a cancelled definition appears more than once under a key, the first one decides.
        var iptalTanim = ham.Kartlar.Where(k => k.Iptal).GroupBy(k => Anahtar(k.Cins, k.Kod), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var mevduat = s.MevduatGruplari.ToHashSet();
        // A row is an orphan when no active card owns its key and BagsizKodunPaneli maps it to
        // this panel; the pattern "is var t" always matches, even when t is null. Cins 2 rows
        // count only in deposit groups, and a code's net must reach 1.
        var yetim = ham.Aylar.Where(a => !bagli.Contains(Anahtar(a.Cins, a.Kod))
                                         && iptalTanim.GetValueOrDefault(Anahtar(a.Cins, a.Kod)) is var t
                                         && BagsizKodunPaneli(a.Cins, t, s) == panel.Anahtar
                                         && (a.Cins != 2 || mevduat.Contains(a.Grup)))
            .GroupBy(a => Anahtar(a.Cins, a.Kod), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Sum(a => a.AnaBorc - a.AnaAlacak))
            .Where(net => Math.Abs(net) >= NotEsigi)
            .ToList();
        // Only a setup hint is produced, with the count of codes and their signed combined
        // balance.
        if (yetim.Count > 0)
            kurulum.Add($"İptal edilmiş ya da tanımı olmayan {yetim.Count} kodda " +
                        $"{Para(PatronHesapHesabi.Yuvarla(PatronHesapHesabi.Isaretle(panel.Yon, yetim.Sum())))} bakiye var; panele katılmadı.");
    }

    private static string IlkUcu(IEnumerable<string> kodlar)
    {
        var liste = kodlar.ToList();
        // Shows at most three codes, e.g. five codes give "A, B, C …".
        return string.Join(", ", liste.Take(3)) + (liste.Count > 3 ? " …" : "");
    }

    /// <summary>
    /// Turkish formatting gives Para output such as "1.234,50 ₺" for 1234.5.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Blank or whitespace-only strings become null, and all other strings are trimmed.
    /// </summary>
    private static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static string Para(decimal d) => d.ToString("N2", Tr) + " ₺";


    /// <summary>
    /// Adında geçmiş, devir veya açılış geçen kasalar; gerçek nakit olmayabilirler.
    /// </summary>
    internal static readonly Regex DevirKasaAdi = new(
        @"([Gg][Ee][CÇcç][Mm][İIiı][SŞsş]|[Dd][Ee][Vv][İIiı][Rr]|[Aa][CÇcç][İIiı][Ll][İIiı][SŞsş])",
        RegexOptions.CultureInvariant);
}
