using System.Reflection;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Lisans;
using IsYeriApi.Endpoints;
using IsYeriApi.Infrastructure.Messaging;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Sunucu tarafı — lisans nabız arka plan işi.
/// <para>
/// Başlangıç gecikmesinden sonra ve her gün belirlenen saatte (Türkiye saati) lisansı sunucuda doğrular;
/// son başarılı doğrulama 26 saatten eskiyse saatte bir yeniden dener. Kurulum sihirbazı bitene kadar bekler.
/// Tüm hata yolları yakalanır ve günlüğe yazılır; arka plan servisi düşmez.
/// </para>
/// <para>
/// Her başarılı turda durum <see cref="ILisansRepository"/> ile kaydedilir, firma logosu eşitlenir,
/// bekleyen geliştirici emri uygulanır, güncelleme varsa günlüğe yazılır ve <see cref="LisansSaglayici"/> önbelleği boşaltılır.
/// </para>
/// </summary>
public sealed class LisansNabizService : BackgroundService
{
    /// <summary>
    /// Kurulum tamamlanmayı beklerken yapılan yoklamanın aralığı.
    /// </summary>
    private static readonly TimeSpan KurulumYoklamaAraligi = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Turlar ASLA üst üste binmesin — arka plan nabız turu ile <see cref="TurAtAsync"/> aynı kilidi paylaşır;
    /// kilit doluysa yeni tur beklemeden atlanır.
    /// </summary>
    private static readonly SemaphoreSlim TurKilidi = new SemaphoreSlim(1, 1);

    private readonly IServiceProvider hizmetler;
    private readonly IOptionsMonitor<LisansOptions> seceneKacaklam;
    private readonly ILogger<LisansNabizService> gunlugKez;

    /// <summary>
    /// Both flags are volatile because KurulumBekliyor can be reached from the background loop and
    /// from other threads.
    /// </summary>
    private volatile bool _kurulumTamam;   // kurulum bir kez tamam görülünce bir daha denetlenmez
    private volatile bool _beklemeYazildi;  // bekleme günlüğü yalnız bir kez yazılır, her dakika tekrarlanmaz

    public LisansNabizService(IServiceProvider services, IOptionsMonitor<LisansOptions> options,
        ILogger<LisansNabizService> logger)
    {
        hizmetler = services;
        seceneKacaklam = options;
        gunlugKez = logger;
    }

    /// <summary>
    /// Kurulum henüz bitmediyse (DefaultConnection bağlantı dizesi boş ya da sihirbaz hâlâ açık) true döner;
    /// kurulum tamam görülünce bir daha denetlemez.
    /// </summary>
    internal bool KurulumBekliyor()
    {
        if (_kurulumTamam) return false;
        IConfiguration? cfg = hizmetler.GetService<IConfiguration>();
        // A missing IConfiguration does not count as unconfigured; only a present configuration
        // with a blank DefaultConnection holds the pulse.
        bool etkinYapilandirmaYok = cfg != null && string.IsNullOrWhiteSpace(cfg.GetConnectionString("DefaultConnection"));
        if (etkinYapilandirmaYok || SihirbazHalaAcik())
        {
            if (!_beklemeYazildi)
            {
                _beklemeYazildi = true;
                gunlugKez.LogInformation("Lisans nabzı BEKLEMEDE: kurulum sihirbazı tamamlanmadı (ConnectionStrings:DefaultConnection boş ya da sihirbazın son adımı bekleniyor). Sihirbaz bitince kendiliğinden başlar; yeniden başlatma gerekmez.");
            }
            return true;
        }

        // Latched: once setup is seen as complete, later checks return immediately and the wizard
        // is not queried again.
        _kurulumTamam = true;
        if (_beklemeYazildi)
        {
            gunlugKez.LogInformation("Kurulum tamamlandı — lisans nabzı devreye giriyor.");
        }
        return false;
    }

    private bool SihirbazHalaAcik()
    {
        // A failing wizard lookup counts as setup finished, so a broken KurulumService cannot
        // block the pulse forever.
        try { return hizmetler.GetService<KurulumService>()?.SihirbazAcik() == true; }
        catch (Exception ex) { gunlugKez.LogWarning(ex, "Lisans nabzı: sihirbaz durumu okunamadı — kurulum tamam sayıldı"); return false; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // İlk çalışma başlangıç gecikmesinden sonra (StartupDelayMinutes, 0–60 dk).
        int gecikmeDakika = Math.Clamp(seceneKacaklam.CurrentValue.StartupDelayMinutes, 0, 60);
        // Cancellation during the start-up delay ends the service quietly instead of faulting the
        // host.
        try { await Task.Delay(TimeSpan.FromMinutes(gecikmeDakika), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Kurulum bitene kadar yalnız yoklanır.
            if (KurulumBekliyor())
            {
                try { await Task.Delay(KurulumYoklamaAraligi, stoppingToken); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            LisansOptions opts = seceneKacaklam.CurrentValue;
            // When the licence is not configured, no call is made, but the loop still schedules
            // the next check, so later configuration changes are picked up.
            if (opts.YapilandirilmisMi())
            {
                await KosAsync(opts, stoppingToken);
            }

            TimeSpan bekleme;
            // The schedule needs a repository read; if that fails, the loop retries in an hour
            // instead of stopping.
            try { bekleme = await SonrakiBeklemeAsync(opts, stoppingToken); }
            catch (Exception ex)
            {
                gunlugKez.LogWarning(ex, "Lisans nabzı: sonraki koşu hesaplanamadı, 1 saat sonra denenecek");
                bekleme = TimeSpan.FromHours(1);
            }

            try { await Task.Delay(bekleme, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Elle tetiklenen tur ("şimdi denetle") — asla fırlatmaz; lisans yapılandırılmamışsa ya da tur atlandıysa false döner.
    /// Sonuç <see cref="ILisansRepository.DurumGetirAsync"/> ile okunur.
    /// </summary>
    public async Task<bool> TurAtAsync(CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        // Manual runs skip the setup-wizard check and go straight to the run, still subject to the
        // shared lock and the minimum interval.
        if (!opts.YapilandirilmisMi()) return false;
        bool gerceklesti = await KosAsync(opts, ct);
        return gerceklesti;
    }

    /// <summary>
    /// Tek bir nabız turu: kilidi alır, son denemeden bu yana en az MinDogrulamaAraligiDakika geçtiyse lisansı doğrular,
    /// sonucu kaydeder ve yan işleri (bildirim kanalı, logo, geliştirici emri, güncelleme uyarısı, önbellek) yürütür.
    /// Fırlatmaz; tur atlandıysa ya da hata aldıysa false döner.
    /// </summary>
    private async Task<bool> KosAsync(LisansOptions opts, CancellationToken ct)
    {
        // A zero wait means overlapping runs are skipped, not queued; a manual trigger during a
        // scheduled run returns false.
        if (!await TurKilidi.WaitAsync(0, ct)) return false;   // tur zaten sürüyor — atla
        try
        {
            using IServiceScope scope = hizmetler.CreateScope();
            ILisansRepository repo = scope.ServiceProvider.GetRequiredService<ILisansRepository>();

            // Son denemeden bu yana en kısa aralık geçmediyse atla.
            LisansDurumu mevcut = await repo.DurumGetirAsync(ct);
            // The gap uses the last attempt, not the last success, so failures are rate-limited
            // too; the interval is clamped to 1–1440 minutes.
            if (mevcut.SonDenemeUtc is { } son
                && (DateTime.UtcNow - son) < TimeSpan.FromMinutes(Math.Clamp(opts.MinDogrulamaAraligiDakika, 1, 1440)))
            {
                return false;
            }

            LisansIstemcisi istemci = scope.ServiceProvider.GetRequiredService<LisansIstemcisi>();
            LisansCagriSonucu<LisansDogrulaYaniti> sonuc = await istemci.DogrulaAsync(
                LisansNabizService.SurumDamgasi(), OrtamBilgisi(scope.ServiceProvider), ct);

            // A failed call still counts as a completed run (true). The error is stored only when
            // a summary exists, so a caller cancellation writes nothing.
            if (sonuc is not { Basarili: true, Yanit: { } yanit })
            {
                if (sonuc.HataOzeti is { } hata) await repo.HataYazAsync(hata, ct);
                return true;
            }

            // An unrecognised tier maps to a value the log line calls Normal, so unknown server
            // values do not enforce restrictions.
            SistemAskiKademe kademe = LisansKademeEslemesi.Coz(yanit.Kademe, out bool tanınmadı);
            if (tanınmadı)
            {
                gunlugKez.LogError("Lisans sunucusu TANINMAYAN kademe döndü: '{Ham}' — NORMAL sayıldı, kısıt UYGULANMIYOR", yanit.Kademe);
            }
            // An unparsable or missing expiry is stored as null rather than failing the run.
            DateOnly? bitis = DateOnly.TryParse(yanit.Bitis, System.Globalization.CultureInfo.InvariantCulture, out DateOnly parsed) ? parsed : (DateOnly?)null;
            // Empty lists are stored as null, the same as absent lists, not as an empty string.
            string? modulozTxt = yanit.Moduller is { Count: > 0 } modulos ? string.Join(",", modulos) : null;
            string? ekranozTxt = yanit.Ekranlar is { Count: > 0 } ekranlar ? string.Join(",", ekranlar) : null;

            // The state is persisted before the side tasks, so a failure in logo sync or a
            // developer command does not lose the verification result.
            await repo.BasariliYazAsync(kademe, yanit.Mesaj, yanit.Unvan, bitis, yanit.KalanGun,
                modulozTxt, ekranozTxt, yanit.Uygula.GetValueOrDefault(), yanit.SonSurum, ct);

            // Bildirim kanalı ipucu.
            hizmetler.GetService<FcmKanalSaglayici>()?.LisansIpucunuYaz(yanit.Bildirim?.Kanal);

            // Firma logosu eşitlemesi (açık ve koyu varyasyon) — web ortamı yoksa atlanır.
            IWebHostEnvironment? ortam = scope.ServiceProvider.GetService<IWebHostEnvironment>() ?? hizmetler.GetService<IWebHostEnvironment>();
            if (ortam != null)
            {
                string logoKlasoru = FirmaLogoEndpoints.KlasorYolu(ortam);
                await FirmaLogoSenkron.UygulaAsync(logoKlasoru, yanit.LogoSurum, istemci, gunlugKez, koyu: false, ct);
                await FirmaLogoSenkron.UygulaAsync(logoKlasoru, yanit.LogoKoyuSurum, istemci, gunlugKez, koyu: true, ct);
            }

            // Sunucunun gönderdiği geliştirici hesap emri varsa uygulanır.
            if (yanit.GelistiriciHesabi is { } gelistiriciHesabi)
            {
                GelistiriciHesapEmri? hesapEmri = scope.ServiceProvider.GetService<GelistiriciHesapEmri>();
                if (hesapEmri != null)
                {
                    await hesapEmri.UygulaAsync(gelistiriciHesabi, ct);
                }
            }

            // Yayınlanan sürüm bu kurulumdan yeniyse uyar.
            if (SurumKarsilastirma.GuncellemeVar(LisansNabizService.SurumDamgasi(), yanit.SonSurum))
            {
                gunlugKez.LogWarning("GÜNCELLEME VAR — bu kurulum {Mevcut}, yayınlanan {Yayin}. Lisans panelinden hedef sürüm verilince (ya da \"Şimdi güncelle\") sunucudaki güncelleyici kendisi kurar.",
                    SurumKarsilastirma.Gosterim(LisansNabizService.SurumDamgasi()), yanit.SonSurum);
            }

            // Lisans önbelleği hem kapsamda hem kök sağlayıcıda boşaltılır; yeni durum bir sonraki okumada gelir.
            scope.ServiceProvider.GetService<LisansSaglayici>()?.Bosalt();
            // The scoped and root providers may hold different instances, so both are cleared.
            hizmetler.GetService<LisansSaglayici>()?.Bosalt();

            if (kademe != SistemAskiKademe.Normal)
            {
                gunlugKez.LogWarning("Lisans kademesi {Kademe} — {Unvan}, bitiş {Bitis}, kalan {Kalan} gün",
                    kademe, yanit.Unvan ?? "?", yanit.Bitis ?? "?", yanit.KalanGun?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?");
            }
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // uygulama kapanıyor — hata sayılmaz
            return false;
        }
        catch (Exception ex)
        {
            gunlugKez.LogError(ex, "Lisans nabız turu hata aldı");
            return false;
        }
        finally
        {
            // Released in finally because it was acquired above; early returns inside try also
            // pass through here.
            TurKilidi.Release();
        }
    }

    /// <summary>
    /// Sonraki tura kadar beklenecek süre: son başarılı doğrulama yoksa ya da 26 saatten eskiyse 1 saat,
    /// aksi halde günlük koşu saatine (DailyRunHourTr) kalan süre.
    /// </summary>
    private async Task<TimeSpan> SonrakiBeklemeAsync(LisansOptions opts, CancellationToken ct)
    {
        using IServiceScope scope = hizmetler.CreateScope();
        ILisansRepository repo = scope.ServiceProvider.GetRequiredService<ILisansRepository>();
        LisansDurumu durum = await repo.DurumGetirAsync(ct);
        // With no success yet, or a success more than 26 hours old, the loop retries hourly
        // instead of waiting for the daily slot.
        bool basarisizGogundiryor = !durum.SonBasariliUtc.HasValue
                           || (DateTime.UtcNow - durum.SonBasariliUtc.Value) > TimeSpan.FromHours(26);
        return basarisizGogundiryor ? TimeSpan.FromHours(1) : SonrakiKosuyaKalan(opts.DailyRunHourTr);
    }

    /// <summary>
    /// Türkiye saatine göre bir sonraki hedef saate kalan süre; en az 1 dakika, en çok 25 saat.
    /// </summary>
    private static TimeSpan SonrakiKosuyaKalan(int hedefSaatTr)
    {
        int saat = Math.Clamp(hedefSaatTr, 0, 23);
        DateTime simdi = TrSimdi();
        // Built from the Turkey wall clock; for example, at 14:30 with a target hour of 3, the
        // next run is 03:00 the following day, a gap of 12h30m.
        DateTime sonraki = new DateTime(simdi.Year, simdi.Month, simdi.Day, saat, 0, 0, DateTimeKind.Unspecified);
        if (sonraki <= simdi) sonraki = sonraki.AddDays(1);
        TimeSpan bosluk = sonraki - simdi;
        // The 1-minute floor and 25-hour ceiling bound the gap even if the clock shifts.
        if (bosluk < TimeSpan.FromMinutes(1)) bosluk = TimeSpan.FromMinutes(1);
        if (bosluk > TimeSpan.FromHours(25)) bosluk = TimeSpan.FromHours(25);
        return bosluk;
    }

    private static DateTime TrSimdi()
    {
        try
        {
            TimeZoneInfo tr = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tr);
        }
        catch (TimeZoneNotFoundException)
        {
            // Saat dilimi bulunamazsa sabit UTC+3 kullanılır.
            return DateTime.UtcNow.AddHours(3);
        }
    }

    /// <summary>
    /// Doğrulama isteğine eklenen ortam bilgisi (<see cref="WindowsOrtami"/> üzerinden).
    /// </summary>
    internal static IsYeriApi.Contracts.Lisans.LisansOrtamBilgisi OrtamBilgisi(IServiceProvider hizmetler)
    {
        return new LisansOrtamBilgisi(WindowsOrtami.Coz(hizmetler).AkilliUygulamaDenetimi());
    }

    /// <summary>
    /// Sürüm damgası: "sürüm(3 hane)+commit/modül kimliğinin ilk 8 hanesi".
    /// </summary>
    internal static string SurumDamgasi()
    {
        System.Reflection.Assembly bileseni = typeof(LisansNabizService).Assembly;
        string erzincelik = bileseni.GetName().Version?.ToString(3) ?? "?";
        string commit = bileseni.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                                .FirstOrDefault(a => a.Key == "Commit")?.Value ?? "bilinmiyor";
        // The first 8 hex digits of the module version ID identify the exact build; "N" format has
        // no dashes, so Substring(0, 8) is always in range.
        string build = bileseni.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8);
        return $"{erzincelik}+{commit}/{build}";
    }
}
