/*
 * Builds the read-only loan summaries from raw contract rows and raw installment rows. Kur groups
 * installments by trimmed contract code, then sorts each contract into one of three groups:
 * closed, expired with a balance left, or ongoing. It fills a month calendar, per-currency totals,
 * unrecorded past installments and the active contract list. AyTaksitleri reuses the same filters
 * to list one calendar cell's installments. TaksitTablosu builds one contract's installment table
 * with explanatory notes. AcikTaksitler, Suruyor, PlanEksik and TahminEdilebilir are the shared
 * rules that keep the dashboard, month list and table consistent.
 */
using System.Globalization;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Kredi sözleşmeleri tarafının ortak hesabı: kalan anapara, aylık taksit takvimi,
/// kayıtsız geçmiş taksitler ve vadesi bitmiş ama bakiyesi kalmış sözleşmeler.
/// Planı eksik sözleşmelerde kalan taksitler son bilinen taksit tutarı ve aralığıyla tahmin edilir.
///
/// Sadece okur, göndermez.
/// </summary>
public static class PatronKrediHesabi
{
    /// <summary>
    /// Written into the Tur field of every table returned by TaksitTablosu.
    /// </summary>
    public const string TurKredi = "kredi";

    /// <summary>
    /// Callers supply all contracts and all installments of one firm. The result holds the month
    /// calendar (TL only), TL and per-currency totals, and the active contracts sorted by next due
    /// date. gecikmisPencereGun limits how far back unpaid installments count as unrecorded past
    /// ones.
    /// </summary>
    public static PatronKrediSozlesmeleriDto Kur(
        string firmaKod,
        IReadOnlyList<PatronKrediSozlesmesiHam> sozlesmeler,
        IReadOnlyList<PatronKrediTaksitiHam> taksitler,
        DateTime bugun,
        int takvimAySayisi,
        int gecikmisPencereGun = 90)
    {
        var gun = bugun.Date;
        // Unpaid installments due before this day are ignored in past-due totals. For example,
        // with the default 90 only installments due in the last 90 days before today count.
        var pencere = PencereBaslangici(gun, gecikmisPencereGun);
        // Contract codes are trimmed and compared case-insensitively, so installments keyed "k1 "
        // and contracts keyed "K1" meet. Each plan is sorted by TaksitNo, and AcikTaksitler and
        // TahminEdilebilir rely on the last element being the highest-numbered row.
        var planlar = taksitler
            .GroupBy(t => Anahtar(t.SozlesmeKod), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.TaksitNo).ToList(), StringComparer.OrdinalIgnoreCase);

        // Keys exist for the current month, the months after it and "sonra". Every open
        // installment has Vade >= gun, which is on or after the first of this month, so
        // TakvimeEkle always finds its key.
        var takvim = BosTakvim(gun, takvimAySayisi);
        // The first day after the calendar window, computed with the same Math.Max(1, …) as
        // BosTakvim. With takvimAySayisi 3 and a mid-month today, installments from the first of
        // the month three months ahead fall into "sonra".
        var sonAy = new DateTime(gun.Year, gun.Month, 1).AddMonths(Math.Max(1, takvimAySayisi));
        var gecikmis = new PatronTutarAdetDto();
        var vadesiBitmis = new PatronTutarAdetDto();
        // Sorted by currency code, so DovizliToplamlar and VadesiBitmisOzeti list currencies in
        // ascending code order.
        var dovizli = new SortedDictionary<int, PatronKrediDovizToplamiDto>();
        var aktifListesi = new List<PatronKrediSozlesmesiDto>();
        var planEksikSayisi = 0;
        // Counts closed contracts whose plan still holds real unpaid installments due today or
        // later.
        var hesapHatalıSayisi = 0;

        foreach (var s in sozlesmeler)
        {
            // Balances below one kuruş (Esik) after rounding count as closed.
            var kalan = PatronHesapHesabi.Yuvarla(s.KalanAnapara);
            var plan = planlar.GetValueOrDefault(Anahtar(s.Kod)) ?? [];

            if (kalan < Esik)
            {
                // Only TL contracts whose closing date is absent or not yet past continue. Other
                // closed contracts are dropped completely, and no total, list or counter sees
                // them.
                if (!BakiyesizTakvimeGirer(s, gun))
                {
                    continue;
                }

                // Hesabı kapanmış ama planında ödenmemiş gerçek taksit kalmış sözleşme: taksitler takvime girer.
                var onAyGiden = AcikTaksitler(s, plan, gun, pencere).Acik
                    .Where(g => !g.Tahmini).ToList();
                // Only real plan rows reach the calendar here. Estimated rows are filtered out
                // because a closed account has nothing left to estimate.
                foreach (var (vade, tutar, tahmini) in onAyGiden)
                {
                    TakvimeEkle(takvim, sonAy, vade, tutar, tahmini);
                }

                // Any closed contract whose own plan still shows real open installments is counted
                // once, whatever the number of rows.
                if (onAyGiden.Count > 0)
                {
                    hesapHatalıSayisi++;
                }

                continue;
            }

            // acik holds unpaid installments due today or later, and gecmis holds unpaid ones due
            // inside the past window. Both may include estimated rows for an incomplete plan.
            var (acik, gecmis) = AcikTaksitler(s, plan, gun, pencere);
            var dovizCinsi = Doviz(s.DovizCinsi);
            PatronKrediDovizToplamiDto? doviz = null;
            // For a foreign-currency contract, its bucket is fetched or created on first use. For
            // TL, doviz stays null, so the Ekle calls below fall back to the TL accumulators.
            if (dovizCinsi is { } d && !dovizli.TryGetValue(d, out doviz))
            {
                doviz = new PatronKrediDovizToplamiDto { DovizCinsi = d };
                dovizli[d] = doviz;
            }

            // A contract with no future installment whose computed last due date has passed is
            // counted as expired with its balance. It is kept out of gecikmis, the active list and
            // the calendar.
            if (!Suruyor(s, acik.Count > 0, gun))
            {
                Ekle(doviz?.VadesiBitmisAcikSozlesme ?? vadesiBitmis, kalan);
                continue;
            }

            var planEksik = PlanEksik(s, plan);
            // Every past-window installment adds its full Taksit, even a partly paid one, and each
            // adds one to Adet.
            foreach (var g in gecmis)
            {
                Ekle(doviz?.KayitsizGecmisTaksit ?? gecikmis, g.Tutar);
            }

            if (planEksik)
            {
                planEksikSayisi++;
            }

            // Foreign-currency balances are totalled per currency and never placed in the
            // calendar, so calendar amounts stay in TL.
            if (doviz is not null)
            {
                doviz.Kalan += kalan;
                doviz.Adet++;
            }
            else
            {
                foreach (var (vade, tutar, tahmini) in acik)
                {
                    TakvimeEkle(takvim, sonAy, vade, tutar, tahmini);
                }
            }

            // The earliest open installment, which may be an estimate. It drives SonrakiVade and
            // the list ordering.
            var sonraki = Sonraki(acik);
            aktifListesi.Add(new PatronKrediSozlesmesiDto
            {
                FirmaKod = firmaKod,
                Kod = s.Kod,
                Aciklama = Bosa(s.Aciklama),
                BankaKod = Bosa(s.BankaKod),
                BankaAd = Bosa(s.BankaAd),
                DovizCinsi = dovizCinsi,
                KullanimTarihi = s.KullanimTarihi,
                KrediTutari = PatronHesapHesabi.Yuvarla(s.KrediTutari),
                TaksitSayisi = s.TaksitSayisi,
                OdenenTaksit = plan.Count(Odendi),
                KalanAnapara = Math.Max(0m, kalan),
                SonrakiVade = sonraki?.Vade,
                SonrakiTaksit = sonraki is { } son ? PatronHesapHesabi.Yuvarla(son.Tutar) : null,
                SonrakiTahmini = sonraki?.Tahmini ?? false,
                PlanEksik = planEksik,
            });
        }

        // Yuvarlama: toplamlar kuruşta kalsın.
        foreach (var ay in takvim.Values)
        {
            // Cells accumulate unrounded amounts, and each cell is rounded once here after all
            // contracts are added.
            ay.Planlanan = PatronHesapHesabi.Yuvarla(ay.Planlanan);
            ay.Tahmini = PatronHesapHesabi.Yuvarla(ay.Tahmini);
        }

        // The top-level KalanAnapara sums only TL contracts, while AktifSozlesme counts
        // foreign-currency ones too. Contracts without a next due date sort last, and ties sort by
        // larger balance first.
        return new PatronKrediSozlesmeleriDto
        {
            Firma = firmaKod,
            KalanAnapara = PatronHesapHesabi.Yuvarla(aktifListesi.Where(a => a.DovizCinsi is null).Sum(a => a.KalanAnapara)),
            AktifSozlesme = aktifListesi.Count,
            Sozlesmeler = aktifListesi
                .OrderBy(a => a.SonrakiVade ?? DateTime.MaxValue)
                .ThenByDescending(a => a.KalanAnapara)
                .ToList(),
            Takvim = takvim.Values.ToList(),
            KayitsizGecmisTaksit = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(gecikmis.Tutar),
                Adet = gecikmis.Adet,
            },
            PlaniEksikSozlesme = planEksikSayisi,
            HesabiTutmayanSozlesme = hesapHatalıSayisi,
            VadesiBitmisAcikSozlesme = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(vadesiBitmis.Tutar),
                Adet = vadesiBitmis.Adet,
            },
            GecikmisPencereGun = gecikmisPencereGun,
            DovizliToplamlar = dovizli.Values.Select(DovizYuvarla).ToList(),
        };
    }

    /// <summary>
    /// Takvimin bir ayının (<c>yyyy-MM</c> ya da <c>sonra</c>) kredi taksitleri.
    /// Hesabı kapanmış sözleşmede yalnız plandaki gerçek taksitler listelenir, tahmini olanlar değil.
    /// </summary>
    public static IReadOnlyList<PatronKrediAyTaksitiDto> AyTaksitleri(
        string firmaKod,
        IReadOnlyList<PatronKrediSozlesmesiHam> sozlesmeler,
        IReadOnlyList<PatronKrediTaksitiHam> taksitler,
        DateTime bugun,
        int takvimAySayisi,
        int gecikmisPencereGun,
        string ay,
        IReadOnlyDictionary<string, (string? Kod, string? Ad)>? merkezler = null)
    {
        // Repeats Kur's setup so the month key computed below matches the calendar cell the caller
        // clicked.
        var gun = bugun.Date;
        var pencere = PencereBaslangici(gun, gecikmisPencereGun);
        var sonAy = new DateTime(gun.Year, gun.Month, 1).AddMonths(Math.Max(1, takvimAySayisi));
        var planlar = taksitler
            .GroupBy(t => Anahtar(t.SozlesmeKod), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.TaksitNo).ToList(), StringComparer.OrdinalIgnoreCase);

        var liste = new List<PatronKrediAyTaksitiDto>();
        foreach (var s in sozlesmeler)
        {
            var plan = planlar.GetValueOrDefault(Anahtar(s.Kod)) ?? [];
            // Uses the same one-kuruş rule as Kur to decide whether a contract's account is
            // closed.
            var hesabıKapanmış = PatronHesapHesabi.Yuvarla(s.KalanAnapara) < Esik;

            if (hesabıKapanmış && !BakiyesizTakvimeGirer(s, gun))
            {
                continue;
            }

            var acik = AcikTaksitler(s, plan, gun, pencere).Acik;
            // Open contracts go through Suruyor as in Kur, so expired contracts with a balance
            // list nothing here either. Closed contracts skip this check because
            // BakiyesizTakvimeGirer already admitted them.
            if (!hesabıKapanmış && !Suruyor(s, acik.Count > 0, gun))
            {
                continue;
            }

            (string? Kod, string? Ad)? merkez = merkezler is not null && merkezler.TryGetValue(Anahtar(s.Kod), out var m)
                ? m
                : null;
            var doviz = Doviz(s.DovizCinsi);

            // AcikTaksitlerNolu yields only installments due today or later, with no past window,
            // matching what Kur puts in the calendar.
            foreach (var (vade, tutar, tahmini, taksitNo, ham) in AcikTaksitlerNolu(s, plan, gun))
            {
                // Mirrors Kur's closed-contract branch, which calendars only real plan rows.
                if (hesabıKapanmış && tahmini)
                {
                    continue;
                }

                // The same bucketing as TakvimeEkle: due dates on or after sonAy share the "sonra"
                // key.
                var cari = vade >= sonAy ? "sonra" : PatronHesapHesabi.AyAnahtari(vade);
                if (!string.Equals(cari, ay, StringComparison.Ordinal))
                {
                    continue;
                }

                liste.Add(new PatronKrediAyTaksitiDto
                {
                    FirmaKod = firmaKod,
                    SozlesmeKod = s.Kod,
                    Aciklama = Bosa(s.Aciklama),
                    BankaAd = Bosa(s.BankaAd),
                    DovizCinsi = doviz,
                    TaksitNo = taksitNo,
                    Vade = vade,
                    Tutar = PatronHesapHesabi.Yuvarla(tutar),
                    Anapara = ham is null ? null : PatronHesapHesabi.Yuvarla(ham.Anapara),
                    Faiz = ham is null ? null : PatronHesapHesabi.Yuvarla(ham.Faiz + ham.Bsmv + ham.Kkdf),
                    Tahmini = tahmini,
                    MerkezKod = merkez?.Kod,
                    MerkezAd = merkez?.Ad,
                });
            }
        }

        // Ordering is deterministic: by due date, then firm, then contract code, then installment
        // number.
        return liste
            .OrderBy(x => x.Vade).ThenBy(x => x.FirmaKod, StringComparer.Ordinal).ThenBy(x => x.SozlesmeKod, StringComparer.Ordinal).ThenBy(x => x.TaksitNo)
            .ToList();
    }

    /// <summary>
    /// Yields the same future installments as the Acik part of AcikTaksitler, adding the
    /// installment number and the raw row. Estimated rows carry a null raw row, so their Anapara
    /// and Faiz come out null.
    /// </summary>
    private static IEnumerable<(DateTime Vade, decimal Tutar, bool Tahmini, int TaksitNo, PatronKrediTaksitiHam? Ham)> AcikTaksitlerNolu(
        PatronKrediSozlesmesiHam s,
        IReadOnlyList<PatronKrediTaksitiHam> plan,
        DateTime gun)
    {
        foreach (var t in plan)
        {
            if (!Odendi(t) && t.Vade.Date >= gun)
            {
                yield return (t.Vade.Date, t.Taksit, false, t.TaksitNo, t);
            }
        }

        // Estimates continue numbering after the last plan row up to TaksitSayisi. Each uses the
        // last row's Taksit amount.
        if (PlanEksik(s, plan) && TahminEdilebilir(s, plan))
        {
            var son = plan[plan.Count - 1];
            var aralik = Math.Max(1, s.TaksitAraligi);
            for (var no = son.TaksitNo + 1; no <= s.TaksitSayisi; no++)
            {
                // Offsets are measured from the last known row. With the last row number 10,
                // TaksitAraligi 1 and TaksitSayisi 12, rows 11 and 12 fall one and two months
                // after it.
                var vade = son.Vade.Date.AddMonths((no - son.TaksitNo) * aralik);
                if (vade >= gun)
                {
                    yield return (vade, son.Taksit, true, no, null);
                }
            }
        }
    }

    /// <summary>Döviz cinsi; TL (boş ya da 0) için null.</summary>
    public static int? Doviz(int? dovizCinsi) => dovizCinsi is null or 0 ? null : dovizCinsi;

    /// <summary>Gösterim için para birimi kodu.</summary>
    public static string DovizKodu(int dovizCinsi) => dovizCinsi switch
    {
        1 => "USD",
        2 => "EUR",
        3 => "GBP",
        _ => $"Döviz {dovizCinsi}",
    };

    /// <summary>Tutarın para birimiyle birlikte metni.</summary>
    public static string TutarMetni(decimal tutar, int? dovizCinsi)
    {
        // TL (null or 0) gets the ₺ suffix, and other currencies get the code from DovizKodu. The
        // amount is formatted with N2 in tr-TR, so 1234.5 prints as "1.234,50".
        if (Doviz(dovizCinsi) is not { } d)
        {
            return $"{PatronHesapHesabi.Yuvarla(tutar).ToString("N2", Tr)} ₺";
        }

        return $"{PatronHesapHesabi.Yuvarla(tutar).ToString("N2", Tr)} {DovizKodu(d)}";
    }

    /// <summary>Vadesi bitmiş ama bakiyesi kalmış sözleşmelerin sayısı ve para birimlerine göre tutar metni.</summary>
    public static (int Sayi, string Metin) VadesiBitmisOzeti(PatronKrediSozlesmeleriDto d)
    {
        var parcalar = new List<string>();
        // The TL part comes first and only when it has contracts. The currency parts follow in the
        // order of DovizliToplamlar.
        if (d.VadesiBitmisAcikSozlesme.Adet > 0)
        {
            parcalar.Add(TutarMetni(d.VadesiBitmisAcikSozlesme.Tutar, null));
        }
        parcalar.AddRange(d.DovizliToplamlar
            .Where(x => x.VadesiBitmisAcikSozlesme.Adet > 0)
            .Select(x => TutarMetni(x.VadesiBitmisAcikSozlesme.Tutar, x.DovizCinsi)));
        // The count adds TL and every currency, including buckets whose Adet is zero, since those
        // add nothing.
        var sayi = d.VadesiBitmisAcikSozlesme.Adet + d.DovizliToplamlar.Sum(x => x.VadesiBitmisAcikSozlesme.Adet);
        return (sayi, string.Join(", ", parcalar));
    }

    /// <summary>
    /// Returns a new object with rounded amounts and keeps the accumulator passed in untouched.
    /// </summary>
    private static PatronKrediDovizToplamiDto DovizYuvarla(PatronKrediDovizToplamiDto x) =>
        new()
        {
            DovizCinsi = x.DovizCinsi,
            Kalan = PatronHesapHesabi.Yuvarla(x.Kalan),
            Adet = x.Adet,
            KayitsizGecmisTaksit = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(x.KayitsizGecmisTaksit.Tutar),
                Adet = x.KayitsizGecmisTaksit.Adet,
            },
            VadesiBitmisAcikSozlesme = new PatronTutarAdetDto
            {
                Tutar = PatronHesapHesabi.Yuvarla(x.VadesiBitmisAcikSozlesme.Tutar),
                Adet = x.VadesiBitmisAcikSozlesme.Adet,
            },
        };

    /// <summary>
    /// Bir sözleşmenin taksit tablosu: plan satırları, durumları, toplamlar ve açıklayıcı notlar.
    /// Sözleşme bulunamazsa null.
    /// </summary>
    public static PatronKrediTaksitTablosuDto? TaksitTablosu(
        string firmaKod,
        IReadOnlyList<PatronKrediSozlesmesiHam> sozlesmeler,
        IReadOnlyList<PatronKrediTaksitiHam> taksitler,
        string kod,
        DateTime bugun,
        int gecikmisPencereGun = 90)
    {
        // A blank or whitespace-only code never matches, so it returns null before searching.
        var aranan = Anahtar(kod);
        if (aranan.Length == 0)
        {
            return null;
        }

        // The first contract whose trimmed code matches case-insensitively wins, and later
        // duplicates are ignored.
        var s = sozlesmeler.FirstOrDefault(z => string.Equals(Anahtar(z.Kod), aranan, StringComparison.OrdinalIgnoreCase));
        if (s is null)
        {
            return null;
        }

        var gun = bugun.Date;
        var pencere = PencereBaslangici(gun, gecikmisPencereGun);
        var plan = taksitler
            .Where(t => string.Equals(Anahtar(t.SozlesmeKod), aranan, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => t.TaksitNo)
            .ToList();
        var doviz = Doviz(s.DovizCinsi);
        // The same closed-account test as Kur. For closed contracts it changes how rows are
        // counted and keeps Kalan totals at zero.
        var hesabıKapanmış = PatronHesapHesabi.Yuvarla(s.KalanAnapara) < Esik;
        var satirlar = new List<PatronKrediTaksitDto>(plan.Count);
        var toplam = new PatronKrediTaksitToplamDto();
        var kalanTaksitler = new PatronKrediTaksitToplamDto();
        var gecikmisAdedi = 0;
        var gecikmisPdegimiz = 0;
        var kapanisdaKalanlar = 0;

        foreach (var t in plan)
        {
            // The displayed status of each row, one of "odendi", "kismi", "bekliyor" or "gecikmis"
            // (see TaksitDurumu).
            var durum = TaksitDurumu(t, gun);

            // Closed contracts count unpaid rows only for the closing note. They never add to
            // GecikmisTaksit.
            if (hesabıKapanmış)
            {
                if (durum != "odendi")
                {
                    kapanisdaKalanlar++;
                }
            }
            else if (durum == "gecikmis")
            {
                gecikmisAdedi++;
                // Overdue rows older than the window are counted separately, because the
                // dashboard's unrecorded past count leaves them out, and the note below explains
                // the gap.
                if (t.Vade.Date < pencere)
                {
                    gecikmisPdegimiz++;
                }
            }

            // Toplam covers every plan row. Kalan covers only rows not yet paid, and only while
            // the account is open.
            Topla(toplam, t);
            if (!hesabıKapanmış && durum != "odendi")
            {
                Topla(kalanTaksitler, t);
            }

            satirlar.Add(new PatronKrediTaksitDto
            {
                TaksitNo = t.TaksitNo,
                Vade = t.Vade.Date,
                Taksit = PatronHesapHesabi.Yuvarla(t.Taksit),
                Anapara = PatronHesapHesabi.Yuvarla(t.Anapara),
                Faiz = PatronHesapHesabi.Yuvarla(t.Faiz),
                Bsmv = PatronHesapHesabi.Yuvarla(t.Bsmv),
                Kkdf = PatronHesapHesabi.Yuvarla(t.Kkdf),
                KalanAnapara = t.KalanAnapara is { } k ? PatronHesapHesabi.Yuvarla(k) : null,
                OdenenAnapara = PatronHesapHesabi.Yuvarla(t.OdenenAna),
                Durum = durum,
                OdemeEvrakNo = OdemeEvrakNo(t.OdemeEvrakSeri, t.OdemeEvrakSira),
            });
        }

        // Built from the same plan as Kur would use, so the next installment and past-window
        // counts match the dashboard.
        var (acik, gecmis) = AcikTaksitler(s, plan, gun, pencere);
        var sonraki = hesabıKapanmış ? null : Sonraki(acik);
        // Rounded first, then clamped at zero, so a negative balance shows as 0.
        var kalan = Math.Max(0m, PatronHesapHesabi.Yuvarla(s.KalanAnapara));
        var planEksik = PlanEksik(s, plan);
        var suruyor = Suruyor(s, acik.Count > 0, gun);
        var notlar = new List<string>();

        if (planEksik)
        {
            notlar.Add(
                $"Sözleşmede {s.TaksitSayisi} taksit var, Mikro'daki planda {plan.Count} satır; " +
                "eksik taksitler listede yok.");
        }

        if (sonraki?.Tahmini == true)
        {
            notlar.Add("Sonraki taksit planda yok; sözleşme koşullarından (son bilinen taksit tutarı ve aralığıyla) tahmin edildi.");
        }

        if (gecikmisPdegimiz > 0)
        {
            notlar.Add(
                $"Vadesi {gecikmisPencereGun} günden eski {gecikmisPdegimiz} taksitin ödeme kaydı yok (gecikmiş gösterildi): " +
                "ödenmemiş de olabilir, ödemesi Mikro'ya girilmemiş de. Panodaki kayıtsız geçmiş taksit sayısı " +
                $"yalnız son {gecikmisPencereGun} günü sayar.");
        }

        if (!hesabıKapanmış && suruyor)
        {
            // These are the parts of the dashboard's past count that the table rows don't show as
            // "gecikmis": estimated installments without a row, and partly paid ones shown as
            // "kismi".
            var plandaYok = gecmis.Count(g => g.Tahmini);
            var kismiAdedi = gecmis.Count(g => g.Kismi);
            if (plandaYok + kismiAdedi > 0)
            {
                var kayitsizParca = new List<string>();
                if (plandaYok > 0)
                {
                    kayitsizParca.Add($"{plandaYok} tanesi planda yok (eksik planın tahmini taksiti, tabloda satırı yok)");
                }

                if (kismiAdedi > 0)
                {
                    kayitsizParca.Add($"{kismiAdedi} tanesi kısmen ödenmiş (tabloda 'kısmi')");
                }

                notlar.Add(
                    $"Panodaki kayıtsız geçmiş taksit sayısı bu sözleşmeden {gecmis.Count} taksit sayıyor; " +
                    string.Join(", ", kayitsizParca) + ".");
            }
        }

        if (hesabıKapanmış && kapanisdaKalanlar > 0)
        {
            notlar.Add(
                $"Sözleşme hesabı kapanmış (bakiye yok); plandaki {kapanisdaKalanlar} taksitin ödemesi Mikro'da işaretlenmemiş. " +
                "Satırlar planın durumunu gösterir; gecikmiş, kalan ve sonraki taksit sayılmadı (panoda da görünmez).");
        }

        // The same condition under which Kur puts the contract into VadesiBitmisAcikSozlesme
        // instead of summing its balance.
        if (kalan >= Esik && !suruyor)
        {
            notlar.Add(
                "Sözleşmenin son taksit tarihi geçmiş ama hesabında " + TutarMetni(kalan, doviz) + " bakiye kalmış; " +
                "panoda borca toplanmaz (ödemeler sözleşme hesabına işlenmemiş olabilir).");
        }

        return new PatronKrediTaksitTablosuDto
        {
            Firma = firmaKod,
            Tur = TurKredi,
            Kod = s.Kod,
            Aciklama = Bosa(s.Aciklama),
            BankaKod = Bosa(s.BankaKod),
            BankaAd = Bosa(s.BankaAd),
            DovizCinsi = doviz,
            KullanimTarihi = s.KullanimTarihi,
            KapanisTarihi = s.KapanisTarihi,
            KrediTutari = PatronHesapHesabi.Yuvarla(s.KrediTutari),
            TaksitSayisi = s.TaksitSayisi,
            PlanSatiri = plan.Count,
            PlanEksik = planEksik,
            FaizOrani = s.FaizOrani,
            KalanAnapara = kalan,
            OdenenTaksit = plan.Count(Odendi),
            GecikmisTaksit = gecikmisAdedi,
            SonrakiVade = sonraki?.Vade,
            SonrakiTaksit = sonraki is { } son ? PatronHesapHesabi.Yuvarla(son.Tutar) : null,
            Toplam = Yuvarla(toplam),
            Kalan = Yuvarla(kalanTaksitler),
            Taksitler = satirlar,
            Notlar = notlar,
        };
    }

    /// <summary>
    /// The checks run in order. Paid wins, then any paid principal of at least one kuruş gives
    /// "kismi", then the due date decides. For example, 500 paid of 1000 is "kismi" even when
    /// overdue.
    /// </summary>
    public static string TaksitDurumu(PatronKrediTaksitiHam t, DateTime bugun) =>
        Odendi(t)
            ? "odendi"
            : t.OdenenAna >= Esik
                ? "kismi"
                : t.Vade.Date >= bugun.Date
                    ? "bekliyor"
                    : "gecikmis";

    /// <summary>
    /// A negative window is treated as zero, so the window then starts today.
    /// </summary>
    public static DateTime PencereBaslangici(DateTime bugun, int gecikmisPencereGun) =>
        bugun.Date.AddDays(-Math.Max(0, gecikmisPencereGun));

    /// <summary>Planda sözleşmedeki taksit sayısından az satır var mı.</summary>
    public static bool PlanEksik(PatronKrediSozlesmesiHam s, IReadOnlyList<PatronKrediTaksitiHam> plan) =>
        s.TaksitSayisi > plan.Count;

    /// <summary>Sözleşme sürüyor mu: gelecekte taksiti var, tipi 2 ya da kullanım tarihinden hesaplanan son taksit tarihi henüz geçmemiş.</summary>
    public static bool Suruyor(PatronKrediSozlesmesiHam s, bool gelecekTaksitVar, DateTime bugun)
    {
        // A future installment or a Tipi of 2 is enough. Without a start date or a positive
        // installment count the contract is also treated as ongoing.
        if (gelecekTaksitVar || s.Tipi == 2)
        {
            return true;
        }

        if (s.KullanimTarihi is not { } baslangic || s.TaksitSayisi <= 0)
        {
            return true;
        }

        var aralik = Math.Max(1, s.TaksitAraligi);
        // When TaksitTipi is 1 the interval counts days, otherwise months. For example, 12
        // installments with an interval of 1 end 12 months after the start date.
        var son = s.TaksitTipi == 1
            ? baslangic.Date.AddDays(s.TaksitSayisi * aralik)
            : baslangic.Date.AddMonths(s.TaksitSayisi * aralik);
        return son >= bugun.Date;
    }

    /// <summary>Taksitin ödenen anaparası taksit tutarına (kuruş toleransıyla) ulaşmış mı.</summary>
    public static bool Odendi(PatronKrediTaksitiHam t) =>
        t.OdenenAna >= t.Taksit - Esik;

    /// <summary>Eksik plan satırları son bilinen taksitten tahmin edilebilir mi.</summary>
    public static bool TahminEdilebilir(PatronKrediSozlesmesiHam s, IReadOnlyList<PatronKrediTaksitiHam> plan) =>
        s.TaksitTipi == 0 && s.Tipi != 2 && plan.Count > 0 && plan[plan.Count - 1].Taksit > Esik;

    /// <summary>
    /// Splits a contract's unpaid installments into future ones (due today or later) and recent
    /// past ones (due inside the window). Older unpaid installments are dropped. For an incomplete
    /// plan it adds estimated installments that follow the same split.
    /// </summary>
    private static (List<(DateTime Vade, decimal Tutar, bool Tahmini)> Acik, List<(decimal Tutar, bool Tahmini, bool Kismi)> Gecmis) AcikTaksitler(
        PatronKrediSozlesmesiHam s,
        IReadOnlyList<PatronKrediTaksitiHam> plan,
        DateTime gun,
        DateTime pencereBaslangici)
    {
        var acik = new List<(DateTime Vade, decimal Tutar, bool Tahmini)>();
        var gecmis = new List<(decimal Tutar, bool Tahmini, bool Kismi)>();

        foreach (var t in plan)
        {
            // Odendi allows one kuruş of slack: with Taksit 1000, an OdenenAna of 999.99 already
            // counts as paid.
            if (Odendi(t))
            {
                continue;
            }

            if (t.Vade.Date >= gun)
            {
                acik.Add((t.Vade.Date, t.Taksit, false));
            }
            else if (t.Vade.Date >= pencereBaslangici)
            {
                // Kismi marks rows with at least one kuruş paid. TaksitTablosu uses it to explain
                // the dashboard count.
                gecmis.Add((t.Taksit, false, t.OdenenAna >= Esik));
            }
        }

        // Estimation needs a monthly plan (TaksitTipi 0), a Tipi other than 2, and a last row with
        // a positive amount.
        if (PlanEksik(s, plan) && TahminEdilebilir(s, plan))
        {
            var son = plan[plan.Count - 1];
            var aralik = Math.Max(1, s.TaksitAraligi);
            for (var no = son.TaksitNo + 1; no <= s.TaksitSayisi; no++)
            {
                // Estimated dates step whole months from the last known row. Dates before the
                // window start are dropped, like old real rows.
                var vade = son.Vade.Date.AddMonths((no - son.TaksitNo) * aralik);
                if (vade >= gun)
                {
                    acik.Add((vade, son.Taksit, true));
                }
                else if (vade >= pencereBaslangici)
                {
                    gecmis.Add((son.Taksit, true, false));
                }
            }
        }

        return (acik, gecmis);
    }

    /// <summary>
    /// Picks the earliest due date, and null when nothing is open. Estimated rows compete on equal
    /// terms with real ones.
    /// </summary>
    private static (DateTime Vade, decimal Tutar, bool Tahmini)? Sonraki(List<(DateTime Vade, decimal Tutar, bool Tahmini)> gelecek) =>
        gelecek.Count == 0 ? null : gelecek.OrderBy(g => g.Vade).First();

    /// <summary>Bakiyesi kapanmış TL sözleşmenin taksitleri, kapanış tarihi geçmemişse takvime girer.</summary>
    private static bool BakiyesizTakvimeGirer(PatronKrediSozlesmesiHam s, DateTime gun)
    {
        // Foreign-currency closed contracts never enter the calendar.
        if (Doviz(s.DovizCinsi) is not null)
        {
            return false;
        }

        // A missing closing date counts as still open.
        return s.KapanisTarihi is not { } kapanis || kapanis.Date >= gun;
    }

    private static void TakvimeEkle(Dictionary<string, PatronTaksitAyiDto> takvim, DateTime sonAy, DateTime vade, decimal tutar, bool tahmini)
    {
        // The cell key comes from the same month key and "sonra" rule that AyTaksitleri uses.
        var hucre = takvim[vade >= sonAy ? "sonra" : PatronHesapHesabi.AyAnahtari(vade)];
        if (tahmini)
        {
            hucre.Tahmini += tutar;
        }
        else
        {
            hucre.Planlanan += tutar;
        }

        // Adet counts real and estimated installments together.
        hucre.Adet++;
    }

    private static Dictionary<string, PatronTaksitAyiDto> BosTakvim(DateTime bugun, int aySayisi)
    {
        var takvim = new Dictionary<string, PatronTaksitAyiDto>(StringComparer.Ordinal);
        var ilkAy = new DateTime(bugun.Year, bugun.Month, 1);
        // At least one month is always built, so an aySayisi of 0 or less still yields the current
        // month plus "sonra".
        for (var i = 0; i < Math.Max(1, aySayisi); i++)
        {
            var anahtar = PatronHesapHesabi.AyAnahtari(ilkAy.AddMonths(i));
            takvim[anahtar] = new PatronTaksitAyiDto { Ay = anahtar };
        }

        takvim["sonra"] = new PatronTaksitAyiDto { Ay = "sonra" };
        return takvim;
    }

    /// <summary>
    /// Adds raw, unrounded amounts. Rounding happens once, in Yuvarla, when the table is returned.
    /// </summary>
    private static void Topla(PatronKrediTaksitToplamDto hedef, PatronKrediTaksitiHam t)
    {
        hedef.Taksit += t.Taksit;
        hedef.Anapara += t.Anapara;
        hedef.Faiz += t.Faiz;
        hedef.Bsmv += t.Bsmv;
        hedef.Kkdf += t.Kkdf;
    }

    private static PatronKrediTaksitToplamDto Yuvarla(PatronKrediTaksitToplamDto t) =>
        new()
        {
            Taksit = PatronHesapHesabi.Yuvarla(t.Taksit),
            Anapara = PatronHesapHesabi.Yuvarla(t.Anapara),
            Faiz = PatronHesapHesabi.Yuvarla(t.Faiz),
            Bsmv = PatronHesapHesabi.Yuvarla(t.Bsmv),
            Kkdf = PatronHesapHesabi.Yuvarla(t.Kkdf),
        };

    /// <summary>Ödeme evrak numarası: "seri-sıra" ya da yalnız sıra; sıra yoksa null.</summary>
    internal static string? OdemeEvrakNo(string? seri, int sira)
    {
        // Returns null for a zero or negative sequence number whatever the series.
        if (sira <= 0)
        {
            return null;
        }

        var siraMetni = sira.ToString(CultureInfo.InvariantCulture);
        var serisi = Bosa(seri);

        // Series "A" with sequence 15 gives "A-15", and a blank series gives "15".
        return serisi == null
            ? siraMetni
            : serisi + "-" + siraMetni;
    }

    /// <summary>
    /// Each call adds one to the count together with the amount.
    /// </summary>
    private static void Ekle(PatronTutarAdetDto hedef, decimal tutar)
    {
        hedef.Tutar += tutar;
        hedef.Adet++;
    }

    /// <summary>
    /// Null becomes empty and surrounding spaces are removed. Case is left alone, because callers
    /// compare with OrdinalIgnoreCase.
    /// </summary>
    private static string Anahtar(string? kod) => (kod ?? "").Trim();

    /// <summary>
    /// Blank text becomes null, so DTO fields carry null instead of empty or padded strings.
    /// </summary>
    private static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// One kuruş. Used as the closed-balance limit, the paid-installment tolerance, the
    /// partial-payment minimum and the estimation minimum.
    /// </summary>
    private const decimal Esik = 0.01m;

    /// <summary>
    /// Turkish number formatting for TutarMetni.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
