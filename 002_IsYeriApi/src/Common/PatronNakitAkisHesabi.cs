/*
 * Turns raw dated document rows into a cash-flow view. Each row is rounded and classified against
 * a window that runs from today minus geriGun to today plus ileriGun. It is then routed into
 * inflow and outflow totals, per-source and per-month breakdowns, per-currency side totals and a
 * day or month bucket list. Kur is the entry point; with a group rule it first splits rows into
 * company, intra-group current-account and eliminated cheque/note sets, then re-enters itself once
 * per set. A single pass fills shared local accumulators that are rounded only afterwards, and
 * Kovalar builds the buckets from the collected axis. The note helpers turn the side totals into
 * explanatory texts.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Nakit akışı saf hesap çekirdeği: vadeli belge satırları → giriş/çıkış kovaları, vade sırasıyla toplamalı
/// (açılış bakiyesi varsa yürüyen toplam, yoksa net) liste ve çok dövizliyi TL'ye çeviren bölüm toplamları
/// (kurlu çağrı). Patron ekranı DB'siz, sahte satırlarla test edilebilsin diye ayrı.
/// </summary>
public static class PatronNakitAkisHesabi
{
    /// <summary>
    /// Keys of the first and last bucket, which Kovalar adds around the window buckets on every
    /// call.
    /// </summary>
    public const string GecmisKovasi = "gecmis";
    public const string SonraKovasi = "sonra";
    /// <summary>
    /// Row classes set in Kur by due date: eski is before the window start, gecmis runs from the
    /// window start up to yesterday, ileri runs from today through the window end inclusive, and
    /// sonra is after it.
    /// </summary>
    private const string SinifEski = "eski";
    private const string SinifGecmis = "gecmis";
    private const string SinifIleri = "ileri";
    private const string SinifSonra = "sonra";

    /// <summary>
    /// Added to the notes whenever Kur is called with eslemeKullaniliyor false.
    /// </summary>
    public const string TahminiNotu =
        "Liste vade sırasına göre tahminidir (Mikro'da belge eşleştirmesi kullanılmıyor).";

    /// <summary>
    /// Added when a project or centre filter is active and at least one loan-instalment or
    /// credit-card row survives the positive-amount check.
    /// </summary>
    public const string KrediKapsamDisiNotu =
        "Proje/sorumluluk süzgecinde kredi taksitleri ve kredi kartı borçları kapsam dışı: " +
        "Mikro'nun taksit ve kart tablolarında proje ve sorumluluk kolonu yok.";

    /// <summary>
    /// Added whenever a filter is active, matching Kur nulling the opening balance and the cash
    /// holdings in that case.
    /// </summary>
    public const string SuzgecAcilisNotu =
        "Proje/sorumluluk süzgecinde kasa ve banka bakiyesi gösterilmez, yürüyen nakit pozisyonu " +
        "hesaplanmaz: bu bakiyeler şirket geneline aittir, projeye ya da merkeze bölünemez.";

    /// <summary>
    /// Fallback card note, used only when Kur receives no kartOdemeNotu and at least one
    /// credit-card row has a positive amount.
    /// </summary>
    public const string KartOdemeNotu =
        "Kredi kartı borcunun tamamı, hesap kesim gününü izleyen ilk ödeme gününde ödenecek varsayıldı " +
        "(kart tanımında son ödeme günü yok).";

    /// <summary>
    /// Kredi kartı ödeme varsayımını anlatan nota, bu firmanın kendi ödeme aralığını yazar.
    /// </summary>
    public static string KartOdemeNotuYaz(int odemeGunuFarki)
    {
        // The gap is written as an ordinal, so 10 gives "10. günde". The text also covers the
        // undefined cut-off case, which KartOdemeTarihi resolves to today.
        return
            $"Kredi kartı borcunun tamamı, hesap kesim gününü izleyen {odemeGunuFarki}. günde ödenecek " +
            "varsayıldı (kart tanımında son ödeme günü yok); kesim günü tanımsız kartta borç bugün " +
            "ödenecek sayıldı.";
    }

    /// <summary>
    /// Kredi kartı borcunun ödeneceği gün: geçen aydan başlayarak her ayın kesim gününe ödeme aralığı eklenir,
    /// bugünden önce olmayan ilk gün döner. Kesim günü tanımsızsa ya da hiçbiri bugüne yetişmezse bugün.
    /// </summary>
    public static DateTime KartOdemeTarihi(DateTime bugun, int kesimGunu, int odemeGunuFarki)
    {
        // The time part is dropped so that the comparison before each return works on whole days.
        var bugunTarih = bugun.Date;
        // A zero or negative cut-off day is treated as undefined, and the debt is due today.
        if (kesimGunu <= 0) return bugunTarih;
        // A negative gap is clamped to zero, so a payment day is never placed before its cut-off
        // day.
        var fark = Math.Max(0, odemeGunuFarki);
        // -1: geçen ayın kesimi; 2: iki ay sonraki kesime kadar bakılır. Kısa ayda kesim ayın son gününe çekilir.
        for (var ay = -1; ay <= 2; ay++)
        {
            // Month offsets are applied to the first of the month, so AddMonths never has to clamp
            // a day; the cut-off day is set afterwards.
            var ayinIlk = new DateTime(bugunTarih.Year, bugunTarih.Month, 1).AddMonths(ay);
            // The cut-off is clamped to the month length; for example, cut-off 31 in a 30-day
            // month becomes the 30th.
            var kesim = new DateTime(
                ayinIlk.Year,
                ayinIlk.Month,
                Math.Min(kesimGunu, DateTime.DaysInMonth(ayinIlk.Year, ayinIlk.Month)));
            var odeme = kesim.AddDays(fark);
            // Example: today is the 20th, cut-off 15, gap 10. Last month's 15th plus 10 is last
            // month's 25th, which is before today, so it is skipped. This month's 15th plus 10 is
            // the 25th, which is at or after the 20th, so it is returned.
            if (odeme >= bugunTarih) return odeme;
        }

        // Fallback to today once all four months, from last month to two months ahead, have been
        // tried.
        return bugunTarih;
    }

    /// <summary>
    /// Window lengths are clamped at zero, and kirilim is resolved against varsayilanKirilim.
    /// kalemSiniri caps only the listed items, with zero or less meaning no cap. dovizliTlCevir
    /// together with a dovizKuru lets foreign-currency loan instalments join the TL totals; without
    /// both, they are summed separately in their own currency.
    /// </summary>
    public static PatronNakitAkisDto Kur(
        string firmaKod,
        IReadOnlyList<PatronNakitAkisHam> satirlar,
        DateTime bugun,
        int ileriGun,
        int geriGun,
        string kirilim,
        bool eslemeKullaniliyor,
        string? projeKod = null,
        string? merkezKod = null,
        decimal? acilisBakiyesi = null,
        string varsayilanKirilim = "gun",
        int kalemSiniri = 1000,
        PatronGrupIciKurali? grupIci = null,
        IReadOnlySet<string>? elenenEvrakGuidleri = null,
        string? cekElenmediNotu = null,
        PatronNakitMevcutlarDto? mevcutlar = null,
        PatronDovizKuru? dovizKuru = null,
        bool dovizliTlCevir = false,
        string? kartOdemeNotu = null)
    {
        // Group path: the returned flow is the company flow with the group details attached, so
        // every bucket and total in it excludes intra-group rows.
        if (grupIci != null)
        {
            // Grup içi cari vadeler ve elenen çek/senetler firma akışından ayrılır; ayrılanlar bacak bacak
            // kalem olarak gösterilir.
            bool GrupIcinde(PatronNakitAkisHam s) => s.Kaynak switch
            {
                "cari_vade" => grupIci.Kapsar(firmaKod, s.Kod),
                "cek_senet" => elenenEvrakGuidleri != null
                    && !string.IsNullOrWhiteSpace(s.EvrakGuid)
                    && elenenEvrakGuidleri.Contains(s.EvrakGuid.Trim()),
                _ => false,
            };

            // Re-enters Kur with grupIci, elenenEvrakGuidleri and cekElenmediNotu nulled, so each
            // sub-flow takes the plain path below and cannot recurse again. The window, filters,
            // opening balance, holdings and rate are passed through unchanged.
            PatronNakitAkisDto AltAkis(IEnumerable<PatronNakitAkisHam> altSatirlar) => Kur(
                firmaKod, altSatirlar.ToList(), bugun, ileriGun, geriGun, kirilim, eslemeKullaniliyor,
                projeKod, merkezKod, acilisBakiyesi, varsayilanKirilim, kalemSiniri,
                null, null, null, mevcutlar, dovizKuru, dovizliTlCevir, kartOdemeNotu);

            // Only cari_vade rows covered by the group rule and cek_senet rows whose trimmed GUID
            // is in the eliminated set can land here; every other source stays in the company
            // flow.
            var grupIciSatirlari = satirlar.Where(GrupIcinde).ToList();
            // This company flow is built only from rows outside the group set, and it is the
            // object returned to the caller.
            var akis = AltAkis(satirlar.Where(s => !GrupIcinde(s)));
            // Intra-group rows are split by source into two independent flows, each summarised by
            // BacakKalemleri into four items.
            var grupIciVadeAkis = AltAkis(grupIciSatirlari.Where(s => s.Kaynak == "cari_vade"));
            var grupIciEvrakAkis = AltAkis(grupIciSatirlari.Where(s => s.Kaynak == "cek_senet"));

            // Çek/senet eşleştirmesi yapılamadıysa bunu söyleyen not eklenir.
            var grupIciNotlari = new List<string>();
            // A null GUID set means the matching could not run, which is different from an empty
            // set where it ran and found nothing; only null adds the note.
            if (elenenEvrakGuidleri == null)
                grupIciNotlari.Add(cekElenmediNotu
                    ?? "Bu firmada şirketler arası evrak eşleştirmesi yapılamadı (çek/senet okunamadı); çek/senet vadeleri elenmedi.");

            // The group details hang on the company flow; the group sub-flows themselves are not
            // returned, only their item sums.
            akis.GrupIciElenen = new PatronGrupIciDto
            {
                Onekler = grupIci.Gorunum(),
                Kalemler =
                [
                    .. BacakKalemleri("cari", "cari vade", grupIciVadeAkis),
                    .. BacakKalemleri("cek", "çek/senet", grupIciEvrakAkis),
                ],
                Fark = null,
                Notlar = grupIciNotlari,
            };
            return akis;
        }
        // Later code tests only for "ay"; any other resolved code produces day buckets.
        var kirilimKodu = PatronNakitAkisKirilimi.Coz(kirilim, varsayilanKirilim);
        var gun = bugun.Date;
        // Example: with geriGun 30 and ileriGun 90, basla is today minus 30 and bitir is today
        // plus 90, both at midnight.
        var basla = gun.AddDays(-Math.Max(0, geriGun));
        var bitir = gun.AddDays(Math.Max(0, ileriGun));
        var projeSuzgeci = Temiz(projeKod);
        var merkezSuzgeci = Temiz(merkezKod);
        // A filter counts as active if either code is non-blank after trimming.
        var suzgecVar = projeSuzgeci != null || merkezSuzgeci != null;

        if (suzgecVar)
        {
            // Company-wide balances cannot be split by project or centre, so under a filter
            // Kovalar gets no opening balance (no running total) and no holdings are returned.
            acilisBakiyesi = null;
            mevcutlar = null;
        }

        static string? Temiz(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        // A null filter matches every row. Otherwise the trimmed row code must equal the filter,
        // ignoring case; a missing code counts as empty, so it never matches a non-blank filter.
        static bool Uyar(string? deger, string? suzgec) =>
            suzgec == null || string.Equals((deger ?? "").Trim(), suzgec, StringComparison.OrdinalIgnoreCase);

        // Normalises blank text fields of listed items to null and trims the rest.
        static string? Bosa(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        var giris = new PatronNakitYonuDto();
        var cikis = new PatronNakitYonuDto();
        // Per-source figures keyed by the source string with ordinal comparison; only included
        // rows create or update an entry.
        var kaynaklar = new Dictionary<string, PatronNakitKaynakDto>(StringComparer.Ordinal);
        var kalemler = new List<PatronNakitKalemiDto>();
        // Kovalara dağıtılacak dahil satırlar: tarih, TL tutar, yön ve sınıf.
        var eksen = new List<(DateTime Tarih, decimal Tutar, bool Giris, string Sinif)>();
        // Per-currency totals for instalments left out of the TL totals; the integer-keyed
        // SortedDictionary keeps them in currency-code order for the DTO and the note.
        var dovizliToplam = new SortedDictionary<int, PatronNakitDovizToplamiDto>();
        // Per-currency tally of instalments converted to TL, also in currency-code order.
        var cevrilen = new SortedDictionary<int, PatronNakitCevrilenDovizDto>();
        // Month-and-source breakdown, filled only from included rows inside the window.
        var ayKaynaklari = new Dictionary<(string Ay, string Kaynak), PatronNakitAyKaynagiDto>();
        var krediVar = false;
        var kartVar = false;
        // Fill-rate counters: how many measured rows carry a project or centre code, out of
        // bolumluSatir.
        var projeDolu = 0;
        var merkezDolu = 0;
        var bolumluSatir = 0;

        foreach (var satir in satirlar)
        {
            // The amount is rounded first; zero and negative amounts are dropped before anything
            // is counted, including the card flag and the fill rates.
            var tutar = PatronHesapHesabi.Yuvarla(satir.Tutar);
            if (tutar <= 0) continue;
            var vade = satir.Vade.Date;
            var krediMi = string.Equals(satir.Kaynak, "kredi_taksit", StringComparison.Ordinal);
            var kartMi = string.Equals(satir.Kaynak, "kredi_karti", StringComparison.Ordinal);
            if (kartMi) kartVar = true;
            // Bölüm doluluğu yalnız taksit ve kart dışındaki satırlarda ölçülür: o tablolarda
            // Mikro'da bölüm kolonu yok, doluluk uydurulmaz.
            if (!krediMi && !kartMi)
            {
                // Fill rates are counted before the filter check, so rows later skipped by the
                // filter still count.
                bolumluSatir++;
                if (!PatronDoluluk.Bos(satir.ProjeKod)) projeDolu++;
                if (!PatronDoluluk.Bos(satir.MerkezKod)) merkezDolu++;
            }
            // Döviz cinsi yalnız kredi taksitlerinde okunur.
            var dovizCinsi = krediMi ? PatronKrediHesabi.Doviz(satir.DovizCinsi) : null;
            PatronNakitDovizToplamiDto? dovizHedefi = null;
            var tutarTl = tutar;
            decimal? kredisiTl = null;
            // dahil decides whether the row feeds TL totals, buckets and per-source figures; a
            // non-included row can still be listed with Dahil false.
            var dahil = true;
            // With a filter active, the currency branch below is never reached, so loan
            // instalments in any currency are only listed as excluded.
            if (suzgecVar)
            {
                // Süzgeçte kredi taksitleri ve kart borçları listede kalır ama toplamlara girmez;
                // süzgece uymayan satır atlanır.
                if (krediMi || kartMi)
                {
                    // krediVar is set for card rows too, so either source triggers the
                    // out-of-scope note.
                    dahil = false;
                    krediVar = true;
                }
                else if (!Uyar(satir.ProjeKod, projeSuzgeci) || !Uyar(satir.MerkezKod, merkezSuzgeci))
                    continue;
            }
            else if (dovizCinsi != null)
            {
                // TL'ye çevirme açık ve kur varsa taksit TL karşılığıyla toplamlara katılır; yoksa TL
                // toplamlarının dışında kalır ve kendi dövizinde ayrıca toplanır.
                var kuru = dovizliTlCevir
                    ? dovizKuru?.Kur(
                        dovizCinsi.Value,
                        satir.Giris ? PatronBakiyeYonu.Borc : PatronBakiyeYonu.Alacak)
                    : null;
                // kuru is null when conversion is off or no rate object was given; otherwise it is
                // whatever the rate lookup returns for this currency, using the debit side for
                // inflows and the credit side for outflows.
                if (kuru == null)
                {
                    // The per-currency total is created on first use and then reused for later
                    // rows in the same currency.
                    dahil = false;
                    if (!dovizliToplam.TryGetValue(dovizCinsi.Value, out dovizHedefi))
                        dovizliToplam[dovizCinsi.Value] = dovizHedefi = new PatronNakitDovizToplamiDto { DovizCinsi = dovizCinsi.Value };
                }
                else
                {
                    // Example: 1,000 units at a rate of 32.5 become 32,500 TL, rounded again after
                    // the multiplication.
                    tutarTl = PatronHesapHesabi.Yuvarla(tutar * kuru.Value);
                    // A non-null kredisiTl marks the row as converted; it drives both the listed
                    // TutarTl and the converted tally.
                    kredisiTl = tutarTl;
                }
            }

            // Example with geriGun 30 and ileriGun 90: due today−40 is eski, today−5 is gecmis,
            // today and today+90 are ileri, and today+91 is sonra.
            var sinif = vade < basla
                ? SinifEski
                : vade < gun
                    ? SinifGecmis
                    : vade <= bitir
                        ? SinifIleri
                        : SinifSonra;

            // Pencereden eski satır listelenmez, yalnız kapatılmamış eski toplamına eklenir.
            if (sinif == SinifEski)
            {
                // Included rows add TL to the direction's old total, and unconverted instalments
                // add their own-currency amount to the currency's old total. Filtered card and
                // loan rows add nothing.
                if (dahil) Ekle((satir.Giris ? giris : cikis).EskiKapatilmamis, tutarTl);
                else if (dovizHedefi != null) Ekle(dovizHedefi.EskiKapatilmamis, tutar);
            }
            else
            {
                // Tutar keeps the original amount; TutarTl is set only for converted instalments,
                // and Gecikmis flags past-due rows.
                kalemler.Add(new PatronNakitKalemiDto
                {
                    FirmaKod = firmaKod,
                    Kaynak = satir.Kaynak,
                    Giris = satir.Giris,
                    Vade = vade,
                    Tutar = tutar,
                    TutarTl = kredisiTl,
                    DovizCinsi = dovizCinsi,
                    Kod = Bosa(satir.Kod),
                    Ad = Bosa(satir.Ad),
                    BelgeNo = Bosa(satir.BelgeNo),
                    ProjeKod = Bosa(satir.ProjeKod),
                    MerkezKod = Bosa(satir.MerkezKod),
                    MerkezAd = Bosa(satir.MerkezAd),
                    Gecikmis = sinif == SinifGecmis,
                    Dahil = dahil,
                });

                if (dovizHedefi != null)
                {
                    // Unconverted instalments mirror the TL bucket logic in their own currency:
                    // ileri rows go to the main total and count.
                    switch (sinif)
                    {
                        case SinifGecmis:
                            Ekle(dovizHedefi.Gecikmis, tutar);
                            break;
                        case SinifSonra:
                            Ekle(dovizHedefi.Sonra, tutar);
                            break;
                        default:
                            dovizHedefi.Toplam += tutar;
                            dovizHedefi.Adet++;
                            break;
                    }
                }

                if (dahil)
                {
                    // Converted instalments are tallied in both currencies for DovizliTlNotu.
                    if (kredisiTl != null)
                    {
                        var ctx = dovizCinsi!.Value;
                        if (!cevrilen.TryGetValue(ctx, out var cv))
                            cevrilen[ctx] = cv = new PatronNakitCevrilenDovizDto { DovizCinsi = ctx };
                        cv.Doviz += tutar;
                        cv.Tl += tutarTl;
                        cv.Adet++;
                    }

                    // Only included, non-old rows enter the axis, so buckets never see old or
                    // excluded amounts.
                    eksen.Add((vade, tutarTl, satir.Giris, sinif));
                    var hedef = satir.Giris ? giris : cikis;
                    // Past-due and after-window rows have their own sub-totals; Toplam and Adet
                    // cover only rows inside the window.
                    switch (sinif)
                    {
                        case SinifGecmis:
                            Ekle(hedef.Gecikmis, tutarTl);
                            break;
                        case SinifSonra:
                            Ekle(hedef.Sonra, tutarTl);
                            break;
                        default:
                            hedef.Toplam += tutarTl;
                            hedef.Adet++;
                            break;
                    }

                    // A per-source entry is created on the first included row of that source; Adet
                    // counts its gecmis, ileri and sonra rows.
                    if (!kaynaklar.TryGetValue(satir.Kaynak, out var kv))
                        kaynaklar[satir.Kaynak] = kv = new PatronNakitKaynakDto { Kaynak = satir.Kaynak };
                    kv.Adet++;
                    // Past-due per-source amounts are kept both combined and split by direction.
                    if (sinif == SinifGecmis)
                    {
                        kv.Gecikmis += tutarTl;
                        if (satir.Giris)
                        {
                            kv.GecikmisGiris += tutarTl;
                            kv.GecikmisGirisAdet++;
                        }
                        else
                        {
                            kv.GecikmisCikis += tutarTl;
                            kv.GecikmisCikisAdet++;
                        }
                    }
                    else if (sinif == SinifIleri)
                    {
                        // pencere sonrası kaynak kırılımı dönem içi trendi şişirmesin: yalnız dönemin içi
                        if (satir.Giris) kv.Giris += tutarTl; else kv.Cikis += tutarTl;

                        // Pencere içi tutarlar ay ve kaynak kırılımında da toplanır.
                        var ayAnahtari = PatronTarihAraligi.AyAnahtari(vade);
                        // Month-and-source entries are created on first use, keyed by the month
                        // key of the due date.
                        if (!ayKaynaklari.TryGetValue((ayAnahtari, satir.Kaynak), out var ayDeger))
                            ayKaynaklari[(ayAnahtari, satir.Kaynak)] = ayDeger = new PatronNakitAyKaynagiDto { Ay = ayAnahtari, Kaynak = satir.Kaynak };
                        if (satir.Giris)
                        {
                            ayDeger.Giris += tutarTl;
                            ayDeger.GirisAdet++;
                        }
                        else
                        {
                            ayDeger.Cikis += tutarTl;
                            ayDeger.CikisAdet++;
                        }
                    }
                }
            }
        }

        // Totals are rounded once after the loop; the count fields need no rounding.
        Yuvarla(giris);
        Yuvarla(cikis);
        foreach (var x in kaynaklar.Values)
        {
            x.Giris = PatronHesapHesabi.Yuvarla(x.Giris);
            x.Cikis = PatronHesapHesabi.Yuvarla(x.Cikis);
            x.Gecikmis = PatronHesapHesabi.Yuvarla(x.Gecikmis);
            x.GecikmisGiris = PatronHesapHesabi.Yuvarla(x.GecikmisGiris);
            x.GecikmisCikis = PatronHesapHesabi.Yuvarla(x.GecikmisCikis);
        }

        foreach (var x in ayKaynaklari.Values)
        {
            x.Giris = PatronHesapHesabi.Yuvarla(x.Giris);
            x.Cikis = PatronHesapHesabi.Yuvarla(x.Cikis);
        }

        // Converted tallies are rounded in both currencies before DovizliTlNotu formats them.
        foreach (var x in cevrilen.Values)
        {
            x.Doviz = PatronHesapHesabi.Yuvarla(x.Doviz);
            x.Tl = PatronHesapHesabi.Yuvarla(x.Tl);
        }

        // Ay kırılımında kovalar ay kovalarıdır; gün kırılımında ay kovaları ayrıca kurulur.
        var ayliklar = kirilimKodu == "ay";
        // In month mode the main buckets are month buckets; in day mode a second month-level
        // bucket list is built from the same axis.
        var kovalar = Kovalar(eksen, gun, bitir, ayliklar, acilisBakiyesi);
        // In month mode the same list instance is returned for both properties.
        var ayKovalar = ayliklar ? kovalar : Kovalar(eksen, gun, bitir, true, acilisBakiyesi);
        // Vade sırası; aynı günde büyük tutar önce.
        var sirali = kalemler
            .OrderBy(k => k.Vade)
            .ThenByDescending(k => k.Tutar)
            .ToList();
        // DovizYuvarla returns rounded copies, leaving the accumulators untouched.
        var dovizliToplamiSirali = dovizliToplam.Values.Select(DovizYuvarla).ToList();
        var cevrilenSirali = cevrilen.Values.ToList();
        var notlar = new List<string>();
        // Notes are appended in a fixed order: estimate, out-of-scope, filter, card, unconverted
        // currency, converted currency.
        if (!eslemeKullaniliyor)
        {
            notlar.Add(TahminiNotu);
        }
        if (krediVar)
        {
            notlar.Add(KrediKapsamDisiNotu);
        }
        if (suzgecVar)
        {
            notlar.Add(SuzgecAcilisNotu);
        }
        if (kartVar)
        {
            notlar.Add(kartOdemeNotu ?? KartOdemeNotu);
        }

        // Returns null when no unconverted instalment has any count, so no empty note is added.
        var dovizliNotu = DovizliKrediNotu(dovizliToplamiSirali);
        if (dovizliNotu != null)
        {
            notlar.Add(dovizliNotu);
        }
        // The rate date, when present, is shown in the converted note.
        var dovizliTlNotu = DovizliTlNotu(cevrilenSirali, dovizKuru?.Tarih);
        if (dovizliTlNotu != null)
        {
            notlar.Add(dovizliTlNotu);
        }

        // Label passed to both fill-rate measurements.
        var takipEden = "Vadeli belgelerin";
        // DovizliTlCevrildi is true whenever conversion is on and a rate was given, even if no
        // instalment was converted. With kalemSiniri 1000 and 1500 listed rows, only the first
        // 1000 in sorted order are returned and KalemlerKirpildi is true.
        return new PatronNakitAkisDto
        {
            Firma = firmaKod,
            Baslangic = PatronTarihAraligi.GunAnahtari(basla),
            Bitis = PatronTarihAraligi.GunAnahtari(bitir),
            Bugun = gun,
            Kirilim = kirilimKodu,
            Giris = giris,
            Cikis = cikis,
            Kovalar = kovalar,
            AyKovalari = ayKovalar,
            Kaynaklar = new List<PatronNakitKaynakDto>(
                kaynaklar.Values.OrderByDescending(k => k.Giris + k.Cikis)),
            // Sınır aşılınca liste kırpılır; toplamlar tüm satırları kapsar.
            Kalemler = kalemSiniri > 0 && sirali.Count > kalemSiniri ? sirali.Take(kalemSiniri).ToList() : sirali,
            KalemlerKirpildi = kalemSiniri > 0 && sirali.Count > kalemSiniri,
            AcilisBakiyesi = acilisBakiyesi,
            EslemeKullaniliyor = eslemeKullaniliyor,
            KrediTaksitleriKapsamDisi = krediVar,
            DovizliKrediTaksitleri = dovizliToplamiSirali,
            ProjeKod = projeSuzgeci,
            MerkezKod = merkezSuzgeci,
            Doluluk = new[]
            {
                PatronDoluluk.Olc("proje", "Proje kodu", projeDolu, bolumluSatir, takipEden),
                PatronDoluluk.Olc("merkez", "Sorumluluk merkezi kodu", merkezDolu, bolumluSatir, takipEden),
            },
            Notlar = notlar,
            AyKaynaklari = ayKaynaklari.Values
                .OrderBy(x => x.Ay, StringComparer.Ordinal)
                .ThenBy(x => x.Kaynak, StringComparer.Ordinal)
                .ToList(),
            Mevcutlar = mevcutlar,
            DovizliTlCevrildi = dovizliTlCevir && dovizKuru != null,
            DovizKuruTarihi = dovizliTlCevir ? dovizKuru?.Tarih : null,
            CevrilenDovizler = cevrilenSirali,
        };
    }

    /// <summary>
    /// TL'ye çevrilmeyen dövizli kredi taksitlerinin toplamlara katılmadığını, dövizleriyle ve
    /// sınıflarıyla söyleyen not; böyle taksit yoksa null.
    /// </summary>
    public static string? DovizliKrediNotu(IReadOnlyList<PatronNakitDovizToplamiDto> dovizliler)
    {
        // Builds "label amount (n taksit), …" from currencies whose selected count is above zero,
        // or null when there are none.
        string? Bolum(string etiket, Func<PatronNakitDovizToplamiDto, (decimal Tutar, int Adet)> sec)
        {
            var parcalar = dovizliler
                .Select(x => (Cins: x.DovizCinsi, Deger: sec(x)))
                .Where(t => t.Deger.Adet > 0)
                .ToList();
            return parcalar.Count == 0
                ? null
                : etiket + " " + string.Join(", ", parcalar.Select(t =>
                    $"{PatronKrediHesabi.TutarMetni(t.Deger.Tutar, t.Cins)} ({t.Deger.Adet} taksit)"));
        }

        // Four sections in a fixed order; OfType<string> drops the null ones, so empty sections
        // vanish from the text.
        var bolumler = new[]
        {
            Bolum("ödenecek", x => (x.Toplam, x.Adet)),
            Bolum("vadesi geçmiş", x => (x.Gecikmis.Tutar, x.Gecikmis.Adet)),
            Bolum("pencere sonrası", x => (x.Sonra.Tutar, x.Sonra.Adet)),
            Bolum("pencereden eski", x => (x.EskiKapatilmamis.Tutar, x.EskiKapatilmamis.Adet)),
        }.OfType<string>().ToList();

        // Sections are joined with semicolons, and the note ends with a full stop.
        return bolumler.Count == 0
            ? null
            : "Dövizli kredi taksitleri TL takvimine ve toplamlarına katılmadı (tutarlar sözleşmenin dövizinde, kura çevrilmez): " +
              string.Join("; ", bolumler) + ".";
    }

    /// <summary>
    /// Builds a new DTO with rounded amounts and unchanged counts.
    /// </summary>
    private static PatronNakitDovizToplamiDto DovizYuvarla(PatronNakitDovizToplamiDto x)
    {
        return new PatronNakitDovizToplamiDto
        {
            DovizCinsi = x.DovizCinsi,
            Toplam = PatronHesapHesabi.Yuvarla(x.Toplam),
            Adet = x.Adet,
            Gecikmis = new PatronTutarAdetDto { Tutar = PatronHesapHesabi.Yuvarla(x.Gecikmis.Tutar), Adet = x.Gecikmis.Adet },
            EskiKapatilmamis = new PatronTutarAdetDto { Tutar = PatronHesapHesabi.Yuvarla(x.EskiKapatilmamis.Tutar), Adet = x.EskiKapatilmamis.Adet },
            Sonra = new PatronTutarAdetDto { Tutar = PatronHesapHesabi.Yuvarla(x.Sonra.Tutar), Adet = x.Sonra.Adet },
        };
    }

    /// <summary>
    /// Adds one row's amount to a total and counts it.
    /// </summary>
    private static void Ekle(PatronTutarAdetDto hedef, decimal tutar)
    {
        hedef.Tutar += tutar;
        hedef.Adet++;
    }

    /// <summary>
    /// Rounds the four amount fields of one direction; counts stay as accumulated.
    /// </summary>
    private static void Yuvarla(PatronNakitYonuDto yon)
    {
        yon.Toplam = PatronHesapHesabi.Yuvarla(yon.Toplam);
        yon.Gecikmis.Tutar = PatronHesapHesabi.Yuvarla(yon.Gecikmis.Tutar);
        yon.EskiKapatilmamis.Tutar = PatronHesapHesabi.Yuvarla(yon.EskiKapatilmamis.Tutar);
        yon.Sonra.Tutar = PatronHesapHesabi.Yuvarla(yon.Sonra.Tutar);
    }

    /// <summary>
    /// Kurla TL'ye çevrilip toplamlara katılan dövizli kredi taksitlerini anlatan not; çevrilen yoksa null.
    /// </summary>
    public static string? DovizliTlNotu(
        IReadOnlyList<PatronNakitCevrilenDovizDto> cevrilen,
        DateTime? kurTarihi)
    {
        // Only currencies with at least one converted instalment are shown, in currency-code
        // order.
        var gorunen = cevrilen.Where(x => x.Adet > 0).OrderBy(x => x.DovizCinsi).ToList();
        if (gorunen.Count == 0) return null;
        // With a rate date, the text shows it as day.month.year next to the side label; without
        // one, only the side label.
        var tarih = kurTarihi.HasValue ? $"{kurTarihi.Value:dd.MM.yyyy}, satış" : "satış";
        return "Dövizli kredi taksitleri TCMB kuruyla (" + tarih + ") TL'ye çevrilip toplamlara katıldı: " +
               string.Join(", ", gorunen.Select(x =>
                   PatronKrediHesabi.TutarMetni(x.Doviz, x.DovizCinsi) + " → " + PatronKrediHesabi.TutarMetni(x.Tl, null))) + ".";
    }

    /// <summary>
    /// Kovalar: [gecmis] [pencerenin ay ya da gün kovaları] [sonra]. Açılış bakiyesi varsa pencere
    /// kovalarında yürüyen toplam tutulur.
    /// </summary>
    private static List<PatronNakitKovasiDto> Kovalar(
        List<(DateTime Tarih, decimal Tutar, bool Giris, string Sinif)> eksen,
        DateTime gun,
        DateTime son,
        bool aylik,
        decimal? acilis)
    {
        // liste keeps the bucket order, and sozluk gives lookup by key; Kat ignores a key it has
        // already added.
        var liste = new List<PatronNakitKovasiDto>();
        var sozluk = new Dictionary<string, PatronNakitKovasiDto>(StringComparer.Ordinal);
        void Kat(string anahtar, bool ileri)
        {
            if (sozluk.ContainsKey(anahtar)) return;
            var k = new PatronNakitKovasiDto { Anahtar = anahtar, IleriToplamaDahil = ileri };
            sozluk[anahtar] = k;
            liste.Add(k);
        }

        // Order is always: past bucket, window buckets, after bucket.
        Kat(GecmisKovasi, false);
        if (aylik)
        {
            // Month keys run from today's month to the end date's month inclusive; for example, a
            // window from mid-month to two months later gives three month buckets.
            for (var ay = new DateTime(gun.Year, gun.Month, 1); ay <= new DateTime(son.Year, son.Month, 1); ay = ay.AddMonths(1))
                Kat(PatronTarihAraligi.AyAnahtari(ay), true);
        }
        else
        {
            // Day keys run from today to the end date, both inclusive, so ileriGun 0 gives one
            // bucket for today.
            for (var d = gun; d <= son; d = d.AddDays(1))
                Kat(PatronTarihAraligi.GunAnahtari(d), true);
        }

        Kat(SonraKovasi, false);

        // gecmis and sonra rows go to the edge buckets; ileri rows go to the day or month bucket
        // of their due date.
        foreach (var (tarih, tutar, giris, sinif) in eksen)
        {
            string anahtar = sinif switch
            {
                SinifGecmis => GecmisKovasi,
                SinifSonra => SonraKovasi,
                _ => aylik ? PatronTarihAraligi.AyAnahtari(tarih) : PatronTarihAraligi.GunAnahtari(tarih),
            };
            // Rows whose key has no bucket are skipped rather than creating one.
            if (!sozluk.TryGetValue(anahtar, out var k)) continue;
            if (giris) { k.Giris += tutar; k.GirisAdet++; }
            else { k.Cikis += tutar; k.CikisAdet++; }
        }

        // Without an opening balance, no bucket gets a running total.
        decimal? yurus = acilis;
        foreach (var k in liste)
        {
            k.Giris = PatronHesapHesabi.Yuvarla(k.Giris);
            k.Cikis = PatronHesapHesabi.Yuvarla(k.Cikis);
            k.Net = PatronHesapHesabi.Yuvarla(k.Giris - k.Cikis);
            // Edge buckets are left out of the running total. Example: opening 1000 with window
            // nets of +200 and −500 gives 1200 then 700.
            if (k.IleriToplamaDahil && yurus != null)
            {
                yurus = PatronHesapHesabi.Yuvarla(yurus.Value + k.Net);
                k.Kumulatif = yurus;
            }
        }

        return liste;
    }

    /// <summary>
    /// Bir grup içi akışın dört kalemi: tahsilat, ödeme, vadesi geçmiş ve pencereden eski.
    /// </summary>
    private static IEnumerable<PatronGrupIciKalemiDto> BacakKalemleri(string on, string ad, PatronNakitAkisDto d) =>
    [
        PatronGrupIci.Kalem(on + "_tahsilat", "Grup içi " + ad + " tahsilatı", d.Giris.Toplam, d.Giris.Adet),
        PatronGrupIci.Kalem(on + "_odeme", "Grup içi " + ad + " ödemesi", d.Cikis.Toplam, d.Cikis.Adet),
        PatronGrupIci.Kalem(on + "_gecmis", "Grup içi " + ad + ", vadesi geçmiş",
            d.Giris.Gecikmis.Tutar + d.Cikis.Gecikmis.Tutar, d.Giris.Gecikmis.Adet + d.Cikis.Gecikmis.Adet),
        PatronGrupIci.Kalem(on + "_eski", "Grup içi " + ad + ", pencereden eski",
            d.Giris.EskiKapatilmamis.Tutar + d.Cikis.EskiKapatilmamis.Tutar, d.Giris.EskiKapatilmamis.Adet + d.Cikis.EskiKapatilmamis.Adet),
    ];
}
