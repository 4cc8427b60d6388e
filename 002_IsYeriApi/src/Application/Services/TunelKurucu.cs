/*
 * Installs, reinstalls and reports on the Windows service named Cloudflared. It drives sc.exe,
 * icacls.exe and the cloudflared executable through the injected process runner. KurAsync lets
 * only one install run at a time and gives it a total time budget. KurIcAsync then reads the
 * service registry and asks Tunel.Karar for an action: it either returns an explanatory result, or
 * removes the old service (EskiyiKaldirAsync) and then installs and starts a new one
 * (KurVeBaslatAsync). Every path ends in a TunelSonucu holding a status word, a user message and,
 * where useful, manual commands; DurumAsync is the read-only counterpart that classifies the
 * current service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Holds a SemaphoreSlim, so instances must be disposed; all waits and timeouts come from the
/// TunelZamanlari in z.
/// </summary>
public sealed class TunelKurucu : IDisposable
{
    private readonly ISurecCalistirici surecCalistirici;
    private readonly IServisKaydi servisKaydi;
    private readonly IHostEnvironment ortam;
    private readonly IConfiguration yapilandirma;
    private readonly ILogger<TunelKurucu> logger;
    private readonly ITunelHazirlik hazirlik;
    /// <summary>
    /// Service state codes compared with what Tunel.ServisDurumKodu parses from 'sc query' output;
    /// the waiting loops poll for these values.
    /// </summary>
    private const int DurumDurdu = 1;
    private const int DurumBasliyor = 2;
    private const int DurumCalisiyor = 4;
    /// <summary>
    /// Single-slot semaphore: KurAsync holds it for a whole install, so concurrent installs on the
    /// same instance queue up; DurumAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim kilit;
    private readonly TunelZamanlari z;

    /// <summary>
    /// zamanlar and hazirlik are optional; without hazirlik, BaglantiyiEkleAsync cannot confirm the
    /// Cloudflare connection and reports plain 'calisiyor'.
    /// </summary>
    public TunelKurucu(ISurecCalistirici surec, IServisKaydi servisKaydi, IHostEnvironment ortam, IConfiguration yapilandirma, ILogger<TunelKurucu> logger, TunelZamanlari zamanlar = null, ITunelHazirlik hazirlik = null)
    {
        this.surecCalistirici = surec;
        this.servisKaydi = servisKaydi;
        this.ortam = ortam;
        this.yapilandirma = yapilandirma;
        this.logger = logger;
        this.hazirlik = hazirlik;
        this.kilit = new SemaphoreSlim(1, 1);
        this.z = zamanlar ?? new TunelZamanlari();
        // Read once here; because the property has an init accessor, an object initializer can
        // replace this value after the constructor runs.
        this.ProgramDataKlasoru = Environment.GetEnvironmentVariable("ProgramData");
    }

    /// <summary>
    /// Full path under the system directory, so the tool is not looked up through PATH.
    /// </summary>
    public static string ScExe => Path.Combine(Environment.SystemDirectory, "sc.exe");

    public static string IcaclsExe => Path.Combine(Environment.SystemDirectory, "icacls.exe");

    public string BeklenenExe => Tunel.BeklenenExe(this.ortam.ContentRootPath);

    /// <summary>
    /// When null, the token file path is passed on as unknown; KurVeBaslatAsync then skips the
    /// pre-install folder narrowing, and TokenIzinleriniDaraltAsync leaves file permissions
    /// untouched.
    /// </summary>
    public string ProgramDataKlasoru { get; init; }

    public string TokenDosyasi => Tunel.TokenDosyasi(this.ProgramDataKlasoru);

    /// <summary>Prova modu: geliştirme ortamıysa ya da Kurulum:TunelProva açıksa.</summary>
    public bool ProvaMi
    {
        // A missing or unparsable Kurulum:TunelProva value counts as false, so only an explicit
        // 'true' or a development environment switches to prova.
        get { bool deger; return this.ortam.IsDevelopment() || (bool.TryParse(this.yapilandirma["Kurulum:TunelProva"], out deger) && deger); }
    }

    /// <summary>
    /// Never lets an exception escape: any failure becomes an 'hata' result carrying manual
    /// commands from Elle(). The exception message is masked with the raw token before it is
    /// logged.
    /// </summary>
    public async Task<TunelSonucu> KurAsync(string hamToken)
    {
        // This budget bounds the whole inner run, except the install phase of YenidenKur, which
        // gets its own token.
        using var butce = new CancellationTokenSource(this.z.Toplam);
        var girdi = false;
        try
        {
            // The lock wait uses the same Toplam span: if Toplam is five minutes and another
            // install holds the lock, this call gives up after five minutes and returns the
            // 'another install is running' error.
            girdi = await this.kilit.WaitAsync(this.z.Toplam);
            if (!girdi)
            {
                return new TunelSonucu("hata", "Başka bir tünel kurulumu sürüyor. Birkaç dakika sonra sayfayı yenileyin.", this.Elle());
            }
            return await this.KurIcAsync(hamToken, butce.Token);
        }
        catch (Exception loge)
        {
            // Token'a hiçbir yoldan düz metin yazma — mesaj ve iç istisna token'ı taşıyabilir.
            this.logger.LogError("Tünel kurulumu beklenmedik şekilde düştü — {Tur}: {Mesaj}", loge.GetType().Name, Tunel.Gizle(loge.Message, hamToken));
            return new TunelSonucu("hata", "Tünel kurulurken beklenmedik bir hata oldu; aşağıdaki komutla elle kurun.", this.Elle());
        }
        finally
        {
            // Release only a slot that was actually taken; releasing after a failed wait would
            // push the count past its maximum of one and throw.
            if (girdi)
            {
                this.kilit.Release();
            }
        }
    }

    /// <summary>
    /// Collects the facts first (whether the expected exe exists, the current registry entry, who
    /// owns it, prova mode) and lets Tunel.Karar pick one action. The manual command list is built
    /// once so every failing branch attaches the same commands.
    /// </summary>
    private async Task<TunelSonucu> KurIcAsync(string hamToken, CancellationToken ct)
    {
        var exe = this.BeklenenExe;
        var exeVar = exe != null && File.Exists(exe);
        var mevcut = this.servisKaydi.Oku("Cloudflared");
        // Ownership comes from comparing the registered ImagePath with the expected exe; the same
        // check is repeated after install to verify the result.
        var sahibi = Tunel.Sahip(mevcut.Var, mevcut.ImagePath, exe);
        var eylem = Tunel.Karar(hamToken, exeVar, sahibi, this.ProvaMi);
        var elle = Tunel.ElleKomutlar(exe, exeVar);

        switch (eylem)
        {
            case TunelEylem.TokenYok:
                this.logger.LogWarning("Kurulum tüneli: lisans yanıtında token yok — tünel panel dışında yönetiliyor, bir şey kurulmadı.");
                // No commands are attached, because there is nothing for the user to install here.
                return new TunelSonucu("token_yok", "Bu kurulumun tüneli panel dışında yönetiliyor; burada bir şey kurulmadı.", null);

            case TunelEylem.TokenBozuk:
                // Only the trimmed length is logged, never the token itself; a null token logs 0.
                this.logger.LogWarning("Kurulum tüneli: lisans yanıtındaki token beklenen biçimde değil ({Uzunluk} karakter) — otomatik kurulum yapılmadı.", hamToken?.Trim().Length ?? 0);
                return new TunelSonucu("token_bozuk", "Lisans sunucusundan gelen tünel token'ı beklenen biçimde değil, bu yüzden otomatik kurulum yapılmadı. Paneldeki müşteri kaydında token'ı kontrol edin ve doğru token'la aşağıdaki komutu çalıştırın.", elle);

            case TunelEylem.YabanciServis:
                // The foreign service's path is masked through Gizle before it reaches the log and
                // the user message.
                var yabanciExe = YabanciExeMetni(mevcut.ImagePath);
                this.logger.LogWarning("Kurulum tüneli: sunucuda başka bir Cloudflared servisi var ({Exe}) — ona DOKUNULMADI, otomatik kurulum yapılmadı.", yabanciExe);
                return new TunelSonucu("yabanci_servis", "Bu sunucuda başka bir Cloudflare tüneli var (Cloudflared servisi: " + yabanciExe + "); ona dokunulmadı. Windows aynı adla ikinci bir Cloudflared servisine izin vermediği için Gümrah tüneli otomatik kurulamadı. O tünel artık kullanılmıyorsa sunucu yöneticisi onu kaldırdıktan sonra aşağıdaki komutla kurun; kullanılıyorsa Gümrah destek hattına başvurun.", elle);

            case TunelEylem.AracYok:
                this.logger.LogWarning("Kurulum tüneli: cloudflared.exe yok ({Yol}) — otomatik kurulum yapılmadı.", exe ?? "(yol çözülemedi)");
                return new TunelSonucu("arac_yok", $"cloudflared.exe bulunamadı ({exe ?? "yol çözülemedi"}), tünel otomatik kurulamadı. " + "Kurulum programını (CaltavexKurulum.exe) yönetici olarak yeniden çalıştırın; cloudflared.exe'yi " + "yerine koyar. Aşağıdaki token'ı şimdi saklayın: sonra bu sayfayı yenilediğinizde gösterilen komutla tüneli kurarsınız.", elle);

            case TunelEylem.Prova:
                // Only describes the steps a real run would take and starts no process; when the
                // existing service is ours, the plan adds the stop and uninstall steps first.
                var plan = sahibi == TunelServisSahibi.Bizim
                    ? $"sc stop Cloudflared | \"{exe}\" service uninstall | \"{exe}\" service install <token> | icacls {this.TokenDosyasi} (SYSTEM+Administrators) | sc start Cloudflared"
                    : $"\"{exe}\" service install <token> | icacls {this.TokenDosyasi} (SYSTEM+Administrators) | sc start Cloudflared";
                this.logger.LogWarning("Kurulum tüneli PROVA ({Neden}) — hiçbir süreç başlatılmadı. Gerçek kurulumda: {Plan}", this.ortam.IsDevelopment() ? "geliştirme ortamı" : "Kurulum:TunelProva", plan);
                return new TunelSonucu("prova", "Prova: tünel kurulmadı (geliştirme ortamı ya da Kurulum:TunelProva açık). Gerçek kurulumda Cloudflared servisi bu adımda kendiliğinden kurulur ve başlatılır.", elle);

            case TunelEylem.YenidenKur:
                {
                    // A null return means the old service is stopped and gone from the registry;
                    // any other value is a finished failure result and is passed back unchanged.
                    var oncekiDurum = await this.EskiyiKaldirAsync(exe, elle, ct);
                    if (oncekiDurum != null)
                    {
                        return oncekiDurum;
                    }
                    // Fresh budget of Komut + 2 × Sc + BaslamaBekleme, independent of ct, so time
                    // already spent stopping and removing does not cancel the install halfway; for
                    // example, 60 s, 30 s, 30 s and 30 s give 150 s.
                    using var kurulumButcesi = new CancellationTokenSource(this.z.Komut + this.z.Sc + this.z.Sc + this.z.BaslamaBekleme);
                    // Tunel.TokenAyikla turns the raw licence value into the token argument passed
                    // to 'service install'.
                    return await this.KurVeBaslatAsync(exe, Tunel.TokenAyikla(hamToken), elle, yenileme: true, kurulumButcesi.Token);
                }

            default:
                // Every action not handled above leads to a first-time install with the outer
                // budget.
                return await this.KurVeBaslatAsync(exe, Tunel.TokenAyikla(hamToken), elle, yenileme: false, ct);
        }
    }

    /// <summary>Eski (bizim olan) servisi kaldırır; işe yaramazsa eski servisi
    /// yerinde bırakıp elle komut verir.</summary>
    private async Task<TunelSonucu> EskiyiKaldirAsync(string exe, IReadOnlyList<TunelElleKomut> elle, CancellationToken ct)
    {
        this.logger.LogWarning("Kurulum tüneli: Cloudflared servisi bizim ({Exe}) — yeni token'la yeniden kuruluyor.", exe);

        // The exit code of sc stop is kept only for the log; the polled state decides whether to
        // go on.
        var dur = await this.surecCalistirici.CalistirAsync(ScExe, ["stop", "Cloudflared"], this.z.Sc, ct);
        var cikanDurum = await this.DurumBekleAsync(DurumDurdu, this.z.DurmaBekleme, ct);
        // An unreadable state (null) counts as not stopped, so nothing is removed.
        if (cikanDurum != DurumDurdu)
        {
            this.logger.LogWarning("Kurulum tüneli: eski servis durdurulamadı (sc stop {Cikis}, durum {Durum}) — kaldırılmadı.", dur.Cikis, cikanDurum?.ToString() ?? "?");
            return new TunelSonucu("hata", "Mevcut Cloudflared servisi durdurulamadı (durum " + (cikanDurum.HasValue ? cikanDurum.Value.ToString() : "okunamadı") + "); eski hâliyle bırakıldı. Sunucuyu yeniden başlattıktan sonra aşağıdaki komutla kurun.", elle);
        }

        var kaldir = await this.surecCalistirici.CalistirAsync(exe, ["service", "uninstall"], this.z.Komut, ct);
        if (!kaldir.Basarili)
        {
            var ozet = SurecOzeti(kaldir, null);
            this.logger.LogWarning("Kurulum tüneli: cloudflared service uninstall başarısız — {Ozet}; eski servis yeniden başlatılıyor.", ozet);
            // The old service was stopped above but is still registered, so it is started again
            // before the failure is reported.
            await this.surecCalistirici.CalistirAsync(ScExe, ["start", "Cloudflared"], this.z.Sc, ct);
            return new TunelSonucu("hata", "Mevcut Cloudflared servisi kaldırılamadı (" + ozet + "); eski servis yeniden başlatıldı. Yeni token'la aşağıdaki komutla elle kurun.", elle);
        }

        // Kayıt defterinden gerçekten silinsin; aksi hâlde hemen sonra aynı adla
        // install denemek boşa gider.
        if (!await this.SilinmeBekleAsync(ct))
        {
            this.logger.LogWarning("Kurulum tüneli: eski servis kaldırıldı ama kayıt defterinden silinmedi (silinmeyi bekliyor).");
            return new TunelSonucu("hata", "Eski Cloudflared servisi kaldırıldı ama Windows onu henüz silmedi (silinmeyi bekliyor). Sunucuyu yeniden başlattıktan sonra aşağıdaki komutla kurun.", elle);
        }

        return null;
    }

    /// <summary>Token klasörünü daraltır, servisi kurar, token izinlerini daraltır,
    /// başlatır; servis beklenen exe'yi gösteriyor ve durum 4 (çalışıyor) ya da
    /// 2 (başlıyor) ise başarı.</summary>
    private async Task<TunelSonucu> KurVeBaslatAsync(string exe, string token, IReadOnlyList<TunelElleKomut> elle, bool yenileme, CancellationToken ct)
    {
        var tokenDosyasi = this.TokenDosyasi;
        var tokenKlasoru = tokenDosyasi == null ? null : Path.GetDirectoryName(tokenDosyasi);
        if (tokenKlasoru != null && Directory.Exists(tokenKlasoru))
        {
            // The result of this early narrowing is ignored; failures are reported by the
            // narrowing step after install.
            await this.DaraltAsync(tokenKlasoru, klasor: true, ct);
        }

        var kur = await this.surecCalistirici.CalistirAsync(exe, ["service", "install", token], this.z.Komut, ct);
        if (!kur.Basarili)
        {
            // The token is passed in so CiktiOzeti can mask it if cloudflared echoes it in its
            // output.
            var ozet = SurecOzeti(kur, token);
            this.logger.LogWarning("Kurulum tüneli: cloudflared service install başarısız — {Ozet}", ozet);
            return new TunelSonucu("hata", "Cloudflared servisi kurulamadı (" + ozet + "). Aşağıdaki komutla elle kurun.", elle);
        }

        // Permission problems do not fail the install; the returned note, or null, is added to the
        // success message.
        var izinNotu = await this.TokenIzinleriniDaraltAsync(tokenDosyasi, ct);

        var basla = await this.surecCalistirici.CalistirAsync(ScExe, ["start", "Cloudflared"], this.z.Sc, ct);
        // Exit codes 0 and 1056 are left unlogged; any other code or a timeout is only logged,
        // because the polled state below decides the outcome.
        if (basla.ZamanAsimi || (basla.Cikis != 0 && basla.Cikis != 1056))
        {
            this.logger.LogWarning("Kurulum tüneli: sc start {Cikis} — {Ozet}", basla.Cikis, Tunel.CiktiOzeti(basla.Cikti, token, 240));
        }

        // Returns early on state 4; otherwise it returns whatever was last read when
        // BaslamaBekleme runs out, possibly 2 or null.
        var durum = await this.DurumBekleAsync(DurumCalisiyor, this.z.BaslamaBekleme, ct);
        var yeni = this.servisKaydi.Oku("Cloudflared");
        // Checked before the state, so a running service that points at another exe is still
        // reported as a failure.
        if (Tunel.Sahip(yeni.Var, yeni.ImagePath, exe) != TunelServisSahibi.Bizim)
        {
            this.logger.LogWarning("Kurulum tüneli: kurulumdan sonra Cloudflared servisi beklenen exe'yi göstermiyor ({Exe}).", YabanciExeMetni(yeni.ImagePath));
            return new TunelSonucu("hata", "Cloudflared kurulumu tamamlandı görünüyor ama servis beklenen dosyayı göstermiyor. Aşağıdaki komutla elle kurun.", elle);
        }
        // State 2 also counts as success, because the service may take longer than BaslamaBekleme
        // to reach running.
        if (durum == DurumCalisiyor || durum == DurumBasliyor)
        {
            this.logger.LogWarning("Kurulum tüneli: Cloudflared servisi {Is} ve {Durum} — {Exe}", yenileme ? "yeni token'la yeniden kuruldu" : "kuruldu", durum == DurumCalisiyor ? "çalışıyor" : "başlatılıyor", exe);
            return new TunelSonucu("kuruldu", (durum == DurumCalisiyor ? "Cloudflared servisi çalışıyor." : "Cloudflared servisi başlatılıyor.") + (izinNotu == null ? "" : " " + izinNotu), null);
        }

        this.logger.LogWarning("Kurulum tüneli: servis kuruldu ama çalışmıyor (sc start {Cikis}, durum {Durum}).", basla.Cikis, durum?.ToString() ?? "?");
        return new TunelSonucu("hata", "Cloudflared servisi kuruldu ama çalışmıyor (sc start " + basla.Cikis + ", durum " + (durum.HasValue ? durum.Value.ToString() : "okunamadı") + "). Token geçersiz olabilir ya da sunucunun Cloudflare'e çıkışı (7844 TCP/UDP) kapalı olabilir. Sorun giderildikten sonra aşağıdaki komutla yeniden kurun.", elle);
    }

    /// <summary>
    /// adim1Sonucu matters only when it equals 'token_yok', which changes the wording and hides
    /// manual commands. Any exception becomes a 'bilinmiyor' result instead of propagating.
    /// </summary>
    public async Task<TunelSonucu> DurumAsync(string adim1Sonucu, CancellationToken ct = default)
    {
        try
        {
            var exe = this.BeklenenExe;
            var exeVar = exe != null && File.Exists(exe);
            var mevcut = this.servisKaydi.Oku("Cloudflared");

            // Lisans hiç token göndermediyse, ilk kurulumda gösterilen 'token yok' ile
            // kurulmamış hâli arayüzde biri sanılmasın diye ayırt edilir.
            var token_yok = adim1Sonucu == "token_yok";

            // Yok and Yabanci are answered from the registry alone; only an owned service is
            // queried with sc.
            switch (Tunel.Sahip(mevcut.Var, mevcut.ImagePath, exe))
            {
                case TunelServisSahibi.Yok:
                    return token_yok
                        ? new TunelSonucu("yok", "Bu kurulumun tüneli panel dışında yönetiliyor.", null)
                        : new TunelSonucu("yok", "Bu sunucuda Cloudflared servisi yok; telefonlar internetten bağlanamaz. 1. adımda gösterilen token'la aşağıdaki komutu çalıştırın (token'ı saklamadıysanız Gümrah destek hattından isteyin).", Tunel.ElleKomutlar(exe, exeVar));

                case TunelServisSahibi.Yabanci:
                    return new TunelSonucu("yabanci", "Bu sunucuda başka bir Cloudflare tüneli var (Cloudflared servisi: " + YabanciExeMetni(mevcut.ImagePath) + ")" + (token_yok ? "." : "; Gümrah tüneli kurulmadı. O tünel kullanılmıyorsa kaldırıldıktan sonra aşağıdaki komutla kurun."), token_yok ? null : Tunel.ElleKomutlar(exe, exeVar));

                default:
                    var durum = await this.surecCalistirici.CalistirAsync(ScExe, ["query", "Cloudflared"], this.z.Sc, ct);
                    var drm = Tunel.ServisDurumKodu(durum.Cikti);
                    // For example, state 1 falls into the last arm and yields 'duruyor' with a
                    // Start-Service command, while 4 goes on to the connection check.
                    return drm switch
                    {
                        null => new TunelSonucu("bilinmiyor", "Cloudflared servisinin durumu okunamadı.", null),
                        DurumCalisiyor => await this.BaglantiyiEkleAsync(ct),
                        DurumBasliyor => new TunelSonucu("basliyor", "Cloudflared servisi başlatılıyor.", null),
                        _ => new TunelSonucu("duruyor", $"Cloudflared servisi kurulu ama çalışmıyor (durum {drm}); telefonlar internetten bağlanamaz.", [new TunelElleKomut("Yönetici PowerShell'de:", "Start-Service Cloudflared")]),
                    };
            }
        }
        catch (Exception loge)
        {
            // No token is known on this path, so Gizle gets null.
            this.logger.LogWarning("Kurulum tüneli: durum okunamadı — {Tur}: {Mesaj}", loge.GetType().Name, Tunel.Gizle(loge.Message, null));
            return new TunelSonucu("bilinmiyor", "Tünel durumu okunamadı.", null);
        }
    }

    /// <summary>Servis çalışıyor — tünel Cloudflare'e gerçekten bağlı mı? Bağlı
    /// değilse (ör. 7844 portu kapalı) 'bağlanamıyor' döner; bağlantı okunamazsa
    /// 'çalışıyor' kalır.</summary>
    private async Task<TunelSonucu> BaglantiyiEkleAsync(CancellationToken ct)
    {
        bool? bagli = this.hazirlik == null ? null : await this.hazirlik.BagliMiAsync(ct);
        if (bagli == false)
        {
            this.logger.LogWarning("Kurulum tüneli: Cloudflared servisi çalışıyor ama Cloudflare'e bağlı değil (/ready: 0 bağlantı).");
            return new TunelSonucu("baglanamiyor", "Cloudflared servisi çalışıyor ama Cloudflare'e bağlanamıyor; telefonlar internetten bağlanamaz. Sunucudan dışarıya 7844 portu (TCP ve UDP) kapalı olabilir: barındırma firmasından ya da BT'den açılmasını isteyin. Açık olduğu hâlde sürüyorsa tünel token'ı panelde yenilenmiş olabilir; Gümrah destek hattını arayın.", null);
        }
        return new TunelSonucu("calisiyor", bagli == true ? "Tünel çalışıyor ve Cloudflare'e bağlı." : "Tünel çalışıyor (Cloudflared servisi).", null);
    }

    /// <summary>Tünel token'ı komut satırında OLMAMALI (Windows her kullanıcıya
    /// komut satırını açar); token dosyası beklenen yerdeyse klasörün ve dosyanın
    /// izinlerini daraltır.</summary>
    private async Task<string> TokenIzinleriniDaraltAsync(string beklenenDosya, CancellationToken ct)
    {
        var imagePath = this.servisKaydi.Oku("Cloudflared").ImagePath;
        // In this case no permissions are changed; the warning is the whole result.
        if (Tunel.TokenKomutSatirinda(imagePath))
        {
            // cloudflared service install'ın bazı sürümleri token'ı KOMUT SATIRINA
            // yazıyor — her kullanıcı bu token'ı okuyabilir; cloudflared güncellenmeli.
            this.logger.LogWarning("Kurulum tüneli: token servis komut satırında (--token) — sunucudaki her kullanıcı 'sc qc {Servis}' ile okuyabilir. cloudflared'ı güncelleyin.", "Cloudflared");
            return "Uyarı: bu cloudflared sürümü token'ı servis komut satırına yazdı (sunucudaki her kullanıcı okuyabilir); cloudflared'ı güncelleyip tüneli yeniden kurun.";
        }
        var arguman = Tunel.TokenDosyasiArgumani(imagePath);
        if (arguman == null)
        {
            // The command line names no token file, so there is nothing to narrow and nothing to
            // report.
            return null;
        }
        // Permissions are changed only on the expected path, never on a file the service command
        // line happens to name.
        if (beklenenDosya == null || !Tunel.AyniYol(arguman, beklenenDosya))
        {
            this.logger.LogWarning("Kurulum tüneli: token dosyası beklenen yerde değil ({Arguman}, beklenen {Beklenen}) — izinlerine DOKUNULMADI.", arguman, beklenenDosya ?? "(ProgramData çözülemedi)");
            return "Uyarı: token dosyası beklenmeyen bir yerde (" + arguman + "); izinlerini elle denetleyin (yalnız SYSTEM ve Administrators okuyabilmeli).";
        }

        var klasor = Path.GetDirectoryName(beklenenDosya);
        string hata;
        // The file is narrowed only if the folder succeeded and the file exists; hata keeps the
        // first failure message.
        if ((hata = await this.DaraltAsync(klasor, klasor: true, ct)) == null && File.Exists(beklenenDosya))
        {
            hata = await this.DaraltAsync(beklenenDosya, klasor: false, ct);
        }
        if (hata == null)
        {
            this.logger.LogWarning("Kurulum tüneli: token klasörü ve dosyası yalnız SYSTEM + Administrators'a daraltıldı ({Klasor}).", klasor);
            return null; // işlem başarılı — kullanıcıyı Uyarı diye korkutma
        }
        return "Uyarı: token klasörünün izinleri daraltılamadı (" + hata + "); " + klasor + " klasörünü yalnız SYSTEM ve Administrators okuyabilecek şekilde elle daraltın.";
    }

    /// <summary>
    /// Runs each icacls argument list from Tunel.IzinDaraltmaKomutlari in order and stops at the
    /// first failure. It returns that failure's summary, or null if every command succeeded. Each
    /// list must have at least two elements, because the second one is quoted in the message.
    /// </summary>
    private async Task<string> DaraltAsync(string yol, bool klasor, CancellationToken ct)
    {
        foreach (var argumanlar in Tunel.IzinDaraltmaKomutlari(yol, klasor))
        {
            var sonuc = await this.surecCalistirici.CalistirAsync(IcaclsExe, argumanlar, this.z.Sc, ct);
            if (!sonuc.Basarili)
            {
                var hata = "icacls " + argumanlar[1] + ": " + SurecOzeti(sonuc, null);
                this.logger.LogWarning("Kurulum tüneli: {Yol} izinleri daraltılamadı — {Ozet}", yol, hata);
                return hata;
            }
        }
        return null;
    }

    /// <summary>
    /// Manual commands used by KurAsync's lock and exception paths, where no per-case list was
    /// built yet.
    /// </summary>
    private IReadOnlyList<TunelElleKomut> Elle()
    {
        var exe = this.BeklenenExe;
        return Tunel.ElleKomutlar(exe, exe != null && File.Exists(exe));
    }

    /// <summary>Servis hedef duruma girene ya da süre dolana dek sorar; son okunan durumu döner.</summary>
    private async Task<int?> DurumBekleAsync(int hedef, TimeSpan sure, CancellationToken ct)
    {
        var bitis = DateTime.UtcNow + sure;
        int? son = null;
        do
        {
            var cikti = await this.surecCalistirici.CalistirAsync(ScExe, ["query", "Cloudflared"], this.z.Sc, ct);
            var drm = Tunel.ServisDurumKodu(cikti.Cikti);
            if (drm != null)
            {
                son = drm;
            }
            // Checked after each query rather than before, so the returned value is always the
            // latest reading.
            if (son == hedef || DateTime.UtcNow >= bitis || ct.IsCancellationRequested)
            {
                return son;
            }
        }
        while (await this.BekleAsync(ct));
        return son;
    }

    /// <summary>
    /// True as soon as the registry no longer lists Cloudflared; false when SilinmeBekleme runs out
    /// or ct is cancelled, in which case the caller tells the user to restart.
    /// </summary>
    private async Task<bool> SilinmeBekleAsync(CancellationToken ct)
    {
        var bitis = DateTime.UtcNow + this.z.SilinmeBekleme;
        do
        {
            if (!this.servisKaydi.Oku("Cloudflared").Var)
            {
                return true;
            }
            if (DateTime.UtcNow >= bitis || ct.IsCancellationRequested)
            {
                return false;
            }
        }
        while (await this.BekleAsync(ct));
        return false;
    }

    /// <summary>
    /// Turns cancellation during the pause into false, so the polling loops end normally instead of
    /// throwing.
    /// </summary>
    private async Task<bool> BekleAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(this.z.Aralik, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// A timeout reports only 'zaman aşımı'. Otherwise it reports the exit code and adds the
    /// trimmed output only when it is non-empty: exit 1 with empty output gives 'çıkış 1'.
    /// </summary>
    private static string SurecOzeti(SurecSonucu s, string token)
    {
        if (s.ZamanAsimi)
        {
            return "zaman aşımı";
        }
        var ozet = Tunel.CiktiOzeti(s.Cikti, token, 240);
        return ozet.Length == 0 ? $"çıkış {s.Cikis}" : $"çıkış {s.Cikis}: {ozet}";
    }

    /// <summary>Cloudflared servisine ait exe yolu, gizlenerek.</summary>
    private static string YabanciExeMetni(string imagePath)
    {
        // An empty masked path is replaced with a readable placeholder, so messages never show an
        // empty pair of brackets.
        var exe = Tunel.Gizle(Tunel.ExeYolu(imagePath), null);
        return exe.Length == 0 ? "yolu okunamadı" : exe;
    }

    /// <summary>
    /// Disposes the semaphore; KurAsync must not be called afterwards.
    /// </summary>
    public void Dispose()
        => this.kilit.Dispose();
}
