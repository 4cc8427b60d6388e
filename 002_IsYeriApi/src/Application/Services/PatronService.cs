/*
 * Builds the owner dashboard data and its detail views. Each request resolves the selected
 * companies with Sec. Then, company by company, TekFirmadaAsync runs the repository read inside
 * that company's working context and stores the result in the memory cache. HamdanAsync turns each
 * raw result into a per-company DTO, and PatronBirlestirme and PatronOzet merge those DTOs into
 * the consolidated or single-company answer. A failure in one company becomes a null value with a
 * generic message instead of an exception. Detail endpoints throw only when every selected company
 * failed, while PanoAsync turns such cases into error cards. While PanoAsync runs, the _panoIcinde
 * flag lets the cheque and cash-flow cards share one cheque matching decision, and a finally block
 * clears that decision.
 */
using IsYeriApi.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Patron;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>Patron ekranı özeti: kartlar, paneller ve ayrıntı listeleri seçili firmalar üzerinden hesaplanır.</summary>
public sealed class PatronService(
    IPatronRepository repository,
    IOptionsMonitor<PatronOptions> secenekler,
    IConfiguration yapilandirma,
    IMemoryCache onbellek,
    ILogger<PatronService> logger) : IPatronService
{
    /// <summary>
    /// Row cap handed to the repository for ledger movement reads, in both the accounting and the
    /// commercial branch.
    /// </summary>
    public const int MuavinSiniri = 2_000;
    /// <summary>
    /// Longest allowed span handed to PatronTarihAraligi.Coz for the ledger, project and stock
    /// ranges, and for expense ranges outside "all history" mode.
    /// </summary>
    public const int MuavinAzamiGun = 1098; // 3 yıl
    /// <summary>
    /// Item cap applied both when building each company's stock DTO and again when merging
    /// companies.
    /// </summary>
    public const int StokKalemSiniri = 200;
    /// <summary>
    /// Cash-flow item cap for the card and the cash-flow detail; the overdue list passes 0 instead.
    /// </summary>
    public const int NakitKalemSiniri = 1000;
    /// <summary>
    /// The raw cash-flow read is widened by this many days on both sides of the calculation window,
    /// so items just outside the window are still read.
    /// </summary>
    public const int TaramaPayiGun = 365;
    /// <summary>
    /// Upper clamp for every configured day window, and the look-back used by the overdue list.
    /// </summary>
    public const int TumGecmisGun = 3650;

    /// <summary>
    /// Generic text stored on a company result when reading or building fails; the exception itself
    /// goes only to the log.
    /// </summary>
    private const string FirmaHataMesaji = "Bu firmanın verisi alınamadı.";

    /// <summary>PanoAsync çalışırken true; çek kararı bu sürede kartlar arasında paylaşılır.</summary>
    private bool _panoIcinde;

    /// <summary>Pano turunda hesaplanan çek kararı; kartlar aynı kararı yeniden okumasın diye.</summary>
    private (string Anahtar, CekKarari Deger)? _panoCekKarari;
    /// <summary>
    /// Maximum number of expense movement rows returned; the totals are still summed over every
    /// row.
    /// </summary>
    public const int MasrafHareketSiniri = 2_000;

    /// <summary>
    /// Fixed start date that MasrafAraligi uses when the caller asks for the whole history.
    /// </summary>
    private static readonly DateTime TumuBaslangici = new(2000, 1, 1);

    /// <summary>
    /// Builds the cards one at a time in PanelSirasi order. HesaplanmaUtc is the oldest computation
    /// time among the cards, so a card served from an older cache entry pulls the dashboard
    /// timestamp back.
    /// </summary>
    public async Task<PatronPanoDto> PanoAsync(
        string? firma,
        string? paneller,
        bool yenile,
        CancellationToken ct = default)
    {
        // Sec throws a request error before the sharing flag is set, so an unknown company leaves
        // no shared state behind.
        var secim = Sec(firma);
        var o = secenekler.CurrentValue;
        var kaynak = PatronKaynagi.Coz(o.Kaynak);
        // Resolved once and passed to both the ordering and every card, so keys and titles come
        // from the same panel list.
        var hesapPanelleri = HesapPanelleri(o, kaynak);

        // A null set means every card is built. Otherwise names are matched exactly against the
        // trimmed comma-separated values.
        var istenen = Liste(paneller);
        var baglam = Baglam(secim, o);
        var kartlar = new List<PatronPanelOzetDto>();
        // Starts at the current time and only moves earlier; an error card reports the time of its
        // failure.
        var enEski = DateTime.UtcNow;

        // Turns on cheque decision sharing in CekKarariAsync. The finally block clears both the
        // flag and the stored decision even when cancellation escapes, so later detail calls
        // compute a fresh decision.
        _panoIcinde = true;
        try
        {
            foreach (string anahtar in PanelSirasi(o, hesapPanelleri))
            {
                if (istenen != null && !istenen.Contains(anahtar)) continue;
                ct.ThrowIfCancellationRequested();
                // KartAsync catches its own failures, except caller cancellation, so one broken
                // card does not stop the rest of the dashboard.
                var (kart, hesaplanma) = await KartAsync(anahtar, hesapPanelleri, secim, yenile, o, baglam, ct);
                kartlar.Add(kart);
                if (hesaplanma < enEski) enEski = hesaplanma;
            }
        }
        finally
        {
            _panoIcinde = false;
            _panoCekKarari = null;
        }

        return new PatronPanoDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Firmalar = TumFirmalar(),
            HesaplanmaUtc = enEski,
            Paneller = kartlar
        };
    }

    /// <summary>
    /// Maps the key to a title and card type, then reads the card's data for every selected
    /// company. It returns an error card when all of them failed; otherwise it merges and
    /// summarizes the results. The returned time is the oldest computation time among the companies
    /// that were read.
    /// </summary>
    private async Task<(PatronPanelOzetDto Kart, DateTime Hesaplanma)> KartAsync(
        string anahtar,
        IReadOnlyList<PatronHesapKodlari.Panel> hesapPanelleri,
        PatronFirmaSecimi.Sonuc secim,
        bool yenile,
        PatronOptions o,
        GrupIciBaglami baglam,
        CancellationToken ct)
    {
        // Keys other than the seven fixed cards are account panels. Their title comes from the
        // panel definition, falling back to the key itself, and their type is "hesap".
        var (baslik, tur) = anahtar switch
        {
            "cek_senet" => ("Çek / Senet", "cek_senet"),
            "kredi_sozlesmeleri" => ("Kredi Taksitleri", "kredi_sozlesmeleri"),
            "cari" => ("Cari Hesaplar", "cari"),
            "masraf" => ("Masraf Kartları", "masraf"),
            "proje" => ("Proje Kârlılığı", "proje"),
            "stok" => ("Stok Değeri ve Satış", "stok"),
            "nakit_akis" => (string.IsNullOrWhiteSpace(o.NakitAkis.KartBasligi)
                ? "Yapılacak Tahsilat / Ödeme"
                : o.NakitAkis.KartBasligi.Trim(), "nakit_akis"),
            _ => (hesapPanelleri.FirstOrDefault(p => p.Anahtar == anahtar)?.Baslik ?? anahtar, "hesap")
        };

        // A local function so every failure path builds the error card with the same key, title
        // and type.
        PatronPanelOzetDto HataKarti() => PatronOzet.Hata(anahtar, baslik, tur, "Bu kartın verisi alınamadı.");

        try
        {
            switch (anahtar)
            {
                case "cek_senet":
                {
                    var (hamlar, hesapNotu) = await CekSenetFirmalardaAsync(secim, yenile, o, baglam, ct);
                    // Returns an error card only when every company failed. A partial failure
                    // still yields a card, with the per-company errors carried inside the results.
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.CekSenet(hamlar, secim.Secim, secim.Konsolide);
                    // TekFirma means a consolidated view with a rule but fewer than two companies;
                    // the card gets an explanatory note instead of any elimination.
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    return (PatronOzet.CekSenet(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "kredi_sozlesmeleri":
                {
                    var (hamlar, hesapNotu) = await KrediFirmalardaAsync(secim, yenile, o, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.Kredi(hamlar, secim.Secim, secim.Konsolide);
                    return (PatronOzet.Kredi(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "cari":
                {
                    var (hamlar, hesapNotu) = await CariFirmalardaAsync(secim, yenile, o, baglam, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.Cari(hamlar, secim.Secim, secim.Konsolide, o.Cari.EnBuyukSayisi);
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    return (PatronOzet.Cari(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "masraf":
                {
                    // With KartBuAy on, the start is the first day of the current month in Turkey
                    // time, formatted yyyy-MM-dd; for example, on the 15th it is the 1st of the
                    // same month. With it off, no start is passed and MasrafAraligi resolves the
                    // range.
                    bool buAy = o.Masraf.KartBuAy;
                    DateTime bugun = TrZaman.Simdi().Date;
                    var (hamlar, hesapNotu) = await MasrafFirmalardaAsync(secim,
                        buAy ? new DateTime(bugun.Year, bugun.Month, 1).ToString("yyyy-MM-dd") : null, null, null, yenile, o, baglam, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.Masraf(hamlar, secim.Secim, secim.Konsolide, o.Masraf.SatirSiniri);
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    return (buAy ? PatronOzet.MasrafBuAy(kalemli, hamlar, secim.Konsolide)
                                 : PatronOzet.Masraf(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "proje":
                {
                    var (hamlar, hesapNotu) = await ProjeFirmalardaAsync(secim, null, null, yenile, o, baglam, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.Proje(hamlar, secim.Secim, secim.Konsolide, o.Proje.SatirSiniri);
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    // KartMaliyetFinans chooses the cost/finance summary, which also receives the
                    // class definitions from the project options.
                    return (o.Proje.KartMaliyetFinans
                        ? PatronOzet.ProjeMaliyetFinans(kalemli, hamlar, secim.Konsolide, o.Proje.Siniflar())
                        : PatronOzet.Proje(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "stok":
                {
                    var (hamlar, hesapNotu) = await StokFirmalardaAsync(secim, null, null, null, yenile, o, baglam, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.Stok(hamlar, secim.Secim, secim.Konsolide, o.Stok.GrupSiniri, StokKalemSiniri);
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    return (PatronOzet.Stok(kalemli, hamlar, secim.Konsolide), hesapNotu);
                }
                case "nakit_akis":
                {
                    var (hamlar, hesapNotu) = await NakitAkisFirmalardaAsync(secim, null, null, null, yenile, o, baglam, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.NakitAkis(hamlar, secim.Secim, secim.Konsolide, NakitKalemSiniri);
                    if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
                    return (PatronOzet.NakitAkis(kalemli, hamlar, secim.Konsolide, o.NakitAkis), hesapNotu);
                }
                default:
                {
                    // Keys that reach this branch come from PanelSirasi, which yields only account
                    // panel keys or the fixed card keys, so the lookup matches. If it did not,
                    // First would throw and the catch below would return an error card.
                    var panel = hesapPanelleri.First(p => p.Anahtar == anahtar);
                    var (hamlar, hesapNotu) = await HesapPaneliFirmalardaAsync(panel, secim, yenile, o, ct);
                    if (HepsiDustu(hamlar)) return (HataKarti(), hesapNotu);
                    var kalemli = PatronBirlestirme.HesapPaneli(hamlar, secim.Secim, secim.Konsolide);
                    return (PatronOzet.HesapPaneli(panel, kalemli, hamlar, secim.Konsolide, o.AkisAySayisi), hesapNotu);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // client istek iptali; gerçek hataya çevirme + loglama
        }
        catch (Exception ex)
        {
            // Any other failure, including a cancellation not caused by the caller's token, is
            // logged with the panel key and becomes an error card timestamped now.
            logger.LogError(ex, "Patron panosu: {Panel} kartı hesaplanamadı", anahtar);
            return (HataKarti(), DateTime.UtcNow);
        }
    }

    /// <summary>
    /// An empty list returns false, so a selection with no companies is not treated as a total
    /// failure.
    /// </summary>
    private static bool HepsiDustu<T>(IReadOnlyList<PatronFirmaSonucu<T>> sonuclar) where T : class
        => sonuclar.Count > 0 && sonuclar.All(s => s.Deger == null);

    /// <summary>Kart sırası: ayarlı sıra ya da varsayılan; bilinmeyen/yinelenen anahtarlar atılır, eksikler sona eklenir.</summary>
    internal static List<string> PanelSirasi(PatronOptions o, IReadOnlyList<PatronHesapKodlari.Panel> hesapPanelleri)
    {
        // Account panel keys come first, then the seven fixed card keys; this order also decides
        // where missing keys are appended.
        var kullanilabilir = hesapPanelleri.Select(p => p.Anahtar)
            .Concat(["cek_senet", "nakit_akis", "kredi_sozlesmeleri", "cari", "masraf", "proje", "stok"])
            .ToList();
        List<string> sira;
        // A configured order is trimmed, null entries become empty and drop out, unknown keys are
        // removed, and duplicates keep their first position.
        if (o.PanoSirasi is { Length: > 0 } ayarli)
            sira = ayarli.Select(a => (a ?? "").Trim()).Where(kullanilabilir.Contains).Distinct().ToList();
        else
        {
            // Without a configured order, a non-commercial source with its own HesapPanelleri
            // starts from an empty list, so everything is appended in kullanilabilir order with
            // the configured panels first. Otherwise the fixed default list is used, filtered to
            // the keys that exist.
            sira = PatronKaynagi.Coz(o.Kaynak) != PatronKaynagi.Ticari &&
                   (o.HesapPanelleri is { Length: > 0 })
                ? []
                : ["kasa", "banka", "cek_senet", "nakit_akis", "kredi", "kredi_sozlesmeleri", "kredi_karti", "cari", "masraf", "proje", "stok"];
            sira = sira.Where(kullanilabilir.Contains).ToList();
        }
        // Appends every available key not yet listed, so each card appears exactly once. For
        // example, a configured ["stok","stok","x"] gives "stok" first and then the rest in
        // kullanilabilir order.
        foreach (string anahtar in kullanilabilir)
            if (!sira.Contains(anahtar)) sira.Add(anahtar);
        return sira;
    }

    /// <summary>
    /// Returns null for an unknown panel key and throws when every selected company failed;
    /// otherwise it returns the merged panel.
    /// </summary>
    public async Task<PatronHesapPaneliDto?> HesapPaneliAsync(
        string anahtar, string? firma, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var panel = HesapPanelleri(o, PatronKaynagi.Coz(o.Kaynak)).FirstOrDefault(p => p.Anahtar == anahtar);
        if (panel == null) return null;
        var secim = Sec(firma);
        IReadOnlyList<PatronFirmaSonucu<PatronHesapPaneliDto>> sonuclar = (await HesapPaneliFirmalardaAsync(panel, secim, yenile, o, ct)).Hamlar;
        TumuDustuyseFirlat(sonuclar);
        return PatronBirlestirme.HesapPaneli(sonuclar, secim.Secim, secim.Konsolide);
    }

    /// <summary>
    /// Works for a single company only. Panels read from the commercial source go to
    /// TicariMuavinAsync, and the credit card panel always does. Accounting panels require an
    /// account code that belongs to the panel.
    /// </summary>
    public async Task<PatronHesapHareketleriDto?> HesapHareketleriAsync(
        string anahtar, string? firma, string? hesap, string? baslangic, string? bitis,
        string? tur = null, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var kaynak = PatronKaynagi.Coz(o.Kaynak);
        var panel = HesapPanelleri(o, kaynak).FirstOrDefault(p => p.Anahtar == anahtar);
        if (panel == null) return null;

        var secim = Sec(firma);
        if (secim.Konsolide)
            throw new PatronIstekHatasi("Hesap hareketleri tek bir firma için görüntülenir; önce firmayı seçin.");

        // A null code becomes empty, which the checks below reject.
        var kod = (hesap ?? "").Trim();
        // PanelKaynagi sends kredi_karti to the commercial source even when the configured source
        // is accounting.
        if (PanelKaynagi(panel, kaynak) == PatronKaynagi.Ticari)
            return await TicariMuavinAsync(panel, secim.Firmalar[0], o, kod, baslangic, bitis, tur, ct);

        if (kod.Length == 0 || !PatronHesapKodlari.PaneldeMi(panel, kod))
            throw new PatronIstekHatasi("Bu hesap panelin kapsamında değil.");

        // The range is resolved against today's date in Turkey time, and its span is capped by
        // MuavinAzamiGun.
        var (bas, bit) = PatronTarihAraligi.Coz(baslangic, bitis, TrZaman.Simdi().Date, MuavinAzamiGun);
        var f = secim.Firmalar[0];
        PatronMuavinHam ham;
        // The repository call runs inside this company's working context; the scope closes once
        // the awaited read finishes.
        using (CalismaFirmasiBaglami.Kullan(f.Kod))
            ham = await repository.HesapHareketleriAsync(kod, bas, bit, MuavinSiniri, ct);

        // The opening balance, raw rows and truncation flag from the read are turned into the
        // movement DTO together with the resolved range.
        return PatronHesapHesabi.Hareketler(panel, f.Kod, kod, ham.HesapAd, bas, bit,
            ham.DevirBorcEksiAlacak, ham.Satirlar, ham.Kirpildi);
    }

    /// <summary>Ticari kaynakta seçilen kartın hareketleri (muavin).</summary>
    private async Task<PatronHesapHareketleriDto?> TicariMuavinAsync(
        PatronHesapKodlari.Panel panel, CalismaFirmasi f, PatronOptions o,
        string kod, string? baslangic, string? bitis, string? tur, CancellationToken ct)
    {
        // An empty code gets the same message as a code that matches no card.
        if (kod.Length == 0) throw new PatronIstekHatasi("Bu kart panelin kapsamında değil.");

        DateTime bugun = TrZaman.Simdi().Date;
        var (bas, bit) = PatronTarihAraligi.Coz(baslangic, bitis, bugun, MuavinAzamiGun);

        var secenek = PatronTicariSecenekleri.Coz(o.Ticari);
        // Always passes yenile: false, so a cached raw commercial read is reused when one exists,
        // whatever refresh flag the caller sent.
        PatronTicariHam ham = await TicariHamAsync(f, secenek, bugun, yenile: false, ct);
        // The credit summary is built only for the "kredi" panel, whose cards depend on it.
        PatronKrediSozlesmeleriDto? kredi = panel.Anahtar == "kredi" ? await KrediDtoAsync(f, o, bugun, false, ct) : null;

        var istenenTur = string.IsNullOrWhiteSpace(tur) ? null : tur.Trim();
        // Cards are matched to the code case-insensitively; when a kind is given, they are also
        // narrowed to that kind.
        List<PatronPanelKarti> kartlar = [.. PatronTicariHesabi.PanelKartlari(panel, ham, secenek, kredi)
            .Where(k => string.Equals(k.Kod, kod, StringComparison.OrdinalIgnoreCase))
            .Where(k => istenenTur == null || string.Equals(k.KartTuru, istenenTur, StringComparison.OrdinalIgnoreCase))];
        if (kartlar.Count == 0) throw new PatronIstekHatasi("Bu kart panelin kapsamında değil.");
        // When one code appears under several card kinds, the request is rejected with the list of
        // kinds, and the caller must repeat it with the tur parameter.
        if (kartlar.Count > 1)
            throw new PatronIstekHatasi("Bu kod panelde birden çok kart türünde var ("
                + string.Join(", ", kartlar.Select(k => k.KartTuru)) + "); 'tur' parametresiyle seçin.");
        PatronPanelKarti kart = kartlar[0];

        // A non-null currency code marks a foreign-currency card. It tells the repository to read
        // currency amounts and is passed on to the movement builder.
        int? dovizCinsi = PatronTicariHesabi.KartDovizi(kart);
        PatronTicariMuavinHam ham2;
        using (CalismaFirmasiBaglami.Kullan(f.Kod))
            ham2 = await repository.TicariHareketlerAsync(
                kart.Cins, kart.Kod,
                kart.GrupSuzgecli ? secenek.MevduatGruplari : null,
                dovizCinsi != null,
                bas, bit, bugun, MuavinSiniri, ct);

        return PatronTicariHesabi.Hareketler(panel, f.Kod, kart, bas, bit, ham2, dovizCinsi);
    }

    /// <summary>
    /// Returns the same data as the cheque card but as the full merged DTO, and throws when every
    /// company failed instead of returning an error card.
    /// </summary>
    public async Task<PatronCekSenetDto?> CekSenetAsync(string? firma, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await CekSenetFirmalardaAsync(secim, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.CekSenet(hamlar, secim.Secim, secim.Konsolide);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    /// <summary>
    /// Credit contracts take no intercompany context; each company's raw read is shared through the
    /// KrediHamAnahtari cache key.
    /// </summary>
    public async Task<PatronKrediSozlesmeleriDto?> KrediSozlesmeleriAsync(string? firma, bool yenile, CancellationToken ct = default)
    {
        var secim = Sec(firma);
        var (hamlar, _) = await KrediFirmalardaAsync(secim, yenile, secenekler.CurrentValue, ct);
        TumuDustuyseFirlat(hamlar);
        return PatronBirlestirme.Kredi(hamlar, secim.Secim, secim.Konsolide);
    }

    /// <summary>Bir kredinin taksit tablosu.</summary>
    public async Task<PatronKrediTaksitTablosuDto?> KrediTaksitleriAsync(
        string kod, string? firma, bool yenile, CancellationToken ct = default)
    {
        // The instalment table is shown for a single company only; a consolidated selection is
        // rejected.
        var secim = Sec(firma);
        if (secim.Konsolide)
            throw new PatronIstekHatasi("Kredi taksit tablosu tek bir firma için görüntülenir; önce firmayı seçin.");

        string aranan = (kod ?? "").Trim();
        // A blank code returns null before any data is read.
        if (aranan.Length == 0) return null;

        var o = secenekler.CurrentValue;
        DateTime bugun = TrZaman.Simdi().Date;
        var f = secim.Firmalar[0];
        // Uses the same raw credit cache key as the credit card and panel, so within the cache
        // lifetime the table and the card are built from the same read.
        PatronKrediHam ham = await KrediHamAsync(f, bugun, yenile, ct);
        return PatronKrediHesabi.TaksitTablosu(f.Kod, ham.Sozlesmeler, ham.Taksitler,
            aranan, bugun, KrediPencereGun(o));
    }

    public async Task<PatronCariDto?> CariAsync(string? firma, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await CariFirmalardaAsync(secim, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.Cari(hamlar, secim.Secim, secim.Konsolide, o.Cari.EnBuyukSayisi);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    /// <summary>
    /// The short overload applies no cost-centre or group filter and never uses "all history" mode.
    /// </summary>
    public async Task<PatronMasrafDto?> MasrafAsync(string? firma, string? baslangic, string? bitis, string? kirilim,
        bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await MasrafFirmalardaAsync(secim, baslangic, bitis, kirilim, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.Masraf(hamlar, secim.Secim, secim.Konsolide, o.Masraf.SatirSiniri);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    public async Task<PatronProjeDto?> ProjeAsync(string? firma, string? baslangic, string? bitis, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await ProjeFirmalardaAsync(secim, baslangic, bitis, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.Proje(hamlar, secim.Secim, secim.Konsolide, o.Proje.SatirSiniri);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    public async Task<PatronStokDto?> StokAsync(string? firma, string? baslangic, string? bitis, string? kirilim,
        bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await StokFirmalardaAsync(secim, baslangic, bitis, kirilim, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.Stok(hamlar, secim.Secim, secim.Konsolide, o.Stok.GrupSiniri, StokKalemSiniri);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    public async Task<PatronNakitAkisDto?> NakitAkisAsync(string? firma, string? kirilim, string? proje, string? merkez,
        bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await NakitAkisFirmalardaAsync(secim, kirilim, proje, merkez, yenile, o, baglam, ct);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.NakitAkis(hamlar, secim.Secim, secim.Konsolide, NakitKalemSiniri);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        return kalemli;
    }

    /// <summary>
    /// Overdue list mode: the look-back becomes TumGecmisGun, no opening balances or TL conversion
    /// are applied, no credit card rows are added, and 0 is passed as the item cap to the merge.
    /// </summary>
    public async Task<PatronNakitAkisDto?> VadesiGecmisKalemleriAsync(string? firma, string? merkez, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (hamlar, _) = await NakitAkisFirmalardaAsync(secim, null, null, merkez, yenile, o, baglam, ct, tumGecmis: true);
        TumuDustuyseFirlat(hamlar);
        return PatronBirlestirme.NakitAkis(hamlar, secim.Secim, secim.Konsolide, 0);
    }

    /// <summary>
    /// Builds one diagnostic record per selected company. Each record holds data counts, per-panel
    /// balances, comparisons with the other source for cash and bank, intercompany notes and setup
    /// warnings. A failing company gets an error message on its record, and the method does not
    /// throw when all of them fail.
    /// </summary>
    public async Task<PatronVeriDurumuDto?> VeriDurumuAsync(string? firma, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        List<string> uyarilar = [];
        // Setup warnings from the source, commercial options, intercompany rule and panel
        // resolvers collect into one list that is shared by every company's notes.
        string kaynak = PatronKaynagi.Coz(o.Kaynak, uyarilar);
        var secenek = PatronTicariSecenekleri.Coz(o.Ticari, uyarilar);
        var kural = PatronGrupIciKurali.Coz(o.Konsolide, CalismaFirmalari.Coz(yapilandirma), secenek, uyarilar);
        var grupCarileri = new Dictionary<string, IReadOnlyList<PatronCariGrupSatiri>>(StringComparer.OrdinalIgnoreCase);
        bool grupCarisiOkunamadi = false;
        bool ticariKip = kaynak == PatronKaynagi.Ticari;
        if (ticariKip && (o.Proje.GelirOnekleri is { Length: > 0 } || o.Proje.GiderOnekleri is { Length: > 0 }))
            uyarilar.Add("Patron:Proje:GelirOnekleri/GiderOnekleri yalnız muhasebe kaynağında kullanılır; ticari kaynakta yok sayıldı.");
        var paneller = HesapPanelleri(o, kaynak, uyarilar);
        DateTime bugun = TrZaman.Simdi().Date;
        // The comparison uses the opposite source: the accounting panels in commercial mode, the
        // commercial panel set otherwise.
        string kiyasKaynagi = ticariKip ? PatronKaynagi.Muhasebe : PatronKaynagi.Ticari;
        IReadOnlyList<PatronHesapKodlari.Panel> kiyasPanelleri = ticariKip
            ? PatronHesapKodlari.Coz(o, null) : PatronTicariPanelleri.Hepsi;
        var sonuc = new List<PatronFirmaVeriDurumuDto>();
        foreach (var f in secim.Firmalar)
        {
            ct.ThrowIfCancellationRequested();
            var dto = new PatronFirmaVeriDurumuDto { FirmaKod = f.Kod, FirmaAd = f.Ad, Kaynak = kaynak };
            try
            {
                PatronVeriSayimlari sayim;
                using (CalismaFirmasiBaglami.Kullan(f.Kod))
                    sayim = await repository.VeriSayimlariAsync(bugun, bugun.AddMonths(-12), ct);

                var panelDurumlari = new List<PatronHesapPaneliDurumuDto>();
                var panelNotlari = new List<string>();
                foreach (var p in paneller)
                {
                    // Panel values go through the same cache keys as the dashboard, so a recent
                    // dashboard read can be reused here.
                    var (deger, hata, _) = await TekFirmadaAsync(f,
                        HesapPaneliAnahtari(p, o, kaynak, secenek, bugun),
                        yenile, c => HesapPaneliHesaplaAsync(p, f, o, kaynak, secenek, bugun, yenile, c), ct);
                    if (deger == null)
                    {
                        // A failed panel aborts this company's record, via the catch below. The
                        // exception is the accounting source with a panel read from the commercial
                        // source, such as the credit card panel, which only adds a note and is
                        // left out.
                        if (ticariKip || PanelKaynagi(p, kaynak) != PatronKaynagi.Ticari)
                            throw new InvalidOperationException(hata);
                        // muhasebe kaynağında ticari kayıttan okunan panel okunamadıysa notta belirtilir
                        panelNotlari.Add($"{p.Baslik} paneli ticari kayıttan okunamadı; raporda yer almıyor.");
                        continue;
                    }
                    var durum = new PatronHesapPaneliDurumuDto
                    {
                        Anahtar = p.Anahtar,
                        Baslik = p.Baslik,
                        HesapSayisi = deger.Hesaplar.Count,
                        Bakiye = deger.Toplam,
                        SonHareketTarihi = deger.Hesaplar.Max(h => h.SonHareketTarihi),
                        DovizliKart = deger.DovizliHesaplar.Count
                    };
                    // Notes from panels read from the commercial source are prefixed with the
                    // panel title. The foreign-currency card note for the same count is dropped
                    // because DovizliKart already carries that number.
                    if (ticariKip || PanelKaynagi(p, kaynak) == PatronKaynagi.Ticari)
                    {
                        // Dövizli kart notu panel durumunda ayrıca gösterildiği için tekrar yazılmaz.
                        panelNotlari.AddRange(deger.Notlar
                            .Where(n => n != PatronTicariHesabi.DovizliKartNotu(deger.DovizliHesaplar.Count))
                            .Select(n => $"{p.Baslik}: {n}"));
                        panelNotlari.AddRange(deger.KurulumNotlari.Select(n => $"{p.Baslik}: {n}"));
                    }
                    var karsi = kiyasPanelleri.FirstOrDefault(k => k.Anahtar == p.Anahtar);
                    // Only asset "kasa" and "banka" panels that have a counterpart are compared.
                    // In commercial mode this also requires the accounting side to have at least
                    // one voucher date.
                    if ((p.Yon == PatronBakiyeYonu.Varlik && p.Anahtar is "kasa" or "banka")
                        && karsi != null
                        && (!ticariKip || sayim.MuhasebeSonFisTarihi != null))
                    {
                        // kasa/banka bakiyesi diğer kaynaktaki karşılığıyla kıyaslanır
                        var (karsiDeger, _, _) = await TekFirmadaAsync(f,
                            HesapPaneliAnahtari(karsi, o, kiyasKaynagi, secenek, bugun), yenile,
                            c => HesapPaneliHesaplaAsync(karsi, f, o, kiyasKaynagi, secenek, bugun, yenile, c), ct);
                        // In commercial mode the counterpart fills the accounting balance. In
                        // accounting mode it fills the commercial balance and adds its notes,
                        // leaving out setup notes that mention "Patron:" configuration keys.
                        if (karsiDeger != null && ticariKip)
                            durum.MuhasebeBakiye = karsiDeger.Toplam;
                        else if (karsiDeger != null)
                        {
                            durum.TicariBakiye = karsiDeger.Toplam;
                            panelNotlari.AddRange(karsiDeger.Notlar.Select(n => $"{p.Baslik}: {n}"));
                            panelNotlari.AddRange(karsiDeger.KurulumNotlari
                                .Where(n => !n.Contains("Patron:", StringComparison.Ordinal))
                                .Select(n => $"{p.Baslik}: {n}"));
                        }
                    }
                    panelDurumlari.Add(durum);
                }

                // Şirketler arası cari: öneklere göre grup carileri okunur.
                if (!kural.Bos)
                {
                    // A company with no active prefixes still gets an empty entry, so the entry
                    // count can later match the number of selected companies.
                    if (kural.Onekler(f.Kod).Count == 0)
                    {
                        grupCarileri[f.Kod] = [];
                        panelNotlari.Add("Bu firmada etkin şirketler arası önek yok; bu firmada eleme yapılmaz.");
                    }
                    else
                    {
                        // Uses the same count, common panel and cache key as the current-account
                        // card, so the raw read can be shared.
                        int n = CariSayisi(o);
                        var ortak = PatronCariHesabi.OrtakPaneli(o.Cari);
                        var (cariHam, _, _) = await TekFirmadaAsync(f,
                            CariAnahtari(f, n, kural, ortak),
                            yenile,
                            c => repository.CariAsync(f.Kod, n, kural.Panel(f.Kod), ortak, c), ct);
                        // A failed read sets a flag that suppresses the consolidated intercompany
                        // notes below.
                        if (cariHam == null)
                            { grupCarisiOkunamadi = true; panelNotlari.Add("Şirketler arası cari okunamadı."); }
                        else
                        {
                            grupCarileri[f.Kod] = cariHam.GrupCarileri;
                            panelNotlari.AddRange(PatronGrupIci.VeriDurumuNotlari(kural.Onekler(f.Kod), cariHam.GrupCarileri));
                        }
                    }
                }

                // The counts are copied only after every panel and intercompany step has
                // succeeded.
                dto.MuhasebeSonFisTarihi = sayim.MuhasebeSonFisTarihi;
                dto.MuhasebeSatir12Ay = sayim.MuhasebeSatir12Ay;
                dto.CariHareket12Ay = sayim.CariHareket12Ay;
                dto.ProjeKodluHareket12Ay = sayim.ProjeKodluHareket12Ay;
                dto.SrmKodluHareket12Ay = sayim.SrmKodluHareket12Ay;
                dto.DovizliHareket12Ay = sayim.DovizliHareket12Ay;
                dto.KrediSozlesmesi = sayim.KrediSozlesmesi;
                dto.KrediTaksitPlaniSatiri = sayim.KrediTaksitPlaniSatiri;
                dto.FirmaKrediKarti = sayim.FirmaKrediKarti;
                dto.AcikCekSenet = sayim.AcikCekSenet;
                dto.MasrafKarti = sayim.MasrafKarti;
                dto.GrupKodluMasrafKarti = sayim.GrupKodluMasrafKarti;
                dto.Proje = sayim.Proje;
                dto.HesapPanelleri = panelDurumlari;
                // The notes combine the counts, panel statuses, shared setup warnings and this
                // company's panel notes, judged against today.
                dto.Notlar = PatronVeriDurumu.Notlar(sayim, panelDurumlari, uyarilar, bugun, kaynak, panelNotlari);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any failure other than the caller's cancellation is logged and reported as the
                // generic message. Because the fields above are assigned last, the record then
                // holds only the code, name, source and error.
                logger.LogError(ex, "Patron veri durumu {Firma} firmasında alınamadı", f.Kod);
                dto.Hata = FirmaHataMesaji;
            }
            sonuc.Add(dto);
        }

        // Consolidated notes appear only for a consolidated view with a rule. A single company
        // gets a fixed note. Otherwise notes are produced only when no company failed, no
        // intercompany read failed, and every company has a recorded intercompany list.
        IReadOnlyList<string> konsolideNotlari = secim.Konsolide && !kural.Bos
            ? secim.Firmalar.Count < 2
                ? ["Kurulumda tek firma var; şirketler arası eleme yapılmadı."]
                : grupCarisiOkunamadi || sonuc.Any(x => x.Hata != null) || grupCarileri.Count != secim.Firmalar.Count
                    ? []
                    : PatronGrupIci.KonsolideVeriDurumuNotlari(grupCarileri, kural)
            : [];
        return new PatronVeriDurumuDto { Firmalar = sonuc, Notlar = konsolideNotlari };
    }

    /// <summary>Hesap panelini seçili firmaların her birinde sırayla hesaplar.</summary>
    private Task<(IReadOnlyList<PatronFirmaSonucu<PatronHesapPaneliDto>> Hamlar, DateTime Utc)> HesapPaneliFirmalardaAsync(
        PatronHesapKodlari.Panel panel, PatronFirmaSecimi.Sonuc secim, bool yenile,
        PatronOptions o, CancellationToken ct)
    {
        // The inner key does not depend on the company, because TekFirmadaAsync adds the company
        // code and database to it.
        var bugun = TrZaman.Simdi().Date;
        string kaynak = PatronKaynagi.Coz(o.Kaynak);
        var secenek = PatronTicariSecenekleri.Coz(o.Ticari);
        return FirmalardaAsync(secim,
            f => HesapPaneliAnahtari(panel, o, kaynak, secenek, bugun),
            yenile,
            (f, c) => HesapPaneliHesaplaAsync(panel, f, o, kaynak, secenek, bugun, yenile, c),
            ct);
    }

    /// <summary>Muhasebe kaynağında panel hesap listesi <c>Patron:HesapPanelleri</c> ayarından okunur;
    /// verilmediyse varsayılanlar. Ticari kaynakta paneller kart tanımlarından çizilir ve ayar yok sayılır;
    /// <paramref name="uyarilar"/> verilirse bu durum kurulum uyarısı olarak eklenir.</summary>
    private static IReadOnlyList<PatronHesapKodlari.Panel> HesapPanelleri(PatronOptions o, string kaynak, List<string>? uyarilar = null)
    {
        // In the accounting source, panels come from the options. A kredi_karti entry is replaced
        // by the commercial definition of that panel while keeping the configured title.
        if (kaynak != PatronKaynagi.Ticari)
            return [.. PatronHesapKodlari.Coz(o, uyarilar).Select(p => p.Anahtar == "kredi_karti"
                ? PatronTicariPanelleri.Hepsi.First(t => t.Anahtar == p.Anahtar) with { Baslik = p.Baslik }
                : p)];
        // In the commercial source, configured panels are ignored; a warning is added only when a
        // list was configured and a warning list was passed.
        if (o.HesapPanelleri is { Length: > 0 }) uyarilar?.Add(
            "Patron:HesapPanelleri yalnız muhasebe kaynağında kullanılır; ticari kaynakta yok sayıldı (paneller kart tanımlarından çizilir).");
        return PatronTicariPanelleri.Hepsi;
    }

    /// <summary>Panelin bu daldaki asıl okuma kaynağı.</summary>
    private static string PanelKaynagi(PatronHesapKodlari.Panel panel, string kaynak)
        => panel.Anahtar == "kredi_karti" ? PatronKaynagi.Ticari : kaynak;

    /// <summary>
    /// The month count is clamped to 1–36, and the window starts on the first day of the month that
    /// many months back, counting the current month. For example, 12 months in June start on the
    /// first of July of the previous year.
    /// </summary>
    private static (int AySayisi, DateTime Baslangic) AkisPenceresi(PatronOptions o, DateTime bugun)
    {
        int aySayisi = Math.Clamp(o.AkisAySayisi, 1, 36);
        return (aySayisi, new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-(aySayisi - 1)));
    }

    /// <summary>
    /// Dispatches on PanelKaynagi, so kredi_karti always takes the commercial path.
    /// </summary>
    private Task<PatronHesapPaneliDto?> HesapPaneliHesaplaAsync(
        PatronHesapKodlari.Panel panel, CalismaFirmasi f, PatronOptions o, string kaynak,
        PatronTicariSecenekleri secenek, DateTime bugun, bool yenile, CancellationToken ct)
        => PanelKaynagi(panel, kaynak) == PatronKaynagi.Ticari
            ? TicariPaneliHesaplaAsync(panel, f, o, secenek, bugun, yenile, ct)
            : MuhasebePaneliHesaplaAsync(panel, f, o, bugun, ct);

    /// <summary>
    /// The accounting panel is read from the start of the flow window to today and built with the
    /// same month count.
    /// </summary>
    private async Task<PatronHesapPaneliDto?> MuhasebePaneliHesaplaAsync(
        PatronHesapKodlari.Panel panel, CalismaFirmasi f, PatronOptions o, DateTime bugun, CancellationToken ct)
    {
        var (aySayisi, akisBaslangic) = AkisPenceresi(o, bugun);
        PatronHesapPaneliHam ham = await repository.HesapPaneliAsync(panel, akisBaslangic, bugun, ct);
        return PatronHesapHesabi.Kur(panel, f.Kod, ham, akisBaslangic, aySayisi);
    }

    /// <summary>Ticari kaynakta hesap paneli: kart verisi, gerekirse kredi özeti ve TCMB kuruyla kurulur.</summary>
    private async Task<PatronHesapPaneliDto> TicariPaneliHesaplaAsync(
        PatronHesapKodlari.Panel panel, CalismaFirmasi f, PatronOptions o, PatronTicariSecenekleri secenek,
        DateTime bugun, bool yenile, CancellationToken ct)
    {
        // The commercial panel uses the same flow window as the accounting one.
        var (aySayisi, akisBaslangic) = AkisPenceresi(o, bugun);
        PatronTicariHam ham = await TicariHamAsync(f, secenek, bugun, yenile, ct);
        // Only the "kredi" panel needs the credit summary; it is built from the cached raw credit
        // read.
        PatronKrediSozlesmeleriDto? kredi = panel.Anahtar == "kredi"
            ? await KrediDtoAsync(f, o, bugun, yenile, ct) : null;
        // A null rate is passed through as is, and PatronTicariHesabi.Kur receives it.
        PatronDovizKuru? kur = await DovizKuruAsync(ct);
        return PatronTicariHesabi.Kur(panel, f.Kod, ham, secenek, kredi, akisBaslangic, aySayisi, kur);
    }

    /// <summary>TCMB kuru; okunamazsa null döner ve dövizli kartlar TL'ye çevrilmez.</summary>
    private async Task<PatronDovizKuru?> DovizKuruAsync(CancellationToken ct)
    {
        // Every cancellation exception propagates, while other failures are logged as warnings and
        // yield null.
        try
        {
            return await repository.DovizKuruAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Patron: TCMB kuru okunamadı; dövizli kartlar TL'ye çevrilmedi");
            return null;
        }
    }

    /// <summary>
    /// ZorunluAsync throws when the read fails. The key includes the credit account prefixes and
    /// today's date, so changing the prefixes or a new day forces a fresh read.
    /// </summary>
    private Task<PatronTicariHam> TicariHamAsync(
        CalismaFirmasi f, PatronTicariSecenekleri secenek, DateTime bugun, bool yenile, CancellationToken ct)
        => ZorunluAsync(f, $"ticari-ham|{string.Join(',', secenek.KrediCariOnekleri)}|{bugun:yyyyMMdd}", yenile,
            c => repository.TicariHamAsync(secenek.KrediCariOnekleri, bugun, c), ct);

    /// <summary>Hesap paneli önbellek anahtarı. Ticari kredi paneli <see cref="KrediAnahtari"/>'nı da katar.</summary>
    private static string HesapPaneliAnahtari(PatronHesapKodlari.Panel p, PatronOptions o, string kaynak,
        PatronTicariSecenekleri secenek, DateTime bugun)
    {
        // The key holds every input that shapes the panel. The commercial key uses the options
        // signature, and the credit panel also appends KrediAnahtari because the credit settings
        // change its cards. The accounting key uses the prefixes, exclusions, direction, month
        // count and date.
        return PanelKaynagi(p, kaynak) == PatronKaynagi.Ticari
            ? $"hesap|ticari|{p.Anahtar}|{secenek.Imza()}|{o.AkisAySayisi}|{bugun:yyyyMMdd}"
              + (p.Anahtar == "kredi" ? "|" + KrediAnahtari(o, bugun) : "")
            : $"hesap|muhasebe|{p.Anahtar}|{string.Join(',', p.Onekler)}|{string.Join(',', p.Haric)}|{p.Yon}|{o.AkisAySayisi}|{bugun:yyyyMMdd}";
    }

    /// <summary>
    /// Uses the same clamped calendar months and overdue window that KrediKur applies, plus the
    /// date.
    /// </summary>
    private static string KrediAnahtari(PatronOptions o, DateTime bugun)
        => $"kredi|{Math.Clamp(o.Kredi.TakvimAySayisi, 1, 36)}|{KrediPencereGun(o)}|{bugun:yyyyMMdd}";

    /// <summary>
    /// The overdue window for credits is clamped to 0..TumGecmisGun days.
    /// </summary>
    private static int KrediPencereGun(PatronOptions o) => Math.Clamp(o.Kredi.GecikmisPencereGun, 0, TumGecmisGun);

    /// <summary>
    /// The raw credit key depends only on the date, because the options are applied after the cache
    /// in KrediKur and changing them needs no new read.
    /// </summary>
    private static string KrediHamAnahtari(DateTime bugun) => $"kredi-ham|{bugun:yyyyMMdd}";

    private Task<PatronKrediHam> KrediHamAsync(
        CalismaFirmasi f, DateTime bugun, bool yenile, CancellationToken ct)
        => ZorunluAsync(f, KrediHamAnahtari(bugun), yenile, c => repository.KrediAsync(bugun, c), ct);

    /// <summary>
    /// Combines the cached raw read with KrediKur for the single-company commercial panels.
    /// </summary>
    private async Task<PatronKrediSozlesmeleriDto> KrediDtoAsync(
        CalismaFirmasi f, PatronOptions o, DateTime bugun, bool yenile, CancellationToken ct)
        => KrediKur(f, o, bugun, await KrediHamAsync(f, bugun, yenile, ct));

    /// <summary>
    /// Applies the clamped calendar months (1–36) and the overdue window to the raw contracts and
    /// instalments.
    /// </summary>
    private static PatronKrediSozlesmeleriDto KrediKur(CalismaFirmasi f, PatronOptions o, DateTime bugun,
        PatronKrediHam ham)
        => PatronKrediHesabi.Kur(f.Kod, ham.Sozlesmeler, ham.Taksitler,
            bugun, Math.Clamp(o.Kredi.TakvimAySayisi, 1, 36), KrediPencereGun(o));

    /// <summary>Grup içi kuralını ve seçime göre etkinliğini çözer: eleme yalnız konsolide ve en az iki firmada etkindir.</summary>
    private GrupIciBaglami Baglam(PatronFirmaSecimi.Sonuc secim, PatronOptions o)
    {
        // The rule is resolved from the consolidation options, the configured company list and the
        // commercial options.
        var kural = PatronGrupIciKurali.Coz(o.Konsolide, CalismaFirmalari.Coz(yapilandirma), PatronTicariSecenekleri.Coz(o.Ticari));
        bool etkin = secim.Konsolide && !kural.Bos;
        // Etkin needs a consolidated view, a non-empty rule and at least two companies; TekFirma
        // is the same case with fewer than two. For example, consolidated with a rule and one
        // company gives Etkin false and TekFirma true.
        return new(kural, etkin && secim.Firmalar.Count >= 2, TekFirma: etkin && secim.Firmalar.Count < 2);
    }

    /// <summary>
    /// EtkinKural is null unless elimination is active, so the builders that receive it skip
    /// intercompany elimination.
    /// </summary>
    private sealed record GrupIciBaglami(PatronGrupIciKurali Kural, bool Etkin, bool TekFirma)
    {
        public PatronGrupIciKurali? EtkinKural => Etkin ? Kural : null;
    }

    /// <summary>
    /// Holds the raw cheque results per company, the cross-company matching (null when elimination
    /// is inactive or matching failed), a flag for a failed matching, and the oldest computation
    /// time.
    /// </summary>
    private sealed record CekKarari(
        IReadOnlyList<PatronFirmaSonucu<IReadOnlyList<PatronCekSenetHam>>> Hamlar,
        PatronCekEslesmesi? Eslesme,
        bool ZincirHatasi,
        DateTime Utc);

    /// <summary>
    /// Acilis and Mevcut are both null for a company when any of its opening panels could not be
    /// read.
    /// </summary>
    private sealed record NakitMevcutSonuc(decimal? Acilis, PatronNakitMevcutlarDto? Mevcut);

    /// <summary>
    /// Stores the computation time with the value, so a cache hit reports when the data was really
    /// computed.
    /// </summary>
    private sealed record OnbellekKaydi<T>(T Deger, DateTime HesaplanmaUtc);

    /// <summary>Kurulumda tek firma varken kartlara eklenen grup içi bilgisi.</summary>
    private static PatronGrupIciDto TekFirmaGrupIci(GrupIciBaglami b) => new()
    {
        Onekler = b.Kural.Gorunum(),
        Notlar = ["Kurulumda tek firma var; şirketler arası eleme yapılmadı."]
    };

    /// <summary>Cari panelinde listelenecek en büyük cari sayısı; geçersiz değer 1–100 aralığına çekilir.</summary>
    private static int CariSayisi(PatronOptions o) => Math.Clamp(o.Cari.EnBuyukSayisi, 1, 100);

    /// <summary>Ham cari verisinin önbellek anahtarı: sayı, grup içi kural imzası ve ortak panel önekleri.</summary>
    internal static string CariAnahtari(CalismaFirmasi f, int n, PatronGrupIciKurali kural, PatronHesapKodlari.Panel? ortak)
        => $"cari-ham|irs1|{n}|{kural.Imza(f.Kod)}|or={string.Join(',', ortak?.Onekler ?? Array.Empty<string>())}";

    /// <summary>Açık çek/senetleri tüm seçili firmalarda okur ve grup içi etkinse şirketler arası eşleştirmeyi yapar;
    /// pano turunda karar kartlar arasında paylaşılır.</summary>
    private async Task<CekKarari> CekKarariAsync(
        PatronFirmaSecimi.Sonuc secim, bool yenile, GrupIciBaglami b, CancellationToken ct)
    {
        // The date used in both the sharing key and the raw cache key is today in Turkey time.
        var bugun = TrZaman.Simdi().Date;
        // The sharing key covers the selection, date, active flag and each company's rule
        // signature, so a decision is reused only for the same inputs.
        var anahtar = $"{secim.Secim}|{bugun:yyyyMMdd}|{b.Etkin}|" +
            string.Join(';', secim.Firmalar.Select(f => f.Kod + "=" + b.Kural.Imza(f.Kod)));
        // A stored decision is reused only while PanoAsync is running.
        if (_panoIcinde && _panoCekKarari is { } onceki && onceki.Anahtar == anahtar) return onceki.Deger;

        // The raw cheque read has the same inner key for every company; TekFirmadaAsync makes it
        // company-specific.
        var (hamlar, utc) = await FirmalardaAsync(secim,
            _ => $"cek-ham|{bugun:yyyyMMdd}",
            yenile, (_, c) => repository.CekSenetAcikAsync(bugun, c), ct);

        PatronCekEslesmesi? eslesme = null;
        bool zincirHatasi = false;
        // Matching runs only when elimination is active, and only over companies whose read
        // succeeded.
        if (b.Etkin)
        {
            try
            {
                eslesme = PatronGrupIci.Zincir(
                    [.. hamlar.Where(h => h.Deger != null).Select(h => (h.Firma.Kod, h.Deger!))], b.Kural);
            }
            catch (Exception ex)
            {
                // A matching failure is logged and leaves Eslesme null; the cards then show a note
                // instead of any elimination.
                zincirHatasi = true;
                logger.LogError(ex, "Patron: şirketler arası çek/senet eşleştirmesi yapılamadı");
            }
        }

        var karar = new CekKarari(hamlar, eslesme, zincirHatasi, utc);
        // The decision is stored only inside a dashboard run, so later detail calls recompute it.
        if (_panoIcinde) _panoCekKarari = (anahtar, karar);
        return karar;
    }

    /// <summary>Çek/senet panelini firma başına çek kararından kurar.</summary>
    private async Task<(IReadOnlyList<PatronFirmaSonucu<PatronCekSenetDto>> Hamlar, DateTime Utc)> CekSenetFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, bool yenile,
        PatronOptions o, GrupIciBaglami b, CancellationToken ct)
    {
        // The overdue window is clamped to 0..TumGecmisGun days and the calendar to 1–24 months.
        var bugun = TrZaman.Simdi().Date;
        int pencere = Math.Clamp(o.CekSenet.GecikmisPencereGun, 0, TumGecmisGun);
        int takvim = Math.Clamp(o.CekSenet.TakvimAySayisi, 1, 24);
        CekKarari karar = await CekKarariAsync(secim, yenile, b, ct);
        List<PatronFirmaSonucu<PatronCekSenetDto>> sonuclar = new(karar.Hamlar.Count);
        foreach (var h in karar.Hamlar)
        {
            // A company whose raw read failed keeps its original error.
            if (h.Deger == null)
            {
                sonuclar.Add(new PatronFirmaSonucu<PatronCekSenetDto>(h.Firma, null, h.Hata));
                continue;
            }
            try
            {
                var dto = PatronCekSenetHesabi.Kur(h.Firma.Kod, h.Deger, bugun, pencere, takvim,
                    b.Etkin ? karar.Eslesme?.Elenen(h.Firma.Kod) : null);
                // Replaces the builder's intercompany block with one that adds the matching
                // difference and notes.
                if (b.Etkin) dto.GrupIciElenen = CekGrupIci(dto.GrupIciElenen, b, karar, h.Firma.Kod);
                sonuclar.Add(new PatronFirmaSonucu<PatronCekSenetDto>(h.Firma, dto, null));
            }
            catch (Exception ex)
            {
                // A build failure in one company is logged and becomes the generic message; the
                // other companies continue.
                logger.LogError(ex, "Patron: {Firma} firmasının çek/senet paneli hesaplanamadı", h.Firma.Kod);
                sonuclar.Add(new PatronFirmaSonucu<PatronCekSenetDto>(h.Firma, null, FirmaHataMesaji));
            }
        }
        return (sonuclar, karar.Utc);
    }

    /// <summary>Çek/senet kartının grup içi bilgisi; eşleştirme yapılamadıysa yalnız not döner.</summary>
    private static PatronGrupIciDto? CekGrupIci(PatronGrupIciDto? kalemli, GrupIciBaglami b, CekKarari karar, string firmaKod)
    {
        // Without a matching result, only the prefixes and a note are returned, so the card states
        // that no cheques were eliminated.
        if (karar.Eslesme == null)
            return new PatronGrupIciDto
            {
                Onekler = b.Kural.Gorunum(),
                Notlar = ["Şirketler arası evrak eşleştirmesi yapılamadı; çek/senet elenmedi."]
            };

        return new PatronGrupIciDto
        {
            Onekler = b.Kural.Gorunum(),
            Kalemler = kalemli?.Kalemler ?? [],
            Fark = karar.Eslesme.Fark(firmaKod),
            Notlar = karar.Eslesme.Notlar(firmaKod)
        };
    }

    /// <summary>
    /// Credit data per company: a cached raw read, then KrediKur with today's date and the credit
    /// options.
    /// </summary>
    private Task<(IReadOnlyList<PatronFirmaSonucu<PatronKrediSozlesmeleriDto>> Hamlar, DateTime Utc)> KrediFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, bool yenile,
        PatronOptions o, CancellationToken ct)
    {
        var bugun = TrZaman.Simdi().Date;
        return HamdanAsync(secim,
            _ => KrediHamAnahtari(bugun),
            yenile,
            (f, c) => repository.KrediAsync(bugun, c),
            (f, ham) => KrediKur(f, o, bugun, ham),
            ct);
    }

    private async Task<(IReadOnlyList<PatronFirmaSonucu<PatronCariDto>> Hamlar, DateTime Utc)> CariFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, bool yenile,
        PatronOptions o, GrupIciBaglami b, CancellationToken ct)
    {
        // The count is clamped to 1–100, and the same value goes into the cache key, the
        // repository read and the builder.
        int n = CariSayisi(o);
        var ortak = PatronCariHesabi.OrtakPaneli(o.Cari);
        // The rate is read once before the company loop and shared by all companies; it may be
        // null.
        PatronDovizKuru? kur = await DovizKuruAsync(ct);
        return await HamdanAsync(secim,
            f => CariAnahtari(f, n, b.Kural, ortak),
            yenile,
            (f, c) => repository.CariAsync(f.Kod, n, b.Kural.Panel(f.Kod), ortak, c),
            (f, ham) => PatronCariHesabi.Kur(f.Kod, ham, n, b.Etkin, b.Kural.Gorunum(), ortak?.Onekler, kur),
            ct);
    }

    private Task<(IReadOnlyList<PatronFirmaSonucu<PatronMasrafDto>> Hamlar, DateTime Utc)> MasrafFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, string? baslangic, string? bitis, string? kirilim,
        bool yenile, PatronOptions o, GrupIciBaglami b, CancellationToken ct,
        PatronMasrafHesabi.Suzgec? suzgec = null, bool tumu = false)
    {
        // The cache key holds the SQL start and the end text. Display ranges that share the same
        // end and SQL start therefore reuse one raw read.
        var (aralik, sqlBaslangic) = MasrafAraligi(baslangic, bitis, tumu);
        // The requested breakdown is resolved against the default from the expense options.
        var secilen = PatronMasrafKirilimi.Coz(kirilim, o.Masraf.Kirilim());
        int sinir = o.Masraf.SatirSiniri;
        return HamdanAsync(secim,
            f => $"masraf|{sqlBaslangic:yyyy-MM-dd}|{aralik.BitisMetni}",
            yenile,
            (f, c) => repository.MasrafAsync(f.Kod, sqlBaslangic, aralik.Bitis, c),
            (f, ham) => PatronMasrafHesabi.Kur(f.Kod, ham, aralik, secilen, sinir, b.EtkinKural, suzgec),
            ct);
    }

    private Task<(IReadOnlyList<PatronFirmaSonucu<PatronProjeDto>> Hamlar, DateTime Utc)> ProjeFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, string? baslangic, string? bitis, bool yenile,
        PatronOptions o, GrupIciBaglami b, CancellationToken ct)
    {
        // The project range is resolved against today and capped by MuavinAzamiGun.
        var aralik = PatronTarihAraligi.Coz(baslangic, bitis, TrZaman.Simdi().Date, MuavinAzamiGun);
        int sinir = o.Proje.SatirSiniri;
        // In the commercial source, excluded kinds come from the commercial options, and a missing
        // invoice list becomes empty.
        if (PatronKaynagi.Coz(o.Kaynak) == PatronKaynagi.Ticari)
        {
            var haric = PatronTicariSecenekleri.Coz(o.Ticari).ProjeHaricCinsleri;
            return HamdanAsync(secim,
                _ => $"proje|{PatronKaynagi.Ticari}|{aralik.BaslangicMetni}|{aralik.BitisMetni}",
                yenile,
                (f, c) => repository.ProjeTicariAsync(f.Kod, aralik.Baslangic, aralik.Bitis, c),
                (f, ham) => PatronProjeHesabi.KurTicari(f.Kod, ham.Tanimlar, ham.Faturalar ?? Array.Empty<PatronProjeFaturaHam>(),
                    ham.CariHareketler, ham.StokHareketler, aralik, sinir, haric, b.EtkinKural),
                ct);
        }
        // In the accounting source, the income and expense prefixes go into both the read and the
        // cache key.
        var gelir = o.Proje.Gelir();
        var gider = o.Proje.Gider();
        return HamdanAsync(secim,
            _ => $"proje|{PatronKaynagi.Muhasebe}|{aralik.BaslangicMetni}|{aralik.BitisMetni}|" +
                 $"{string.Join(',', gelir)}|{string.Join(',', gider)}",
            yenile,
            (f, c) => repository.ProjeAsync(f.Kod, aralik.Baslangic, aralik.Bitis, gelir, gider, c),
            (f, ham) => PatronProjeHesabi.Kur(f.Kod, ham.Tanimlar, ham.Fisler, ham.CariHareketler, ham.StokHareketler,
                aralik, gelir, gider, sinir, b.EtkinKural),
            ct);
    }

    private Task<(IReadOnlyList<PatronFirmaSonucu<PatronStokDto>> Hamlar, DateTime Utc)> StokFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, string? baslangic, string? bitis, string? kirilim,
        bool yenile, PatronOptions o, GrupIciBaglami b, CancellationToken ct)
    {
        var aralik = PatronTarihAraligi.Coz(baslangic, bitis, TrZaman.Simdi().Date, MuavinAzamiGun);
        var secilen = PatronStokKirilimi.Coz(kirilim, o.Stok.Kirilim());
        // The warehouse list comes from o.Stok.DepolariCoz applied to the balance warehouses in
        // the stock configuration.
        int[] depolar = o.Stok.DepolariCoz(StokOptions.Oku(yapilandirma).BakiyeDepolari);
        int grupSiniri = o.Stok.GrupSiniri;
        return HamdanAsync(secim,
            f => $"stok|{secilen}|{string.Join(',', depolar)}|{aralik.BaslangicMetni}|{aralik.BitisMetni}|" +
                 $"gi={b.Kural.Imza(f.Kod)}",
            yenile,
            (f, c) => repository.StokPaneliAsync(depolar, secilen, aralik.Baslangic, aralik.Bitis,
                b.Kural.Panel(f.Kod), c),
            (f, ham) => PatronStokHesabi.Kur(f.Kod, ham.Stoklar, ham.AylikSatis, aralik, secilen, ham.MaliyetKuru,
                ham.MaliyetKuruTarihi, secilen, grupSiniri, StokKalemSiniri, b.EtkinKural, o.Stok.KarAcik, o.Stok.GrupAdlari),
            ct);
    }

    private async Task<(IReadOnlyList<PatronFirmaSonucu<PatronNakitAkisDto>> Hamlar, DateTime Utc)> NakitAkisFirmalardaAsync(
        PatronFirmaSecimi.Sonuc secim, string? kirilim, string? proje, string? merkez,
        bool yenile, PatronOptions o, GrupIciBaglami b, CancellationToken ct, bool tumGecmis = false)
    {
        var bugun = TrZaman.Simdi().Date;
        // "Tüm geçmiş" (vadesi geçmiş listesi) modunda geri pencere en geniş değeri alır.
        int ileri = Math.Clamp(o.NakitAkis.IleriGun, 1, TumGecmisGun);
        // The forward window is clamped to 1..TumGecmisGun days and the backward one to
        // 0..TumGecmisGun.
        int geri = tumGecmis ? TumGecmisGun : Math.Clamp(o.NakitAkis.GeriGun, 0, TumGecmisGun);
        var secilen = PatronNakitAkisKirilimi.Coz(kirilim, o.NakitAkis.Kirilim());
        // Tarama penceresi hesap penceresinden her iki yönde TaramaPayiGun kadar geniş okunur.
        var taramaBas = bugun.AddDays(-(geri + TaramaPayiGun));
        // For example, GeriGun 30 and IleriGun 90 read from today−395 to today+455 days.
        var taramaBit = bugun.AddDays(ileri + TaramaPayiGun);
        // The cheque decision is needed only when elimination is active; inside PanoAsync it is
        // the one the cheque card already computed.
        CekKarari? karar = b.Etkin ? await CekKarariAsync(secim, yenile, b, ct) : null;
        // Opening balances are read only in the normal mode; the overdue list gets an empty
        // dictionary.
        IReadOnlyDictionary<string, NakitMevcutSonuc> mevcut = !tumGecmis
            ? await NakitMevcutlariAsync(secim, o, yenile, ct)
            : new Dictionary<string, NakitMevcutSonuc>();
        // TL conversion applies only in the normal mode with DovizliTlCevir on, and only then is
        // the rate read.
        bool tlCevir = !tumGecmis && o.NakitAkis.DovizliTlCevir;
        PatronDovizKuru? dovizKuru = tlCevir ? await DovizKuruAsync(ct) : null;
        // The raw key depends only on the scan dates, so different breakdown, project or
        // cost-centre requests reuse the same read.
        var sonuclar = await HamdanAsync(secim,
            _ => $"nakit|{taramaBas:yyyyMMdd}|{taramaBit:yyyyMMdd}",
            yenile,
            (f, c) => repository.NakitAkisAsync(taramaBas, taramaBit, c),
            (f, ham) =>
            {
                // The card payment offset and the excluded cards are resolved per company inside
                // the build step.
                int odemeFarki = o.NakitAkis.KartOdemeFarki();
                var kartHaric = PatronTicariSecenekleri.Coz(o.Ticari).KrediKartiHaric;
                var dto = PatronNakitAkisHesabi.Kur(f.Kod,
                    tumGecmis ? ham.Satirlar : KartSatirlariniEkle(ham, bugun, odemeFarki, kartHaric),
                    bugun, ileri, geri, secilen, ham.EslemeKullaniliyor, proje, merkez,
                    mevcut.TryGetValue(f.Kod, out var m) ? m.Acilis : null,
                    secilen, tumGecmis ? 0 : NakitKalemSiniri, b.EtkinKural, karar?.Eslesme?.Elenen(f.Kod),
                    karar is { ZincirHatasi: true } ? "Şirketler arası evrak eşleştirmesi yapılamadı; çek/senet elenmedi." : null,
                    mevcut.TryGetValue(f.Kod, out var mv) ? mv.Mevcut : null, dovizKuru, tlCevir,
                    PatronNakitAkisHesabi.KartOdemeNotuYaz(odemeFarki));
                // The unreadable-cards note and the negative-balance note are both added only in
                // the normal mode.
                if (ham.KartlarOkunamadi && !tumGecmis)
                    dto.Notlar = [.. dto.Notlar, "Kredi kartı borçları şu an okunamadı; nakit akışında yer almıyor."];
                if (!tumGecmis && KartEksiBakiyeNotu(ham, kartHaric) is { } eksiNotu)
                    dto.Notlar = [.. dto.Notlar, eksiNotu];
                return dto;
            },
            ct);
        return sonuclar;
    }

    /// <summary>Borçlu kredi kartları için ödeme tarihli nakit akışı satırları ekler; hariç tutulan kartlar atlanır.</summary>
    internal static IReadOnlyList<PatronNakitAkisHam> KartSatirlariniEkle(
        PatronNakitPaneliHam ham, DateTime bugun, int odemeGunuFarki, IReadOnlySet<string> haric)
    {
        // Without cards, the original row list is returned unchanged.
        if (ham.Kartlar is not { Count: > 0 } kartlar) return ham.Satirlar;
        var satirlar = new List<PatronNakitAkisHam>(ham.Satirlar);
        foreach (var kart in kartlar)
        {
            // Cards with zero or negative debt are skipped, as are codes in the excluded set,
            // matched case-insensitively.
            if (kart.Borc <= 0 || haric.Any(h => string.Equals(h, kart.Kod, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Each card debt becomes a "kredi_karti" row due on the date KartOdemeTarihi derives
            // from today, the card's cut-off day and the payment offset.
            satirlar.Add(new PatronNakitAkisHam("kredi_karti", false,
                PatronNakitAkisHesabi.KartOdemeTarihi(bugun, kart.KesimGunu, odemeGunuFarki),
                kart.Borc, kart.Kod, kart.Ad));
        }
        return satirlar;
    }

    /// <summary>Bakiyesi eksi görünen (hariç tutulmayan) kredi kartları için kısa uyarı notu; yoksa null.</summary>
    internal static string? KartEksiBakiyeNotu(PatronNakitPaneliHam ham, IReadOnlySet<string> haric)
    {
        // Non-excluded cards with negative balances are listed with the most negative first. Up to
        // three are shown by name, or by code when the name is blank, with amounts in tr-TR format
        // without decimals. For example, five such cards show three names followed by " ve 2 kart
        // daha".
        if (ham.Kartlar is not { Count: > 0 } kartlar) return null;
        var eksik = kartlar.Where(k => k.Borc < 0 && !haric.Any(h => string.Equals(h, k.Kod, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(k => k.Borc).ToList();
        if (eksik.Count == 0) return null;
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var ornek = string.Join(", ", eksik.Take(3).Select(k =>
            $"{(string.IsNullOrWhiteSpace(k.Ad) ? k.Kod : k.Ad.Trim())} ({k.Borc.ToString("N0", tr)} ₺)"));
        var daha = eksik.Count > 3 ? $" ve {eksik.Count - 3} kart daha" : "";
        return $"Bakiyesi eksi görünen kredi kartı: {ornek}{daha}. Harcamalar Mikro'da işlenmemiş olabilir; bu kartların borcu nakit akışında yer almıyor.";
    }

    /// <summary>Açılış panellerindeki mevcut bakiyeleri firma başına toplar; bir paneli okunamayan firmada açılış boş kalır.</summary>
    private async Task<IReadOnlyDictionary<string, NakitMevcutSonuc>> NakitMevcutlariAsync(
        PatronFirmaSecimi.Sonuc secim, PatronOptions o, bool yenile, CancellationToken ct)
    {
        // The result is keyed by company code, case-insensitively.
        var sonuc = new Dictionary<string, NakitMevcutSonuc>(StringComparer.OrdinalIgnoreCase);
        // Panel keys are trimmed, lowercased and de-duplicated. With none configured the
        // dictionary stays empty, and the cash flow gets no opening balances.
        var kodlar = (o.NakitAkis.AcilisPanelleri ?? [])
            .Select(a => (a ?? "").Trim().ToLowerInvariant()).Where(a => a.Length > 0).Distinct().ToList();
        if (kodlar.Count == 0) return sonuc;

        string kaynak = PatronKaynagi.Coz(o.Kaynak);
        // Keys that match no panel of the current source are dropped, and the configured order is
        // kept.
        var paneller = kodlar.Select(a => HesapPanelleri(o, kaynak).FirstOrDefault(p => p.Anahtar == a))
            .OfType<PatronHesapKodlari.Panel>().ToList();
        if (paneller.Count == 0) return sonuc;

        var okunan = new List<(PatronHesapKodlari.Panel Panel,
            IReadOnlyList<PatronFirmaSonucu<PatronHesapPaneliDto>> Sonuclar)>();
        // Each opening panel is read for every company through the normal cached panel path.
        foreach (var panel in paneller)
        {
            var (sonuclar, _) = await HesapPaneliFirmalardaAsync(panel, secim, yenile, o, ct);
            okunan.Add((panel, sonuclar));
        }

        bool dovizli = o.NakitAkis.DovizliTlCevir;
        foreach (var f in secim.Firmalar)
        {
            List<PatronNakitMevcutDto> satirlar = [];
            List<PatronNakitPanelToplamiDto> panelToplamlari = [];
            var dovizTotals = new SortedDictionary<int, decimal>();
            int cevrilemeyen = 0;
            decimal toplam = 0m;
            bool tam = true;
            // A single missing panel marks the company incomplete and stops summing for it.
            foreach (var (p, sonuclar) in okunan)
            {
                var d = sonuclar.FirstOrDefault(x => string.Equals(x.Firma.Kod, f.Kod, StringComparison.OrdinalIgnoreCase))?.Deger;
                if (d == null)
                {
                    tam = false;
                    break;
                }
                decimal panelToplami = d.Toplam;
                // TL accounts whose rounded balance is zero are skipped, and their balance is
                // already the TL amount.
                foreach (var h in d.Hesaplar.Where(h => PatronHesapHesabi.Yuvarla(h.Bakiye) != 0))
                    satirlar.Add(new PatronNakitMevcutDto
                    {
                        FirmaKod = f.Kod, Panel = p.Anahtar, Kod = h.Kod, Ad = h.Ad,
                        Tutar = h.Bakiye, TutarTl = h.Bakiye
                    });
                // Foreign accounts add to a per-currency total. Their TL equivalent is added to
                // the panel total only when conversion is on and a value exists; otherwise they
                // are counted as unconverted. For example, a card with a TL equivalent of 3,400
                // adds 3,400 when conversion is on, and adds 1 to the unconverted count when it is
                // off.
                foreach (var h in d.DovizliHesaplar.Where(h => PatronHesapHesabi.Yuvarla(h.Bakiye) != 0))
                {
                    if (h.DovizCinsi is int cins)
                        dovizTotals[cins] = dovizTotals.GetValueOrDefault(cins) + h.Bakiye;
                    decimal? karsiligi = dovizli ? h.TlKarsiligi : null;
                    if (!karsiligi.HasValue) cevrilemeyen++; else panelToplami += karsiligi.Value;
                    satirlar.Add(new PatronNakitMevcutDto
                    {
                        FirmaKod = f.Kod, Panel = p.Anahtar, Kod = h.Kod, Ad = h.Ad,
                        Tutar = h.Bakiye, DovizCinsi = h.DovizCinsi, TutarTl = karsiligi
                    });
                }
                // The panel title prefers the one on the DTO and falls back to the panel
                // definition.
                panelToplamlari.Add(new PatronNakitPanelToplamiDto
                {
                    Panel = p.Anahtar, Baslik = string.IsNullOrWhiteSpace(d.Baslik) ? p.Baslik : d.Baslik,
                    ToplamTl = PatronHesapHesabi.Yuvarla(panelToplami)
                });
                toplam += panelToplami;
            }
            if (!tam)
            {
                // An incomplete company gets nulls, so it is shown without an opening balance
                // rather than with a partial one.
                sonuc[f.Kod] = new NakitMevcutSonuc(null, null);
                continue;
            }
            // Panel totals are rounded one by one for display, but the grand total sums the
            // unrounded values and is rounded once.
            toplam = PatronHesapHesabi.Yuvarla(toplam);
            sonuc[f.Kod] = new NakitMevcutSonuc(toplam, new PatronNakitMevcutlarDto
            {
                Satirlar = satirlar, Paneller = panelToplamlari, ToplamTl = toplam,
                DovizliToplamlar = [.. dovizTotals.Select(x => new PatronNakitDovizToplamiDto
                    { DovizCinsi = x.Key, Toplam = PatronHesapHesabi.Yuvarla(x.Value) })],
                CevrilemeyenKart = cevrilemeyen
            });
        }
        return sonuc;
    }

    /// <summary>Ham okuma + firma başına hesap; sonuç seçim sırasıyla.</summary>
    private async Task<(IReadOnlyList<PatronFirmaSonucu<TDto>> Hamlar, DateTime Utc)> HamdanAsync<THam, TDto>(
        PatronFirmaSecimi.Sonuc secim, Func<CalismaFirmasi, string> anahtar, bool yenile,
        Func<CalismaFirmasi, CancellationToken, Task<THam>> oku, Func<CalismaFirmasi, THam, TDto> kur,
        CancellationToken ct) where THam : class where TDto : class
    {
        // The raw results are cached, not the DTOs, so option changes applied in kur take effect
        // without a new read.
        var (sonuclar, enEski) = await FirmalardaAsync(secim, anahtar, yenile, oku, ct);
        List<PatronFirmaSonucu<TDto>> hamlar = new(sonuclar.Count);
        foreach (var s in sonuclar)
        {
            if (s.Deger == null)
            {
                hamlar.Add(new PatronFirmaSonucu<TDto>(s.Firma, null, s.Hata));
                continue;
            }
            try
            {
                // A build failure in one company is logged and stored as the generic message; the
                // results keep the selection order.
                hamlar.Add(new PatronFirmaSonucu<TDto>(s.Firma, kur(s.Firma, s.Deger), null));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Patron: {Firma} firmasının paneli hesaplanamadı", s.Firma.Kod);
                hamlar.Add(new PatronFirmaSonucu<TDto>(s.Firma, null, FirmaHataMesaji));
            }
        }
        return (hamlar, enEski);
    }

    /// <summary>Tek firmayı ortak akışla okur; değer alınamazsa hata fırlatır.</summary>
    private async Task<TDto> ZorunluAsync<TDto>(
        CalismaFirmasi f, string anahtar, bool yenile, Func<CancellationToken, Task<TDto>> hesapla,
        CancellationToken ct) where TDto : class
    {
        // Turns the null-with-message result into an exception for callers that need a value.
        var (dto, hata, _) = await TekFirmadaAsync(f, anahtar, yenile, hesapla, ct);
        return dto ?? throw new InvalidOperationException(hata ?? FirmaHataMesaji);
    }

    /// <summary>Seçili firmaları sırayla hesaplar; sonuç seçilen firmaların sırasıyla döner.</summary>
    private async Task<(IReadOnlyList<PatronFirmaSonucu<T>> Sonuclar, DateTime Utc)> FirmalardaAsync<T>(
        PatronFirmaSecimi.Sonuc secim, Func<CalismaFirmasi, string> anahtar, bool yenile,
        Func<CalismaFirmasi, CancellationToken, Task<T>> hesapla, CancellationToken ct) where T : class
    {
        // Companies are read one after another in selection order, with a cancellation check
        // before each.
        List<PatronFirmaSonucu<T>> sonuclar = new(secim.Firmalar.Count);
        var enEski = DateTime.UtcNow;
        foreach (var f in secim.Firmalar)
        {
            ct.ThrowIfCancellationRequested();
            var (dto, hata, hesaplanma) = await TekFirmadaAsync(f, anahtar(f), yenile, c => hesapla(f, c), ct);
            sonuclar.Add(new PatronFirmaSonucu<T>(f, dto, hata));
            // Yalnız gerçekten okunabilmiş (null değil) sonuçların zamanı dikkate alınır
            if (dto != null && hesaplanma < enEski) enEski = hesaplanma;
        }
        return (sonuclar, enEski);
    }

    /// <summary>Tek firmada önbellekli hesap: önbellekte yoksa firma bağlamında hesaplanır ve saklanır;
    /// hata olursa değer null, hata mesajı dolu döner.</summary>
    private async Task<(T? Deger, string? Hata, DateTime Hesaplanma)> TekFirmadaAsync<T>(
        CalismaFirmasi f, string anahtar, bool yenile, Func<CancellationToken, Task<T>> hesapla,
        CancellationToken ct) where T : class
    {
        // The cache lifetime is read on each call, and a value of zero or less disables both cache
        // lookup and cache storage.
        int sure = secenekler.CurrentValue.OnbellekSaniye;
        // The full key adds the company code and its database to the inner key, so identical inner
        // keys from different companies do not collide.
        string tamAnahtar = $"patron|{f.Kod}|{f.MikroVeritabani}|{anahtar}";
        // A refresh request skips only the lookup; the new result is still stored and replaces the
        // old entry.
        if (!yenile && sure > 0 && onbellek.TryGetValue(tamAnahtar, out OnbellekKaydi<T>? kayit) && kayit != null)
            return (kayit.Deger, null, kayit.HesaplanmaUtc);

        try
        {
            T deger;
            // The computation runs inside the company's working context, wrapped in
            // SqlDeadlockYeniden.OkumaAsync with a label built from the key and company.
            using (CalismaFirmasiBaglami.Kullan(f.Kod))
                deger = await SqlDeadlockYeniden.OkumaAsync(() => hesapla(ct), logger, "patron:" + anahtar + ":" + f.Kod, ct);
            // The time is taken after a successful computation and stored with the value.
            var hesaplanma = DateTime.UtcNow;
            if (sure > 0)
                onbellek.Set(tamAnahtar, new OnbellekKaydi<T>(deger, hesaplanma), TimeSpan.FromSeconds(sure));
            return (deger, null, hesaplanma);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failures are logged with the inner key and company; the caller gets the generic
            // message and the current time.
            logger.LogError(ex, "Patron: {Anahtar} {Firma} firmasında hesaplanamadı", anahtar, f.Kod);
            return (null, FirmaHataMesaji, DateTime.UtcNow);
        }
    }

    /// <summary>Tüm firmalar başarısızsa sahte boş veri yerine hata fırlatılır.</summary>
    private static void TumuDustuyseFirlat<T>(IReadOnlyList<PatronFirmaSonucu<T>> sonuclar) where T : class
    {
        // Uses HepsiDustu, so an empty company list does not throw.
        if (HepsiDustu(sonuclar)) throw new InvalidOperationException("Patron verisi hiçbir firmada alınamadı.");
    }

    private PatronFirmaSecimi.Sonuc Sec(string? firma)
    {
        // The selection is resolved from the configured companies, the requested value and the
        // current working-context code. A null result becomes a request error carrying the
        // resolver's message.
        var sonuc = PatronFirmaSecimi.Coz(CalismaFirmalari.Coz(yapilandirma), firma,
            CalismaFirmasiBaglami.Kod, out string? hata);
        return sonuc ?? throw new PatronIstekHatasi(hata ?? "Firma çözülemedi.");
    }

    /// <summary>
    /// Lists every configured company, not only the selected ones.
    /// </summary>
    private List<PatronFirmaDto> TumFirmalar() => CalismaFirmalari.Coz(yapilandirma)
        .Select(f => new PatronFirmaDto { Kod = f.Kod, Ad = f.Ad }).ToList();

    /// <summary>
    /// A blank value returns null, meaning no filter; entries are trimmed and empty ones removed.
    /// </summary>
    private static HashSet<string>? Liste(string? virgullu)
        => string.IsNullOrWhiteSpace(virgullu)
            ? null
            : [.. virgullu.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>Masraf tarih aralığı; "tüm geçmiş" seçilirse başlangıç <see cref="TumuBaslangici"/> olur.
    /// SQL en az bitiş ayıyla biten 12 ayı okur.</summary>
    private static (PatronTarihAraligi.Aralik Aralik, DateTime SqlBaslangic) MasrafAraligi(string? baslangic, string? bitis, bool tumu)
    {
        // In "all history" mode the start is the fixed date, with a span limit of 40000 days so
        // the cap does not cut the range.
        DateTime bugun = TrZaman.Simdi().Date;
        PatronTarihAraligi.Aralik aralik = tumu
            ? PatronTarihAraligi.Coz(TumuBaslangici.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), bitis, bugun, 40000)
            : PatronTarihAraligi.Coz(baslangic, bitis, bugun, MuavinAzamiGun);
        // The SQL start is the first day of the end month moved back 11 months, or the range start
        // if that is earlier. For example, an end in March reads from the first of April the year
        // before, unless the range starts earlier.
        DateTime sqlBas = new DateTime(aralik.Bitis.Year, aralik.Bitis.Month, 1).AddMonths(-11);
        return (aralik, aralik.Baslangic < sqlBas ? aralik.Baslangic : sqlBas);
    }

    /// <summary>
    /// The full expense overload adds the cost-centre and group filter and the "all history" mode.
    /// </summary>
    public async Task<PatronMasrafDto?> MasrafAsync(string? firma, string? baslangic, string? bitis, string? kirilim,
        string? merkez, string? grup, bool tumu, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var suzgec = new PatronMasrafHesabi.Suzgec(merkez, grup);
        var (hamlar, _) = await MasrafFirmalardaAsync(secim, baslangic, bitis, kirilim, yenile, o, baglam, ct, suzgec, tumu);
        TumuDustuyseFirlat(hamlar);
        var kalemli = PatronBirlestirme.Masraf(hamlar, secim.Secim, secim.Konsolide, o.Masraf.SatirSiniri);
        if (baglam.TekFirma) kalemli.GrupIciElenen = TekFirmaGrupIci(baglam);
        // Runs after the merge, so it trims the combined monthly series.
        if (tumu) TumuDuzelt(kalemli);
        return kalemli;
    }

    /// <summary>"Tüm geçmiş" modunda aylık serinin baştaki sıfır ayları atılır ve başlangıç ilk ayla güncellenir.</summary>
    internal static void TumuDuzelt(PatronMasrafDto d)
    {
        // Leading months in which both values are zero are dropped. If every month is zero, only
        // the last one is kept. For example, [0,0,5,0] becomes [5,0].
        d.Tumu = true;
        var seri = d.AylikSeri.ToList();
        int bas = seri.FindIndex(n => n.Deger != 0 || n.IkinciDeger.GetValueOrDefault() != 0);
        if (bas < 0) bas = Math.Max(0, seri.Count - 1);
        if (bas > 0)
            seri = seri.Skip(bas).ToList();
        d.AylikSeri = seri;
        // The new start is the first remaining month's label followed by "-01".
        if (seri.Count > 0)
            d.Baslangic = seri[0].Etiket + "-01";
    }

    /// <summary>
    /// Reads the raw expense data with the same cache key as MasrafFirmalardaAsync, so the detail
    /// and the expense card can share one read.
    /// </summary>
    public async Task<PatronMasrafHareketleriDto?> MasrafHareketleriAsync(string? firma, string? baslangic, string? bitis,
        string? kirilim, string? kod, string? merkez, string? grup, bool tumu, bool yenile, CancellationToken ct = default)
    {
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var baglam = Baglam(secim, o);
        var (aralik, sqlBaslangic) = MasrafAraligi(baslangic, bitis, tumu);
        var secilen = PatronMasrafKirilimi.Coz(kirilim, o.Masraf.Kirilim());
        var suzgec = new PatronMasrafHesabi.Suzgec(merkez, grup);

        var (hamlar, _) = await FirmalardaAsync(secim,
            _ => $"masraf|{sqlBaslangic:yyyy-MM-dd}|{aralik.BitisMetni}", yenile,
            (f, c) => repository.MasrafAsync(f.Kod, sqlBaslangic, aralik.Bitis, c), ct);
        TumuDustuyseFirlat(hamlar);

        var satirlar = new List<PatronMasrafHareketiDto>();
        foreach (var h in hamlar)
            if (h.Deger != null)
                satirlar.AddRange(PatronMasrafHesabi.Hareketler(h.Firma.Kod, h.Deger, aralik, secilen, kod, suzgec, baglam.EtkinKural));
        // Rows are sorted ascending by date, then by company code with ordinal comparison.
        satirlar = satirlar.OrderBy(s => s.Tarih).ThenBy(s => s.FirmaKod, StringComparer.Ordinal).ToList();

        // "Tutar" net tutardır (masraf - iade).
        decimal tutar = PatronHesapHesabi.Yuvarla(satirlar.Where(s => !s.Iade).Sum(s => s.Tutar));
        // The refund total is the negated sum of the refund rows, and Tutar below is expenses
        // minus refunds. For example, expenses of 1,000 and refund rows summing to −200 give an
        // Iade of 200 and a Tutar of 800.
        decimal iade = PatronHesapHesabi.Yuvarla(-satirlar.Where(s => s.Iade).Sum(s => s.Tutar));
        // Quantities are merged with refund quantities counted as negative, through MiktarCifti.
        decimal? miktar = PatronBirlestirme.MiktarBirlestir(satirlar.Select(MiktarCifti), out var birim);

        // Cost-centre totals are computed over all rows before truncation.
        var merkezToplamlari = MasrafMerkezToplamlari(satirlar);

        // When truncated, the rows kept are the last ones of the ascending sort, which are the
        // newest.
        bool kirpildi = satirlar.Count > MasrafHareketSiniri;
        var satirSonuclari = kirpildi ? satirlar.Skip(satirlar.Count - MasrafHareketSiniri).ToList() : satirlar;
        List<string> notlar = [];
        if (kirpildi) notlar.Add($"Çok hareket var; en yeni {MasrafHareketSiniri} hareket gösteriliyor. Toplamlar bütün hareketlerden hesaplanır.");

        return new PatronMasrafHareketleriDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            // "Tüm geçmiş"te başlangıç ilk hareketin tarihidir.
            Baslangic = tumu && satirlar.Count > 0
                ? satirlar[0].Tarih.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
            Kirilim = secilen,
            Kod = string.IsNullOrWhiteSpace(kod) ? null : kod.Trim(),
            Merkez = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim(),
            Grup = string.IsNullOrWhiteSpace(grup) ? null : grup.Trim(),
            Tutar = PatronHesapHesabi.Yuvarla(tutar - iade),
            Gider = tutar,
            Iade = iade,
            Adet = satirlar.Count,
            Miktar = miktar,
            Birim = birim,
            MerkezToplamlari = merkezToplamlari,
            Satirlar = satirSonuclari,
            Kirpildi = kirpildi,
            Notlar = notlar,
            FirmaHatalari = hamlar.Where(h => h.Hata != null)
                .Select(h => new PatronFirmaHatasiDto { FirmaKod = h.Firma.Kod, Mesaj = h.Hata }).ToList()
        };
    }

    /// <summary>Miktar+birim çifti: iade satırının miktarı eksi işaretle alınır.</summary>
    private static (decimal? Miktar, string? Birim) MiktarCifti(PatronMasrafHareketiDto s)
        => s.Miktar is decimal m ? (s.Iade ? -m : m, s.Birim) : ((decimal?)null, (string?)null);

    /// <summary>Masraf merkezine göre toplamlar; kodu boş grup en sona.</summary>
    internal static IReadOnlyList<PatronMasrafMerkezToplamiDto> MasrafMerkezToplamlari(IEnumerable<PatronMasrafHareketiDto> satirlar)
        => satirlar.GroupBy(s => (s.MerkezKod ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Groups are keyed by trimmed cost-centre code, case-insensitively, and each takes
                // the first non-blank name. The list is ordered with blank codes last, then by
                // absolute total descending, then by name or code.
                decimal? miktar = PatronBirlestirme.MiktarBirlestir(g.Select(MiktarCifti), out var birim);
                return new PatronMasrafMerkezToplamiDto
                {
                    MerkezKod = g.Key,
                    MerkezAd = g.Select(x => x.MerkezAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                    Tutar = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tutar)),
                    Adet = g.Count(),
                    Miktar = miktar,
                    Birim = birim
                };
            })
            .OrderBy(m => m.MerkezKod.Length == 0 ? 1 : 0)     // kod boş gruplar en sona
            .ThenByDescending(m => Math.Abs(m.Tutar))
            .ThenBy(m => m.MerkezAd ?? m.MerkezKod, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
