/*
 * Turns the per-card result DTOs of the owner panel into flat PatronPanelOzetDto summaries. Each
 * card builder starts from Temel with status "hazir" and returns early with "veri_yok" and an
 * explanatory sentence when its input is empty. Otherwise it fills metrics, a short chart series
 * and a description. Most metrics go through Metrik, which rounds the amount and, only when
 * konsolide is true, adds one value per firm by applying the same selector lambda to that firm's
 * DTO. Descriptions are built from optional fragments with Birlestir or string.Join, so missing
 * fragments drop out. MasrafBuAy and ProjeMaliyetFinans first call Masraf and Proje and then
 * overwrite parts of the result, and NakitAkis finishes through BuAyKarti and/or NakitKartiSonu.
 */
using System.Globalization;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Patron panelindeki kartların düz özet nesnesi (PatronPanelOzetDto) olarak üretildiği yer.
/// Her kart kendi etiketli sayılarını verir; konsolidede her metrik firma bazındaki değerleri de taşır.
/// </summary>
public static class PatronOzet
{
    /// <summary>
    /// Card status values: Temel sets "hazir", empty inputs switch to "veri_yok", and Hata builds a
    /// "hata" card; MasrafBuAy and ProjeMaliyetFinans compare against Hazir to skip their overrides
    /// on cards that are not ready.
    /// </summary>
    public const string Hazir = "hazir";
    public const string VeriYok = "veri_yok";
    public const string Hatali = "hata";

    /// <summary>
    /// Card type keys written to Tur; TurCekSenet also serves as the cheque card's key and as one
    /// of the cash-flow source keys in BuAyKarti and NakitKaynakAdi.
    /// </summary>
    public const string TurHesap = "hesap";
    public const string TurCekSenet = "cek_senet";
    public const string TurKredi = "kredi_sozlesmeleri";
    public const string TurCari = "cari";
    public const string TurMasraf = "masraf";
    public const string TurProje = "proje";
    public const string TurStok = "stok";
    public const string TurNakitAkis = "nakit_akis";

    /// <summary>
    /// Default titles; BaslikNakitAkis is used only when the options give no non-blank KartBasligi.
    /// </summary>
    public const string BaslikMasraf = "Masraf Kartları";
    public const string BaslikProje = "Proje Kârlılığı";
    public const string BaslikStok = "Stok Değeri ve Satış";
    public const string BaslikNakitAkis = "Yapılacak Tahsilat / Ödeme";

    public const int KartSeriNoktaSayisi = 6;
    /// <summary>
    /// Cap on chart points: the last six entries for account, expense and stock cards, the first
    /// six non-"sonra" months for loans, and the six largest projects in ProjeMaliyetFinans.
    /// </summary>
    public const int KartSeriAySayisi = 6;

    /// <summary>
    /// Son kayıt tarihi, kartın hesaplarındaki son hareketten bu kadar günden daha ilerideyse
    /// açıklamaya hesapların son kayıt tarihi de yazılır.
    /// </summary>
    public const int PanelBayatlikGunu = 31;

    /// <summary>
    /// Kart açıklamasında en fazla kaç not yan yana basılır. Aşan notlar "(+N not; ayrıntı panelde)"
    /// diye sayılır.
    /// </summary>
    public const int KartNotSayisi = 2;

    /// <summary>
    /// Put first in the commercial description when YalnizSozlesmeler finds that every account of
    /// the "kredi" panel is a loan-contract card.
    /// </summary>
    internal const string YalnizSozlesmeNotu =
        "Kredi Taksitleri kartıyla aynı borç; iki kart toplanmaz.";

    /// <summary>
    /// Count units shown next to a metric's Adet; Metrik drops the unit whenever the count is null,
    /// so a unit passed with a null count has no effect.
    /// </summary>
    private const string AdetHesap = "hesap";
    private const string AdetKart = "kart";
    private const string AdetEvrak = "evrak";
    private const string AdetSozlesme = "sözleşme";
    private const string AdetTaksit = "taksit";
    private const string AdetCari = "cari";
    private const string AdetKalem = "kalem";
    private const string AdetBelge = "belge";

    /// <summary>
    /// Turkish culture used for every date, number and month name below, so 1234.5 formatted "N2"
    /// becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Hesap paneli kartı: bakiye, dövizli karşılık ve aylık net hareket.</summary>
    public static PatronPanelOzetDto HesapPaneli(
        PatronHesapKodlari.Panel panel,
        PatronHesapPaneliDto d,
        IReadOnlyList<PatronFirmaSonucu<PatronHesapPaneliDto>> firmalar,
        bool konsolide,
        int akisAySayisi)
    {
        // Varlıkta eksi bakiye olumsuz, borçta eksi bakiye uyarıdır.
        var varlik = d.Yon == "varlik";

        // Zero counts as "normal"; for example a total of -200 yields "olumsuz" when varlik is
        // true and "uyari" otherwise.
        string? BakiyeVurgusu(decimal t) => t >= 0 ? "normal" : varlik ? "olumsuz" : "uyari";

        // Kaynak "ticari" switches the empty-card text, the count unit (cards instead of accounts)
        // and the description builder to their commercial variants.
        var ticari = d.Kaynak == "ticari";
        var ozet = Temel(panel.Anahtar, panel.Baslik, TurHesap, d.FirmaHatalari);
        ozet.Yon = varlik ? "varlik" : "borc";

        // The card is empty only when it has no accounts and no foreign-currency TL equivalent, so
        // foreign cards alone still produce metrics; the commercial empty text also counts foreign
        // cards left out of the TL total.
        if (d.Hesaplar.Count == 0 && d.DovizliTl == null)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = ticari
                ? TicariVeriYok(panel.Anahtar, akisAySayisi)
                  + (d.DovizliHesaplar.Count > 0 ? $" {d.DovizliHesaplar.Count} dövizli kart TL toplamına katılmadı." : "")
                : $"Muhasebede {string.Join(", ", panel.Onekler)} hesaplarında bakiye ya da son {akisAySayisi} ayda hareket yok.";
            return ozet;
        }

        // This month's figure is the Net of the last Akis entry, or 0 with no history; the
        // per-firm selector repeats the same expression so firm values are computed the same way.
        var bu = d.Akis.Count > 0 ? d.Akis[^1].Net : 0m;
        var dt = d.DovizliTl;
        var metrikler = new List<PatronMetrikDto>
        {
            Metrik(
                "bakiye",
                (varlik ? "Bakiye" : "Kalan borç") + (dt == null ? "" : " (TL)"),
                d.Toplam,
                d.Hesaplar.Count,
                ticari ? AdetKart : AdetHesap,
                vurgu: BakiyeVurgusu(d.Toplam),
                d => d.Toplam, firmalar, konsolide),
        };

        // With a foreign-currency equivalent, the balance label gets " (TL)" and two metrics
        // follow: the foreign total and a combined one, e.g. 10,000 plus 2,500 gives "Toplam ≈"
        // 12,500, coloured by the balance sign rule.
        if (dt != null)
        {
            metrikler.Add(Metrik(
                "dovizli",
                "Dövizli ≈",
                dt.Toplam,
                dt.KartSayisi,
                AdetKart,
                vurgu: "normal",
                d => d.DovizliTl?.Toplam ?? 0m,
                firmalar, konsolide));
            metrikler.Add(Metrik("toplam", "Toplam ≈", d.Toplam + dt.Toplam, null, null, vurgu: BakiyeVurgusu(d.Toplam + dt.Toplam),
                t => t.Toplam + (t.DovizliTl?.Toplam ?? 0m), firmalar, konsolide));
        }

        // Zero is "normal"; otherwise "olumlu" when the sign agrees with the card direction. On a
        // debt card a change of -500 gives false == false, so "olumlu" because the debt fell,
        // while +500 there gives "olumsuz".
        metrikler.Add(Metrik("bu_ay", varlik ? "Bu ay net" : "Bu ay değişim", bu, null, null,
            vurgu: bu == 0 ? "normal" : bu > 0 == varlik ? "olumlu" : "olumsuz",
            t => t.Akis.Count > 0 ? t.Akis[^1].Net : 0m,
            firmalar, konsolide));

        ozet.Metrikler = metrikler;
        ozet.SeriBasligi = varlik ? "Aylık net hareket" : "Aylık borç değişimi";
        ozet.SeriTuru = "tek";
        // Keeps only the final entries of Akis, at most KartSeriAySayisi of them, as single-value
        // points.
        ozet.Seri = d.Akis.TakeLast(KartSeriAySayisi).Select(a => new PatronSeriNoktasiDto { Etiket = a.Ay, Deger = a.Net }).ToList();

        // Commercial cards get their own description; the voucher-date text below applies only to
        // other sources.
        if (ticari)
        {
            ozet.Aciklama = TicariAciklama(d, konsolide);
            return ozet;
        }

        // Uses MuhasebeSonFisTarihi and adds a staleness sentence when the latest movement among
        // these accounts is more than PanelBayatlikGunu days older, e.g. 20.05 against 10.04 is 40
        // days, so the movement date is added. Without a voucher date the description stays null.
        ozet.Aciklama = d.MuhasebeSonFisTarihi is { } son
            ? (konsolide
                  ? $"Muhasebe kayıtları en geç {son.ToString("dd.MM.yyyy", Tr)} tarihine kadar (en eski firma)."
                  : $"Muhasebe kayıtları {son.ToString("dd.MM.yyyy", Tr)} tarihine kadar.")
              + (d.Hesaplar.Max(h => h.SonHareketTarihi) is { } hha
                 && (son.Date - hha.Date).TotalDays > PanelBayatlikGunu
                    ? $" Bu hesaplara son kayıt {hha.ToString("dd.MM.yyyy", Tr)} tarihli."
                    : "")
            : null;
        return ozet;
    }

    /// <summary>Ticari kaynakta "veri yok" cümlesi, kartın anahtarına göre.</summary>
    private static string TicariVeriYok(string anahtar, int akisAySayisi) =>
        anahtar switch
        {
            "kasa" => $"Ticari kayıtlarda bakiyesi ya da son {akisAySayisi} ayda hareketi olan nakit kasa kartı yok.",
            "banka" => $"Banka kartlarının mevduat hesabında bakiye ya da son {akisAySayisi} ayda hareket yok.",
            "kredi" => "Süren kredi sözleşmesi, kredi hesabı olarak tanımlı banka kartı ya da kredi carisi yok.",
            "kredi_karti" => $"Ticari kayıtlarda bakiyesi ya da son {akisAySayisi} ayda hareketi olan firma kredi kartı yok.",
            _ => $"Ticari kayıtlarda bakiyesi ya da son {akisAySayisi} ayda hareketi olan kart yok.",
        };

    /// <summary>Üreticinin notları, dövizli kur cümlesi ve kartın son kayıt tarihi.</summary>
    private static string? TicariAciklama(PatronHesapPaneliDto d, bool konsolide)
    {
        // Fragments are added in a fixed order and joined by spaces; with five producer notes only
        // two are printed, followed by "(+3 not; ayrıntı panelde)". The method returns null
        // instead of an empty string when nothing applies.
        var b = new List<string>();

        if (YalnizSozlesmeler(d))
        {
            b.Add(YalnizSozlesmeNotu);
        }

        b.AddRange(d.Notlar.Take(KartNotSayisi));
        if (d.Notlar.Count > KartNotSayisi)
        {
            b.Add($"(+{d.Notlar.Count - KartNotSayisi} not; ayrıntı panelde)");
        }

        if (d.DovizliTl is { } dt)
        {
            b.Add(KurCumlesi(dt));
        }

        if (d.SonKayitTarihi is { } son)
        {
            // Same staleness test as the accounting text: the movement date is appended only when
            // it lies more than PanelBayatlikGunu days before SonKayitTarihi; in consolidation the
            // date is tagged as the oldest firm's.
            var ss = son.ToString("dd.MM.yyyy", Tr) + (konsolide ? " (en eski firma)" : "");
            b.Add(d.Hesaplar.Max(h => h.SonHareketTarihi) is { } hha
                  && (son.Date - hha.Date).TotalDays > PanelBayatlikGunu
                ? $"Son kayıt: {ss}; bu kartlarda {hha.ToString("dd.MM.yyyy", Tr)}."
                : $"Son kayıt: {ss}.");
        }

        return b.Count > 0 ? string.Join(" ", b) : null;
    }

    /// <summary>Dövizli kartların TL'ye çevrim kuru cümlesi.</summary>
    internal static string KurCumlesi(PatronDovizliTlDto d) =>
        $"Dövizli: TCMB {d.KurTarihi.ToString("dd.MM.yyyy", Tr)} {(d.KurTuru == "dalreza" ? "alış" : "satış")} kuru.";

    /// <summary>Kredi panelindeki bütün hesaplar kredi sözleşmesi kartıysa true.</summary>
    private static bool YalnizSozlesmeler(PatronHesapPaneliDto d) =>
        d.Anahtar == "kredi"
        && d.Hesaplar.Count > 0
        && d.Hesaplar.All(h => h.KartTuru == "kredi_sozlesmesi");

    /// <summary>Çek / Senet.</summary>
    public static PatronPanelOzetDto CekSenet(PatronCekSenetDto d, IReadOnlyList<PatronFirmaSonucu<PatronCekSenetDto>> firmalar, bool konsolide)
    {
        // The cheque card uses its type key as its card key, with a fixed title.
        var ozet = Temel(TurCekSenet, "Çek / Senet", TurCekSenet, d.FirmaHatalari);
        var not = GrupIciNotu(d.GrupIciElenen);

        // Empty only when all four groups and both groups of old unclosed documents are zero; a
        // card whose only documents are older than the window stays "hazir" and shows just their
        // note.
        var bosMu = d.Tahsil.Adet == 0 && d.Odeme.Adet == 0 && d.Sorunlu.Adet == 0 && d.CiroRiski.Adet == 0
                    && d.Tahsil.EskiKapatilmamis.Adet == 0 && d.Odeme.EskiKapatilmamis.Adet == 0;
        if (bosMu)
        {
            ozet.Durum = VeriYok;
            // If every item was eliminated as intra-group, that sentence replaces the plain "no
            // open cheque" text; otherwise the plain text is followed by the intra-group note, if
            // any.
            ozet.Aciklama = GrupIciVeriYok(d.GrupIciElenen)
                            ?? Birlestir("Açık çek ya da senet yok.", not);
            return ozet;
        }

        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("tahsil", "Tahsil edilecek", d.Tahsil.Toplam, d.Tahsil.Adet, AdetEvrak, vurgu: "olumlu",
                t => t.Tahsil.Toplam, firmalar, konsolide),
            Metrik("odeme", "Ödenecek", d.Odeme.Toplam, d.Odeme.Adet, AdetEvrak, vurgu: "normal",
                t => t.Odeme.Toplam, firmalar, konsolide),
        };
        // Overdue and problem groups appear only when they hold at least one document, so the list
        // has two to five metrics.
        if (d.Tahsil.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("tahsil_gecikmis", "Vadesi geçmiş, tahsil edilmemiş", d.Tahsil.Gecikmis.Tutar,
                d.Tahsil.Gecikmis.Adet, AdetEvrak, vurgu: "uyari", t => t.Tahsil.Gecikmis.Tutar, firmalar, konsolide));
        }

        if (d.Odeme.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("odeme_gecikmis", "Vadesi geçmiş, ödendi işaretlenmemiş", d.Odeme.Gecikmis.Tutar,
                d.Odeme.Gecikmis.Adet, AdetEvrak, vurgu: "uyari", t => t.Odeme.Gecikmis.Tutar, firmalar, konsolide));
        }

        if (d.Sorunlu.Adet > 0)
        {
            metrikler.Add(Metrik("sorunlu", "Karşılıksız / icrada", d.Sorunlu.Tutar, d.Sorunlu.Adet, AdetEvrak,
                vurgu: "olumsuz", t => t.Sorunlu.Tutar, firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;

        // Payment buckets are looked up by month key; ToDictionary throws if two payment buckets
        // share a month, and a month with no payment bucket gets 0 as its second value.
        var odemeler = d.Odeme.Kovalar.ToDictionary(k => k.Ay, k => k.Tutar, StringComparer.Ordinal);
        ozet.SeriBasligi = "Vade takvimi";
        ozet.SeriTuru = "cift_yonlu";
        // Points follow the collection buckets, skipping "gecmis" and "sonra", so a month present
        // only among payment buckets is not drawn.
        ozet.Seri = d.Tahsil.Kovalar
            .Where(k => k.Ay is not ("gecmis" or "sonra"))
            .Select(k => new PatronSeriNoktasiDto
            {
                Etiket = k.Ay,
                Deger = k.Tutar,
                IkinciDeger = odemeler.GetValueOrDefault(k.Ay),
            }).ToList();

        // Pencereden eski açık evrak toplamlara katılmaz; açıklamada sayılır.
        var eskiSayisi = d.Tahsil.EskiKapatilmamis.Adet + d.Odeme.EskiKapatilmamis.Adet;
        // Old open documents of both directions are counted together, e.g. 3 collections and 1
        // payment give "4 evrak", using GecikmisPencereGun in the wording; the intra-group note
        // follows.
        ozet.Aciklama = Birlestir(eskiSayisi > 0
            ? $"Vadesi {d.GecikmisPencereGun} günden önce geçmiş {eskiSayisi} evrak Mikro'da hâlâ açık; toplamlara katılmadı."
            : null, not);
        return ozet;
    }

    /// <summary>Kredi Taksitleri. "Bu ay taksit", takvimin "sonra" olmayan ilk ayıdır.</summary>
    public static PatronPanelOzetDto Kredi(PatronKrediSozlesmeleriDto d, IReadOnlyList<PatronFirmaSonucu<PatronKrediSozlesmeleriDto>> firmalar, bool konsolide)
    {
        // VadesiBitmisOzeti supplies the count and amount of expired contracts whose balance is
        // still open; the note built from them ends both the empty-card text and the note list.
        var ozet = Temel(TurKredi, "Kredi Taksitleri", TurKredi, d.FirmaHatalari);
        var (vadesiBitmis, vadesiBitmisTL) = PatronKrediHesabi.VadesiBitmisOzeti(d);
        var vadesiBitmisNotu = vadesiBitmis > 0
            ? $"Vadesi bitmiş {vadesiBitmis} sözleşmenin Mikro'daki bakiyesi ({vadesiBitmisTL}) kapanmamış; toplama katılmadı."
            : null;

        // With no active contract the card is empty even if expired contracts exist; their note is
        // appended to the fixed sentence.
        if (d.AktifSozlesme == 0)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = "Mikro'da süren kredi sözleşmesi yok. Banka kredisi bakiyesi 'Banka Kredileri' kartında görünür."
                            + (vadesiBitmisNotu == null ? "" : " " + vadesiBitmisNotu);
            return ozet;
        }

        // Dövizli toplamlar ayrı; ne birbirine ne de TL kartının "Kalan ana para"sına katılır.
        var dovizli = d.DovizliToplamlar.Where(x => x.Adet > 0).ToList();
        // Only currencies with at least one contract are kept; their total count is subtracted
        // from the active count and triggers the " (TL)" suffix on the TL metrics.
        var dovizliSozlesme = dovizli.Sum(x => x.Adet);
        var tlEk = dovizliSozlesme > 0 ? " (TL)" : "";

        var taksit = kes(d);
        // The TL contract count is AktifSozlesme minus foreign contracts, clamped at zero, e.g. 5
        // active with 2 foreign gives 3. "Bu ay taksit" is planned plus estimated amount of the
        // month chosen by kes; if kes finds none the amount is 0 and the count null, so no unit is
        // shown.
        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("kalan", "Kalan ana para" + tlEk, d.KalanAnapara, Math.Max(0, d.AktifSozlesme - dovizliSozlesme), AdetSozlesme,
                vurgu: "normal", t => t.KalanAnapara, firmalar, konsolide),
            Metrik("bu_ay", "Bu ay taksit" + tlEk, (taksit?.Planlanan ?? 0m) + (taksit?.Tahmini ?? 0m), taksit?.Adet, AdetTaksit,
                vurgu: "normal",
                t => (kes(t)?.Planlanan ?? 0m) + (kes(t)?.Tahmini ?? 0m), firmalar, konsolide),
        };
        if (d.KayitsizGecmisTaksit.Adet > 0)
        {
            metrikler.Add(Metrik("kayitsiz", "Ödeme kaydı olmayan geçmiş taksit" + tlEk, d.KayitsizGecmisTaksit.Tutar,
                d.KayitsizGecmisTaksit.Adet, AdetTaksit,
                vurgu: "uyari", t => t.KayitsizGecmisTaksit.Tutar, firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;
        ozet.SeriBasligi = "Taksit takvimi";
        ozet.SeriTuru = "yigin";
        // Stacked chart: planned amount as the first value and estimated as the second, for the
        // first KartSeriAySayisi months that are not "sonra".
        ozet.Seri = d.Takvim.Where(t => t.Ay != "sonra").Take(KartSeriAySayisi)
            .Select(t => new PatronSeriNoktasiDto { Etiket = t.Ay, Deger = t.Planlanan, IkinciDeger = t.Tahmini })
            .ToList();

        var notlar = new List<string>();
        // Notes come in a fixed order: remaining foreign principal per currency, foreign
        // unrecorded past instalments, incomplete plans, contracts whose account balance is zero
        // or negative, then the expired-contract note; with none the description stays null.
        if (dovizliSozlesme > 0)
        {
            notlar.Add(
                $"{dovizliSozlesme} dövizli sözleşme TL toplamlarına katılmadı; kalan ana para: "
                + string.Join(", ", dovizli.Select(x => PatronKrediHesabi.TutarMetni(x.Kalan, x.DovizCinsi))) + ".");
        }

        // Unlike dovizli, this filter scans all foreign totals, so a currency whose Adet is 0 but
        // which has unrecorded past instalments is still listed.
        var kayitsizDoviz = d.DovizliToplamlar.Where(x => x.KayitsizGecmisTaksit.Adet > 0).ToList();
        if (kayitsizDoviz.Count > 0)
        {
            notlar.Add(
                $"Dövizli sözleşmelerde ödeme kaydı olmayan {kayitsizDoviz.Sum(x => x.KayitsizGecmisTaksit.Adet)} geçmiş taksit: "
                + string.Join(", ", kayitsizDoviz.Select(x => PatronKrediHesabi.TutarMetni(x.KayitsizGecmisTaksit.Tutar, x.DovizCinsi))) + ".");
        }

        if (d.PlaniEksikSozlesme > 0)
        {
            notlar.Add($"{d.PlaniEksikSozlesme} sözleşmenin taksit planı Mikro'da eksik; eksik taksitler tahminidir.");
        }

        if (d.HesabiTutmayanSozlesme > 0)
        {
            notlar.Add($"{d.HesabiTutmayanSozlesme} sözleşmenin hesap bakiyesi Mikro'da sıfır ya da eksi; taksitleri takvimde, kalan ana paraya katılmadı.");
        }

        if (vadesiBitmisNotu != null)
        {
            notlar.Add(vadesiBitmisNotu);
        }

        if (notlar.Count > 0)
        {
            ozet.Aciklama = string.Join(" ", notlar);
        }

        return ozet;
    }

    /// <summary>Cari Hesaplar. Ortaklar ayrı satırdadır.</summary>
    public static PatronPanelOzetDto Cari(PatronCariDto d, IReadOnlyList<PatronFirmaSonucu<PatronCariDto>> firmalar, bool konsolide)
    {
        var ozet = Temel(TurCari, "Cari Hesaplar", TurCari, d.FirmaHatalari);
        var not = GrupIciNotu(d.GrupIciElenen);

        // Partner accounts count only when the partner block exists and has at least one debtor or
        // creditor; otherwise they are ignored entirely.
        var ortak = d.Ortaklar is { } o && o.BorcluSayisi + o.AlacakliSayisi > 0 ? o : null;

        // Empty only when there are no debtors, no creditors and no partner accounts.
        if (d.BorcluSayisi == 0 && d.AlacakliSayisi == 0 && ortak == null)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = GrupIciVeriYok(d.GrupIciElenen)
                            ?? Birlestir("Bakiyesi olan cari hesap yok.", not);
            return ozet;
        }

        // Net = alacak − borç.
        var net = d.Alacagimiz - d.Borcumuz;
        // Receivables are counted by debtor accounts and payables by creditor accounts. Net is
        // rounded here for the card, while per-firm nets are rounded inside Metrik; e.g. 12,000
        // receivable and 15,000 payable give -3,000 "olumsuz".
        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("alacagimiz", "Alacağımız", d.Alacagimiz, d.BorcluSayisi, AdetCari, vurgu: "olumlu",
                t => t.Alacagimiz, firmalar, konsolide),
            Metrik("borcumuz", "Borcumuz", d.Borcumuz, d.AlacakliSayisi, AdetCari, vurgu: "normal",
                t => t.Borcumuz, firmalar, konsolide),
            Metrik("net", "Net", PatronHesapHesabi.Yuvarla(net), null, null, vurgu: net >= 0 ? "olumlu" : "olumsuz",
                t => t.Alacagimiz - t.Borcumuz, firmalar, konsolide),
        };

        if (ortak != null)
        {
            // Partner line shows partner receivable minus payable with both counts summed; firms
            // without partner data contribute 0.
            metrikler.Add(Metrik("ortaklar", "Ortaklar (net)", ortak.Alacagimiz - ortak.Borcumuz, ortak.BorcluSayisi + ortak.AlacakliSayisi,
                AdetCari, vurgu: "normal", t => (t.Ortaklar?.Alacagimiz ?? 0m) - (t.Ortaklar?.Borcumuz ?? 0m), firmalar, konsolide));
        }

        var dovizli = d.Dovizli;
        // The foreign line appears only when a TL equivalent is present.
        if (dovizli?.TlKarsilik is { } dtk)
        {
            metrikler.Add(Metrik("dovizli", "Dövizli cariler ≈", dtk, dovizli.CariSayisi, AdetCari, vurgu: "normal",
                t => t.Dovizli?.TlKarsilik ?? 0m, firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;

        // Ortak hesapları ne alacağa ne borca katılır; ayrı satırda gösterilir.
        var ortakNot = ortak == null
            ? null
            : $"Ortak hesapları ({string.Join(", ", ortak.Onekler)}) alacak ve borca katılmadı; ayrı satırda.";
        // In consolidation, a missing intra-group note is replaced by the "simple sum" sentence;
        // for a single firm only the partner note remains. The pending-waybill note, when present,
        // comes first.
        var aciklama = konsolide
            ? Birlestir(not ?? "Firmaların birbirinden alacağı ve borcu elenmedi (basit toplam).", ortakNot)
            : ortakNot;

        ozet.Aciklama = Birlestir(d.BekleyenIrsaliye?.Not, aciklama);
        return ozet;
    }

    /// <summary>Masraf Kartları.</summary>
    public static PatronPanelOzetDto Masraf(PatronMasrafDto d, IReadOnlyList<PatronFirmaSonucu<PatronMasrafDto>> firmalar, bool konsolide)
    {
        var ozet = Temel(TurMasraf, BaslikMasraf, TurMasraf, d.FirmaHatalari);

        // Service-sale and sales-return lines excluded from expenses are reported with count and
        // amount, on both the empty and the filled card.
        var elenen = d.CikarilanSatis.Adet > 0
            ? $"Dönemde {d.CikarilanSatis.Adet} hizmet satışı / satıştan iade satırı ({Para(d.CikarilanSatis.Tutar)}) masraf sayılmadı."
            : null;
        var not = GrupIciNotu(d.GrupIciElenen);

        // Empty only when both gross expense and refunds are zero; a nonzero refund alone keeps
        // the card.
        if (d.ToplamGider == 0 && d.ToplamIade == 0)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = GrupIciVeriYok(d.GrupIciElenen)
                            ?? Birlestir(Birlestir("Seçilen dönemde masraf/hizmet hareketi yok.", elenen), not);
            return ozet;
        }

        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("net", "Dönem masrafı", d.Net, null, null, vurgu: "normal", m => m.Net, firmalar, konsolide),
        };
        // The refund line appears only when there is a refund.
        if (d.ToplamIade != 0)
        {
            metrikler.Add(Metrik("iade", "İade / düzeltme", d.ToplamIade, null, null, vurgu: "olumlu",
                m => m.ToplamIade, firmalar, konsolide));
        }

        // The largest item is the first in Kalemler order that is neither breakdown-less nor
        // "(diğer)". It is built directly rather than through Metrik, so it has no per-firm values
        // and its amount is not rounded; it is skipped when Net is 0.
        var enBuyuk = d.Kalemler.FirstOrDefault(k => !k.Kirilimsiz && k.Kod != "(diğer)");
        if (enBuyuk is not null && d.Net != 0)
        {
            metrikler.Add(new PatronMetrikDto
            {
                Anahtar = "en_buyuk", Etiket = "En büyük: " + enBuyuk.Ad, Tutar = enBuyuk.Tutar,
                Adet = enBuyuk.Adet, AdetBirimi = "hareket", Vurgu = "normal",
            });
        }

        ozet.Metrikler = metrikler;

        ozet.SeriBasligi = "Aylık net masraf";
        ozet.SeriTuru = "tek";
        // Each point uses UcuncuDeger when present, otherwise Deger.
        ozet.Seri = d.AylikSeri.TakeLast(KartSeriAySayisi)
            .Select(a => new PatronSeriNoktasiDto { Etiket = a.Etiket, Deger = a.UcuncuDeger ?? a.Deger })
            .ToList();

        // Fill-rate note for the field named by d.Kirilim, with the breakdown-less share, then the
        // exclusion note and the intra-group note.
        ozet.Aciklama = Birlestir(Birlestir(DolulukNotu(d.Doluluk, d.Kirilim, KirilimsizPay(d)), elenen), not);

        return ozet;
    }

    /// <summary>Bu ayın masrafı: Masraf kartı "Bu ay" etiketiyle; konsolidede seri firma bazındadır.</summary>
    public static PatronPanelOzetDto MasrafBuAy(PatronMasrafDto d, IReadOnlyList<PatronFirmaSonucu<PatronMasrafDto>> firmalar, bool konsolide)
    {
        var ozet = Masraf(d, firmalar, konsolide);
        // A card Masraf did not mark "hazir" is returned unchanged.
        if (ozet.Durum != Hazir) return ozet;

        // Only the label changes; amounts and per-firm values come from Masraf.
        foreach (var m in ozet.Metrikler) if (m.Anahtar == "net") m.Etiket = "Bu ay masrafı";

        // Seri yalnız konsolidede ve en az iki firmanın verisi varsa çizilir.
        var firmaSeri = konsolide
            ? firmalar.Where(f => f.Deger != null).ToList()
            : [];

        // Replaces the monthly chart from Masraf with one point per firm that has data, labelled
        // by trimmed name or by code when the name is blank; with fewer than two such firms the
        // series is empty while title and type are still set.
        ozet.SeriBasligi = "Bu ay, firma bazında";
        ozet.SeriTuru = "tek";
        ozet.Seri = firmaSeri.Count < 2 ? [] : firmaSeri
            .Select(f => new PatronSeriNoktasiDto
            {
                Etiket = string.IsNullOrWhiteSpace(f.Firma.Ad) ? f.Firma.Kod : f.Firma.Ad.Trim(),
                Deger = f.Deger!.Net,
            }).ToList();
        return ozet;
    }

    /// <summary>Proje kartının maliyet / finans rolüne göre dökümü.</summary>
    public static PatronPanelOzetDto ProjeMaliyetFinans(PatronProjeDto d, IReadOnlyList<PatronFirmaSonucu<PatronProjeDto>> firmalar, bool konsolide, PatronProjeSiniflari siniflar)
    {
        // Starts from the full project card, so emptiness, description and firm errors come from
        // Proje; metrics, chart fields and chart are then replaced.
        var ozet = Proje(d, firmalar, konsolide);
        if (ozet.Durum != Hazir) return ozet;

        // Breakdown-less items and "(diğer)" never get a role; for the rest the role comes from
        // PatronProjeRolu.Coz with the given classes.
        string? Rol(PatronProjeKalemiDto p) =>
            !p.Kirilimsiz && p.Kod != "(diğer)" ? PatronProjeRolu.Coz(p.GrupKod, p.Ad, siniflar).Rol : null;

        // Kisi sums Gider of items with the given role; Rolsuz sums Gider of role-less items with
        // nonzero Gider. Both also serve as per-firm selectors, so firm values follow the same
        // split.
        decimal Kisi(PatronProjeDto x, string rol) => x.Projeler.Where(p => Rol(p) == rol).Sum(p => p.Gider);
        decimal Rolsuz(PatronProjeDto x) => x.Projeler.Where(p => Rol(p) == null && p.Gider != 0).Sum(p => p.Gider);

        var maliyet = PatronHesapHesabi.Yuvarla(Kisi(d, "maliyet"));
        var finans = PatronHesapHesabi.Yuvarla(Kisi(d, "finans"));
        var rolsuz = PatronHesapHesabi.Yuvarla(Rolsuz(d));
        var rolsuzSayisi = d.Projeler.Count(p => Rol(p) == null && p.Gider != 0);

        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("maliyet", "Maliyet", maliyet, d.Projeler.Count(p => Rol(p) == "maliyet"), TurProje, vurgu: "normal",
                x => Kisi(x, "maliyet"), firmalar, konsolide),
            Metrik("finans", "Finans", finans, d.Projeler.Count(p => Rol(p) == "finans"), TurProje, vurgu: "normal",
                x => Kisi(x, "finans"), firmalar, konsolide),
        };

        // The role-less line appears only when such items exist and their rounded sum is nonzero,
        // e.g. +200 and -200 cancel and the line is dropped.
        if (rolsuzSayisi > 0 && rolsuz != 0)
        {
            metrikler.Add(Metrik("rolsuz", "Rolsüz / projesiz (dışarıda)", rolsuz, rolsuzSayisi, TurProje, vurgu: "uyari",
                x => Rolsuz(x), firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;

        ozet.SeriBasligi = "Projeye göre maliyet / finans";
        ozet.SeriTuru = "tek";
        // Clearing the fields removes the three-field layout set by Proje, since this chart has
        // one value per point.
        ozet.SeriAlanlari = [];
        // The largest KartSeriAySayisi projects with a role, by Gider, labelled by name or by code
        // when the name is blank.
        ozet.Seri = d.Projeler.Where(p => Rol(p) is "maliyet" or "finans").OrderByDescending(p => p.Gider).Take(KartSeriAySayisi)
            .Select(p => new PatronSeriNoktasiDto { Etiket = string.IsNullOrWhiteSpace(p.Ad) ? p.Kod : p.Ad, Deger = p.Gider })
            .ToList();

        // Calls Coz again for every item with a breakdown and appends a note to the description
        // kept from Proje when any role was taken from the project name.
        var kisiyeGructenNot = d.Projeler.Any(p => !p.Kirilimsiz && PatronProjeRolu.Coz(p.GrupKod, p.Ad, siniflar) is { Rol: not null, AdindanCikarildi: true });
        if (kisiyeGructenNot)
        {
            ozet.Aciklama = Birlestir(ozet.Aciklama, "Proje rolü grup kodu yerine proje adındaki sözcükten çıkarıldı.");
        }

        return ozet;
    }

    /// <summary>Proje Kârlılığı. <c>CariBakiye</c> ile <c>StokHareketTutari</c> KASTEN toplanmıyor.</summary>
    public static PatronPanelOzetDto Proje(PatronProjeDto d, IReadOnlyList<PatronFirmaSonucu<PatronProjeDto>> firmalar, bool konsolide)
    {
        var ozet = Temel(TurProje, BaslikProje, TurProje, d.FirmaHatalari);
        var not = GrupIciNotu(d.GrupIciElenen);

        // Şirketler arası eleme yapıldıysa ve değeri kalan proje yoksa kart boştur.
        var elendi = d.GrupIciElenen is { } g && d.Projeler.Any(KalanDegerVar) == false;
        if (d.Projeler.Count == 0 || elendi)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = GrupIciVeriYok(d.GrupIciElenen)
                            ?? Birlestir("Seçilen dönemde gelir/gider hareketi yok.", not);
            return ozet;
        }

        // Net is taken from the already rounded totals, while per-firm values subtract unrounded
        // sums and are rounded once inside Metrik.
        var gelir = PatronHesapHesabi.Yuvarla(d.Projeler.Sum(p => p.Gelir));
        var gider = PatronHesapHesabi.Yuvarla(d.Projeler.Sum(p => p.Gider));
        var net = PatronHesapHesabi.Yuvarla(gelir - gider);
        // The project count on Net excludes breakdown-less items and, when elimination ran, items
        // with no value left.
        ozet.Metrikler =
        [
            Metrik("gelir", "Gelir", gelir, null, null, vurgu: "olumlu",
                d => d.Projeler.Sum(p => p.Gelir), firmalar, konsolide),
            Metrik("gider", "Gider", gider, null, null, vurgu: "normal",
                d => d.Projeler.Sum(p => p.Gider), firmalar, konsolide),
            Metrik("net", "Net", net, d.Projeler.Count(p => !p.Kirilimsiz && (d.GrupIciElenen == null || KalanDegerVar(p))), TurProje,
                vurgu: net >= 0 ? "olumlu" : "olumsuz",
                d => d.Projeler.Sum(p => p.Gelir) - d.Projeler.Sum(p => p.Gider), firmalar, konsolide),
        ];

        ozet.SeriBasligi = "Projeye göre gelir / gider";
        ozet.SeriTuru = "uclu";
        // Three-field chart: both the fields and the points come from PatronProjeHesabi, capped at
        // KartSeriAySayisi.
        ozet.SeriAlanlari = PatronProjeHesabi.SeriAlanlari();
        ozet.Seri = PatronProjeHesabi.PanoSerisi(d, KartSeriAySayisi);

        // Commercial sources use "fatura" as the fill-rate field, others "muhasebe"; the
        // commercial text adds a fixed explanation of income and expense and the first producer
        // note.
        var ticari = d.Kaynak == "ticari";
        var doluluk = DolulukNotu(d.Doluluk, ticari ? "fatura" : "muhasebe", KirilimsizPay(d));
        ozet.Aciklama = Birlestir(
            ticari
                ? Birlestir(Birlestir(doluluk, "Gelir ve gider faturalardan (KDV hariç) hesaplandı; gider dönemin alış ve masraf faturalarıdır, satılan malın maliyeti değildir."),
                    d.Notlar.Count == 0 ? null : d.Notlar[0])
                : doluluk,
            not);
        return ozet;
    }

    /// <summary>
    /// True when any of the four values is nonzero; CariBakiye and StokHareketTutari only decide
    /// whether a project still counts, they never enter the totals.
    /// </summary>
    private static bool KalanDegerVar(PatronProjeKalemiDto p) =>
        p.Gelir != 0 || p.Gider != 0 || p.CariBakiye != 0 || p.StokHareketTutari != 0;

    /// <summary>Stok Değeri ve Satış.</summary>
    public static PatronPanelOzetDto Stok(PatronStokDto d, IReadOnlyList<PatronFirmaSonucu<PatronStokDto>> firmalar, bool konsolide)
    {
        var ozet = Temel(TurStok, BaslikStok, TurStok, d.FirmaHatalari);
        var not = GrupIciNotu(d.GrupIciElenen);

        // Empty when there are no items, with or without cost, and no revenue.
        if (d.MaliyetliKalem + d.MaliyetsizKalem == 0 && d.ToplamCiro == 0)
        {
            ozet.Durum = VeriYok;
            ozet.Aciklama = GrupIciVeriYok(d.GrupIciElenen)
                            ?? Birlestir("Seçilen depolarda stok ve dönemde satış yok.", not);
            return ozet;
        }

        var metrikler = new List<PatronMetrikDto>();
        // Stock value appears only when it was computed; its count is items with cost.
        if (d.ToplamDeger is { } deger)
        {
            metrikler.Add(Metrik("deger", "Stok değeri", deger, d.MaliyetliKalem, AdetKalem, vurgu: "normal",
                t => t.ToplamDeger ?? 0m, firmalar, konsolide));
        }

        // Quantity is built directly with Birim "miktar", without per-firm values, and counts all
        // items; mixed units change the label and add a note.
        metrikler.Add(new PatronMetrikDto
        {
            Anahtar = "miktar", Etiket = d.CokBirimli ? "Eldeki (karışık birim)" : "Eldeki",
            Tutar = d.ToplamMiktar, Adet = d.MaliyetliKalem + d.MaliyetsizKalem, AdetBirimi = AdetKalem,
            Birim = "miktar",
            Vurgu = "normal",
        });
        metrikler.Add(Metrik("ciro", "Dönem satışı", d.ToplamCiro, null, null, vurgu: "olumlu",
            t => t.ToplamCiro, firmalar, konsolide));
        ozet.Metrikler = metrikler;

        ozet.SeriBasligi = "Aylık satış";
        ozet.SeriTuru = "tek";
        ozet.Seri = d.AylikSeri.TakeLast(KartSeriAySayisi).Select(a => new PatronSeriNoktasiDto { Etiket = a.Etiket, Deger = a.Deger }).ToList();

        var notlar = new List<string>();
        // DegerAciklamasi is added whenever the value status is not "hazir".
        if (d.DegerDurumu != Hazir) notlar.Add(d.DegerAciklamasi);
        if (d.CokBirimli) notlar.Add($"Eldeki miktar {d.Birimler.Count} ayrı ölçü birimini topluyor; dökümü detayda.");

        // Stock passes no breakdown-less share, so this note never has a percentage.
        if (DolulukNotu(d.Doluluk, d.Kirilim, null) is { } dn) notlar.Add(dn);

        if (not is not null) notlar.Add(not);

        if (notlar.Count > 0) ozet.Aciklama = string.Join(" ", notlar);
        return ozet;
    }

    /// <summary>Yapılacak Tahsilat / Ödeme.</summary>
    /// <param name="secenek">Kartın başlığı ve "bu ay" kipi.</param>
    public static PatronPanelOzetDto NakitAkis(PatronNakitAkisDto d, IReadOnlyList<PatronFirmaSonucu<PatronNakitAkisDto>> firmalar, bool konsolide, PatronNakitAkisOptions? secenek = null)
    {
        // A blank or missing title option falls back to BaslikNakitAkis; otherwise it is trimmed.
        var baslik = string.IsNullOrWhiteSpace(secenek?.KartBasligi) ? BaslikNakitAkis : secenek!.KartBasligi.Trim();
        var ozet = Temel(TurNakitAkis, baslik, TurNakitAkis, d.FirmaHatalari);
        var not = GrupIciNotu(d.GrupIciElenen);

        // Empty when no document exists in either direction, inside or before the window.
        if (d.Giris.Adet == 0 && d.Cikis.Adet == 0 && d.Giris.EskiKapatilmamis.Adet == 0 && d.Cikis.EskiKapatilmamis.Adet == 0)
        {
            ozet.Durum = VeriYok;
            // If foreign-currency loan instalments produce a note, the text says no TL document
            // and appends that note; the "all eliminated" sentence is then not used.
            var doviz = PatronNakitAkisHesabi.DovizliKrediNotu(d.DovizliKrediTaksitleri);
            ozet.Aciklama = doviz == null
                ? GrupIciVeriYok(d.GrupIciElenen) ?? Birlestir("Pencerede vadesi gelen açık belge yok.", not)
                : Birlestir(Birlestir("Pencerede vadesi gelen TL belge yok.", not), doviz);
            return ozet;
        }

        // The "this month" mode is chosen only after the empty check, so empty cards look the same
        // in both modes.
        if (secenek is { KartBuAy: true })
        {
            return BuAyKarti(ozet, d, firmalar, konsolide, not);
        }

        // e.g. 50,000 to collect and 65,000 to pay give -15,000 "olumsuz". The " (TL)" suffix
        // marks payment and net labels whenever foreign loan instalments exist.
        var net = PatronHesapHesabi.Yuvarla(d.Giris.Toplam - d.Cikis.Toplam);
        var tlEk = d.DovizliKrediTaksitleri.Count > 0 ? " (TL)" : "";

        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("tahsilat", "Tahsil edilecek", d.Giris.Toplam, d.Giris.Adet, AdetBelge, vurgu: "olumlu",
                t => t.Giris.Toplam, firmalar, konsolide),
            Metrik("odeme", "Ödenecek" + tlEk, d.Cikis.Toplam, d.Cikis.Adet, AdetBelge, vurgu: "normal",
                t => t.Cikis.Toplam, firmalar, konsolide),
            Metrik("net", "Net" + tlEk, net, null, null, vurgu: net >= 0 ? "olumlu" : "olumsuz",
                t => t.Giris.Toplam - t.Cikis.Toplam, firmalar, konsolide),
        };
        if (d.Giris.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("tahsilat_gecikmis", "Vadesi geçmiş, tahsil edilmemiş", d.Giris.Gecikmis.Tutar,
                d.Giris.Gecikmis.Adet, AdetBelge, vurgu: "uyari", t => t.Giris.Gecikmis.Tutar, firmalar, konsolide));
        }

        if (d.Cikis.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("odeme_gecikmis", "Vadesi geçmiş, ödenmemiş" + tlEk, d.Cikis.Gecikmis.Tutar,
                d.Cikis.Gecikmis.Adet, AdetBelge, vurgu: "uyari", t => t.Cikis.Gecikmis.Tutar, firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;
        return NakitKartiSonu(ozet, d, not);
    }

    /// <summary>Ödeme kaynağının kart üzerindeki adı.</summary>
    internal static string NakitKaynakAdi(string kaynak) => kaynak switch
    {
        "cari_vade" => "Cari hesap", TurCekSenet => "Çek / senet", "kredi_taksit" => "Kredi", "kredi_karti" => "Kredi kartı", _ => kaynak, };

    /// <summary>"Bu ay" kartı: bu ayın tahsilat ve ödemesi, kaynaklara göre dökümü ve net.</summary>
    private static PatronPanelOzetDto BuAyKarti(PatronPanelOzetDto ozet, PatronNakitAkisDto d, IReadOnlyList<PatronFirmaSonucu<PatronNakitAkisDto>> firmalar, bool konsolide, string? grupIci)
    {
        // Month key of d.Bugun; every sum below keeps only AyKaynaklari rows with this key.
        var ay = PatronTarihAraligi.AyAnahtari(d.Bugun);

        // A null source sums every source of the month; a source key narrows to that source.
        decimal AyGirisi(PatronNakitAkisDto x, string? kaynak = null) =>
            x.AyKaynaklari.Where(a => a.Ay == ay && (kaynak == null || a.Kaynak == kaynak)).Sum(a => a.Giris);
        decimal AyCikisi(PatronNakitAkisDto x, string? kaynak = null) =>
            x.AyKaynaklari.Where(a => a.Ay == ay && (kaynak == null || a.Kaynak == kaynak)).Sum(a => a.Cikis);
        int AyGirisAdedi(PatronNakitAkisDto x) => x.AyKaynaklari.Where(a => a.Ay == ay).Sum(a => a.GirisAdet);
        int AyCikisAdedi(PatronNakitAkisDto x) => x.AyKaynaklari.Where(a => a.Ay == ay).Sum(a => a.CikisAdet);

        // Month name from the Turkish culture, e.g. month 3 gives "Mart".
        var ayad = Tr.DateTimeFormat.GetMonthName(d.Bugun.Month);
        var tlEk = d.DovizliKrediTaksitleri.Count > 0 ? " (TL)" : "";
        var giris = PatronHesapHesabi.Yuvarla(AyGirisi(d));
        var cikis = PatronHesapHesabi.Yuvarla(AyCikisi(d));

        var metrikler = new List<PatronMetrikDto>
        {
            Metrik("tahsilat", $"Tahsil edilecek ({ayad})", giris, AyGirisAdedi(d), AdetBelge, vurgu: "olumlu",
                x => AyGirisi(x), firmalar, konsolide),
        };

        // Fixed display order for the per-source lines; sources outside this list count only in
        // the totals.
        string[] kaynaklar = ["cari_vade", TurCekSenet, "kredi_taksit", "kredi_karti"];

        // A per-source line is added only when its rounded amount is nonzero; it passes false as
        // konsolide, so it carries no per-firm values.
        foreach (var k in kaynaklar)
        {
            var tutar = PatronHesapHesabi.Yuvarla(AyGirisi(d, k));
            if (tutar != 0)
            {
                metrikler.Add(Metrik("tahsilat_" + k, "Tahsil · " + NakitKaynakAdi(k), tutar, null, null, vurgu: "olumlu",
                    x => AyGirisi(x, k), firmalar, false));
            }
        }

        metrikler.Add(Metrik("odeme", $"Ödenecek{tlEk} ({ayad})", cikis, AyCikisAdedi(d), AdetBelge,
            vurgu: "normal", x => AyCikisi(x), firmalar, konsolide));

        foreach (var k in kaynaklar)
        {
            var tutar = PatronHesapHesabi.Yuvarla(AyCikisi(d, k));
            if (tutar != 0)
            {
                metrikler.Add(Metrik("odeme_" + k, "Ödenecek · " + NakitKaynakAdi(k), tutar, null, null, vurgu: "normal",
                    x => AyCikisi(x, k), firmalar, false));
            }
        }

        // With an opening balance, net is opening + collections − payments, e.g. 10,000 + 4,000 −
        // 6,000 = 8,000 "olumlu"; firms without one count 0. Without it, net is collections −
        // payments.
        if (d.AcilisBakiyesi is { } acilis)
        {
            metrikler.Add(Metrik("acilis", "Açılış bakiyesi (kasa + banka)", acilis, null, null, vurgu: "normal",
                x => x.AcilisBakiyesi.GetValueOrDefault(), firmalar, konsolide));

            var net = PatronHesapHesabi.Yuvarla(acilis + giris - cikis);
            metrikler.Add(Metrik("net", "Net" + tlEk + " (açılış + tahsil − ödenecek)", net, null, null, vurgu: net >= 0 ? "olumlu" : "olumsuz",
                x => x.AcilisBakiyesi.GetValueOrDefault() + AyGirisi(x) - AyCikisi(x), firmalar, konsolide));
        }
        else
        {
            var net = PatronHesapHesabi.Yuvarla(giris - cikis);
            metrikler.Add(Metrik("net", "Net" + tlEk + " (tahsil − ödenecek)", net, null, null, vurgu: net >= 0 ? "olumlu" : "olumsuz",
                x => AyGirisi(x) - AyCikisi(x), firmalar, konsolide));
        }

        // Overdue figures are not filtered by month, unlike the amounts above.
        if (d.Giris.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("tahsilat_gecikmis", "Vadesi geçmiş, tahsil edilmemiş", d.Giris.Gecikmis.Tutar,
                d.Giris.Gecikmis.Adet, AdetBelge, vurgu: "uyari", t => t.Giris.Gecikmis.Tutar, firmalar, konsolide));
        }

        if (d.Cikis.Gecikmis.Adet > 0)
        {
            metrikler.Add(Metrik("odeme_gecikmis", "Vadesi geçmiş, ödenmemiş" + tlEk, d.Cikis.Gecikmis.Tutar,
                d.Cikis.Gecikmis.Adet, AdetBelge, vurgu: "uyari", t => t.Cikis.Gecikmis.Tutar, firmalar, konsolide));
        }

        ozet.Metrikler = metrikler;
        // Finishes with the same chart and notes as the standard card.
        return NakitKartiSonu(ozet, d, grupIci);
    }

    /// <summary>Takvim serisi, notlar ve pencereden eski belgeler.</summary>
    private static PatronPanelOzetDto NakitKartiSonu(PatronPanelOzetDto ozet, PatronNakitAkisDto d, string? grupIci)
    {
        // Both modes draw this two-field chart.
        ozet.SeriBasligi = "Ay bazında vade takvimi";
        ozet.SeriTuru = "cift_yonlu";
        ozet.SeriAlanlari =
        [
            new PatronSeriAlaniDto { Anahtar = "tahsilat", Etiket = "Tahsilat", Seri = 1 },
            new PatronSeriAlaniDto { Anahtar = "odeme", Etiket = "Ödeme", Seri = 2 },
        ];
        // Only buckets with IleriToplamaDahil are drawn, Giris as the first value and Cikis as the
        // second.
        ozet.Seri = d.AyKovalari.Where(k => k.IleriToplamaDahil)
            .Select(k => new PatronSeriNoktasiDto { Etiket = k.Anahtar, Deger = k.Giris, IkinciDeger = k.Cikis })
            .ToList();

        // Copies the producer notes so appending does not change d.Notlar; old documents and the
        // intra-group note follow.
        var b = new List<string>(d.Notlar);
        var eskiSayisi = d.Giris.EskiKapatilmamis.Adet + d.Cikis.EskiKapatilmamis.Adet;
        if (eskiSayisi > 0) b.Add($"Pencereden eski {eskiSayisi} belge Mikro'da hâlâ açık; takvime ve toplamlara katılmadı.");
        if (grupIci is not null) b.Add(grupIci);
        if (b.Count > 0) ozet.Aciklama = string.Join(" ", b);
        return ozet;
    }

    /// <summary>Şirketler arası elemenin kart notu.</summary>
    internal static string? GrupIciNotu(PatronGrupIciDto? g)
    {
        // No elimination, no note.
        if (g == null) return null;

        var onekler = g.Onekler.Count > 0 ? " (" + string.Join(", ", g.Onekler) + ")" : "";
        // Notes recognised by PatronGrupIci.KalipNot are dropped; only the remaining ones are
        // shown or counted.
        var notlar = g.Notlar.Where(n => !PatronGrupIci.KalipNot(n)).ToList();
        var kalemler = g.Kalemler.Where(k => k.Tutar != 0).ToList();

        // With no nonzero item, the first remaining note is returned, or a sentence that nothing
        // was eliminated.
        if (kalemler.Count == 0)
        {
            return notlar.Count > 0 ? notlar[0] : "Şirketler arası" + onekler + ": elenecek kalem bulunmadı.";
        }

        // Example: prefixes "A", "B" and an item "Şirketler arası alacak" of 1500 give "Şirketler
        // arası (A, B) elendi: alacak 1.500,00 ₺.", plus the "(+N not…)" tail when notes remain.
        var cumle = "Şirketler arası" + onekler + " elendi: "
                    + string.Join(", ", kalemler.Select(k => KucukHarf(k.Etiket) + " " + KalemDegeri(k))) + ".";
        return notlar.Count > 0 ? $"{cumle} (+{notlar.Count} not; ayrıntı panelde)" : cumle;
    }

    /// <summary>Kalemlerin tümü şirketler arası elendiyse kartın "veri yok" cümlesi.</summary>
    internal static string? GrupIciVeriYok(PatronGrupIciDto? g)
    {
        if (g == null) return null;

        // Sums absolute amounts of items accepted by PatronGrupIci.ToplamaGirer, so +300 and -300
        // give 600; a zero sum returns null and callers fall back to their own sentence through
        // ??.
        var elenen = g.Kalemler.Where(PatronGrupIci.ToplamaGirer).Sum(k => Math.Abs(k.Tutar));
        return elenen != 0 ? "Kalemlerin tümü şirketler arası; " + Para(elenen) + " elendi." : null;
    }

    /// <summary>
    /// Quantity items print as plain numbers with up to three decimals, e.g. 1234.5 as "1.234,5";
    /// the rest as money.
    /// </summary>
    private static string KalemDegeri(PatronGrupIciKalemiDto k) =>
        PatronGrupIci.MiktarKalemi(k) ? k.Tutar.ToString("#,0.###", Tr) : Para(k.Tutar);

    private static string KucukHarf(string s)
    {
        // Prefixes are removed case-insensitively one after the other, so a label with both loses
        // both; then the first character is lowercased under Turkish rules, e.g. "I" becomes "ı".
        foreach (var onEk in new[] { "Şirketler arası ", "Grup içi " })
        {
            if (s.StartsWith(onEk, StringComparison.OrdinalIgnoreCase))
            {
                s = s[onEk.Length..];
            }
        }

        return string.IsNullOrEmpty(s) ? s : char.ToLower(s[0], Tr) + s[1..];
    }

    /// <summary>Kırılım doluluğu anlamlı değilse notu; kırılımsız kovanın payı varsa onu da yazar.</summary>
    private static string? DolulukNotu(IReadOnlyList<PatronKirilimDolulukDto> doluluk, string alan, double? kirilimsizPay)
    {
        // Takes the entry for the given field or else the first entry; with no entry, or a
        // meaningful one, there is no note.
        var kayit = doluluk.FirstOrDefault(x => string.Equals(x.Alan, alan, StringComparison.Ordinal))
                    ?? (doluluk.Count > 0 ? doluluk[0] : null);
        if (kayit == null || kayit.Anlamli) return null;

        // The share is printed as a percent with one decimal, e.g. 0.1234 gives "%12,3"; a zero or
        // missing share leaves only the entry's own note.
        return kirilimsizPay is { } pay && pay > 0
            ? kayit.Not + " Tutarın %" + Math.Round(pay * 100d, 1).ToString(Tr) + " oranı kırılımsız kovada."
            : kayit.Not;
    }

    private static double? KirilimsizPay(PatronMasrafDto d)
    {
        // Share of breakdown-less items by absolute amount, e.g. 300 of 1,200 gives 0.25; null
        // when the total is 0, which also avoids a decimal division by zero.
        var toplam = d.Kalemler.Sum(k => Math.Abs(k.Tutar));
        if (toplam == 0) return null;
        return (double)(d.Kalemler.Where(k => k.Kirilimsiz).Sum(k => Math.Abs(k.Tutar)) / toplam);
    }

    private static double? KirilimsizPay(PatronProjeDto d)
    {
        // Same share for projects, each weighted by |Gelir| + |Gider|.
        var toplam = d.Projeler.Sum(p => Math.Abs(p.Gelir) + Math.Abs(p.Gider));
        if (toplam == 0) return null;
        var kirilimsiz = d.Projeler.Where(p => p.Kirilimsiz).Sum(p => Math.Abs(p.Gelir) + Math.Abs(p.Gider));
        return (double)(kirilimsiz / toplam);
    }

    /// <summary>
    /// Error cards carry only key, title, type, status and message, with no metrics or firm errors.
    /// </summary>
    public static PatronPanelOzetDto Hata(string anahtar, string baslik, string tur, string mesaj) =>
        new() { Anahtar = anahtar, Baslik = baslik, Tur = tur, Durum = Hatali, Aciklama = mesaj };

    /// <summary>
    /// e.g. 1234.5 becomes "1.234,50 ₺".
    /// </summary>
    private static string Para(decimal d) => d.ToString("N2", Tr) + " ₺";

    /// <summary>
    /// Null or empty parts are skipped, so Birlestir(null, null) is null and calls can be nested
    /// freely.
    /// </summary>
    private static string? Birlestir(string? a, string? b) =>
        string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : a + " " + b;

    /// <summary>
    /// Every card starts as "hazir"; empty branches overwrite the status afterwards.
    /// </summary>
    private static PatronPanelOzetDto Temel(string anahtar, string baslik, string tur, IReadOnlyList<PatronFirmaHatasiDto> hatalar) =>
        new() { Anahtar = anahtar, Baslik = baslik, Tur = tur, Durum = Hazir, FirmaHatalari = hatalar };

    private static PatronMetrikDto Metrik<T>(
        string anahtar,
        string etiket,
        decimal tutar,
        int? adet,
        string? adetBirimi,
        string? vurgu,
        Func<T, decimal> secici,
        IReadOnlyList<PatronFirmaSonucu<T>> firmalar,
        bool konsolide)
        where T : class =>
        new()
        {
            // Both the card amount and firm values are rounded with PatronHesapHesabi.Yuvarla;
            // firm values exist only in consolidation and only for firms with a non-null result.
            Anahtar = anahtar,
            Etiket = etiket,
            Tutar = PatronHesapHesabi.Yuvarla(tutar),
            Adet = adet,
            AdetBirimi = adet.HasValue ? adetBirimi : null,
            Vurgu = vurgu,
            FirmaDegerleri = konsolide
                ? firmalar.Where(f => f.Deger != null)
                    .Select(f => new PatronFirmaDegeriDto { FirmaKod = f.Firma.Kod, Tutar = PatronHesapHesabi.Yuvarla(secici(f.Deger!)) })
                    .ToList()
                : new List<PatronFirmaDegeriDto>(),
        };

    /// <summary>Takvimin "sonra" olmayan ilk ayı.</summary>
    internal static PatronTaksitAyiDto? kes(PatronKrediSozlesmeleriDto x) =>
        x.Takvim.FirstOrDefault(t => t.Ay != "sonra");
}
