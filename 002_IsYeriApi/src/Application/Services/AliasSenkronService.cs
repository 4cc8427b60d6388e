/*
 * Runs a daily background pass that reads cards from the repository, keeps only those with a valid
 * tax number, groups them by that number and sends one API query per group. For each group,
 * GrupIsleAsync compares every card's e-invoice and e-dispatch flag and label with the query
 * result, then either writes corrections through the repository or logs them as suggestions. A
 * shared Sayac counts writes, failures and stop reasons. Log rows are buffered and flushed in
 * batches, and a run record holding the last attempted number is saved so the next run resumes
 * after it. ExecuteAsync waits a startup delay, may run once immediately, and then sleeps until
 * the configured Turkey-time hour each day, passing KosAsync as the callback to
 * FirmaTuru.HerFirmadaAsync.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mikro'daki e-Fatura ve e-İrsaliye <b>etiket</b> alanlarını GİB e-Fatura mükellef
/// rehberiyle dolduran tek yönlü senkronizasyon servisi
/// </summary>
/// <remarks>
/// <para>
/// <b>Akış</b>; geçerli VKN'ler gruplanır, her VKN için Mikro API üzerinden e-mükellef sorgusu
/// yapılır ve gruptaki her kart için etiket kararı verilir. Kartın e-Fatura/e-İrsaliye bayrağı
/// GİB'le uyuşmuyorsa açılış yazılır; kapanış yalnız <c>BayrakGeriAlmaYaz</c> açıkken yazılır,
/// aksi halde öneri olarak loglanır. <c>SaltRapor</c> modunda hiçbir şey yazılmaz.
/// </para>
/// <para>
/// <b>Sınırlar</b>; süre bütçesi, yazma tavanı, ardışık API hatası sınırı ve art arda yazma
/// hataları koşuyu durdurur. Tarama, kaydedilen imleçten (son VKN) sonraki gruptan başlar ve
/// başa sarar. Koşu her gün Türkiye saatiyle ayarlanan saatte çalışır.
/// </para>
/// </remarks>
public sealed class AliasSenkronService : BackgroundService
{
    /// <summary>
    /// Senkronlanan etiket tipleri: e-Fatura ve e-İrsaliye.
    /// </summary>
    private static readonly AliasTipi[] Tipler = [AliasTipi.EFatura, AliasTipi.EIrsaliye];

    /// <summary>
    /// Root provider; each run creates its own scope from it, so the repository and API client live
    /// only for that run.
    /// </summary>
    private readonly IServiceProvider _services;

    /// <summary>
    /// Read through CurrentValue at each use, so changed options apply to the next wait or run
    /// without a restart.
    /// </summary>
    private readonly IOptionsMonitor<AliasSenkronOptions> _options;

    /// <summary>
    /// Supplies OtomasyonEksikMesaji; a non-null message makes KosAsync skip the whole run.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;

    private readonly ILogger<AliasSenkronService> _logger;

    public AliasSenkronService(IServiceProvider services, IOptionsMonitor<AliasSenkronOptions> options,
        IOptionsMonitor<MikroDamgaKurali> damga, ILogger<AliasSenkronService> logger)
    {
        _services = services;
        _options = options;
        _damga = damga;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A negative StartupDelayMinutes is clamped to zero, and cancellation during this wait
            // ends the service before any run.
            var ilkBekleme = TimeSpan.FromMinutes(Math.Max(0, _options.CurrentValue.StartupDelayMinutes));
            await Task.Delay(ilkBekleme, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var ilkOpts = _options.CurrentValue;
        // HemenKos only counts when Enabled is also true, and it adds one run before the daily
        // schedule starts rather than replacing the scheduled run.
        if (ilkOpts is { Enabled: true, HemenKos: true })
        {
            _logger.LogInformation("Etiket senkronu: HemenKos açık, saat beklenmeden koşuluyor.");
            await FirmaTuru.HerFirmadaAsync(_services, _logger, "Etiket senkronu", KosAsync, stoppingToken);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // The target hour is read again on each loop, so a changed DailyRunHourTr affects the
            // next wait.
            var opts = _options.CurrentValue;
            var bekle = SonrakiKosuyaKalan(opts.DailyRunHourTr);
            try
            {
                await Task.Delay(bekle, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Enabled is checked after the wait, so a disabled service keeps sleeping until each
            // scheduled hour and checks again then.
            if (!_options.CurrentValue.Enabled)
            {
                continue;
            }

            await FirmaTuru.HerFirmadaAsync(_services, _logger, "Etiket senkronu", KosAsync, stoppingToken);
        }
    }

    private async Task KosAsync(CancellationToken ct)
    {
        var eksik = _damga.CurrentValue.OtomasyonEksikMesaji();
        if (eksik is not null)
        {
            AyarEksikligi.Logla(_logger, "Mikro:OtomasyonKullaniciNo (etiket senkronu)",
                $"Etiket senkronu koşmadı: {eksik}");
            return;
        }

        var opts = _options.CurrentValue;
        // kosuId ties every log row of this run together, basladi is stored in UTC with the run
        // record, and the stopwatch alone drives the time budget.
        var kosuId = Guid.NewGuid();
        var basladi = DateTime.UtcNow;
        var kronometre = System.Diagnostics.Stopwatch.StartNew();
        var sayac = new Sayac();
        // Holds the last group attempted, even if its query failed, and is saved as the cursor at
        // the end; it stays null if no group was reached.
        string? sonVkn = null;

        try
        {
            using var scope = _services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IAliasSenkronRepository>();
            var mikro = scope.ServiceProvider.GetRequiredService<IMikroApiClient>();

            // KARTLAR VKN'İ İLE GRUPLANIR: aynı VKN'yi taşıyan kartlar için tek GİB sorgusu yapılır.
            var kartlar = await repo.KartlariOkuAsync(ct);
            // Invalid numbers are dropped before grouping, and ordinal grouping and ordering keep
            // the sequence stable between runs, which BaslangicIndeksi relies on when comparing
            // against the saved cursor.
            var gruplar = kartlar.Where(k => VergiNoDogrulama.GecerliMi(k.VknTckn))
                .GroupBy(k => k.VknTckn, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => (Vkn: g.Key, Kartlar: g.ToArray())).ToArray();

            // Returning here saves no run record, so the cursor is left unchanged.
            if (gruplar.Length == 0)
            {
                _logger.LogWarning("Etiket senkronu: taranacak geçerli VKN bulunamadı.");
                return;
            }

            // Example: groups "111", "222", "333" with saved cursor "222" give start index 2, so
            // the visit order is 333, 111, 222.
            var basIndeks = BaslangicIndeksi(gruplar, await repo.ImlecOkuAsync(ct));
            // A MaksSureDakika below 1 is treated as one minute.
            var butce = TimeSpan.FromMinutes(Math.Max(1, opts.MaksSureDakika));
            var log = new List<AliasSenkronLogSatiri>(512);
            var ardisikHata = 0;

            // n counts visits, not positions; the group used is (basIndeks + n) modulo the count,
            // so each group is visited at most once per run even after wrapping.
            for (var n = 0; n < gruplar.Length; n++)
            {
                // Süre bütçesi grubun GİB isteğinden önce denetlenir.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // The budget is only checked before a group starts, so the run can overrun by the
                // duration of one group.
                if (kronometre.Elapsed > butce)
                {
                    sayac.SureDoldu = true;
                    _logger.LogWarning("Etiket senkronu süre bütçesini doldurdu ({Dakika} dk); {Kalan} VKN ertesi geceye kaldı.",
                        opts.MaksSureDakika, gruplar.Length - n);
                    break;
                }

                // YAZMA HATASI DURUŞU: art arda yazma hatasından sonra kalan kartlar denenmez
                // (çoğu zaman SQL girişinde UPDATE yetkisi eksik).
                if (sayac.YazmaHatasi >= 5)
                {
                    // YazmaHatasi is never reset during a run, so five failed writes anywhere in
                    // the run trigger this stop.
                    sayac.YazmaHatasindanDurdu = true;
                    _logger.LogError(sayac.IlkYazmaHatasi,
                        "Etiket senkronu {Sayi} yazma hatasından sonra durdu. En olası sebep: sql/alias_senkron.sql SSMS'te koşmamış (uygulama SQL girişinin bayrak/etiket UPDATE yetkisi yok).",
                        sayac.YazmaHatasi);
                    break;
                }

                // The cap is checked here between groups, and GrupIsleAsync applies the same cap
                // per write, turning further writes into suggestions.
                if (sayac.Yazma >= opts.MaksYazma)
                {
                    sayac.TavanaTakildi = true;
                    _logger.LogError("Etiket senkronu YAZMA TAVANINA takıldı ({Tavan}). Koşu durduruldu; APP_ALIAS_SENKRON_LOG incelenmeli — normal bir gecede bu kadar değişiklik beklenmez.",
                        opts.MaksYazma);
                    break;
                }

                var grup = gruplar[(basIndeks + n) % gruplar.Length];
                // Set before the query so that a failed group still advances the cursor.
                sonVkn = grup.Vkn;
                sayac.Vkn++;

                var sonuc = await mikro.EMukellefSorgulaAsync(grup.Vkn, ct);
                if (!sonuc.Basarili || sonuc.Bilgi is null)
                {
                    // Sorgu başarısızsa hiçbir kart için karar verilmez. Ardışık hata sınırına
                    // ulaşılınca koşu biter.
                    sayac.Hata++;
                    // An ArdisikHataSiniri below 1 counts as 1, so one failure stops the run; the
                    // message still shows the configured value.
                    if (++ardisikHata >= Math.Max(1, opts.ArdisikHataSiniri))
                    {
                        sayac.HataylaDurdu = true;
                        _logger.LogError("Etiket senkronu {Sinir} ardışık Mikro API hatasından sonra durdu. Son mesaj: {Mesaj}",
                            opts.ArdisikHataSiniri, sonuc.HataMesaji);
                        break;
                    }
                    continue;
                }
                // Any successful query resets the streak, so only unbroken failures stop the run.
                ardisikHata = 0;

                await GrupIsleAsync(repo, opts, kosuId, grup.Kartlar, sonuc.Bilgi, log, sayac, ct);

                // Flushing in batches of 500 keeps memory bounded on large card sets.
                if (log.Count >= 500)
                {
                    await repo.LogYazAsync(log, ct);
                    log.Clear();
                }
            }

            if (log.Count > 0)
            {
                // When the loop breaks on cancellation or a stop condition, the final flush and
                // run record use CancellationToken.None so the rows gathered so far are still
                // stored.
                await repo.LogYazAsync(log, CancellationToken.None);
            }

            // Koşu kaydı çağıranın token'ı ile değil, iptal edilemeyen token ile yazılır.
            var ozet = sayac.Ozet(kronometre.Elapsed);
            // Saving sonVkn as the cursor makes the next run begin at the group after the last one
            // attempted.
            await repo.KosuKaydetAsync(sonVkn, basladi, DateTime.UtcNow, ozet, CancellationToken.None);
            _logger.LogInformation("Etiket senkronu bitti — {Ozet}", ozet);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure, such as from KartlariOkuAsync or a log flush, is logged and
            // swallowed so the daily loop continues; no run record is saved in that case.
            _logger.LogError(ex, "Etiket senkron koşusu hata aldı");
        }
    }

    /// <summary>
    /// Bir VKN grubunu işler: her etiket tipi için gruptaki her karta ayrı karar üretilir;
    /// adaylar GİB yanıtından okunur.
    /// </summary>
    private async Task GrupIsleAsync(IAliasSenkronRepository repo, AliasSenkronOptions opts, Guid kosuId,
        AliasSenkronKarti[] kartlar, MikroMukellefBilgisi gib, List<AliasSenkronLogSatiri> log, Sayac sayac,
        CancellationToken ct)
    {
        // Each type is handled independently with its own flag, candidate list and column names,
        // so one card can receive both a flag write and a label write in the same pass.
        foreach (var tip in Tipler)
        {
            var mukellef = tip == AliasTipi.EFatura ? gib.EFatura : gib.EIrsaliye;
            var adaylar = tip == AliasTipi.EFatura ? gib.EFaturaAliaslar : gib.EIrsaliyeAliaslar;
            var alan = tip == AliasTipi.EFatura ? "efatura_alias" : "eirsaliye_alias";
            var bayrakAlan = tip == AliasTipi.EFatura ? "efatura_fl" : "eirsaliye_fl";
            // ortakDeger is the first non-empty card label in the group that matches a candidate
            // after AliasSecimi.Sadelestir, or null when none matches; it lets AliasSecimi.Sec
            // steer sibling cards toward one value.
            var ortakDeger = kartlar.Select(k => k.Alias(tip))
                .FirstOrDefault(d => d.Length > 0 && adaylar.Any(a =>
                    AliasSecimi.Sadelestir(a) == AliasSecimi.Sadelestir(d)));

            foreach (var kart in kartlar)
            {
                // The flag mismatch is handled before the label decision, and the label decision
                // uses the query's mukellef value rather than the card's flag.
                if (kart.Bayrak(tip) != mukellef)
                {
                    // Açılış her zaman yazılabilir; kapanış yalnız BayrakGeriAlmaYaz açıkken
                    // yazılır, aksi halde öneri olarak loglanır.
                    var acilis = mukellef;
                    // Example: the query says not registered while the card flag is set, so acilis
                    // is false and a write happens only with BayrakGeriAlmaYaz; otherwise a
                    // kapatma_onerisi row is logged.
                    var yazilabilir = acilis || opts.BayrakGeriAlmaYaz;
                    if (yazilabilir && !opts.SaltRapor && sayac.Yazma < opts.MaksYazma)
                    {
                        // The last argument is true only for an opening on a card where
                        // BaslangicVar is false for this type.
                        var bayrakEtk = await GuvenliYazAsync(
                            () => repo.BayrakYazAsync(kart.CariGuid, tip, kart.Bayrak(tip), mukellef, acilis && !kart.BaslangicVar(tip), ct), sayac, ct);
                        // Counted even when the write fails or affects no row, so attempts rather
                        // than successes count toward MaksYazma.
                        sayac.Yazma++;
                        if (bayrakEtk == 1) sayac.Bayrak++;
                        log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, bayrakAlan,
                            acilis ? "acildi" : "kapatildi", kart.Bayrak(tip) ? "1" : "0", mukellef ? "1" : "0",
                            0, bayrakEtk == 1, YazmaNotu(bayrakEtk)));
                    }
                    else
                    {
                        // The note is chosen in order: report-only mode first, then a closing that
                        // is not allowed, then the write cap.
                        log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, bayrakAlan,
                            acilis ? "acilma_onerisi" : "kapatma_onerisi",
                            kart.Bayrak(tip) ? "1" : "0", mukellef ? "1" : "0", 0, false,
                            opts.SaltRapor ? "salt rapor modu"
                                : !yazilabilir ? "GİB mükellef demiyor; bayrağı düşürmek mali sonuç doğurabilir, elle bakılmalı"
                                : "yazma tavanı doldu"));
                        sayac.Oneri++;
                    }
                }

                // The card's label of the other type is passed to AliasSecimi.Sec as an extra
                // input.
                var karar = AliasSecimi.Sec(tip, mukellef, kart.Alias(tip), adaylar, ortakDeger,
                    tip == AliasTipi.EFatura ? kart.EIrsaliyeAlias : kart.EFaturaAlias);

                if (karar.Kod == AliasKararKodu.Dokunma)
                {
                    sayac.Dokunulmadi++;
                }
                else if (karar.Kod == AliasKararKodu.AdayYok)
                {
                    // Aday yoksa etiket yazılmaz; kartta etiket de boşsa öneri olarak loglanır.
                    if (kart.Alias(tip).Length == 0)
                    {
                        log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, alan, "aday_yok",
                            null, null, 0, false, "GİB mükellef diyor ama etiket döndürmedi"));
                        sayac.Oneri++;
                    }
                }
                else if (karar.YazmaVar)
                {
                    // Labels are written to an address row, so a card without AdresGuid cannot
                    // receive one and is logged as a suggestion.
                    if (kart.AdresGuid is null)
                    {
                        log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, alan, karar.Kod.ToString(),
                            kart.Alias(tip), karar.Yaz, karar.AdaySayisi, false,
                            "kartın hiç aktif adres satırı yok (CARI_HESAP_ADRESLERI) — etiket yazılamaz, önce Mikro'da adres açılmalı"));
                        sayac.Oneri++;
                        continue;
                    }
                    var adresGuid = kart.AdresGuid.Value;

                    // Report-only mode and the cap both turn a decided write into a suggestion row
                    // carrying the proposed value.
                    if (opts.SaltRapor || sayac.Yazma >= opts.MaksYazma)
                    {
                        log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, alan, karar.Kod.ToString(),
                            kart.Alias(tip), karar.Yaz, karar.AdaySayisi, false,
                            opts.SaltRapor ? "salt rapor modu" : "yazma tavanı doldu"));
                        sayac.Oneri++;
                        continue;
                    }

                    // On a single affected row, BayatDegisim decides whether the write counts as a
                    // stale replacement or as a fill.
                    var etk = await GuvenliYazAsync(() => repo.AliasYazAsync(adresGuid, tip, kart.Alias(tip), karar.Yaz, ct), sayac, ct);
                    sayac.Yazma++;
                    if (etk == 1)
                    {
                        if (karar.BayatDegisim) sayac.Bayat++; else sayac.Dolduruldu++;
                    }
                    log.Add(new AliasSenkronLogSatiri(kosuId, kart.CariKod, alan, karar.Kod.ToString(),
                        kart.Alias(tip), karar.Yaz, karar.AdaySayisi, etk == 1,
                        Not(karar, etk, kart.AdresYedekSecildi)));
                }
            }
        }
    }

    /// <summary>Yazma hatasını sayar, ilkini saklar ve -1 döner; iptal yeniden fırlatılır.</summary>
    private static async Task<int> GuvenliYazAsync(Func<Task<int>> yaz, Sayac sayac, CancellationToken ct)
    {
        // Cancellation from ct is rethrown so the run ends through KosAsync's handler; any other
        // error becomes -1, which YazmaNotu reports as a write error.
        try
        {
            return await yaz();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            sayac.YazmaHatasi++;
            // Only the first exception is kept, and KosAsync attaches it to the stop log.
            sayac.IlkYazmaHatasi ??= ex;
            return -1;
        }
    }

    /// <summary>
    /// Etkilenen satır sayısına göre log notu: başarılı yazmada not yok, etkisiz yazma ve
    /// yazma hatası ayrı notla loglanır.
    /// </summary>
    private static string YazmaNotu(int etkilenen)
        => etkilenen switch
        {
            1 => null!,
            0 => "guard tutmadı — kart bu arada değişmiş olabilir",
            _ => "YAZMA HATASI (yetki? bkz. sql/alias_senkron.sql)",
        };

    private static string Not(AliasKarari karar, int yazildi, bool adresYedek)
    {
        // Results other than one defer to YazmaNotu; on success, the reason comes from
        // BayatDegisim or OtomatikIlk, and the fallback-address note is joined after it with a
        // semicolon or stands alone.
        if (yazildi != 1) return YazmaNotu(yazildi);
        var neden = karar.BayatDegisim
            ? "kartta yazan etiket GİB adayları arasında YOKTU (bayat) — üzerine yazıldı"
            : karar.Kod == AliasKararKodu.OtomatikIlk ? "kural tutmadı, ilk aday seçildi — doğrulanmamış tercih" : null;
        if (adresYedek)
        {
            var yedek = "yedek adres satırına yazıldı (cari_fatura_adres_no aktif bir satıra denk gelmiyor)";
            return neden is null ? yedek : $"{neden}; {yedek}";
        }
        return neden!;
    }

    /// <summary>
    /// İmleçten sonraki ilk grup; imleç yoksa ya da tüm gruplar sonuna geldiyse baştan.
    /// Karşılaştırma ordinaldir.
    /// </summary>
    private static int BaslangicIndeksi((string Vkn, AliasSenkronKarti[] Kartlar)[] gruplar, string? imlec)
    {
        // With no cursor the scan starts at the first group.
        if (string.IsNullOrEmpty(imlec)) return 0;
        for (var i = 0; i < gruplar.Length; i++)
        {
            if (string.CompareOrdinal(gruplar[i].Vkn, imlec) > 0) return i;
        }
        // A cursor at or past the last number wraps to the start; for example, cursor "999" with
        // groups up to "500" returns 0.
        return 0;
    }

    private static TimeSpan SonrakiKosuyaKalan(int hedefSaatTr)
    {
        // The hour is clamped to 0–23. Example: at 02:30 with target 3 the wait is 30 minutes,
        // while at 03:00 exactly or at 04:00 the target moves to tomorrow's 03:00.
        var saat = Math.Clamp(hedefSaatTr, 0, 23);
        var simdi = TrSimdi();
        var bugun = new DateTime(simdi.Year, simdi.Month, simdi.Day, saat, 0, 0, DateTimeKind.Unspecified);
        if (bugun <= simdi) bugun = bugun.AddDays(1);
        var bekle = bugun - simdi;
        // The wait is kept between one minute and 25 hours.
        if (bekle < TimeSpan.FromMinutes(1)) bekle = TimeSpan.FromMinutes(1);
        if (bekle > TimeSpan.FromHours(25)) bekle = TimeSpan.FromHours(25);
        return bekle;
    }

    private static DateTime TrSimdi()
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        }
        catch (TimeZoneNotFoundException)
        {
            // If the host does not know the zone id, a fixed UTC+3 offset is used instead.
            return DateTime.UtcNow.AddHours(3);
        }
    }

    /// <summary>
    /// Bir koşunun sayaçları ve özeti — VKN sayısı, yazılanlar, öneriler, süre, kesilme sebebi.
    /// </summary>
    private sealed class Sayac
    {
        /// <summary>
        /// Mutable counters for a single run, created in KosAsync and shared with GrupIsleAsync and
        /// GuvenliYazAsync.
        /// </summary>
        public int Vkn, Hata, Yazma;
        public int Dolduruldu, Bayat, Bayrak;
        public int Dokunulmadi, Oneri;
        public int YazmaHatasi;
        public Exception? IlkYazmaHatasi;
        public bool SureDoldu, TavanaTakildi, HataylaDurdu, YazmaHatasindanDurdu;

        /// <summary>
        /// Minutes are rounded with N0, and stop reasons are appended only when set; the same text
        /// is logged and saved with the run record.
        /// </summary>
        public string Ozet(TimeSpan sure)
            => $"{Vkn} VKN / {sure.TotalMinutes:N0} dk · etiket dolduruldu {Dolduruldu}, bayat düzeltildi {Bayat}, "
               + $"bayrak {Bayrak}, öneri {Oneri}, dokunulmadı {Dokunulmadi}, API hatası {Hata}"
               + (YazmaHatasi > 0 ? $", YAZMA HATASI {YazmaHatasi}" : string.Empty)
               + (SureDoldu ? " · SÜRE DOLDU" : string.Empty)
               + (TavanaTakildi ? " · YAZMA TAVANI" : string.Empty)
               + (HataylaDurdu ? " · ARDIŞIK API HATASI" : string.Empty)
               + (YazmaHatasindanDurdu ? " · YAZMA HATASINDAN DURDU" : string.Empty);
    }
}
