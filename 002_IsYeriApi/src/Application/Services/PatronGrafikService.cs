/*
 * Builds the chart data for a dashboard: cash, bank and credit balances, cash movements, cheque
 * payments, grouped current-account balances and movements, and expense breakdowns, for one firm
 * or a consolidated set of firms. Each public method resolves the firm selection with Sec and
 * reads raw data firm by firm through FirmalardaAsync, which adds a deadlock retry and collects
 * per-firm failures in a shared error list, so one failing firm does not fail the whole request.
 * OnbellekliAsync caches each read in memory and runs it inside the working-firm scope. Static
 * helpers then turn the raw data into DTOs with user notes, firm errors reduced to one per firm,
 * and firm order taken from Sira. Long row lists are cut to the class limits, with a Kirpildi flag
 * and a note when that happens.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

public sealed class PatronGrafikService : IPatronGrafikService
{
    /// <summary>
    /// Row caps. Totals are always computed before a list is cut, so they cover every row.
    /// CariHareketSiniri is also passed to the repository as its own read limit.
    /// </summary>
    public const int KasaHareketSiniri = 3000;
    public const int CariHareketSiniri = 2000;
    public const int GiderKalemSiniri = 3000;

    /// <summary>
    /// Caps the cari list in CariAsync. Totals and firm values are taken from the full matrix, not
    /// from the cut list.
    /// </summary>
    public const int CariSiniri = 300;

    /// <summary>
    /// YillikAralik goes back VarsayilanAySayisi - 1 months from the first day of the end month, so
    /// the window spans this many calendar months with the end month included.
    /// </summary>
    public const int VarsayilanAySayisi = 12;

    /// <summary>
    /// Start date used when "tumu" is requested for expenses. GiderHamAsync formats it as
    /// yyyy-MM-dd and passes a day limit of 40000 so the range can stretch from here up to today.
    /// </summary>
    private static readonly DateTime TumuBaslangici = new(2000, 1, 1);

    /// <summary>
    /// Only this generic text reaches the client for a failed firm. The exception detail goes to
    /// the log only.
    /// </summary>
    private const string FirmaHataMesaji = "Bu firmanın verisi alınamadı.";
    /// <summary>
    /// Panel keys passed to HesapPaneliAsync. BolumAsync compares its section name with KasaPaneli
    /// to pick the error text, so any other name gets the bank message.
    /// </summary>
    private const string KasaPaneli = "kasa";
    private const string BankaPaneli = "banka";

    /// <summary>
    /// Added to CariAsync notes when any firm reports a positive GuncelKurluCari sum.
    /// </summary>
    internal const string DovizSeyirNotu = "Döviz (EUR/USD) hareketi olan cariler aylık seyirde de bakiyelerdeki gibi GÜNCEL TCMB kuruyla çevrilir; geçmiş aylar da bugünkü kurla gösterilir.";
    /// <summary>
    /// Added to CariHareketleriAsync notes under the same GuncelKurluCari condition.
    /// </summary>
    internal const string DovizHareketNotu = "Döviz (EUR/USD) hareketleri bakiyelerdeki gibi GÜNCEL TCMB kuruyla çevrilmiştir: tutarlar evrakın işlem günü kuruyla değil bugünkü kurla TL'dir.";

    private readonly IPatronService _patron;
    private readonly IPatronRaporRepository _raporHam;
    private readonly IPatronRepository _repository;
    private readonly IPatronGrafikRepository _grafik;
    /// <summary>
    /// Every operation reads CurrentValue at call time, so reloaded options take effect on the next
    /// request.
    /// </summary>
    private readonly IOptionsMonitor<PatronOptions> _secenekler;
    private readonly IConfiguration _yapilandirma;
    /// <summary>
    /// Shared across requests. OnbellekliAsync prefixes every key with "patrongrafik|", the firm
    /// code and the database name.
    /// </summary>
    private readonly IMemoryCache _onbellek;
    private readonly ILogger<PatronGrafikService> _logger;

    public PatronGrafikService(IPatronService patron,
        IPatronRaporRepository raporHam,
        IPatronRepository repository,
        IPatronGrafikRepository grafik,
        IOptionsMonitor<PatronOptions> secenekler,
        IConfiguration yapilandirma,
        IMemoryCache onbellek,
        ILogger<PatronGrafikService> logger)
    {
        _patron = patron;
        _raporHam = raporHam;
        _repository = repository;
        _grafik = grafik;
        _secenekler = secenekler;
        _yapilandirma = yapilandirma;
        _onbellek = onbellek;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<PatronGrafikKasaBankaDto> KasaBankaAsync(string firma, bool yenile, CancellationToken ct = default)
    {
        // One options snapshot is taken here and passed down to the credit part, so every section
        // of this response uses the same settings.
        var o = _secenekler.CurrentValue;
        var secim = Sec(firma);
        var sira = Sira(secim);
        var eslemeler = PatronTicariSecenekleri.Coz(o.Ticari, null).BankaAdEslemeleri;
        var hatalar = new List<PatronFirmaHatasiDto>();

        (PatronHesapPaneliDto? Panel, string? Hata) kasa = await BolumAsync(KasaPaneli, () => _patron.HesapPaneliAsync(KasaPaneli, firma, yenile, ct), ct);
        (PatronHesapPaneliDto? Panel, string? Hata) banka = await BolumAsync(BankaPaneli, () => _patron.HesapPaneliAsync(BankaPaneli, firma, yenile, ct), ct);

        // A missing panel becomes an empty card. Tanimli is true only when reading failed. If the
        // panel read returned null without an error, both Tanimli and Hata stay unset.
        var kasaKart = kasa.Panel is not null
            ? PatronGrafikHesabi.Bakiye(kasa.Panel, false, eslemeler, sira)
            : new PatronGrafikBakiyeDto { Tanimli = kasa.Hata is not null, Hata = kasa.Hata };
        var bankaKart = banka.Panel is not null
            ? PatronGrafikHesabi.Bakiye(banka.Panel, true, eslemeler, sira)
            : new PatronGrafikBakiyeDto { Tanimli = banka.Hata is not null, Hata = banka.Hata };
        // Firm errors that come with each panel go into the shared list. KrediAsync appends to the
        // same list, and Tekil later keeps one entry per firm.
        if (kasa.Panel is not null)
        {
            hatalar.AddRange(kasa.Panel.FirmaHatalari);
        }

        if (banka.Panel is not null)
        {
            hatalar.AddRange(banka.Panel.FirmaHatalari);
        }

        PatronGrafikKrediDto kredi;
        try
        {
            // Kasa, banka and kredi are awaited one after another, not in parallel.
            kredi = await KrediAsync(secim, o, eslemeler, sira, yenile, hatalar, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grafik: kredi bölümü alınamadı");
            kredi = new PatronGrafikKrediDto { Tanimli = true, Hata = "Kredi verisi şu an alınamadı." };
        }

        // The request fails only when all three sections report an error. A section that is simply
        // absent, with a null panel and no Hata, does not count. For example, if kasa and kredi
        // fail and banka is null without an error, the method still returns a partial result.
        if (kasa.Hata is not null && banka.Hata is not null && kredi.Hata is not null)
        {
            throw new InvalidOperationException("Kasa, banka ve kredi verisinin hiçbiri alınamadı.");
        }

        // Takes the earliest rate date of the two panels, skipping missing ones. If neither panel
        // has a rate date, KurTarihi is null.
        var kurTarihleri = new[] { kasa.Panel?.DovizliTl?.KurTarihi, banka.Panel?.DovizliTl?.KurTarihi }
            .Where(t => t.HasValue).Select(t => t!.Value).ToList();

        return new PatronGrafikKasaBankaDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Firmalar = FirmaListesi(secim),
            Kasa = kasaKart,
            Banka = bankaKart,
            Kredi = kredi,
            KurTarihi = kurTarihleri.Count > 0 ? kurTarihleri.Min() : null,
            FirmaHatalari = Tekil(hatalar),
        };
    }

    /// <summary>
    /// Wraps one section read. Request errors (PatronIstekHatasi) and caller cancellation
    /// propagate. Any other exception is logged and turned into a (null, message) pair, so the
    /// calling method can carry on with the other sections.
    /// </summary>
    private async Task<(T? Panel, string? Hata)> BolumAsync<T>(string ad, Func<Task<T>> oku, CancellationToken ct)
        where T : class
    {
        try
        {
            return (await oku(), null);
        }
        catch (PatronIstekHatasi)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grafik: {Bolum} bölümü alınamadı", ad);
            return (null, ad == KasaPaneli ? "Kasa verisi şu an alınamadı." : "Banka verisi şu an alınamadı.");
        }
    }

    private async Task<PatronGrafikKrediDto> KrediAsync(PatronFirmaSecimi.Sonuc secim, PatronOptions o,
        IReadOnlyDictionary<string, string> eslemeler, IReadOnlyList<string> sira, bool yenile, List<PatronFirmaHatasiDto> hatalar, CancellationToken ct)
    {
        // The date is taken once, in the time zone that TrZaman returns. It goes into the cache
        // key, so cached credit data rolls over each day, and it is also the reference date for
        // the calculation.
        var bugun = TrZaman.Simdi().Date;
        // Keeps the overdue window between 0 and 3650 days. For example, -5 becomes 0 and 5000
        // becomes 3650.
        var pencere = Math.Clamp(o.Kredi.GecikmisPencereGun, 0, 3650);
        // The repository call takes no firm argument. It runs inside the working-firm scope that
        // OnbellekliAsync opens for f. Firms that fail are left out of ham and recorded in
        // hatalar.
        var ham = await FirmalardaAsync(secim, "kredi", hatalar,
            (f, c) => OnbellekliAsync(f, $"kredi-ham|{bugun:yyyyMMdd}", yenile,
                cc => _repository.KrediAsync(bugun, cc), c),
            ct);
        var dtolar = ham.Select(x => (x.Firma.Kod, PatronKrediHesabi.Kur(x.Firma.Kod, x.Deger.Sozlesmeler, x.Deger.Taksitler, bugun, 36, pencere))).ToList();
        PatronDovizKuru? kur = null;
        // The exchange rate is read only when at least one contract has a currency. KurAsync
        // returns null on failure, so the credit section is still built without a rate.
        if (dtolar.Any(d => d.Item2.Sozlesmeler.Any(s => s.DovizCinsi is not null)))
        {
            kur = await KurAsync(ct);
        }

        return PatronGrafikHesabi.Kredi(dtolar, kur, eslemeler, sira);
    }

    /// <summary>TCMB kuru okunamazsa null.</summary>
    private async Task<PatronDovizKuru?> KurAsync(CancellationToken ct)
    {
        try
        {
            // Returning null here, instead of throwing, lets the credit section be built even when
            // the rate cannot be read.
            return await _repository.DovizKuruAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Grafik: TCMB kuru okunamadı");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<PatronBankaHareketleriDto?> KasaHareketleriAsync(string firma, string? baslangic, string? bitis, CancellationToken ct = default)
    {
        // Always reads the panel without forcing a refresh. A null panel yields a null result for
        // the caller to handle.
        var panel = await _patron.HesapPaneliAsync(KasaPaneli, firma, false, ct);
        if (panel is null)
        {
            return null;
        }

        var bugun = TrZaman.Simdi().Date;
        // Parses the requested range against today with a limit of 1098 days. Invalid or over-long
        // input is handled inside Coz.
        var aralik = PatronTarihAraligi.Coz(baslangic, bitis, bugun, azamiGun: 1098);
        var satirlar = new List<PatronBankaHareketiDto>();
        var notlar = new List<string>();
        var devir = 0m;
        var kapanis = 0m;
        var girenToplam = 0m;
        var cikanToplam = 0m;
        var kirpildi = false;
        var okunan = 0;

        // Accounts are read one at a time. When one account fails, a note is added and the loop
        // continues, so the totals simply leave that account out.
        foreach (var kart in panel.Hesaplar)
        {
            ct.ThrowIfCancellationRequested();
            PatronHesapHareketleriDto? h;
            try
            {
                h = await _patron.HesapHareketleriAsync(panel.Anahtar, kart.FirmaKod, kart.Kod, aralik.BaslangicMetni, aralik.BitisMetni, kart.KartTuru, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Tek kasa okunamadı: diğerleri gelsin; toplamlar bu kasa olmadan biter.
                _logger.LogError(ex, "Grafik kasa hareketleri: {Firma}/{Kart} okunamadı", kart.FirmaKod, kart.Kod);
                notlar.Add((string.IsNullOrWhiteSpace(kart.Ad) ? kart.Kod : kart.Ad) + " kasasının hareketleri okunamadı; toplamlar eksik.");
                continue;
            }

            // A null result is skipped and is not counted in okunan.
            if (h is null)
            {
                continue;
            }

            okunan++;
            devir += h.Devir;
            kapanis += h.KapanisBakiyesi;
            kirpildi |= h.Kirpildi;
            // The period's debit and credit figures are preferred over summing the returned rows,
            // because those rows may be cut (h.Kirpildi). The row sums are used only when the
            // period figure is null. Borc maps to Giren and Alacak to Cikan.
            girenToplam += h.DonemBorc ?? h.Satirlar.Sum(x => x.Borc);
            cikanToplam += h.DonemAlacak ?? h.Satirlar.Sum(x => x.Alacak);
            foreach (var s in h.Satirlar)
            {
                satirlar.Add(new PatronBankaHareketiDto
                {
                    FirmaKod = h.Firma,
                    KartKod = h.HesapKod,
                    KartAd = h.HesapAd,
                    Tarih = s.Tarih,
                    Aciklama = s.Aciklama,
                    BelgeNo = s.BelgeNo,
                    EvrakEtiketi = s.EvrakEtiketi,
                    KarsiTaraf = s.KarsiTaraf,
                    MerkezKod = s.MerkezKod,
                    MerkezAd = s.MerkezAd,
                    Giren = s.Borc,
                    Cikan = s.Alacak,
                });
            }
        }

        // Throws only when accounts existed and none could be read. A panel with no accounts
        // returns an empty result with zero totals.
        if (okunan == 0 && panel.Hesaplar.Count > 0)
        {
            throw new InvalidOperationException("Hiçbir kasanın hareketi okunamadı.");
        }

        // Only panel.Hesaplar is iterated, so foreign-currency accounts are reported by count in a
        // note and not listed.
        if (panel.DovizliHesaplar.Count > 0)
        {
            notlar.Add($"{panel.DovizliHesaplar.Count} dövizli kasa bu listede yok (hareketleri kendi dövizinde); bakiyeleri kasa tablosunda.");
        }

        // The center totals are computed here from every collected row, before the sort and the
        // cap below.
        var girenYuv = PatronHesapHesabi.Yuvarla(girenToplam);
        var cikanYuv = PatronHesapHesabi.Yuvarla(cikanToplam);
        var merkezToplamlari = PatronRaporService.MerkezToplamlari(satirlar);

        // Sorts newest first, then by firm and account code with ordinal comparison, so the cap
        // below keeps the most recent movements in a stable order.
        satirlar = satirlar.OrderByDescending(s => s.Tarih).ThenBy(s => s.FirmaKod, StringComparer.Ordinal)
            .ThenBy(s => s.KartKod, StringComparer.Ordinal).ToList();
        // For example, 3500 collected rows become the first 3000 after sorting, and Kirpildi is
        // set even if no single account was cut.
        if (satirlar.Count > KasaHareketSiniri)
        {
            satirlar = satirlar.Take(KasaHareketSiniri).ToList();
            kirpildi = true;
        }

        if (kirpildi)
        {
            notlar.Add("Aralıkta çok hareket var; liste kısaltıldı. Devir, Giren, Çıkan ve Kapanış dönemin tamamını kapsar; satırlar ve merkez toplamları yalnız görünen hareketlerden hesaplanır. Aralığı daraltın.");
        }

        return new PatronBankaHareketleriDto
        {
            PanelAnahtar = panel.Anahtar,
            BankaAnahtar = "",
            BankaAd = panel.Baslik,
            Firma = panel.Firma,
            Konsolide = panel.Konsolide,
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
            Devir = PatronHesapHesabi.Yuvarla(devir),
            KapanisBakiyesi = PatronHesapHesabi.Yuvarla(kapanis),
            Giren = girenYuv,
            Cikan = cikanYuv,
            MerkezToplamlari = merkezToplamlari,
            Satirlar = satirlar,
            Kirpildi = kirpildi,
            Notlar = notlar,
        };
    }

    /// <inheritdoc />
    public async Task<PatronGrafikCekDto> CekAsync(string firma, bool yenile, CancellationToken ct = default)
    {
        // The firm selection is resolved only for the response's firm fields and order. The data
        // itself comes from CekSenetAsync, and only its payment direction (Odeme) is charted.
        var secim = Sec(firma);
        var sira = Sira(secim);
        PatronCekSenetDto d = await _patron.CekSenetAsync(firma, yenile, ct);
        PatronCekSenetYonuDto o = d.Odeme;
        (IReadOnlyList<PatronGrafikKalemDto> aylar, IReadOnlyList<PatronGrafikFirmaDilimleriDto> alicilar) = PatronGrafikHesabi.Cek(o.Kalemler, TrZaman.Simdi().Date, sira);
        var notlar = new List<string>();
        if (o.KalemlerKirpildi)
        {
            notlar.Add("Evrak sayısı liste sınırını aştı: toplam tam, aylık ve alıcı dağılımı listelenen evraktan.");
        }

        // Items whose due date is older than the overdue window but are still open are left out of
        // the totals. The note reports how many there are.
        if (o.EskiKapatilmamis.Adet > 0)
        {
            notlar.Add($"Vadesi {d.GecikmisPencereGun} günden önce geçmiş ama Mikro'da hâlâ açık {o.EskiKapatilmamis.Adet} evrak toplama alınmadı.");
        }

        // A non-null GrupIciElenen means intra-group items were removed, so the consolidated view
        // says so.
        if (d.GrupIciElenen is not null)
        {
            notlar.Add("Şirketler arası evrak konsolide görünümde elendi.");
        }

        return new PatronGrafikCekDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Firmalar = FirmaListesi(secim),
            Toplam = o.Toplam,
            Adet = o.Adet,
            Gecikmis = o.Gecikmis.Tutar,
            GecikmisAdet = o.Gecikmis.Adet,
            FirmaDegerleri = PatronGrafikHesabi.FirmaDegerleri(o.Kalemler.Select(k => (k.FirmaKod, k.Tutar)), sira),
            Aylar = aylar,
            Alicilar = alicilar,
            Kalemler = o.Kalemler,
            KalemlerKirpildi = o.KalemlerKirpildi,
            Notlar = notlar,
            FirmaHatalari = d.FirmaHatalari,
        };
    }

    /// <inheritdoc />
    public async Task<PatronGrafikCariDto> CariAsync(string firma, string? tur, string? grup, string? baslangic, string? bitis, bool yenile, CancellationToken ct = default)
    {
        var secim = Sec(firma);
        var sira = Sira(secim);
        var hatalar = new List<PatronFirmaHatasiDto>();
        // Resolves the group scope and reads each firm's cari matrix. Errors from both reads go
        // into hatalar.
        CariKapsamSonucu k = await CariKapsamiAsync(secim, tur, grup, yenile, hatalar, ct);
        var aralik = YillikAralik(baslangic, bitis);

        var dto = new PatronGrafikCariDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Firmalar = FirmaListesi(secim),
            Tur = k.Tur,
            Gruplar = k.Kapsam.Gruplar,
            Onekler = k.Kapsam.Onekler,
            HaricGruplar = k.Kapsam.HaricGruplar,
            GrupAd = k.Ad,
            KapsamNotu = k.Not,
            GrupSecenekleri = k.Tanimlar,
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
        };

        // An empty scope returns early with just a note. No matrix is built and no monthly data is
        // read.
        if (k.Kapsam.Bos)
        {
            dto.Notlar = [GrupYokNotu(k.Tur)];
            dto.FirmaHatalari = Tekil(hatalar);
            return dto;
        }

        // Builds the matrix with no row limit, so the totals and counts cover every cari. The
        // CariSiniri cap is applied only to the chart list below.
        var matris = KapsamMatrisi(k, secim, int.MaxValue);
        var notlar = new List<string>();
        dto.Alacagimiz = matris.Alacagimiz;
        dto.BorcluSayisi = matris.BorcluSayisi;
        dto.Borcumuz = matris.Borcumuz;
        dto.AlacakliSayisi = matris.AlacakliSayisi;
        dto.Net = matris.Net;
        dto.CariSayisi = matris.CariSayisi;
        IReadOnlyList<PatronGrafikKalemDto> cariler = PatronGrafikHesabi.Cariler(matris.Satirlar, sira);
        // For example, 450 caris are cut to the first 300 in the order that Cariler returns, and
        // CarilerKirpildi is set.
        if (cariler.Count > CariSiniri)
        {
            cariler = cariler.Take(CariSiniri).ToList();
            dto.CarilerKirpildi = true;
        }

        dto.Cariler = cariler;
        // Firm values are summed from every matrix cell, not from the cut list.
        dto.FirmaDegerleri = PatronGrafikHesabi.FirmaDegerleri(matris.Satirlar.SelectMany(s => s.Firmalar).Select(h => (h.FirmaKod, h.Bakiye)), sira);
        if (dto.CariSayisi == 0)
        {
            notlar.Add(k.Kapsam.OnekKipi ? "Bu kapsamda bakiyeli cari yok." : k.Ad + " grubunda bakiyeli cari yok.");
        }

        if (dto.CarilerKirpildi)
        {
            notlar.Add("Liste en büyük bakiyeli carilerle sınırlı; toplamlar bütün carilerden.");
        }

        // With firlat: false, monthly failures never throw, even when every firm fails. Aylar is
        // then built from whatever succeeded. The cache key contains the scope signature and the
        // range, so a different group or window reads fresh data.
        var aylar = await FirmalardaAsync(secim, "cari-grup-ay", hatalar,
            (f, c) => OnbellekliAsync(f, $"cari-grup-ay|{k.Kapsam.Imza}|{aralik.BaslangicMetni}|{aralik.BitisMetni}", yenile,
                cc => _grafik.CariGrupAylariAsync(k.Kapsam, aralik.Baslangic, aralik.Bitis, cc), c),
            ct, firlat: false);
        dto.Aylar = PatronGrafikHesabi.CariAylari(aylar.Select(x => (x.Firma.Kod, x.Deger)).ToList(), PatronTarihAraligi.Aylar(aralik), sira);
        if (aylar.Sum(x => x.Deger.GuncelKurluCari) > 0)
        {
            notlar.Add(DovizSeyirNotu);
        }

        var bugun = TrZaman.Simdi().Date;
        // The comparison is made only when the window reaches today. A gap of at least 1 between
        // the last month's balance and Net adds the note. For example, 10000.40 against 10000.90
        // adds nothing, while 10000.40 against 10002.00 adds it.
        if (aralik.Bitis.Date >= bugun && dto.Aylar.Count > 0)
        {
            var sonAy = dto.Aylar[dto.Aylar.Count - 1];
            if (Math.Abs(sonAy.Bakiye - dto.Net) >= 1m)
            {
                notlar.Add("Aylık seyir hareketlerden hesaplanır (faturalanmamış irsaliye ve ileri tarihli hareket hariç); bu yüzden son ayın bakiyesi üstteki nettten farklı olabilir.");
            }
        }

        dto.Notlar = notlar;
        dto.FirmaHatalari = Tekil(hatalar);
        return dto;
    }

    /// <inheritdoc />
    public async Task<PatronGrafikCariHareketleriDto> CariHareketleriAsync(string firma, string? tur, string? grup, string? anahtar,
        string? baslangic, string? bitis, bool yenile, CancellationToken ct = default)
    {
        var secim = Sec(firma);
        var hatalar = new List<PatronFirmaHatasiDto>();
        CariKapsamSonucu k = await CariKapsamiAsync(secim, tur, grup, yenile, hatalar, ct);
        var aralik = YillikAralik(baslangic, bitis);
        // A blank key means every cari in the scope. Otherwise the trimmed key selects a single
        // cari.
        var aranan = string.IsNullOrWhiteSpace(anahtar) ? null : anahtar.Trim();

        var dto = new PatronGrafikCariHareketleriDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Tur = k.Tur,
            Gruplar = k.Kapsam.Gruplar,
            Onekler = k.Kapsam.Onekler,
            HaricGruplar = k.Kapsam.HaricGruplar,
            Anahtar = aranan,
            Baslangic = aralik.BaslangicMetni,
            Bitis = aralik.BitisMetni,
        };

        // An empty scope returns early, just as in CariAsync.
        if (k.Kapsam.Bos)
        {
            dto.Notlar = [GrupYokNotu(k.Tur)];
            dto.FirmaHatalari = Tekil(hatalar);
            return dto;
        }

        // Tek cari istendiyse yalnız onun her firmadaki kart kodları okunur.
        Dictionary<string, List<string>>? kartlar = null;
        // The cari is looked up by Anahtar, ignoring case, in the full unlimited matrix. If it is
        // missing, a request error is thrown, which can happen when its balance nets to zero and
        // it has no matrix row.
        if (aranan is not null)
        {
            var satir = KapsamMatrisi(k, secim, int.MaxValue).Satirlar
                .FirstOrDefault(s => string.Equals(s.Anahtar, aranan, StringComparison.OrdinalIgnoreCase))
                ?? throw new PatronIstekHatasi("Bu cari seçili kapsamda bulunamadı (bakiyesi sıfır olabilir).");
            dto.Unvan = satir.Unvan;
            kartlar = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Builds a map from firm to card codes. A CariKod cell may hold several
            // comma-separated codes, and a firm that appears in several cells gets all of them
            // appended to one list.
            foreach (var hucre in satir.Firmalar)
            {
                if (!kartlar.TryGetValue(hucre.FirmaKod, out var firmaKodlari))
                {
                    kartlar[hucre.FirmaKod] = firmaKodlari = new List<string>();
                }

                firmaKodlari.AddRange(hucre.CariKod.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
        }

        var hamlar = await FirmalardaAsync<PatronGrafikCariHareketHam>(secim, "cari-grup-hareket", hatalar,
            async (f, c) =>
            {
                List<string>? kodlar = null;
                // When a single cari is requested and this firm has none of its cards, an empty
                // result is returned without touching the cache or the database. When kartlar is
                // null, kodlar stays null and the whole scope is read.
                if (kartlar is not null && !kartlar.TryGetValue(f.Kod, out kodlar))
                {
                    return new PatronGrafikCariHareketHam(Array.Empty<PatronGrafikCariHareketSatiri>(), 0m, 0m, 0, 0);
                }

                // The codes are upper-cased and sorted so the same set of cards, in any order or
                // case, maps to the same cache key. An empty signature stands for the whole scope.
                var kodImzasi = kodlar is null
                    ? ""
                    : string.Join(',', kodlar.Select(x => x.ToUpperInvariant()).OrderBy(x => x, StringComparer.Ordinal));
                return await OnbellekliAsync(f, $"cari-grup-hareket|{k.Kapsam.Imza}|{kodImzasi}|{aralik.BaslangicMetni}|{aralik.BitisMetni}", yenile,
                    cc => _grafik.CariGrupHareketleriAsync(k.Kapsam, kodlar, aralik.Baslangic, aralik.Bitis, CariHareketSiniri, cc), c);
            },
            ct);

        // Type 0 rows are treated as debit and all other types as credit. Each amount is rounded
        // per row before the rows from all firms are merged, newest first.
        var satirlar = hamlar
            .SelectMany(x => x.Deger.Satirlar.Select(s => new PatronGrafikCariHareketiDto
            {
                FirmaKod = x.Firma.Kod,
                CariKod = s.CariKod,
                Unvan = s.Unvan,
                Tarih = s.Tarih,
                EvrakNo = PatronGrafikHesabi.EvrakNo(s),
                Aciklama = s.Aciklama,
                Borc = s.Tip == 0 ? PatronHesapHesabi.Yuvarla(s.Meblag) : 0m,
                Alacak = s.Tip == 0 ? 0m : PatronHesapHesabi.Yuvarla(s.Meblag),
            }))
            .OrderByDescending(s => s.Tarih)
            .ThenBy(s => s.FirmaKod, StringComparer.Ordinal)
            .ToList();
        // The cut is flagged when any firm returned more rows than the limit, or when the merged
        // list exceeds it. For example, two firms with 1800 rows each merge to 3600, and only the
        // newest 2000 are kept.
        var kirpildi = hamlar.Any(x => x.Deger.Satirlar.Count > CariHareketSiniri) || satirlar.Count > CariHareketSiniri;
        if (satirlar.Count > CariHareketSiniri)
        {
            satirlar = satirlar.Take(CariHareketSiniri).ToList();
        }

        // Totals come from each firm's raw sums, not from the shown rows. Net is the rounded debit
        // minus the rounded credit, rounded again.
        dto.Borc = PatronHesapHesabi.Yuvarla(hamlar.Sum(x => x.Deger.Borc));
        dto.Alacak = PatronHesapHesabi.Yuvarla(hamlar.Sum(x => x.Deger.Alacak));
        dto.Net = PatronHesapHesabi.Yuvarla(dto.Borc - dto.Alacak);
        dto.Adet = hamlar.Sum(x => x.Deger.Adet);
        dto.Satirlar = satirlar;
        dto.Kirpildi = kirpildi;

        var notlar = new List<string>();
        if (hamlar.Sum(x => x.Deger.GuncelKurluCari) > 0)
        {
            notlar.Add(DovizHareketNotu);
        }

        if (kirpildi)
        {
            notlar.Add("Aralıkta çok hareket var; en yeni hareketler gösteriliyor. Toplamlar bütün hareketlerden.");
        }

        dto.Notlar = notlar;
        dto.FirmaHatalari = Tekil(hatalar);
        return dto;
    }

    /// <summary>
    /// Seçili cari kapsamı ve her firmada bu kapsama süzülmüş cari satırları.
    /// </summary>
    private async Task<CariKapsamSonucu> CariKapsamiAsync(PatronFirmaSecimi.Sonuc secim, string? tur, string? grup, bool yenile, List<PatronFirmaHatasiDto> hatalar, CancellationToken ct)
    {
        var o = _secenekler.CurrentValue;
        // Group definitions are read with firlat: false, so a failure still lets the scope
        // resolve, using an empty or partial list.
        var tanimlar = await GrupTanimlariAsync(secim, yenile, hatalar, ct);
        (string secilenTur, IReadOnlyList<string> gruplar) = GrupCoz(tur, grup, o, tanimlar);
        // Intra-group elimination is used only for a consolidated selection of at least two firms
        // with a non-empty rule. The same condition is applied in GiderHamAsync.
        var kural = PatronGrupIciKurali.Coz(o.Konsolide, CalismaFirmalari.Coz(_yapilandirma), PatronTicariSecenekleri.Coz(o.Ticari, null), null);
        var grupIciEler = secim.Konsolide && !kural.Bos && secim.Firmalar.Count >= 2;
        var ortak = PatronCariHesabi.OrtakPaneli(o.Cari);

        // The cache key contains the rule's signature for this firm and the shared-panel prefixes,
        // so a change to either setting reads a fresh matrix.
        var firmalar = await FirmalardaAsync(secim, "cari-matris", hatalar,
            (f, c) => OnbellekliAsync(f, "cari-matris|" + kural.Imza(f.Kod) + "|or=" + string.Join(',', ortak?.Onekler ?? Array.Empty<string>()), yenile,
                cc => _raporHam.CariMatrisAsync(kural.Panel(f.Kod), ortak, null, cc), c),
            ct);
        // Group names are merged across firms in selection order. A later firm only fills a name
        // that is missing or blank.
        var adParca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((CalismaFirmasi _, PatronCariMatrisHam ham) in firmalar)
        {
            foreach ((string kod, string ad) in ham.GrupAdlari)
            {
                // İlk dolu ad alınır.
                if (!adParca.TryGetValue(kod, out string? mevcut) || string.IsNullOrWhiteSpace(mevcut))
                {
                    adParca[kod] = ad;
                }
            }
        }

        var kapsam = PatronGrafikCariKapsami.Grup(gruplar);
        var kapsamAdi = GrupAdi(gruplar, tanimlar);
        string? kapsamNotu = null;
        // Checks whether any non-shared row falls inside the group scope. It decides whether the
        // "borc" prefix fallback below is needed.
        var kapsamdaCariVar = firmalar.Any(x => x.Deger.Satirlar.Any(s => !s.Ortak && kapsam.Icerir(s.Kod, s.GrupKod)));
        // For "borc", when the groups are not written in the configuration and the chosen groups
        // hold no cari, the scope switches to a prefix-based one built with the hakedis groups.
        // The note still names the original groups, or uses null when none were found.
        if (secilenTur == "borc" && !PatronGrafikHesabi.ElleYazili(o.Grafik.BorcGruplari) && !kapsamdaCariVar)
        {
            var hakedisGruplari = PatronGrafikHesabi.GrupSec(tanimlar, o.Grafik.HakedisGruplari, PatronGrafikHesabi.HakedisSozcukleri);
            var borcOnekleri = PatronGrafikHesabi.BorcOnekleri(o.Grafik.BorcCariOnekleri);
            kapsamNotu = PatronGrafikHesabi.YedekKapsamNotu(gruplar.Count == 0 ? null : kapsamAdi, borcOnekleri, GrupAdi(hakedisGruplari, tanimlar));
            kapsam = PatronGrafikCariKapsami.Onek(borcOnekleri, hakedisGruplari);
            kapsamAdi = PatronGrafikHesabi.OnekKapsamAdi(borcOnekleri);
        }
        else if (secilenTur == "alacak" && !PatronGrafikHesabi.ElleYazili(o.Grafik.AlacakGruplari))
        {
            var alacakOnekleri = PatronGrafikHesabi.AlacakOnekleri(o.Grafik.AlacakCariOnekleri);
            kapsamNotu = PatronGrafikHesabi.AlacakKapsamNotu(alacakOnekleri);
            kapsam = PatronGrafikCariKapsami.Onek(alacakOnekleri, Array.Empty<string>());
            kapsamAdi = PatronGrafikHesabi.OnekKapsamAdi(alacakOnekleri);
        }

        // Each firm's rows are filtered by the final scope, which may be the replaced prefix
        // scope, so matrices and movement reads all use the same scope.
        var suzulmus = firmalar
            .Select(x => (x.Firma, Satirlar: (IReadOnlyList<PatronCariMatrisSatiri>)x.Deger.Satirlar.Where(s => kapsam.Icerir(s.Kod, s.GrupKod)).ToList()))
            .ToList();
        return new CariKapsamSonucu(
            secilenTur,
            kapsam,
            kapsamAdi,
            kapsamNotu,
            tanimlar,
            suzulmus,
            adParca,
            grupIciEler);
    }

    private static PatronCariMatrisDto KapsamMatrisi(CariKapsamSonucu k, PatronFirmaSecimi.Sonuc secim, int satirSiniri)
    {
        // Builds the matrix only from the already-filtered rows, together with the merged group
        // names and the elimination flag.
        return PatronCariMatrisHesabi.Kur(
            k.Firmalar, secim.Firmalar, secim.Secim, secim.Konsolide,
            k.GrupIciEler, null, null, satirSiniri, k.GrupAdlari);
    }

    private async Task<IReadOnlyList<PatronCariSecenekDto>> GrupTanimlariAsync(PatronFirmaSecimi.Sonuc secim, bool yenile, List<PatronFirmaHatasiDto> hatalar, CancellationToken ct)
    {
        var firmalar = await FirmalardaAsync(secim, "cari-gruplari", hatalar,
            (f, c) => OnbellekliAsync(f, "cari-gruplari", yenile, _grafik.CariGruplariAsync, c), ct, firlat: false);
        // Definitions are merged by code, ignoring case. The name is the first non-blank one, or
        // else the first one found. The list is sorted by name, falling back to the code, using
        // the current culture and ignoring case.
        return firmalar
            .SelectMany(f => f.Deger)
            .GroupBy(t => t.Kod, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronCariSecenekDto
            {
                Kod = g.Key,
                Ad = g.Select(t => t.Ad).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? g.First().Ad,
            })
            .OrderBy(g => string.IsNullOrWhiteSpace(g.Ad) ? g.Kod : g.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    internal static (string Tur, IReadOnlyList<string> Gruplar) GrupCoz(string? tur, string? grup, PatronOptions o, IReadOnlyList<PatronCariSecenekDto> tanimlar)
    {
        // An explicit group takes priority over tur. It is trimmed and rejected when longer than
        // 25 characters.
        if (!string.IsNullOrWhiteSpace(grup))
        {
            var kod = grup.Trim();
            if (kod.Length > 25)
            {
                throw new PatronIstekHatasi("Cari grup kodu çok uzun.");
            }

            return ("grup", [kod]);
        }

        // tur is trimmed and lower-cased, so " Alacak " resolves to "alacak". A missing tur means
        // "borc".
        var t = (tur ?? "").Trim().ToLowerInvariant();
        switch (t)
        {
            case "" or "borc":
                return ("borc", PatronGrafikHesabi.GrupSec(tanimlar, o.Grafik.BorcGruplari, PatronGrafikHesabi.BorcSozcukleri));
            case "hakedis":
                return ("hakedis", PatronGrafikHesabi.GrupSec(tanimlar, o.Grafik.HakedisGruplari, PatronGrafikHesabi.HakedisSozcukleri));
            case "alacak":
                // Without groups written in the configuration, "alacak" returns an empty list.
                // CariKapsamiAsync then replaces that list with a prefix scope.
                return ("alacak", PatronGrafikHesabi.ElleYazili(o.Grafik.AlacakGruplari) ? PatronGrafikHesabi.GrupSec(tanimlar, o.Grafik.AlacakGruplari, []) : []);
            default:
                throw new PatronIstekHatasi("'tur' borc, alacak ya da hakedis olmalı.");
        }
    }

    private static string GrupYokNotu(string tur)
    {
        // The default branch serves "borc" and also "grup".
        return tur switch
        {
            "hakedis" => "Bu kurulumda adında \"Hakediş\" ya da \"Taşeron\" geçen bir cari grubu bulunamadı. Listeden bir grup seçin.",
            "alacak" => "Bu kurulumda alacak carileri için bir kapsam bulunamadı. Listeden bir grup seçin.",
            _ => "Bu kurulumda adında \"Tedarikçi\" geçen bir cari grubu bulunamadı. Listeden bir grup seçin.",
        };
    }

    private static string? GrupAdi(IReadOnlyList<string> gruplar, IReadOnlyList<PatronCariSecenekDto> tanimlar)
    {
        if (gruplar.Count == 0)
        {
            return null;
        }

        // Each code is replaced by its defined name when that name is non-empty. Otherwise the
        // code itself is kept. For example, codes A and B, where only A has a name N, give "N, B".
        return string.Join(", ", gruplar.Select(g => tanimlar.FirstOrDefault(t => string.Equals(t.Kod, g, StringComparison.OrdinalIgnoreCase))?.Ad is { Length: > 0 } ad ? ad : g));
    }

    /// <inheritdoc />
    public async Task<PatronGrafikGiderDto> GiderAsync(string firma, string? baslangic, string? bitis, bool tumu,
        string? merkez, string? grup, bool yenile, CancellationToken ct = default)
    {
        (PatronFirmaSecimi.Sonuc secim, PatronTarihAraligi.Aralik aralik, PatronMasrafHesabi.Suzgec suzgec, PatronGrupIciKurali? kural, IReadOnlyList<PatronGrafikHesabi.GiderGirdisi> girdiler, IReadOnlyDictionary<string, string> sinif, List<PatronFirmaHatasiDto> hatalar) =
            await GiderHamAsync(firma, baslangic, bitis, tumu, merkez, grup, yenile, ct);
        // Orders the chart by the firm selection order. The "tumu" trim is applied only in that
        // mode.
        PatronGrafikGiderDto dto = PatronGrafikHesabi.Gider(girdiler, sinif, aralik, suzgec, kural, Sira(secim));
        dto.Firma = secim.Secim;
        dto.Konsolide = secim.Konsolide;
        dto.Firmalar = FirmaListesi(secim);
        dto.Tumu = tumu;
        dto.FirmaHatalari = Tekil(hatalar);
        if (tumu)
        {
            PatronGrafikHesabi.TumuKirp(dto);
        }

        return dto;
    }

    /// <inheritdoc />
    public async Task<PatronGrafikGiderKalemleriDto> GiderKalemleriAsync(string firma, string? baslangic, string? bitis, bool tumu,
        string? sinif, string? merkez, string? grup, bool yenile, CancellationToken ct = default)
    {
        // Rejected before any data is read.
        if (sinif is { Length: > 25 })
        {
            throw new PatronIstekHatasi("Sınıf kodu çok uzun.");
        }

        (PatronFirmaSecimi.Sonuc secim, PatronTarihAraligi.Aralik aralik, PatronMasrafHesabi.Suzgec suzgec, PatronGrupIciKurali? kural, IReadOnlyList<PatronGrafikHesabi.GiderGirdisi> girdiler, IReadOnlyDictionary<string, string> adlar, List<PatronFirmaHatasiDto> hatalar) =
            await GiderHamAsync(firma, baslangic, bitis, tumu, merkez, grup, yenile, ct);
        IReadOnlyList<PatronGrafikGiderKalemiDto> satirlar = PatronGrafikHesabi.GiderKalemleri(girdiler, adlar, aralik, suzgec, kural, sinif, Sira(secim));
        // Toplam and Adet below are summed from every row, while only the first 3000 rows are
        // returned.
        var kirpildi = satirlar.Count > GiderKalemSiniri;
        IReadOnlyList<PatronGrafikGiderKalemiDto> listelenen = kirpildi ? satirlar.Take(GiderKalemSiniri).ToList() : satirlar;
        // In "tumu" mode the reported start is the earliest Ay value in the rows with "-01"
        // appended, not the fixed 2000 start. With no rows, the range start is used instead.
        var baslangicMetni = tumu && satirlar.Count > 0 ? satirlar.Min(s => s.Ay) + "-01" : aralik.BaslangicMetni;
        return new PatronGrafikGiderKalemleriDto
        {
            Firma = secim.Secim,
            Konsolide = secim.Konsolide,
            Baslangic = baslangicMetni,
            Bitis = aralik.BitisMetni,
            Tumu = tumu,
            Sinif = string.IsNullOrWhiteSpace(sinif) ? null : sinif.Trim(),
            Merkez = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim(),
            Grup = string.IsNullOrWhiteSpace(grup) ? null : grup.Trim(),
            Toplam = satirlar.Sum(s => s.Tutar),
            Adet = satirlar.Sum(s => s.Adet),
            Satirlar = listelenen,
            Kirpildi = kirpildi,
            Notlar = kirpildi ? [$"Çok satır var; en yeni {GiderKalemSiniri} satır gösteriliyor. Toplam bütün satırlardan."] : [],
            FirmaHatalari = Tekil(hatalar),
        };
    }

    private async Task<(PatronFirmaSecimi.Sonuc Secim, PatronTarihAraligi.Aralik Aralik, PatronMasrafHesabi.Suzgec Suzgec, PatronGrupIciKurali? Kural,
        IReadOnlyList<PatronGrafikHesabi.GiderGirdisi> Girdiler, IReadOnlyDictionary<string, string> SinifAdlari, List<PatronFirmaHatasiDto> Hatalar)>
        GiderHamAsync(string firma, string? baslangic, string? bitis, bool tumu, string? merkez, string? grup, bool yenile, CancellationToken ct)
    {
        // The same 25-character limit used for group and class codes.
        if (merkez is { Length: > 25 } || grup is { Length: > 25 })
        {
            throw new PatronIstekHatasi("Süzgeç kodu çok uzun.");
        }

        var o = _secenekler.CurrentValue;
        var secim = Sec(firma);
        var bugun = TrZaman.Simdi().Date;
        // In "tumu" mode baslangic is ignored and the range runs from TumuBaslangici to bitis.
        PatronTarihAraligi.Aralik aralik = tumu
            ? PatronTarihAraligi.Coz(TumuBaslangici.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), bitis, bugun, azamiGun: 40000)
            : YillikAralik(baslangic, bitis);
        var suzgec = new PatronMasrafHesabi.Suzgec(merkez, grup);
        var kural = PatronGrupIciKurali.Coz(o.Konsolide, CalismaFirmalari.Coz(_yapilandirma), PatronTicariSecenekleri.Coz(o.Ticari, null), null);
        // The intra-group rule is returned only when it applies. Otherwise the helpers receive
        // null.
        var etkin = secim.Konsolide && !kural.Bos && secim.Firmalar.Count >= 2;

        var hatalar = new List<PatronFirmaHatasiDto>();
        // The cache key holds only the range. The center and group filters are applied later in
        // memory, so one cached read serves every filter combination.
        var hamlar = await FirmalardaAsync(secim, "gider", hatalar,
            (f, c) => OnbellekliAsync(f, $"masraf|{aralik.BaslangicMetni}|{aralik.BitisMetni}", yenile,
                cc => _repository.MasrafAsync(f.Kod, aralik.Baslangic, aralik.Bitis, cc), c),
            ct);
        // Never fails the request for a single firm. Failed firms simply contribute no class
        // names.
        IReadOnlyDictionary<string, string> sinifAdlari = await SinifAdlariAsync(secim, yenile, ct);
        IReadOnlyList<PatronGrafikHesabi.GiderGirdisi> girdiler =
            hamlar.Select(x => new PatronGrafikHesabi.GiderGirdisi(x.Firma.Kod, x.Deger)).ToList();
        return (secim, aralik, suzgec, etkin ? kural : null, girdiler, sinifAdlari, hatalar);
    }

    private async Task<IReadOnlyDictionary<string, string>> SinifAdlariAsync(PatronFirmaSecimi.Sonuc secim, bool yenile, CancellationToken ct)
    {
        // Firms are read in selection order and TryAdd keeps the first name for each key, ignoring
        // case. These reads bypass FirmalardaAsync, so they get no deadlock retry and add no firm
        // error entries.
        var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (CalismaFirmasi f in secim.Firmalar)
        {
            try
            {
                foreach ((string anahtar, string ad) in await OnbellekliAsync(f, "masraf-sinif-adlari", yenile, _grafik.MasrafSinifAdlariAsync, ct))
                {
                    sonuc.TryAdd(anahtar, ad);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Grafik bunun yüzünden düşmez.
                _logger.LogError(ex, "Grafik: {Firma} firmasının masraf sınıf adları okunamadı", f.Kod);
            }
        }

        return sonuc;
    }

    /// <summary>Pencereyi gönderilen tarih getirir; 2026-07 gönderilince son yıl 2025-08..2026-07.</summary>
    internal static PatronTarihAraligi.Aralik YillikAralik(string? baslangic, string? bitis)
    {
        var bugun = TrZaman.Simdi().Date;
        // A missing end date means today. A malformed one is handled by PatronTarihAraligi.Tarih.
        var son = PatronTarihAraligi.Tarih(bitis, "bitis") ?? bugun;
        // An explicit start is passed through unchanged. Without one, an end date in month M gives
        // a start on the first day of month M minus 11.
        var ilk = string.IsNullOrWhiteSpace(baslangic)
            ? new DateTime(son.Year, son.Month, 1).AddMonths(-(VarsayilanAySayisi - 1))
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : baslangic;
        return PatronTarihAraligi.Coz(ilk, son.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), bugun, azamiGun: 1098);
    }

    private PatronFirmaSecimi.Sonuc Sec(string firma)
    {
        // A null selection becomes a request error, using the rejection reason when one is given.
        return PatronFirmaSecimi.Coz(CalismaFirmalari.Coz(_yapilandirma), firma, CalismaFirmasiBaglami.Kod, out var red)
            ?? throw new PatronIstekHatasi(red ?? "Firma çözülemedi.");
    }

    private static IReadOnlyList<string> Sira(PatronFirmaSecimi.Sonuc secim)
    {
        // Firm codes in selection order. The helpers use this list to order firm-based output.
        return secim.Firmalar.Select(f => f.Kod).ToList();
    }

    private static IReadOnlyList<PatronFirmaDto> FirmaListesi(PatronFirmaSecimi.Sonuc secim)
    {
        return secim.Firmalar.Select(f => new PatronFirmaDto { Kod = f.Kod, Ad = f.Ad }).ToList();
    }

    private static IReadOnlyList<PatronFirmaHatasiDto> Tekil(IEnumerable<PatronFirmaHatasiDto> hatalar)
    {
        // Keeps the first error per firm code, ignoring case. For example, if kasa and banka both
        // report firm X, only the kasa entry remains.
        return [.. hatalar.GroupBy(h => h.FirmaKod, StringComparer.OrdinalIgnoreCase).Select(g => g.First())];
    }

    private async Task<T> OnbellekliAsync<T>(CalismaFirmasi f, string anahtar, bool yenile, Func<CancellationToken, Task<T>> oku, CancellationToken ct)
        where T : class
    {
        PatronOptions o = _secenekler.CurrentValue;
        // The key includes both the firm code and its database name, so the same code on different
        // databases does not share entries.
        var tamAnahtar = $"patrongrafik|{f.Kod}|{f.MikroVeritabani}|{anahtar}";
        // yenile skips only the lookup. The fresh value below is still stored, which refreshes the
        // entry. A zero or negative OnbellekSaniye turns off both lookup and storage. Because the
        // typed lookup checks OnbellekKaydi<T>, an entry of another type counts as a miss.
        if (!yenile && o.OnbellekSaniye > 0 && _onbellek.TryGetValue(tamAnahtar, out OnbellekKaydi<T>? kayit) && kayit is not null)
        {
            return kayit.Deger;
        }

        T deger;
        // The working-firm scope is disposed when the read ends, even when it throws.
        using (CalismaFirmasiBaglami.Kullan(f.Kod))
        {
            deger = await oku(ct);
        }

        // When the read fails, the exception skips this step, so failures are never cached.
        if (o.OnbellekSaniye > 0)
        {
            _onbellek.Set(tamAnahtar, new OnbellekKaydi<T>(deger), TimeSpan.FromSeconds(o.OnbellekSaniye));
        }

        return deger;
    }

    /// <summary>
    /// Runs the reader for each firm in turn, with a deadlock retry. Request errors and caller
    /// cancellation propagate. Any other failure records a firm error and the loop continues. For
    /// example, with three firms and one failing, two results and one error entry come back.
    /// </summary>
    private async Task<List<(CalismaFirmasi Firma, T Deger)>> FirmalardaAsync<T>(PatronFirmaSecimi.Sonuc secim, string ad,
        List<PatronFirmaHatasiDto> hatalar, Func<CalismaFirmasi, CancellationToken, Task<T>> oku, CancellationToken ct, bool firlat = true)
    {
        var sonuc = new List<(CalismaFirmasi Firma, T Deger)>();
        foreach (CalismaFirmasi f in secim.Firmalar)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                sonuc.Add((f, await SqlDeadlockYeniden.OkumaAsync(() => oku(f, ct), _logger, "patron-grafik:" + ad + ":" + f.Kod, ct)));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (PatronIstekHatasi)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Patron grafik {Rapor}: {Firma} firmasında alınamadı", ad, f.Kod);
                hatalar.Add(new PatronFirmaHatasiDto { FirmaKod = f.Kod, Mesaj = FirmaHataMesaji });
            }
        }

        // With firlat set, the call fails only when firms existed and every one of them failed.
        if (firlat && sonuc.Count == 0 && secim.Firmalar.Count > 0)
        {
            throw new InvalidOperationException("Patron grafik verisi hiçbir firmada alınamadı.");
        }

        return sonuc;
    }

    /// <summary>
    /// Wraps the cached value so the typed cache lookup matches only entries stored by
    /// OnbellekliAsync for the same T.
    /// </summary>
    private sealed record OnbellekKaydi<T>(T Deger);

    /// <summary>
    /// Carries the resolved scope from CariKapsamiAsync to CariAsync and CariHareketleriAsync. Tur
    /// is the resolved type, Firmalar holds each firm's rows already filtered by Kapsam, and
    /// GrupIciEler holds the elimination decision.
    /// </summary>
    private sealed record CariKapsamSonucu(
        string Tur,
        PatronGrafikCariKapsami Kapsam,
        string? Ad,
        string? Not,
        IReadOnlyList<PatronCariSecenekDto> Tanimlar,
        IReadOnlyList<(CalismaFirmasi Firma, IReadOnlyList<PatronCariMatrisSatiri> Satirlar)> Firmalar,
        IReadOnlyDictionary<string, string> GrupAdlari,
        bool GrupIciEler)
    {
    }
}
