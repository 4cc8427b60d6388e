using System.Reflection;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Sistem;

// Süreç .NET yürütmeye geçmeden öldüğünde ortada onu okuyacak bir .NET istisnası
// yoktur. Çözüm hatayı sezmek değil tersini kanıtlamak: çalışan süreç bir işaret
// dosyasına sinyal basar, düzgün kapanış işareti siler. Sonraki açılışta artık işaret varsa
// önceki süreç kapanmadan ölmüştür — bunu olay günlüğü kanıtıyla eşleştirip çökme
// defterine yazarız.
//
// İstek yolunda hiçbir şey değişmiyor; yalnız bir zamanlayıcı işaret dosyasını yeniler.
public sealed class ApiCokmeIzleyici(
    ApiCokmeDefteri defter,
    ICokmeKanitKaynagi kanitKaynagi,
    IHostEnvironment env,
    IHostApplicationLifetime omur,
    ILogger<ApiCokmeIzleyici> logger) : IHostedService, IDisposable
{
    // Sinyal aralığı = tespitin çözünürlüğü: beklenmedik kapanışın zamanı, kanıt yoksa,
    // ancak son sinyale göre söylenebilir.
    internal static readonly TimeSpan SinyalAraligi = TimeSpan.FromMinutes(1);

    public const string IsaretDosyasi = "api-calisma-isareti.json";
    /// <summary>
    /// Evidence is searched from 10 s before the last heartbeat, because the death can fall
    /// anywhere inside the final heartbeat interval.
    /// </summary>
    private static readonly TimeSpan KanitPayi = TimeSpan.FromSeconds(10);

    private readonly object kilit = new();
    private CalismaIsareti? isaret;
    private Timer? sinyal;
    private CancellationTokenRegistration kapanisKaydi;
    private bool yazmaHatasiBildirildi;

    /// <summary>
    /// The marker lives under the content root, so the next start of the same deployment finds it.
    /// </summary>
    private string IsaretYolu => Path.Combine(env.ContentRootPath, "data", IsaretDosyasi);

    // Geliştirmede her `dotnet run` bir çökme kaydı düşürürdü ve gerçek çökme denetimini
    // boğardı. GetDocument.Insider ise derleme zamanında belge üreten giriş derlemesidir;
    // onun kısa ömürlü çalıştırmaları da izlenmez.
    internal static bool IzlemeKapaliMi(IHostEnvironment ortam, string? girisDerlemesi) =>
        ortam.IsDevelopment() || girisDerlemesi == DerlemeZamaniBelgeUretimi.UreticiDerlemesi;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (IzlemeKapaliMi(env, Assembly.GetEntryAssembly()?.GetName().Name))
        {
            return Task.CompletedTask;
        }

        // A single timestamp is used both as the log's start time and as the new marker's start
        // and heartbeat time.
        var simdi = DateTime.UtcNow;
        try
        {
            defter.IzlemeyiBaslat(simdi);
            // This must run before the new marker is written, because IsaretYaz overwrites the
            // previous process's marker and its evidence would be lost.
            OncekiSureciDegerlendir(simdi);
        }
        catch (Exception ex)
        {
            // Değerlendirme yardımcı; API'nin açılmasını asla engellemez.
            logger.LogWarning(ex, "Önceki API sürecinin kapanışı değerlendirilemedi");
        }

        lock (kilit)
        {
            // The start time and the first heartbeat are equal here; the run time logged later is
            // the last heartbeat minus this start.
            isaret = new CalismaIsareti(
                Environment.ProcessId,
                Environment.ProcessPath,
                LisansNabizService.SurumDamgasi(),
                simdi,
                simdi);
            IsaretYaz();
        }

        // Yakalanmamış istisna handler'ı yalnız ek bilgi: native ölümlerde handler'a
        // hiç girilmez. Asıl ölüm bildirimi sinyalin donmasıdır.
        AppDomain.CurrentDomain.UnhandledException += YakalanmamisIstisna;
        // Kapanış başladığında işarete not düşülür; bundan sonraki ölüm planlı sayılır.
        kapanisKaydi = omur.ApplicationStopping.Register(KapanisBasladi);
        // The first heartbeat fires one interval after start, not immediately; the marker written
        // above covers the gap.
        sinyal = new Timer(_ => Sinyal(), null, SinyalAraligi, SinyalAraligi);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // İzleme kapalıysa hiç işaret yazılmamıştır.
        if (isaret is null)
        {
            return Task.CompletedTask;
        }

        // The timer is stopped first; a callback already in flight finds the marker null under the
        // lock and writes nothing.
        sinyal?.Dispose();
        AppDomain.CurrentDomain.UnhandledException -= YakalanmamisIstisna;
        // Temiz kapanış işareti siler; sonraki açılış bunu çökme saymaz.
        lock (kilit)
        {
            isaret = null;
            try
            {
                // If this delete fails, the next start will see the marker. It still holds
                // KapanisBasladiUtc from the stopping callback, so it is classified as planned
                // rather than as a crash.
                File.Delete(IsaretYolu);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Çalışma işareti silinemedi: {Mesaj}", ex.Message);
            }
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        sinyal?.Dispose();
        kapanisKaydi.Dispose();
    }

    internal void Sinyal()
    {
        lock (kilit)
        {
            // Once shutdown is noted, heartbeats stop, so SonSinyalUtc keeps the last time before
            // the planned stop.
            if (isaret is null || isaret.KapanisBasladiUtc is not null)
            {
                return;
            }

            isaret = isaret with { SonSinyalUtc = DateTime.UtcNow };
            IsaretYaz();
        }
    }

    internal void KapanisBasladi()
    {
        lock (kilit)
        {
            if (isaret is null)
            {
                return;
            }

            isaret = isaret with { KapanisBasladiUtc = DateTime.UtcNow };
            IsaretYaz();
        }
    }

    // Bu handler doğrudan çökme yolunda koşar: kilit alınamazsa ya da yazma başarısız
    // olursa sessizce çekilir.
    private void YakalanmamisIstisna(object sender, UnhandledExceptionEventArgs e)
    {
        // A bounded wait keeps the crash path from hanging if another thread holds the lock while
        // the process dies.
        if (!Monitor.TryEnter(kilit, TimeSpan.FromSeconds(1)))
        {
            return;
        }

        try
        {
            if (isaret is null)
            {
                return;
            }

            // Capped at 2000 characters so the marker file stays small on the crash path.
            isaret = isaret with { Istisna = ApiCokmeSiniflandirici.Kisalt(e.ExceptionObject?.ToString(), 2000) };
            IsaretYaz();
        }
        catch
        {
            // Çökme yolunda yapılacak başka bir şey yok.
        }
        finally
        {
            Monitor.Exit(kilit);
        }
    }

    private void OncekiSureciDegerlendir(DateTime simdi)
    {
        var onceki = IsaretOku();
        var makineAcilisi = MakineAcilisUtc(simdi);
        switch (ApiCokmeSiniflandirici.Degerlendir(onceki, makineAcilisi))
        {
            case OncekiKapanis.Surec:
            {
                // Kanıt son sinyalin biraz öncesinden itibaren aranır: aynı pid'e ait
                // daha eski bir kayıt bu çöküşe damga vurmasın.
                var kanit = kanitKaynagi.SurecKanitiBul(onceki!.Pid, onceki.ExeYolu, onceki.SonSinyalUtc - KanitPayi);
                var kayit = ApiCokmeSiniflandirici.SurecKaydi(onceki, kanit, simdi);
                logger.LogError(
                    "API süreci önceki çalışmada ÇÖKTÜ — {Zaman:yyyy-MM-dd HH:mm:ss} UTC: {Sebep} (pid {Pid}, sürüm {Surum}, {Dakika} dk çalıştı)",
                    kayit.ZamanUtc, kayit.Sebep, onceki.Pid, onceki.Surum,
                    (int)(onceki.SonSinyalUtc - onceki.BaslangicUtc).TotalMinutes);
                defter.Ekle(kayit);
                break;
            }

            case OncekiKapanis.Makine:
            {
                var kayit = ApiCokmeSiniflandirici.MakineKaydi(
                    onceki!, kanitKaynagi.MakineBeklenmedikKapandiMi(makineAcilisi), makineAcilisi, simdi);
                logger.LogWarning(
                    "Makine yeniden başladı, önceki API süreci temiz kapanmadı — son sinyal {Zaman:yyyy-MM-dd HH:mm:ss} UTC: {Sebep}",
                    kayit.ZamanUtc, kayit.Sebep);
                defter.Ekle(kayit);
                break;
            }
        }
    }

    private CalismaIsareti? IsaretOku()
    {
        if (!File.Exists(IsaretYolu))
        {
            return null;
        }

        try
        {
            // Only malformed JSON is absorbed here; an I/O error propagates to the catch in
            // StartAsync.
            return JsonSerializer.Deserialize<CalismaIsareti>(File.ReadAllText(IsaretYolu), ApiCokmeDefteri.JsonAyar);
        }
        catch (JsonException ex)
        {
            logger.LogWarning("Çalışma işareti okunamadı, önceki kapanış değerlendirilmedi: {Mesaj}", ex.Message);
            return null;
        }
    }

    private void IsaretYaz()
    {
        // Önce geçici dosyaya yazılıp üzerine taşınır; yazma hatası yalnız bir kez
        // günlüğe düşer.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IsaretYolu)!);
            var gecici = IsaretYolu + ".tmp";
            File.WriteAllText(gecici, JsonSerializer.Serialize(isaret, ApiCokmeDefteri.JsonAyar));
            // Overwrite is allowed, and a reader sees either the old or the new complete file,
            // never a half-written one.
            File.Move(gecici, IsaretYolu, true);
            // Cleared on success, so a later failure after recovery is logged again.
            yazmaHatasiBildirildi = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (yazmaHatasiBildirildi)
            {
                return;
            }

            yazmaHatasiBildirildi = true;
            logger.LogWarning(
                "Çalışma işareti yazılamadı ({Yol}) — çökme kaydı eksik kalabilir: {Mesaj}",
                IsaretYolu, ex.Message);
        }
    }

    /// <summary>
    /// TickCount64 is milliseconds since boot. For example, now 12:00 with 3,600,000 ms gives a
    /// boot time of 11:00.
    /// </summary>
    private static DateTime MakineAcilisUtc(DateTime simdi) =>
        simdi - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
