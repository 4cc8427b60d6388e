/*
 * Builds the installation part of a support scan. TaraAsync runs a fixed list of sections in
 * order, and each one writes fields, text lines, JSON data and graded findings into its own Bolum
 * of one TaramaParcasi. The inputs are the running process and configuration, an embedded
 * PowerShell probe that leaves JSON in a temp folder, outbound HTTP probes, files under the
 * install root, and SQL queries through TaramaSql. TaramaBaglami is built from configuration and
 * resolves the connection string and the per-firm database names that the SQL sections share.
 * MakineOzeti is started by the kunye section and extended by the SQL Server section, so those two
 * must keep their order.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Endpoints;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>
/// Müşteri sunucusundaki KURULU yapı: Windows, SQL Server, veritabanları, synonym'ler, yedekler,
/// uygulamanın kendi günlük/log tabloları, lisans satırı, zamanlanmış görevler (güncelleyici), ağ erişimi.
/// Yazma yok: Mikro ve uygulama veritabanlarına yalnız SELECT atılır.
/// </summary>
public sealed class KurulumTaramasi
{
    /// <summary>
    /// Service name passed to the PowerShell probe with -Servis, and also the name looked up in the
    /// returned service list when checking whether the API starts automatically.
    /// </summary>
    private const string ServisAdi = "CaltavexApi";
    /// <summary>
    /// Advice text shared by both duplicate-tunnel findings: the key-less version comparison in
    /// AgAsync and the keyed identity probe in TunelKimligiYoklaAsync.
    /// </summary>
    private const string IkinciMakineOnerisi = "Aynı tünel token'ı ikinci bir makinede de çalışıyor (eski sunucu, deneme makinesi, kopyalanmış sanal makine): Cloudflare istekleri ikisine dağıtır, telefonlar rastgele öteki sisteme düşer; iki kurulum aynı lisans kimliğiyle panele de yazar. Öteki makinedeki cloudflared servisini durdurup kaldırın (gerekirse panelden tünel token'ını yenileyin).";
    /// <summary>
    /// Number of /health requests TunelKimligiYoklaAsync sends one after another; TunelKimlikKarari
    /// classifies each reply, and the totals always add up to this count.
    /// </summary>
    private const int TunelKimlikDenemesi = 8;

    /// <summary>
    /// Used to resolve KurulumService at scan time and handed to DerinSaglikEndpoints.DurumTopla;
    /// when the service is not registered, GetService gives null and each section handles that on
    /// its own.
    /// </summary>
    private IServiceProvider _hizmetler;
    private IConfiguration _yapilandirma;
    private IHostEnvironment _ortam;
    /// <summary>
    /// Factory for the named "caltavex-tarama" client; AgAsync creates one client per scan and
    /// shares it with TunelKimligiYoklaAsync.
    /// </summary>
    private IHttpClientFactory _httpFabrikasi;
    /// <summary>
    /// Options monitor, so CurrentValue gives the license settings as they are at the moment of
    /// each scan instead of a value fixed at construction.
    /// </summary>
    private IOptionsMonitor<LisansOptions> _lisans;

    public KurulumTaramasi(IServiceProvider hizmetler, IConfiguration yapilandirma,
        IHostEnvironment ortam, IHttpClientFactory httpFabrikasi, IOptionsMonitor<LisansOptions> lisans)
    {
        _hizmetler = hizmetler;
        _yapilandirma = yapilandirma;
        _ortam = ortam;
        _httpFabrikasi = httpFabrikasi;
        _lisans = lisans;
    }

    /// <summary>
    /// Runs the sections strictly one after another. Each has a data key, a title and a time
    /// budget: Butce unless a longer span is given here. worker is the license server's time if the
    /// caller has it, and kunye uses it only for the clock-skew check. Sections reach each other
    /// only through p and MakineOzeti, so reordering is safe except that kunye must come before
    /// sqlSunucu, which appends to the summary kunye starts.
    /// </summary>
    public async Task<TaramaParcasi> TaraAsync(DateTimeOffset? worker, CancellationToken ct)
    {
        var p = new TaramaParcasi("kurulum", "CALTAVEX KURULU SISTEM TARAMASI -- KURULUM");
        // One configuration snapshot handed to every SQL section, so they all see the same
        // connection string, firm list and database names during this scan.
        var bag = new TaramaBaglami(_yapilandirma);
        await p.BolumKosAsync("kunye", "Kurulum künyesi", (b, t) => KunyeAsync(b, p, worker, t), Butce, ct);
        await p.BolumKosAsync("ayarlar", "Ayarlar (sırlar gizli)", (b, t) => { Ayarlar(b); return Task.CompletedTask; }, Butce, ct);
        await p.BolumKosAsync("saglik", "Derin sağlık", SaglikAsync, TimeSpan.FromSeconds(30), ct);
        await p.BolumKosAsync("sqlSunucu", "SQL Server", (b, t) => SqlSunucuAsync(b, p, bag, t), Butce, ct);
        await p.BolumKosAsync("veritabanlari", "Veritabanları", (b, t) => VeritabanlariAsync(b, bag, t), TimeSpan.FromSeconds(90), ct);
        await p.BolumKosAsync("islemler", "Açık işlemler ve kilitler", (b, t) => IslemlerAsync(b, bag, t), Butce, ct);
        await p.BolumKosAsync("uygulama", "Uygulama veritabanı", (b, t) => UygulamaAsync(b, bag, t), TimeSpan.FromSeconds(120), ct);
        await p.BolumKosAsync("semaDenetimi", "Mikro şema denetimi", (b, t) => SemaDenetimiAsync(b, bag, t), TimeSpan.FromSeconds(90), ct);
        await p.BolumKosAsync("windows", "Windows ve servisler", (b, t) => WindowsAsync(b, p, t), TimeSpan.FromSeconds(120), ct);
        await p.BolumKosAsync("ag", "Ağ erişimi", AgAsync, TimeSpan.FromSeconds(90), ct);
        await p.BolumKosAsync("guncelleyici", "Güncelleyici", (b, t) => { Guncelleyici(b); return Task.CompletedTask; }, Butce, ct);
        await p.BolumKosAsync("cokmeler", "Çökme defteri", (b, t) => { Cokmeler(b); return Task.CompletedTask; }, Butce, ct);
        // The short version goes into the part summary after all sections have run, so it is
        // present even if the kunye section failed.
        p.Ozet["api"] = SurumKisa();
        return p;
    }


    /// <summary>
    /// Künye ve SQL Server bölümlerinin doldurduğu kısa makine özeti (sürüm, Windows, işlemci, SQL Server).
    /// </summary>
    public string? MakineOzeti { get; private set; }

    // ---- künye

    private Task KunyeAsync(Bolum b, TaramaParcasi p, DateTimeOffset? worker, CancellationToken ct)
    {
        // Records the facts of this process and host (version, build time, uptime, memory,
        // threads, handles, runtime, locale, time zone), then clock skew, license flags, enabled
        // modules, the firm-to-database mapping and the appsettings files. It writes MakineOzeti
        // for this scan and adds the machine name to the part summary.
        var surec = Process.GetCurrentProcess();
        var simdi = DateTimeOffset.Now;
        b.Alan("surum", typeof(KurulumTaramasi).Assembly.GetName().Version?.ToString(3) ?? "?", "Sürüm");
        b.Alan("damga", LisansNabizService.SurumDamgasi(), "Damga");
        // The build time is taken from the assembly file's timestamp. Any failure while reading it
        // leaves this one field out and does not stop the section.
        try { b.Alan("derleme", File.GetLastWriteTimeUtc(typeof(KurulumTaramasi).Assembly.Location), "Derleme (UTC)"); }
        catch (Exception) { }
        b.Alan("surecBaslangic", surec.StartTime.ToUniversalTime(), "Süreç başlangıcı (UTC)");
        // Uptime in hours rounded to one decimal. Both sides are local times, because
        // Process.StartTime is local, so the subtraction is consistent.
        b.Alan("calismaSuresiSaat", Math.Round((DateTime.Now - surec.StartTime).TotalHours, 1), "Kesintisiz çalışma (saat)");
        // Integer division by 1,048,576 truncates to whole MiB; for example 157,286,399 bytes
        // gives 149, not 150.
        b.Alan("bellekMb", surec.WorkingSet64 / 1_048_576, "Süreç belleği (MB)");
        b.Alan("gcHeapMb", GC.GetTotalMemory(false) / 1_048_576, "Yönetilen yığın (MB)");
        b.Alan("isParcacigi", surec.Threads.Count, "İş parçacığı");
        b.Alan("tutamac", surec.HandleCount, "Tutamaç (handle)");
        b.Alan("cpuSaniye", Math.Round(surec.TotalProcessorTime.TotalSeconds), "Toplam CPU (sn)");
        b.Alan("dotnet", RuntimeInformation.FrameworkDescription, ".NET");
        b.Alan("isletimSistemi", RuntimeInformation.OSDescription, "İşletim sistemi");
        b.Alan("makine", Environment.MachineName, "Makine");
        b.Alan("islemci", Environment.ProcessorCount, "Mantıksal işlemci");
        b.Alan("hesap", OturumHesabi(), "Servis hesabı");
        b.Alan("icerikKoku", DestekMaskesi.Metin(_ortam.ContentRootPath), "İçerik kökü");
        b.Alan("ortam", _ortam.EnvironmentName, "ASP.NET ortamı");
        b.Alan("kultur", CultureInfo.CurrentCulture.Name, "Kültür");
        b.Alan("saatDilimi", TimeZoneInfo.Local.Id, "Saat dilimi");
        b.Alan("utcFarki", TimeZoneInfo.Local.GetUtcOffset(simdi).ToString(), "UTC farkı");
        b.Alan("yerelSaat", simdi.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture), "Yerel saat");

        // Skew is local UTC now minus the license server's time, so a positive value means the
        // local clock runs ahead. More than 300 s either way is a problem and more than 60 s is a
        // warning; for example -90 s gives a warning and 400 s gives a problem. When worker is
        // null there is no field and no finding.
        if (worker is { } sunucuZamani)
        {
            var sapma = (DateTimeOffset.UtcNow - sunucuZamani).TotalSeconds;
            b.Alan("saatSapmasiSn", Math.Round(sapma, 1), "Saat sapması (lisans sunucusuna göre, sn)");
            if (Math.Abs(sapma) > 300)
                b.Bulgu(BulguSeviyesi.Sorun, $"Sunucu saati {Math.Round(sapma)} sn kaymış (lisans sunucusuna göre).",
                    "Windows saat eşitlemesini (w32time) düzeltin: oturum jetonları, e-belge zaman damgaları ve raporlar kayar.");
            else if (Math.Abs(sapma) > 60)
                b.Bulgu(BulguSeviyesi.Uyari, $"Sunucu saati {Math.Round(sapma)} sn kaymış.", "w32tm /resync ile eşitleyin.");
        }
        // Compares the offset in effect at simdi, not the zone id, so any zone that is UTC+3 at
        // this moment passes, and a zone that only reaches +3 under daylight rules passes only
        // while those rules apply.
        if (TimeZoneInfo.Local.GetUtcOffset(simdi) != TimeSpan.FromHours(3))
            b.Bulgu(BulguSeviyesi.Uyari, "Saat dilimi Türkiye değil (" + TimeZoneInfo.Local.Id + ").",
                "Bakım penceresi ve günlük işler sunucunun yerel saatine göre koşar; Türkiye saatine alın.");

        // CurrentValue is read once so the three license fields written here come from the same
        // options instance.
        var lisans = _lisans.CurrentValue;
        b.Alan("lisansKod", lisans.Kod, "Lisans kodu");
        b.Alan("lisansAktif", lisans.Aktif, "Lisans denetimi");
        b.Alan("lisansUygula", lisans.Uygula, "Lisans kısıtı uygulanıyor");
        // Çalışan kurulumun açık modülleri.
        try
        {
            // A missing KurulumService gives null and the field is skipped. If AcikModuller
            // throws, a masked one-line note is written instead of failing the whole section. The
            // modules are sorted ordinally so repeated scans list them in the same order.
            var acikModuller = _hizmetler.GetService<KurulumService>()?.AcikModuller();
            if (acikModuller is not null) b.Alan("acikModuller", string.Join(", ", acikModuller.OrderBy(m => m, StringComparer.Ordinal)), "Açık modüller");
        }
        catch (Exception ex) { b.Satir("Açık modüller okunamadı: " + DestekMaskesi.MetinTekSatir(ex.Message, 200)); }

        // A second TaramaBaglami built from the same configuration. For each firm it gives the
        // MikroDb and UygulamaDb names, written both as a JSON array and as indented text lines.
        var baglam = new TaramaBaglami(_yapilandirma);
        b.Alan("cokFirmali", baglam.CokFirmali, "Çok firmalı");
        var firmalar = new JsonArray();
        foreach (var f in baglam.Firmalar)
        {
            firmalar.Add(new JsonObject
            {
                ["kod"] = f.Kod,
                ["mikroVeritabani"] = baglam.MikroDb(f),
                ["uygulamaVeritabani"] = baglam.UygulamaDb(f),
            });
            b.Satir($"  firma {f.Kod}: Mikro {baglam.MikroDb(f)} · uygulama {baglam.UygulamaDb(f)}");
        }
        b.VeriyeYaz("firmalar", firmalar);
        b.Alan("merkez", baglam.Merkez, "Mikro merkez veritabanı");

        var dosyalar = new JsonArray();
        // Only appsettings*.json directly in the content root is listed, not subfolders. The name,
        // size and UTC last-write time of each file let two installs be compared.
        foreach (var f in System.IO.Directory.EnumerateFiles(_ortam.ContentRootPath, "appsettings*.json"))
        {
            var bilgi = new FileInfo(f);
            dosyalar.Add(new JsonObject { ["ad"] = bilgi.Name, ["bayt"] = bilgi.Length, ["sonYazma"] = bilgi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) });
            b.Satir($"  {bilgi.Name}: {bilgi.Length} bayt, son yazma {bilgi.LastWriteTimeUtc:yyyy-MM-dd HH:mm} UTC");
        }
        b.VeriyeYaz("ayarDosyalari", dosyalar);

        // The missing-file warning needs all three conditions: no file at Kurulum.DosyaYolu, a
        // non-blank license code, and a Guncelleyici folder under the install root. Installs
        // without that updater folder are therefore never flagged.
        if (!System.IO.File.Exists(Kurulum.DosyaYolu(_ortam.ContentRootPath)) && !string.IsNullOrWhiteSpace(lisans.Kod)
            && System.IO.Directory.Exists(KurulumKoku() + "\\Guncelleyici"))
            b.Bulgu(BulguSeviyesi.Uyari, "appsettings.Kurulum.json yok.",
                "Ürün kurulumunda sihirbazın yazdığı dosya; kurulum yarım kalmış olabilir.");

        // Starting summary for this scan. SqlSunucuAsync appends the SQL Server part, and if this
        // section did not run it builds its own prefix.
        MakineOzeti = $"IsYeriApi {SurumKisa()}; Windows {Environment.OSVersion.Version}; {Environment.ProcessorCount} işlemci";
        p.Ozet["makine"] = Environment.MachineName;
        return Task.CompletedTask;
    }

    private static string OturumHesabi()
    {
        // On Windows reports the full name of the current identity, for example DOMAIN\account. On
        // other systems, or if the identity cannot be read, it returns Environment.UserName.
        try { return OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName; }
        catch (Exception) { return Environment.UserName; }
    }

    /// <summary>Sürüm kimliği: 1.2.31 ya da 1.2.31+4a1b2c3 (derleme zamanına gömülü kısa commit).</summary>
    internal static string SurumKisa()
    {
        // The three-part assembly version, "0" if the assembly has none, plus "+commit" when a
        // non-blank Commit AssemblyMetadata entry exists. Every character other than ASCII
        // letters, digits and . - _ + is replaced by '-', and the result is cut to 40 characters.
        // For example, version 1.2.31 with commit "ab c" gives 1.2.31+ab-c.
        var sur = typeof(KurulumTaramasi).Assembly;
        var v = sur.GetName().Version?.ToString(3) ?? "0";
        var commit = sur.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Commit")?.Value ?? "";
        var s = string.IsNullOrWhiteSpace(commit) ? v : v + "+" + commit;
        var guvenli = new string(s.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '+' ? c : '-').ToArray());
        return guvenli.Length <= 40 ? guvenli : guvenli[..40];
    }

    private string KurulumKoku()
    {
        // The install root is the parent of the content root. Trailing separators are trimmed
        // first, because GetDirectoryName of "D:\Kok\Api2\" returns "D:\Kok\Api2" itself, while
        // after trimming it returns "D:\Kok". If there is no parent folder, the content root
        // itself is used.
        return Path.GetDirectoryName(_ortam.ContentRootPath.TrimEnd('\\', '/')) ?? _ortam.ContentRootPath;
    }

    // ---- ayarlar

    internal void Ayarlar(Bolum b)
    {
        // Keys where any colon-separated segment starts with '_' are left out of the listing; for
        // example both "Logging:_not" and "_x:Y" are skipped.
        bool Aciklama(string a) => a.Split(':').Any(parca => parca.StartsWith('_'));

        // Reading the providers one by one needs the configuration root. Any other IConfiguration
        // implementation gives an unmeasured section and nothing else.
        if (_yapilandirma is not IConfigurationRoot kok) { b.Olculemedi("yapılandırma kökü okunamadı"); return; }

        // Gives the value a key would have from the file providers alone. The last file provider
        // that has the key wins, following configuration precedence, and environment providers are
        // ignored. The result is null when no file defines the key.
        string? DosyaDegeri(string a)
        {
            string? sonuc = null;
            foreach (var s in kok.Providers.OfType<FileConfigurationProvider>())
                if (s.TryGet(a, out var deger)) sonuc = deger;
            return sonuc;
        }

        // Hangi ayar hangi dosyadan geliyor: dosya sağlayıcılarından en sonuncusu (öncelik).
        var kaynak = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later providers overwrite earlier entries, so each key ends up credited to the last file
        // that defines it. For example, a key present in both appsettings.json and a later-added
        // appsettings.Production.json shows the Production file.
        foreach (var s in kok.Providers)
        {
            if (s is not FileConfigurationProvider dosya) continue;
            var ad = Path.GetFileName(dosya.Source.Path ?? "?");
            foreach (var anahtar in TumAnahtarlar(s, null))
                if (!Aciklama(anahtar)) kaynak[anahtar] = ad;
        }
        // Snapshot of the keys some file defines, taken before environment keys are written into
        // kaynak. Otherwise, env-only keys added below would count as file keys.
        var jsonAnahtarlari = new HashSet<string>(kaynak.Keys, StringComparer.OrdinalIgnoreCase);

        // Ortam değişkenleri ayar dosyalarını eziyor (.NET'te ortam değişkenleri sonra yüklenir).
        var ezilenler = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var ortamdanGelenler = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // For each environment key: if some file also defines it, the key counts as overridden
        // only when the file value differs ordinally from the effective value, and in both cases
        // its source becomes the environment. An env-only key is kept only for the ASPNETCORE_ and
        // DOTNET_ prefixes and for the urls and environment keys; all other env-only keys are
        // skipped.
        foreach (var s in kok.Providers)
        {
            if (s is not Microsoft.Extensions.Configuration.EnvironmentVariables.EnvironmentVariablesConfigurationProvider) continue;
            foreach (var anahtar in TumAnahtarlar(s, null))
            {
                if (jsonAnahtarlari.Contains(anahtar))
                {
                    if (!string.Equals(DosyaDegeri(anahtar), _yapilandirma[anahtar], StringComparison.Ordinal))
                        ezilenler.Add(anahtar);
                }
                else
                {
                    var pasif = anahtar.StartsWith("ASPNETCORE_", StringComparison.OrdinalIgnoreCase)
                        || anahtar.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(anahtar, "urls", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(anahtar, "environment", StringComparison.OrdinalIgnoreCase);
                    if (!pasif) continue;
                }
                ortamdanGelenler.Add(anahtar);
                kaynak[anahtar] = "ortam değişkeni";
            }
        }

        // Keys are listed in case-insensitive order. Each value first passes through
        // DestekMaskesi.AyarDegeri together with its key. After 3000 keys a marker line is written
        // and the loop stops, so both the text and the JSON array hold at most 3000 entries.
        var anahtarlar = new JsonArray();
        var sayac = 0;
        foreach (var (anahtar, kaynakAd) in kaynak.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (++sayac > 3000) { b.Satir("(... 3000 anahtardan fazlası yazılmadı)"); break; }
            var deger = DestekMaskesi.AyarDegeri(anahtar, _yapilandirma[anahtar]);
            anahtarlar.Add(new JsonObject { ["a"] = anahtar, ["d"] = deger, ["k"] = kaynakAd });
            b.Satir($"{anahtar} = {deger}   [{kaynakAd}]");
        }
        b.VeriyeYaz("anahtarlar", anahtarlar);
        b.VeriyeYaz("ortamdanEzilen", new JsonArray(ortamdanGelenler.Select(a => (JsonNode?)a).ToArray()));

        // Kritik ayarlar boş/eksikse kurulum yarım kalmıştır.
        if (string.IsNullOrWhiteSpace(Microsoft.Extensions.Configuration.ConfigurationExtensions.GetConnectionString(_yapilandirma, "DefaultConnection")))
            b.Bulgu(BulguSeviyesi.Sorun, "ConnectionStrings:DefaultConnection boş — kurulum tamamlanmamış.",
                "Kurulum sihirbazının 2. adımını (veritabanı) tamamlayın.");
        if (string.IsNullOrWhiteSpace(_yapilandirma["Security:ApiKey"]))
            b.Bulgu(BulguSeviyesi.Sorun, "Security:ApiKey boş — telefonlar bağlanamaz.",
                "Sihirbazın 1. adımı anahtarı yazar; yeniden koşun.");
        // The environment name is compared without regard to case, so "development" also raises
        // the warning.
        if (string.Equals(_ortam.EnvironmentName, "Development", StringComparison.OrdinalIgnoreCase))
            b.Bulgu(BulguSeviyesi.Uyari, "API Development ortamında çalışıyor.", "ASPNETCORE_ENVIRONMENT değişkenini kaldırın (Production).");
        foreach (var ez in ezilenler)
            b.Bulgu(BulguSeviyesi.Bilgi, ez + " ayar dosyasında var ama bir ortam değişkeniyle eziliyor.",
                "Dosyadaki değer geçerli değil; beklenmedikse ortam değişkenini kaldırın.");
        var bind = _yapilandirma["BindUrl"];
        if (!string.IsNullOrWhiteSpace(bind) && !bind.Contains("127.0.0.1", StringComparison.Ordinal) && !bind.Contains("localhost", StringComparison.OrdinalIgnoreCase))
            b.Bulgu(BulguSeviyesi.Bilgi, "API yalnız bu makineye değil, ağa da açık dinliyor (" + bind + ").",
                "Tünel yeterliyse BindUrl http://127.0.0.1:5244 olmalı (özellikle genel IP'li sunucularda).");
    }

    /// <summary>
    /// Walks one provider's key tree depth first and yields full colon-joined paths. A path is
    /// yielded when it has no children, or when the provider also holds a value at that exact path;
    /// for example A:B=1 and A:C=2 yield A:B and A:C but not A. Child names are deduplicated
    /// without regard to case because a child can be reported more than once.
    /// </summary>
    private static IEnumerable<string> TumAnahtarlar(IConfigurationProvider s, string? ust)
    {
        foreach (var cocuk in s.GetChildKeys(Array.Empty<string>(), ust).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var yol = ust is null ? cocuk : ust + ":" + cocuk;
            var altVar = false;
            foreach (var alt in TumAnahtarlar(s, yol)) { altVar = true; yield return alt; }
            if (!altVar || s.TryGet(yol, out _)) yield return yol;
        }
    }

    // ---- derin sağlık

    private async Task SaglikAsync(Bolum b, CancellationToken ct)
    {
        // Gets the deep-health status object from DerinSaglikEndpoints and turns it into a mutable
        // JSON tree with web (camelCase) naming. It then masks every string in the tree, stores
        // the result, and reads single states from it to write fields and raise findings.
        var durum = await DerinSaglikEndpoints.DurumTopla(_hizmetler, ct);
        var d = System.Text.Json.JsonSerializer.SerializeToNode(durum, JsonSerializerOptions.Web)!.AsObject();

        // Follows a property path from the root. A string leaf comes back as is, any other node as
        // its JSON text, and a missing step anywhere gives null. For example,
        // Yol("mikroYetkileri", "eksikSayisi") with the number 3 returns "3".
        string? Yol(params string[] yol)
        {
            JsonNode? dugum = d;
            foreach (var y in yol) dugum = dugum?[y];
            return dugum is JsonValue deger && deger.TryGetValue<string>(out var metin) ? metin : dugum?.ToJsonString();
        }

        // Masking runs before any Yol call, so every field and finding text below is built from
        // masked strings, the same ones stored under "durum".
        MetinleriMaskele(d);
        b.VeriyeYaz("durum", d);
        b.Alan("veritabani", Yol("veritabani", "durum"), "Uygulama veritabanı");
        b.Alan("mikro", Yol("mikro", "durum"), "Mikro erişimi");
        b.Alan("sema", Yol("sema", "durum"), "Şema turu");
        b.Alan("mikroYetkileri", Yol("mikroYetkileri", "durum"), "Mikro yazma yetkileri");
        b.Alan("sac", Yol("windows", "akilliUygulamaDenetimi"), "Akıllı Uygulama Denetimi");

        // Any known database state other than "acik" is a problem, and the health collector's
        // error text is attached. A null state, meaning the key is missing, gives no finding.
        var db = Yol("veritabani", "durum");
        if (db != null && db != "acik") b.Bulgu(BulguSeviyesi.Sorun, "Uygulama veritabanına bağlanılamıyor (" + db + "): " + Yol("veritabani", "hata"),
            "SQL Server servisi, bağlantı dizesi ve uygulama girişinin (login) durumu.");
        var mikro = Yol("mikro", "durum");
        // The table-access problem for the MikroDb side is raised only while the application
        // database itself is "acik", so an unreachable application database does not produce this
        // second finding as well.
        if (mikro != null && mikro != "acik" && Yol("veritabani", "durum") == "acik")
            b.Bulgu(BulguSeviyesi.Sorun, "Mikro tablolarına erişilemiyor: " + Yol("mikro", "hata"),
                "Synonym'ler ya da firma veritabanı yetkisi; bakım turu synonym'leri tazeler, sonra 'saglik' yeniden.");
        if (Yol("sema", "durum") == "Hata")
            b.Bulgu(BulguSeviyesi.Sorun, $"Şema turu düştü: {Yol("sema", "hata")} (betik {Yol("sema", "suAndakiBetik")})",
                "Hata metnindeki SQL numarasına bakın; genelde yetki (db_owner) ya da kilit.");
        // Only "eksik" (with its missing-grant count) and "olculemedi" produce findings; any other
        // state, including null, passes silently.
        var mikroT = Yol("mikroYetkileri", "durum");
        switch (mikroT)
        {
            case "eksik":
                b.Bulgu(BulguSeviyesi.Uyari, "Mikro'da " + Yol("mikroYetkileri", "eksikSayisi") + " yazma yetkisi eksik.",
                    "Aşağıdaki GRANT betiğini veritabanı yöneticisi SSMS'te koşsun; yeniden başlatma gerekmez.");
                break;
            case "olculemedi":
                b.Bulgu(BulguSeviyesi.Bilgi, "Mikro yazma yetkileri ölçülemedi: " + Yol("mikroYetkileri", "hata"), null);
                break;
        }
        // An empty value and the literal text "null" both count as no damaged ledger. Any other
        // value is the name shown in the problem finding.
        var bozuk = Yol("odemeDefteriBozuk");
        if (bozuk != null && bozuk.Length > 0 && bozuk != "null")
            b.Bulgu(BulguSeviyesi.Sorun, "Web ödeme defteri bozuk bulunup kenara alındı (" + bozuk + ").", "data\\ klasöründeki dosyayı inceleyin.");
        // "acik" and "degerlendirme" each give a warning; every other value, including null, gives
        // nothing.
        switch (Yol("windows", "akilliUygulamaDenetimi"))
        {
            case "acik":
                b.Bulgu(BulguSeviyesi.Uyari, "Windows Akıllı Uygulama Denetimi AÇIK: imzasız API/nssm engellenebilir.",
                    "Denetimi kapatın (Windows Güvenliği → Uygulama ve tarayıcı denetimi).");
                break;
            case "degerlendirme":
                b.Bulgu(BulguSeviyesi.Uyari, "Akıllı Uygulama Denetimi değerlendirmede: Windows kendiliğinden açabilir.", "Kapalıya alın.");
                break;
        }
        // Only firms whose state is present and not "acik" get a line, each with its error text.
        // Non-object array entries are ignored.
        if (d["mikroFirmalar"] is JsonArray firmalar)
            foreach (var f in firmalar.OfType<JsonObject>())
            {
                var dg = f["durum"]?.GetValue<string>();
                if (dg != null && dg != "acik") b.Satir($"  firma {f["kod"]}: {dg} — {f["hata"]}");
            }
        // A non-blank grant script is printed line by line through HamSatir with an indent. CRLF
        // is turned into LF first so no printed line keeps a stray carriage return.
        if (d["mikroYetkileri"]?["grantBetigi"] is JsonValue gv && gv.TryGetValue<string>(out var grant) && !string.IsNullOrWhiteSpace(grant))
        {
            b.Satir("GRANT betiği (veritabanı yöneticisi için):");
            foreach (var satir in grant.Replace("\r\n", "\n").Split('\n'))
                b.HamSatir("    " + satir);
        }
    }

    /// <summary>
    /// Derin sağlık JSON'undaki metin değerlerini DestekMaskesi.Metin'den geçirir.
    /// </summary>
    internal static void MetinleriMaskele(JsonNode d)
    {
        // Recursively replaces, in place, every string value in objects and arrays with
        // DestekMaskesi.Metin of that string. Numbers and booleans are left alone, and null
        // children reach the switch and match no case.
        switch (d)
        {
            case JsonObject o:
                // The keys are copied into a list first because the loop assigns into o, and o
                // must not change while it is being enumerated.
                foreach (var a in o.Select(p => p.Key).ToList())
                {
                    if (o[a] is JsonValue v && v.TryGetValue<string>(out var s)) o[a] = DestekMaskesi.Metin(s);
                    else MetinleriMaskele(o[a]!);
                }
                break;
            case JsonArray dizi:
                for (var i = 0; i < dizi.Count; i++)
                {
                    if (dizi[i] is JsonValue v && v.TryGetValue<string>(out var s)) dizi[i] = DestekMaskesi.Metin(s);
                    else MetinleriMaskele(dizi[i]!);
                }
                break;
        }
    }

    // ---- şema denetimi (Mikro sürüm kayması)

    private async Task SemaDenetimiAsync(Bolum b, TaramaBaglami bag, CancellationToken ct)
    {
        // For each firm, opens a connection to its application database and runs MikroSemaDenetimi
        // with the firm's MikroDb name and the enabled module list. It writes the report summary
        // and warning lines as text, and the counts, clean flag, affected modules and lines as one
        // JSON entry per firm.
        if (bag.TemelDize is null) { b.Olculemedi("bağlantı dizesi yok"); return; }
        var kurulum = _hizmetler.GetService<KurulumService>();
        // The enabled-module list from KurulumService is needed to map schema gaps to modules, so
        // without the service the section stops as unmeasured.
        if (kurulum is null) { b.Olculemedi("modül listesi okunamadı"); return; }

        var acik = kurulum.AcikModuller();
        var firmalar = new JsonArray();
        foreach (var f in bag.Firmalar)
        {
            var uygulama = bag.UygulamaDb(f);
            // When a firm's MikroDb name equals its application database, null is passed instead
            // of the name; any other name is passed through unchanged.
            var mikro = string.Equals(bag.MikroDb(f), uygulama, StringComparison.OrdinalIgnoreCase) ? null : bag.MikroDb(f);
            // Each firm gets its own connection, disposed at the end of that loop iteration; a
            // failure to open it ends the section for the remaining firms.
            await using var c = await TaramaSql.AcAsync(bag.TemelDize, uygulama, ct, "CaltavexTarama");
            var rapor = await MikroSemaDenetimi.DenetleAsync(c, mikro, acik, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, ct);
            var satirlar = rapor.UyariSatirlari();

            b.Satir($"firma {f.Kod} ({bag.MikroDb(f)}): {rapor.Ozet()}");
            foreach (var s in satirlar) b.Satir("  " + s);
            firmalar.Add(new JsonObject
            {
                ["kod"] = f.Kod,
                ["mikroVeritabani"] = bag.MikroDb(f),
                ["denetlenenNesne"] = rapor.DenetlenenNesne,
                ["denetlenenKolon"] = rapor.DenetlenenKolon,
                ["temiz"] = rapor.Temiz,
                ["etkilenenModuller"] = new JsonArray(rapor.EtkilenenModuller.Select(m => (JsonNode?)m).ToArray()),
                ["satirlar"] = new JsonArray(satirlar.Select(s => (JsonNode?)s).ToArray()),
            });
            // Zero checked objects means no table was seen at all. That case is reported
            // separately from a report that ran but is not clean, and a clean report with objects
            // gives no finding.
            if (rapor.DenetlenenNesne == 0)
                b.Bulgu(BulguSeviyesi.Uyari, f.Kod + ": Mikro şema denetimi koşamadı (hiç tablo görünmedi).",
                    "Mikro veritabanı adı ya da okuma yetkisi yanlış olabilir.");
            else if (!rapor.Temiz)
                b.Bulgu(BulguSeviyesi.Uyari, f.Kod + ": Mikro şemasında eksik — " + rapor.Ozet(),
                    "Etkilenen modüllerin yazma yollarını açmayın; ayrıntı 'Mikro şema denetimi' bölümünde.");
        }
        b.VeriyeYaz("firmalar", firmalar);
    }

    // ---- Windows (PowerShell ölçüsü)

    private bool UrunKurulumu() => Directory.Exists(Path.Combine(KurulumKoku(), "Guncelleyici"));

    /// <summary>
    /// Windows bölümü gömülü PowerShell betiğiyle toplanır; betik ölçüleri geçici klasördeki bir JSON dosyasına yazar.
    /// </summary>
    private async Task WindowsAsync(Bolum b, TaramaParcasi p, CancellationToken ct)
    {
        // Writes the embedded WindowsYoklama.ps1 into a fresh temp folder, runs it with the output
        // path and service name under a 100 s limit, and hands the parsed JSON to WindowsYaz.
        if (!OperatingSystem.IsWindows()) { b.Olculemedi("Windows değil"); return; }
        var klasor = PowerShellKosucusu.GeciciKlasor();
        // The finally block removes the temp folder on every path: after success, after the early
        // return when there is no output, and when an exception escapes.
        try
        {
            var betik = PowerShellKosucusu.GomuluYaz("WindowsYoklama.ps1", klasor, null);
            var cikti = Path.Combine(klasor, "windows.json");
            var calistirma = await PowerShellKosucusu.KosAsync(betik, ["-Cikti", cikti, "-Servis", ServisAdi],
                null, TimeSpan.FromSeconds(100), ct);
            // A missing output file is the failure signal checked here. The exit code, timeout
            // flag and stderr are reported together. If stderr mentions ConstrainedLanguage or the
            // exit code is -1, an extra warning says PowerShell is blocked or restricted.
            if (!File.Exists(cikti))
            {
                b.Olculemedi($"PowerShell ölçüsü çıktı yazmadı (kod {calistirma.CikisKodu}{(calistirma.ZamanAsimi ? ", zaman aşımı" : "")}): {DestekMaskesi.TekSatir(calistirma.Hata, 300)}");
                if (calistirma.Hata.Contains("ConstrainedLanguage", StringComparison.OrdinalIgnoreCase)
                    || calistirma.CikisKodu == -1)
                    b.Bulgu(BulguSeviyesi.Uyari, "PowerShell bu sunucuda koşamıyor ya da kısıtlı — Windows ölçüleri ve Mikro haritası alınamaz.",
                        "Uygulama Denetimi (WDAC/AppLocker) ilkesi; 'Windows' bölümündeki hata metni.");
                return;
            }
            // The output is read as UTF-8 and must hold a JSON object at its root for AsObject to
            // succeed.
            var metin = await System.IO.File.ReadAllTextAsync(cikti, Encoding.UTF8, ct);
            var w = JsonNode.Parse(metin)!.AsObject();
            WindowsYaz(b, w);
        }
        finally { PowerShellKosucusu.Sil(klasor); }
    }

    /// <summary>
    /// PowerShell ölçüsünü bölüme yazar; ham ölçüler maskelenerek veriye eklenir.
    /// </summary>
    internal void WindowsYaz(Bolum b, JsonObject w)
    {
        // Masking works on a deep clone that becomes the stored "olculer" data. w itself keeps its
        // original values, and the fields, lines and threshold checks below read from w.
        var olcu = (JsonObject)w.DeepClone();
        MetinleriMaskele(olcu);
        b.VeriyeYaz("olculer", olcu);
        b.Alan("dilKipi", MetinDegeri(w["dilKipi"]), "PowerShell dil kipi");
        var kip = MetinDegeri(w["dilKipi"]);
        // Any non-empty language mode other than FullLanguage raises a warning. A missing key
        // gives empty text through MetinDegeri, so there is no finding.
        if (kip != null && kip.Length > 0 && kip != "FullLanguage")
            b.Bulgu(BulguSeviyesi.Uyari, "PowerShell " + kip + " kipinde: Mikro haritası ve güncelleyici betikleri kısıtlanabilir.",
                "Uygulama Denetimi ilkesine istisna.");
        if (w["os"] is JsonObject os)
        {
            b.Satir($"Windows: {MetinDegeri(os["ad"])} {MetinDegeri(os["surum"])} (derleme {MetinDegeri(os["derleme"])}, {MetinDegeri(os["mimari"])})");
            b.Satir($"Açılış: {MetinDegeri(os["acilis"])} · kurulum {MetinDegeri(os["kurulum"])} · süreç {SayiDegeri(os["surecSayisi"])}");
            var bellekMb = SayiDegeri(os["bellekMb"]); var bosMb = SayiDegeri(os["bosBellekMb"]);
            var sanalMb = SayiDegeri(os["sanalMb"]); var sanBos = SayiDegeri(os["bosSanalMb"]);
            b.Satir($"Bellek: {bosMb} MB boş / {bellekMb} MB · sanal (commit): {sanBos} MB boş / {sanalMb} MB");
            // The percentage tests use integers: free physical memory below 5%, and free commit
            // below 10% of the commit limit. For example, 16384 MB total with 700 MB free gives
            // 70000 < 81920, a warning. Totals of zero (missing values) skip both checks.
            if (bellekMb > 0 && bosMb * 100 < bellekMb * 5)
                b.Bulgu(BulguSeviyesi.Uyari, $"Fiziksel bellek çok az boş: {bosMb} MB / {bellekMb} MB.",
                    "Bellek tüketen süreçler (SQL 'max server memory', açık oturumlar).");
            if (sanalMb > 0 && sanBos * 100 < sanalMb * 10)
                b.Bulgu(BulguSeviyesi.Uyari, $"Sanal bellek (commit) sınırına yakın: {sanBos} MB boş / {sanalMb} MB.",
                    "Commit dolarsa süreçler 'bellek yetersiz' ile düşer: sayfa dosyasını büyütün ya da bellek ekleyin.");
            // The boot time must parse with the invariant culture; an unparsable or missing value
            // skips the uptime note. The note appears once uptime is more than 60 days, shown in
            // whole days.
            if (DateTime.TryParse(MetinDegeri(os["acilis"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var acilis)
                && (DateTime.Now - acilis).TotalDays > 60)
                b.Bulgu(BulguSeviyesi.Bilgi, $"Sunucu {(int)(DateTime.Now - acilis).TotalDays} gündür yeniden başlatılmadı.", null);
        }
        if (w["bilgisayar"] is JsonObject bilgisayar)
            b.Satir($"Donanım: {MetinDegeri(bilgisayar["uretici"])} {MetinDegeri(bilgisayar["model"])} · {SayiDegeri(bilgisayar["mantiksalIslemci"])} mantıksal işlemci · etki alanında: {MetinDegeri(bilgisayar["etkiAlaninda"])}");
        // Nesneler accepts either an array or a single object, so one processor and several
        // processors print the same way.
        foreach (var cpu in Nesneler(w["islemci"]))
            b.Satir($"İşlemci: {MetinDegeri(cpu["ad"])} ({SayiDegeri(cpu["cekirdek"])} çekirdek / {SayiDegeri(cpu["mantiksal"])} mantıksal, yük %{MetinDegeri(cpu["yukYuzde"])})");
        b.Alan("saatDilimiWindows", MetinDegeri(w["saatDilimi"]), "Windows saat dilimi");
        b.Alan("uzakMasaustu", MetinDegeri(w["uzakMasaustuSunucusu"]), "Uzak masaüstü oturum sunucusu");
        // MetinDegeri turns a JSON boolean true into "true" through ToJsonString, so both a
        // boolean and the string "true" match here.
        if (MetinDegeri(w["yenidenBaslatmaBekliyor"]) == "true")
            b.Bulgu(BulguSeviyesi.Bilgi, "Windows yeniden başlatma bekliyor (güncelleme).", "Uygun bir saatte yeniden başlatın.");
        // Each update prints as its kb value with its date in parentheses; with no entries, the
        // line is left out.
        var hotfix = Nesneler(w["sonGuncellemeler"]).Select(h => MetinDegeri(h["kb"]) + " (" + MetinDegeri(h["tarih"]) + ")").ToList();
        if (hotfix.Count > 0) b.Satir("Son Windows güncellemeleri: " + string.Join(", ", hotfix));

        b.Satir("");
        b.Satir("Diskler:");
        foreach (var disk in Nesneler(w["diskler"]))
        {
            var toplamGb = OndalikDegeri(disk["toplamGb"]); var bosGb = OndalikDegeri(disk["bosGb"]);
            b.Satir($"  {MetinDegeri(disk["ad"])} {bosGb:0.#} GB boş / {toplamGb:0.#} GB ({MetinDegeri(disk["dosyaSistemi"])})");
            // Per disk: below 5% or under 2 GB free is a problem; otherwise below 10% or under 5
            // GB free is a warning. For example, 500 GB with 20 GB free is 4%, a problem; 100 GB
            // with 8 GB free is 8%, a warning. A zero or missing total skips both.
            if (toplamGb > 0 && (bosGb / toplamGb < 0.05 || bosGb < 2))
                b.Bulgu(BulguSeviyesi.Sorun, $"{MetinDegeri(disk["ad"])} diski dolmak üzere: {bosGb:0.#} GB boş / {toplamGb:0.#} GB.",
                    "Günlükler, eski yedekler, geçici dosyalar; dolarsa SQL ve API yazamaz.");
            else if (toplamGb > 0 && (bosGb / toplamGb < 0.10 || bosGb < 5))
                b.Bulgu(BulguSeviyesi.Uyari, $"{MetinDegeri(disk["ad"])} diskinde yer az: {bosGb:0.#} GB boş / {toplamGb:0.#} GB.", "Yer açın.");
        }

        b.Satir("");
        b.Satir("Servisler:");
        var servisler = Nesneler(w["servisler"]).ToList();
        foreach (var s in servisler)
            b.Satir($"  {MetinDegeri(s["ad"])} ({MetinDegeri(s["gorunen"])}): {MetinDegeri(s["durum"])}, başlangıç {MetinDegeri(s["baslangic"])}, hesap {MetinDegeri(s["hesap"])}, çıkış {SayiDegeri(s["cikisKodu"])}");
        // The API service is matched by ServisAdi without regard to case. A start type other than
        // "Auto" is a warning; if the service is not in the list, there is no finding.
        var api = servisler.FirstOrDefault(s => string.Equals(MetinDegeri(s["ad"]), ServisAdi, StringComparison.OrdinalIgnoreCase));
        if (api != null && MetinDegeri(api["baslangic"]) != "Auto")
            b.Bulgu(BulguSeviyesi.Uyari, "CaltavexApi servisi otomatik başlamıyor (" + MetinDegeri(api["baslangic"]) + ").",
                "Sunucu yeniden başlarsa API kalkmaz: başlangıç türünü Otomatik yapın.");
        // Tunnel services are those whose name starts with Cloudflared or whose display name
        // contains Cloudflare. A service that is not Running is a problem; a running one that does
        // not start automatically is a warning.
        foreach (var t in servisler.Where(s => MetinDegeri(s["ad"]).StartsWith("Cloudflared", StringComparison.OrdinalIgnoreCase)
                                               || MetinDegeri(s["gorunen"]).Contains("Cloudflare", StringComparison.OrdinalIgnoreCase)))
        {
            if (MetinDegeri(t["durum"]) != "Running")
                b.Bulgu(BulguSeviyesi.Sorun, $"Tünel servisi ({MetinDegeri(t["ad"])}) çalışmıyor: {MetinDegeri(t["durum"])}.",
                    "Servisi başlatın; telefonlar sunucuya ancak tünelle ulaşır.");
            else if (MetinDegeri(t["baslangic"]) != "Auto")
                b.Bulgu(BulguSeviyesi.Uyari, "Tünel servisi otomatik başlamıyor (" + MetinDegeri(t["baslangic"]) + ").",
                    "Başlangıç türünü Otomatik yapın.");
        }
        // A missing tunnel service is flagged only for product installs, detected by the
        // Guncelleyici folder under the install root.
        if (UrunKurulumu() && !servisler.Any(s => MetinDegeri(s["ad"]).StartsWith("Cloudflared", StringComparison.OrdinalIgnoreCase) || MetinDegeri(s["gorunen"]).Contains("Cloudflare", StringComparison.OrdinalIgnoreCase)))
            b.Bulgu(BulguSeviyesi.Uyari, "Tünel (cloudflared) servisi bulunamadı.", "Sihirbazın tünel adımı; panelde tünel token'ı.");
        // Only SQL Server services set to start automatically but not Running are problems. Manual
        // or disabled instances that are stopped are not flagged.
        foreach (var m in servisler.Where(s => MetinDegeri(s["ad"]).StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase) && MetinDegeri(s["durum"]) != "Running" && MetinDegeri(s["baslangic"]) == "Auto"))
            b.Bulgu(BulguSeviyesi.Sorun, "SQL Server servisi " + MetinDegeri(m["ad"]) + " otomatik ama çalışmıyor.", "Servisi başlatın; SQL hata günlüğüne bakın.");

        b.Satir("");
        b.Satir("Zamanlanmış görevler (Caltavex*):");
        var gorevler = Nesneler(w["gorevler"]).ToList();
        // The last result is printed in hex; SayiDegeri gives 0 for a missing or non-numeric
        // value.
        foreach (var g in gorevler)
            b.Satir($"  {MetinDegeri(g["ad"])}: {MetinDegeri(g["durum"])}, son koşu {MetinDegeri(g["sonKosu"])} (sonuç 0x{SayiDegeri(g["sonSonuc"]):X}), sonraki {MetinDegeri(g["sonraki"])}, kaçan {SayiDegeri(g["kacan"])}");
        // Missing tasks are reported only when the probe returned a gorevler key. With no key at
        // all, Nesneler yields nothing but this check stays silent.
        if (UrunKurulumu() && gorevler.Count == 0 && w["gorevler"] != null)
            b.Bulgu(BulguSeviyesi.Uyari, "Güncelleyici görevleri yok ('Caltavex API Guncelleme').", "Güncelleme ve kurtarma çalışmaz: Guncelle.ps1 -GorevKur (yönetici).");
        // A disabled task is a warning regardless of its result. Otherwise any last result other
        // than 0 and the two listed codes is a warning that shows the code in hex.
        foreach (var g in gorevler)
        {
            var sonc = SayiDegeri(g["sonSonuc"]);
            if (MetinDegeri(g["durum"]) == "Disabled")
                b.Bulgu(BulguSeviyesi.Uyari, "'" + MetinDegeri(g["ad"]) + "' görevi devre dışı.", "Görevi etkinleştirin.");
            else if (sonc != 0 && sonc != 0x41301L && sonc != 0x41303L)
                b.Bulgu(BulguSeviyesi.Uyari, $"'{MetinDegeri(g["ad"])}' son koşusu hata kodu 0x{sonc:X} ile bitti.", "Güncelleyici günlüğü 'Güncelleyici' bölümünde.");
        }

        b.Satir("");
        b.Satir("Olay günlüğü (son 3 gün, hata/kritik; kaynak + olay no'ya göre):");
        var olaylar = Nesneler(w["olaylar"]).ToList();
        foreach (var o in olaylar)
            b.Satir($"  [{MetinDegeri(o["gunluk"])}] {MetinDegeri(o["kaynak"])} #{SayiDegeri(o["olay"])} ×{SayiDegeri(o["adet"])} (son {MetinDegeri(o["son"])}): {DestekMaskesi.MetinTekSatir(MetinDegeri(o["mesaj"]), 220)}");
        foreach (var o in olaylar)
        {
            var kaynak = MetinDegeri(o["kaynak"]);
            // A crash is inferred from an error event whose source is Application Error, .NET
            // Runtime or Application Hang and whose message mentions IsYeriApi. Each grouped event
            // gives its own finding, with its count and last time.
            if ((kaynak == "Application Error" || kaynak == ".NET Runtime" || kaynak == "Application Hang")
                && MetinDegeri(o["mesaj"]).Contains("IsYeriApi", StringComparison.OrdinalIgnoreCase))
                b.Bulgu(BulguSeviyesi.Sorun, $"API süreci Windows olay günlüğünde çökmüş görünüyor ({kaynak} ×{SayiDegeri(o["adet"])}, son {MetinDegeri(o["son"])}).",
                    "Ayrıntı 'Çökme defteri' bölümünde ve 'günlükler' parçasında.");
            // Service Control Manager events 7031 or 7034 whose message mentions the service name
            // prefix give a warning about an unexpected stop.
            if (kaynak == "Service Control Manager" && (SayiDegeri(o["olay"]) == 7031 || SayiDegeri(o["olay"]) == 7034)
                && MetinDegeri(o["mesaj"]).Contains("Caltavex", StringComparison.OrdinalIgnoreCase))
                b.Bulgu(BulguSeviyesi.Uyari, $"Caltavex servisi beklenmedik biçimde durdu ×{SayiDegeri(o["adet"])} (son {MetinDegeri(o["son"])}).",
                    "Çökme defteri ve servis-stderr günlüğü.");
        }
        // Each key in hatalar is a measurement the script could not take; its message is masked
        // and cut to 200 characters on one line.
        if (w["hatalar"] is JsonObject hatalar && hatalar.Count > 0)
            foreach (var (anahtar, deger) in hatalar)
                b.Satir($"(ölçülemedi: {anahtar} — {DestekMaskesi.MetinTekSatir(MetinDegeri(deger), 200)})");
    }


    // ---- ağ (sunucudan dış dünya)

    private async Task AgAsync(Bolum b, CancellationToken ct)
    {
        // Checks outbound reachability from this server: the license host, the download host, the
        // tunnel's local readiness endpoint, this install's public /health through the tunnel, and
        // at most 15 http(s) roots found in configuration. It then prints every result, stores
        // them as JSON and raises findings from the outcomes.
        var client = _httpFabrikasi.CreateClient("caltavex-tarama");
        var lisans = _lisans.CurrentValue;

        // Sends one GET with its own timeout linked to ct and returns the status code and elapsed
        // milliseconds, or a classified error. Only the headers are awaited unless govdeOku asks
        // for the body, which is masked and cut to 300 characters on one line. If ct itself is
        // cancelled the exception is rethrown; a cancellation caused only by the timeout is caught
        // below and becomes a timeout result.
        async Task<AgSonucu> dene(string ad, string adres, int zamanAsimiSn = 10, bool govdeOku = false)
        {
            var sayac = Stopwatch.StartNew();
            try
            {
                using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
                sure.CancelAfter(TimeSpan.FromSeconds(zamanAsimiSn));
                using var istek = new HttpRequestMessage(HttpMethod.Get, adres);
                istek.Headers.UserAgent.ParseAdd("IsYeriApi-Tarama/1.0");
                using var cevap = await client.SendAsync(istek, HttpCompletionOption.ResponseHeadersRead, sure.Token);
                string? govde = null;
                if (govdeOku)
                {
                    var metin = await cevap.Content.ReadAsStringAsync(sure.Token);
                    govde = DestekMaskesi.MetinTekSatir(metin, 300);
                }
                return new AgSonucu(ad, adres, (int)cevap.StatusCode, sayac.ElapsedMilliseconds, null, govde);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception hata)
            {
                // The innermost exception holds the real cause. For example, an
                // HttpRequestException wrapping a SocketException with HostNotFound becomes the
                // DNS text plus that socket exception's message.
                var taban = hata;
                while (taban.InnerException != null) taban = taban.InnerException;
                var neden = taban switch
                {
                    OperationCanceledException or TimeoutException => "zaman aşımı",
                    System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound } => "DNS: ad çözülemedi",
                    System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused } => "bağlantı reddedildi",
                    System.Net.Sockets.SocketException se => "soket: " + se.SocketErrorCode,
                    System.Security.Authentication.AuthenticationException => "TLS/sertifika",
                    _ => taban.GetType().Name,
                };
                return new AgSonucu(ad, adres, null, sayac.ElapsedMilliseconds, neden + ": " + DestekMaskesi.MetinTekSatir(taban.Message, 160), null);
            }
        }

        var sonuclar = new List<AgSonucu>();
        // The license root comes from settings, with its trailing slash trimmed, or from the fixed
        // default when BaseUrl is blank. lisansKok is also used later for the proxy lookup.
        var lisansKok = string.IsNullOrWhiteSpace(lisans.BaseUrl) ? "https://lisans.caltavex.app" : lisans.BaseUrl.TrimEnd('/');
        var lis = await dene("lisans", lisansKok + "/");
        var ind = await dene("indirme", "https://indir.caltavex.app/surum.json");
        // The license result must be first and the download result second: the final loop uses
        // Skip(2) to leave these two out.
        sonuclar.Add(lis); sonuclar.Add(ind);

        // cloudflared'ın yerel ölçüm ucu: yanıt veren ilk portta durulur.
        AgSonucu? tunelYerel = null;
        // Tries ports 20241 to 20245 with a 3 s timeout and reads the body. The loop stops at the
        // first port that returns any HTTP status. For example, if 20241 fails and 20242 returns
        // 200, the 20242 result is kept and the last three ports are never tried.
        for (var port = 20241; port <= 20245 && tunelYerel?.Durum is null; port++)
        {
            var aday = await dene("tünel (yerel /ready)", $"http://127.0.0.1:{port}/ready", zamanAsimiSn: 3, govdeOku: true);
            // The first failure is kept unless a later port answers, so when every port fails the
            // reported result is the one for 20241.
            if (aday.Durum is not null || tunelYerel is null) tunelYerel = aday;
        }
        if (tunelYerel is not null) sonuclar.Add(tunelYerel);

        // Kurulumun kendi internet adresi: dışarı çıkıp tünelden geri gelmek.
        AgSonucu? tunelUc = null;
        // The end-to-end probe runs only when a license code is set, using the trimmed,
        // lower-cased code as the host label and a 15 s timeout. Only an exact HTTP 200 leads on
        // to the keyed identity probe.
        if (!string.IsNullOrWhiteSpace(lisans.Kod))
        {
            tunelUc = await dene("tünel (uçtan uca /health)", "https://" + lisans.Kod.Trim().ToLowerInvariant() + ".caltavex.app/health", zamanAsimiSn: 15, govdeOku: true);
            sonuclar.Add(tunelUc);
            if (tunelUc.Durum == 200)
                await TunelKimligiYoklaAsync(b, client, "https://" + lisans.Kod.Trim().ToLowerInvariant() + ".caltavex.app/health", ct);
        }

        // Ayarlardaki dış adresler (sır anahtarları, kendi alan adı ve bu makinenin kendi adresi hariç; en çok 15).
        var bind = _yapilandirma["BindUrl"];
        var disAdresler = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Collects http(s) values from all configuration keys. It skips blank values, keys that
        // DestekMaskesi.SirAnahtariMi reports, unparsable URIs, hosts under the install's own
        // domain, and the BindUrl and Lisans:BaseUrl keys.
        foreach (var (anahtar, deger) in _yapilandirma.AsEnumerable())
        {
            if (string.IsNullOrWhiteSpace(deger) || DestekMaskesi.SirAnahtariMi(anahtar)) continue;
            if (!deger.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !deger.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Uri.TryCreate(deger.Trim(), UriKind.Absolute, out var uri) || uri.Host.EndsWith("caltavex.app", StringComparison.OrdinalIgnoreCase)
                || anahtar.Equals("BindUrl", StringComparison.OrdinalIgnoreCase) || anahtar.Equals("Lisans:BaseUrl", StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrWhiteSpace(bind) && Uri.TryCreate(bind, UriKind.Absolute, out var bindUri)
                && bindUri.Port == uri.Port && (uri.IsLoopback || uri.Host == "0.0.0.0")) continue;
            var kok = uri.Scheme + "://" + uri.Authority + "/";
            if (!disAdresler.ContainsKey(kok) && disAdresler.Count < 15) disAdresler[kok] = anahtar;
        }
        foreach (var (adres, anahtar) in disAdresler)
            sonuclar.Add(await dene(anahtar, adres, 8));

        // A null status prints as unreachable, with the classified error; the body excerpt is
        // added only for the probes that read it.
        foreach (var s in sonuclar)
            b.Satir($"{s.Ad}: {s.Adres} → {(s.Durum is null ? "ULAŞILAMADI" : "HTTP " + s.Durum)} ({s.SureMs} ms){(s.Hata == null ? "" : " — " + s.Hata)}{(s.Govde == null ? "" : " · " + s.Govde)}");
        b.VeriyeYaz("denemeler", new JsonArray(sonuclar.Select(s => (JsonNode)new JsonObject
        {
            ["ad"] = s.Ad, ["adres"] = s.Adres, ["durum"] = s.Durum, ["sureMs"] = s.SureMs,
            ["hata"] = s.Hata, ["govde"] = s.Govde,
        }).ToArray()));
        try
        {
            // The default proxy is asked about the license root. A proxy is shown only when it
            // returns a URI different from that root. Lookup failures are ignored because this
            // field is only extra information.
            var vekil = HttpClient.DefaultProxy.GetProxy(new Uri(lisansKok + "/"));
            if (vekil is not null && vekil != new Uri(lisansKok + "/"))
                b.Alan("vekil", DestekMaskesi.Metin(vekil.GetLeftPart(UriPartial.Authority)), "Vekil sunucu (proxy)");
        }
        catch (Exception) { }
        // An unreachable license host is a problem, while an unreachable download host is only a
        // warning, since only updates depend on it.
        if (lis.Durum is null) b.Bulgu(BulguSeviyesi.Sorun, "Lisans sunucusuna ulaşılamıyor (" + lis.Hata + ").",
            "İnternet çıkışı / güvenlik duvarı / vekil sunucu: lisans.caltavex.app:443 açık olmalı.");
        if (ind.Durum is null) b.Bulgu(BulguSeviyesi.Uyari, "İndirme sunucusuna ulaşılamıyor (" + ind.Hata + ") — güncellemeler inemez.",
            "indir.caltavex.app:443 çıkışına izin verin.");
        // Tunnel findings are raised only for product installs and only when the end-to-end probe
        // ran.
        if (tunelUc != null && UrunKurulumu())
        {
            if (tunelUc.Durum is null)
                b.Bulgu(BulguSeviyesi.Sorun, $"Kurulumun internet adresi yanıt vermiyor ({tunelUc.Adres}: {tunelUc.Hata}).",
                    "Telefonlar bağlanamaz: tünel servisi ve Cloudflare bağlantısı ('tünel (yerel /ready)' satırı).");
            else if (tunelUc.Durum is 502 or 503 or 530 or 1033)
                b.Bulgu(BulguSeviyesi.Sorun, $"Kurulumun internet adresi HTTP {tunelUc.Durum} veriyor: tünel bağlı değil ya da API'ye ulaşamıyor.",
                    "cloudflared servisi ve tünelin hedefi (http://127.0.0.1:5244).");
            else if (string.IsNullOrWhiteSpace(_yapilandirma["Security:ApiKey"]) && TunelBaskaApiyeGidiyor(tunelUc.Govde, out var oradaki))
                b.Bulgu(BulguSeviyesi.Sorun, $"Kurulumun internet adresi BAŞKA bir API'ye gidiyor: orada sürüm {oradaki}, bu sunucuda {BuSurum()}.", IkinciMakineOnerisi);
        }
        // The local readiness warning is raised when every tried port failed, again only for
        // product installs.
        if (tunelYerel != null && tunelYerel.Durum is null && UrunKurulumu())
            b.Bulgu(BulguSeviyesi.Uyari, "cloudflared'in yerel ölçüm ucu (127.0.0.1:20241-20245/ready) yanıt vermiyor.",
                "Tünel servisi kapalı ya da ölçüm ucu farklı portta.");
        // Skip(2) drops the license and download results, and the name filter drops both tunnel
        // probes, leaving only the configuration addresses that got no HTTP response.
        foreach (var s in sonuclar.Skip(2).Where(s => s.Durum is null && !s.Ad.StartsWith("tünel", StringComparison.Ordinal)))
            b.Bulgu(BulguSeviyesi.Uyari, $"Ayardaki dış adres ulaşılamıyor: {s.Adres} ({s.Ad}) — {s.Hata}",
                "Bu adrese giden özellik (entegratör, banka, Mikro API …) çalışmaz.");
    }

    /// <summary>
    /// The three-part version compared with the surum field of a key-less /health reply; "?" when
    /// the assembly has no version.
    /// </summary>
    private static string BuSurum() => typeof(KurulumTaramasi).Assembly.GetName().Version?.ToString(3) ?? "?";

    /// <summary>
    /// Bu süreci tanıtan kimlik: modül sürüm kimliği ve süreç başlangıcı (UTC, saniye).
    /// </summary>
    internal static string BuSurecKimligi()
    {
        // The identity is the first 8 hex digits of the manifest module's version id, a '|', and
        // the process start time in UTC to the second, in the form yyyy-MM-dd HH:mm:ss UTC.
        // TunelKimlikKarari rebuilds the same form from a reply's mvid and baslangic, and the two
        // strings must match ordinally.
        var mvid = typeof(KurulumTaramasi).Assembly.ManifestModule.ModuleVersionId.ToString("N")[..8];
        var baslangic = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        return mvid + "|" + baslangic.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tünelin ucundaki süreci kimlikle tanır: /health birkaç kez, API anahtarıyla ve her seferinde
    /// yeni bağlantıyla istenir.
    /// </summary>
    private async Task TunelKimligiYoklaAsync(Bolum b, HttpClient client, string adres, CancellationToken ct)
    {
        var anahtar = _yapilandirma["Security:ApiKey"];
        if (string.IsNullOrWhiteSpace(anahtar)) return; // Anahtarsız durum ayrı bir bulguyla zaten raporlanıyor.
        // Sends TunelKimlikDenemesi GETs one after another, each with the x-api-key header, a 10 s
        // timeout and Connection: close. A non-success status, or any failure other than
        // cancellation of ct, records null for that attempt, so every attempt adds exactly one
        // entry.
        var govdeler = new List<string?>();
        for (var i = 0; i < TunelKimlikDenemesi; i++)
        {
            var govde = await GetOnceAsync();
            govdeler.Add(govde);
            async Task<string?> GetOnceAsync()
            {
                try
                {
                    using var deneme = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    deneme.CancelAfter(TimeSpan.FromSeconds(10));
                    using var istek = new HttpRequestMessage(HttpMethod.Get, adres);
                    istek.Headers.Add("x-api-key", anahtar);
                    istek.Headers.ConnectionClose = true;
                    using var cevap = await client.SendAsync(istek, deneme.Token);
                    return cevap.IsSuccessStatusCode ? await cevap.Content.ReadAsStringAsync(deneme.Token) : null;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { return null; }
            }
        }

        // The replies are classified against this process's identity. The summary field is always
        // written. Any reply from another identity gives a problem finding with one sample
        // description.
        var (bu, orada, diger, ornek) = TunelKimlikKarari(govdeler, BuSurecKimligi());
        b.Alan("tunelKimlik", $"{govdeler.Count} yoklamanın {bu}'i bu süreç, {orada}'i başka API, {diger}'i okunamadı", "Tünelin arkasındaki API (kimlik yoklaması)");
        if (orada > 0)
            b.Bulgu(BulguSeviyesi.Sorun, $"Kurulumun internet adresine gelen isteklerin bir kısmı BAŞKA bir makineye gidiyor ({govdeler.Count} yoklamanın {orada}'i; orada {ornek}).",
                IkinciMakineOnerisi);
    }

    /// <summary>
    /// Saf karar: 'bu süreç / orada başka süreç / okunamadı' sayımı ve başkasının parmak izi.
    /// Kimlik taşımayan ama servisi IsYeriApi olan yanıt "orada" sayılır (bu kurulumun anahtarını
    /// tanımayan başka bir kurulum).
    /// </summary>
    internal static (int Bu, int Orada, int Diger, string Ornek) TunelKimlikKarari(IEnumerable<string?> govdeler, string buKimlik)
    {
        // Counts each body once. An exact identity match counts as this process. Any other
        // identity, or a reply with no identity but servis "IsYeriApi", counts as another API.
        // Everything else is unreadable. For example, bodies [this identity, another identity,
        // {"servis":"IsYeriApi"}, null] give (1, 2, 1) and a sample from the second body.
        int bu = 0, orada = 0, diger = 0;
        string ornek = "";
        foreach (var govde in govdeler)
        {
            string? mvid = null, baslangic = null, surum = null, servis = null;
            try
            {
                // Blank bodies and bodies that are not valid JSON leave all four fields null, so
                // they fall through to the unreadable count.
                if (!string.IsNullOrWhiteSpace(govde))
                {
                    using var doc = JsonDocument.Parse(govde);
                    string? Metin(string ad) =>
                        doc.RootElement.TryGetProperty(ad, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
                    mvid = Metin("mvid"); baslangic = Metin("baslangic"); surum = Metin("surum"); servis = Metin("servis");
                }
            }
            catch (JsonException) { }
            // mvid and baslangic must both be strings for an identity comparison, which is ordinal
            // on "mvid|baslangic". Only the first foreign reply fills ornek; later ones only raise
            // the count.
            if (mvid != null && baslangic != null)
            {
                if (string.Equals(mvid + "|" + baslangic, buKimlik, StringComparison.Ordinal)) bu++;
                else { orada++; if (ornek.Length == 0) ornek = "sürüm " + (surum ?? "?") + ", açılış " + baslangic; }
                continue;
            }
            // Kimlik yok ama yanıt IsYeriApi'den: bu kurulumun API anahtarını tanımayan başka bir kurulum.
            // Diğer her şey "okunamadı".
            if (string.Equals(servis, "IsYeriApi", StringComparison.Ordinal))
            { orada++; if (ornek.Length == 0) ornek = "sürüm " + (surum ?? "?") + ", bu kurulumun API anahtarını TANIMIYOR — telefonların oraya düşen istekleri 401 alır"; }
            else diger++;
        }
        return (bu, orada, diger, ornek);
    }

    /// <summary>
    /// Anahtarsız /health yanıtındaki "surum" bu sunucunun sürümünden farklıysa tünel başka bir API'ye gidiyor demektir.
    /// </summary>
    internal static bool TunelBaskaApiyeGidiyor(string? govde, out string oradaki)
    {
        // Returns true only when the body parses, has a non-empty string surum, and that value
        // differs ordinally from BuSurum. For example, "1.2.30" in the reply against a local
        // "1.2.31" gives true with oradaki set to "1.2.30". Invalid JSON gives false.
        oradaki = "";
        if (string.IsNullOrWhiteSpace(govde)) return false;
        try
        {
            using var doc = JsonDocument.Parse(govde);
            if (!doc.RootElement.TryGetProperty("surum", out var s) || s.ValueKind != JsonValueKind.String) return false;
            oradaki = s.GetString() ?? "";
            return oradaki.Length > 0 && !string.Equals(oradaki, BuSurum(), StringComparison.Ordinal);
        }
        catch (JsonException) { return false; }
    }

    // ---- güncelleyici

    private void Guncelleyici(Bolum b)
    {
        // Reports the install root: the Api* folders with their exe versions, a BAKIM.txt lock,
        // the updater's marker files and the tail of its log. It then checks how long ago the
        // updater last wrote anything.
        var kok = KurulumKoku();
        var gunc = Path.Combine(kok, "Guncelleyici");
        b.Alan("kurulumKoku", DestekMaskesi.Metin(kok), "Kurulum kökü");
        try
        {
            // Each Api* folder directly under the install root is listed with the file version of
            // its IsYeriApi.exe, or "-" if there is none, and the folder's UTC write time. A
            // failure to list the root becomes one masked line.
            foreach (var dizin in Directory.EnumerateDirectories(kok, "Api*").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var exe = Path.Combine(dizin, "IsYeriApi.exe");
                var surum = System.IO.File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileVersion : null;
                b.Satir($"{Path.GetFileName(dizin)}: {surum ?? "-"} · {Directory.GetLastWriteTimeUtc(dizin):yyyy-MM-dd HH:mm} UTC");
            }
        }
        catch (Exception ex) { b.Satir("Kök klasör okunamadı: " + DestekMaskesi.MetinTekSatir(ex.Message, 200)); }

        // Only the first 2048 bytes of BAKIM.txt are read, then cut to 300 characters on one line.
        // The text becomes both a field and a warning.
        var bakim = Path.Combine(kok, "BAKIM.txt");
        if (System.IO.File.Exists(bakim))
        {
            var icerik = DestekMaskesi.MetinTekSatir(DosyaBasi(bakim, 2048), 300);
            b.Alan("bakimKilidi", icerik, "BAKIM.txt");
            b.Bulgu(BulguSeviyesi.Uyari, "Kurulum kökünde bakım kilidi var (BAKIM.txt): " + icerik,
                "Yarım kalmış kurulum/güncelleme; güncelleyici bitince siler. Takılıysa günlüğe bakın.");
        }

        // Without the Guncelleyici folder the section ends here with var = false, so the marker
        // files, the log and the staleness check are skipped.
        if (!Directory.Exists(gunc))
        {
            b.Satir("Güncelleyici klasörü yok: bu kurulum ürün paketiyle kurulmamış (elle kurulum) — otomatik güncelleme yok.");
            b.Alan("var", false, "Güncelleyici");
            return;
        }
        b.Alan("var", true, "Güncelleyici");
        DateTime? sonIz = null;
        // The marker files are read in this fixed order, and missing ones are skipped. Each prints
        // at most 60 lines of its first 16 KB, while the whole masked 16 KB is stored under the
        // file name. The newest write time seen becomes sonIz.
        foreach (var dosya in new[] { "son-sonuc.json", "faz.txt", "kosu.txt", "dogrulama-bekliyor.txt", "servis-durduruldu.txt", "yedekler.json", "bildirim-kuyruk.json" })
        {
            var yol = Path.Combine(gunc, dosya);
            if (!System.IO.File.Exists(yol)) continue;
            var d = System.IO.File.GetLastWriteTimeUtc(yol);
            if (sonIz is null || d > sonIz) sonIz = d;
            var icerik = DestekMaskesi.Metin(DosyaBasi(yol, 16 * 1024));
            b.Satir($"{dosya} ({d:yyyy-MM-dd HH:mm} UTC):");
            foreach (var satir in icerik.Replace("\r\n", "\n").Split('\n').Take(60))
                b.HamSatir("    " + satir);
            b.VeriyeYaz(dosya, icerik);
        }
        var log = Path.Combine(gunc, "guncelleme.log");
        if (System.IO.File.Exists(log))
        {
            var d = System.IO.File.GetLastWriteTimeUtc(log);
            if (sonIz is null || d > sonIz) sonIz = d;
            // The last 150 log lines are masked, printed and stored. Of these, the last three
            // lines that contain HATA, GERI ALINDI or cevresel_hata become info findings.
            var sonSatirlar = SonSatirlar(log, 150).Select(DestekMaskesi.Metin).ToList();
            b.Satir($"guncelleme.log (son {sonSatirlar.Count} satır, son yazma {d:yyyy-MM-dd HH:mm} UTC):");
            foreach (var satir in sonSatirlar) b.HamSatir("    " + satir);
            b.VeriyeYaz("gunlukKuyrugu", new JsonArray(sonSatirlar.Select(s => (JsonNode)s).ToArray()));
            var kritik = sonSatirlar.Where(s => s.Contains("HATA", StringComparison.Ordinal) || s.Contains("GERI ALINDI", StringComparison.Ordinal) || s.Contains("cevresel_hata", StringComparison.Ordinal)).TakeLast(3).ToList();
            foreach (var satir in kritik)
                b.Bulgu(BulguSeviyesi.Bilgi, "Güncelleyici günlüğü: " + DestekMaskesi.TekSatir(satir, 220), null);
        }
        // The staleness check uses the newest write time across the marker files and the log; if
        // none of them exist, there is no check at all.
        if (sonIz is { } son)
        {
            b.Alan("sonIzUtc", son, "Güncelleyicinin son izi (UTC)");
            // More than 3 hours since the last write gives a warning, with the hours rounded; for
            // example 5.6 hours shows as 6.
            if ((DateTime.UtcNow - son).TotalHours > 3)
                b.Bulgu(BulguSeviyesi.Uyari, $"Güncelleyici {Math.Round((DateTime.UtcNow - son).TotalHours)} saattir iz bırakmadı (15 dakikada bir koşmalı).",
                    "Zamanlanmış görevler 'Windows' bölümünde; görev devre dışı ya da hata veriyor olabilir.");
        }
    }

    // ---- çökme / temiz kapanış defteri

    private void Cokmeler(Bolum b)
    {
        // Reads data/api-cokmeleri.json under the content root. It shows the monitoring start,
        // counts all records and those of the last 7 days, lists the 20 newest, and grades the
        // finding by the 7-day count.
        var yol = Path.Combine(_ortam.ContentRootPath, "data", "api-cokmeleri.json");
        if (!System.IO.File.Exists(yol)) { b.Satir("Çökme defteri yok (izleme henüz başlamamış)."); return; }
        using var pdf = JsonDocument.Parse(System.IO.File.ReadAllText(yol, Encoding.UTF8));
        var root = pdf.RootElement;
        if (root.TryGetProperty("izlemeBaslangicUtc", out var bas)) b.Alan("izlemeBaslangic", bas.ToString(), "İzleme başlangıcı (UTC)");
        // A missing or non-array kayitlar property writes a single line and raises no finding.
        if (!root.TryGetProperty("kayitlar", out var kayitlar) || kayitlar.ValueKind != JsonValueKind.Array)
        { b.Satir("Kayıt yok."); return; }

        // Records are sorted newest first. Entries with a missing or unparsable zamanUtc get a
        // null time, and in descending order those sort after every dated entry.
        var satirlar = kayitlar.EnumerateArray()
            .Select(k => new { Zaman = k.TryGetProperty("zamanUtc", out var z) && z.TryGetDateTime(out var dt) ? (DateTime?)dt : null, Kayit = k })
            .OrderByDescending(x => x.Zaman).ToList();
        // Only dated records within 7 days of the current UTC time count; undated ones are left
        // out of the 7-day count but included in the total.
        var son7 = satirlar.Count(x => x.Zaman is { } z && (DateTime.UtcNow - z).TotalDays <= 7);
        b.Alan("toplam", satirlar.Count, "Toplam kayıt");
        b.Alan("son7Gun", son7, "Son 7 gün");
        var liste = new JsonArray();
        foreach (var x in satirlar.Take(20))
        {
            // Returns a string property as is, any other kind as its raw JSON text, and an empty
            // string when the property is missing.
            string Metin(string ad) => x.Kayit.TryGetProperty(ad, out var e) ? e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString() : "";
            liste.Add(new JsonObject
            {
                ["zamanUtc"] = Metin("zamanUtc"), ["tur"] = Metin("tur"), ["sebep"] = DestekMaskesi.MetinTekSatir(Metin("sebep"), 300),
                ["cikisKodu"] = Metin("cikisKodu"), ["modul"] = Metin("modul"), ["surum"] = Metin("surum"),
            });
            // The printed reason is read back from the object just added, so the line shows the
            // masked, 300-character version.
            b.Satir($"{Metin("zamanUtc")} {Metin("tur")} (çıkış {Metin("cikisKodu")}, modül {Metin("modul")}, sürüm {Metin("surum")}): {liste[^1]!["sebep"]}");
        }
        b.VeriyeYaz("kayitlar", liste);
        // Three or more crashes in 7 days is a problem; one or two is a warning; none gives no
        // finding.
        if (son7 >= 3) b.Bulgu(BulguSeviyesi.Sorun, $"API son 7 günde {son7} kez çöktü.", "Sebepler 'Çökme defteri' bölümünde; 'günlükler' parçasındaki hatalarla eşleştirin.");
        else if (son7 > 0) b.Bulgu(BulguSeviyesi.Uyari, $"API son 7 günde {son7} kez çöktü.", "Sebep 'Çökme defteri' bölümünde.");
    }

    // ---- ortak yardımcılar


    internal static string DosyaBasi(string yol, int azamiBayt)
    {
        // Opens the file with ReadWrite and Delete sharing, so a file another process is writing
        // or replacing can still be read. It reads up to azamiBayt bytes in one Read call and
        // decodes whatever that call returned as UTF-8; for example, a 100-byte file with
        // azamiBayt 2048 yields those 100 bytes.
        using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var uzunluk = (int)Math.Min(azamiBayt, Math.Min(akis.Length, int.MaxValue));
        var tampon = new byte[uzunluk];
        var okunan = akis.Read(tampon, 0, tampon.Length);
        return Encoding.UTF8.GetString(tampon, 0, okunan);
    }

    /// <summary>
    /// Reads only the tail of the file, with the same sharing as DosyaBasi, and returns at most the
    /// last n lines.
    /// </summary>
    internal static List<string> SonSatirlar(string yol, int n)
    {
        using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var uzunluk = akis.Length;
        // At most the last 1 MiB is read; for example, for a 3 MiB log, reading starts at offset 2
        // MiB, and for a 200 KB log it starts at 0.
        var baslangic = Math.Max(0, uzunluk - 1024 * 1024);
        akis.Seek(baslangic, SeekOrigin.Begin);
        var tampon = new byte[uzunluk - baslangic];
        var okunan = 0;
        // Read may return fewer bytes than asked, so the loop continues until the buffer is full
        // or a read returns nothing.
        while (okunan < tampon.Length)
        {
            var k = akis.Read(tampon, okunan, tampon.Length - okunan);
            if (k <= 0) break;
            okunan += k;
        }
        var metin = Encoding.UTF8.GetString(tampon, 0, okunan).Replace("\r\n", "\n");
        var satirlar = metin.Split('\n').ToList();
        // When reading began inside the file, the first line may be only the tail of a line, so it
        // is dropped. A trailing empty entry left by a final newline is dropped as well, and then
        // the last n lines are returned.
        if (baslangic > 0 && satirlar.Count > 0) satirlar.RemoveAt(0);
        if (satirlar.Count > 0 && satirlar[^1].Length == 0) satirlar.RemoveAt(satirlar.Count - 1);
        return satirlar.TakeLast(n).ToList();
    }

    // ---- SQL sunucusu: kurulum, sürüm, bellek

    private async Task SqlSunucuAsync(Bolum b, TaramaParcasi p, TaramaBaglami bag, CancellationToken ct)
    {
        // Reads the SQL Server's identity, edition, login, permissions and clock in one row, then
        // selected sys.configurations settings and, if permitted, memory state from the OS views.
        // From these it builds the SQL part of the summaries and raises findings.
        if (bag.TemelDize is null) { b.Olculemedi("bağlantı dizesi yok"); return; }
        await using var c = await TaramaSql.AcAsync(bag.TemelDize, null, ct, "CaltavexTarama");
        var s = await TaramaSql.SatirAsync(c, """
            SELECT @@SERVERNAME AS sunucu,
                   CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)) AS surum,
                   CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(64)) AS seviye,
                   CAST(SERVERPROPERTY('ProductUpdateLevel') AS nvarchar(64)) AS cu,
                   CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS surumTuru,
                   CAST(SERVERPROPERTY('EngineEdition') AS int) AS motor,
                   CAST(SERVERPROPERTY('Collation') AS nvarchar(128)) AS harmanlama,
                   CAST(SERVERPROPERTY('IsIntegratedSecurityOnly') AS int) AS yalnizWindows,
                   CAST(SERVERPROPERTY('InstanceName') AS nvarchar(128)) AS ornek,
                   SUSER_SNAME() AS giris, ORIGINAL_LOGIN() AS asilGiris, DB_NAME() AS veritabani, USER_NAME() AS kullanici,
                   IS_SRVROLEMEMBER('sysadmin') AS sysadmin,
                   HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') AS viewServerState,
                   HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW ANY DEFINITION') AS viewAnyDefinition,
                   IS_ROLEMEMBER('db_owner') AS dbOwner,
                   SYSUTCDATETIME() AS utc,
                   LEFT(REPLACE(REPLACE(@@VERSION, CHAR(13), ' '), CHAR(10), ' '), 200) AS surumMetni
            """, ct, 20);
        if (s is null) { b.Olculemedi("sorgu satır dönmedi"); return; }
        // Every column except utc becomes a field, with string values masked. utc is kept out
        // because it is only used for the clock comparison below.
        foreach (var (ad, deger) in s)
            if (ad != "utc") b.Alan(ad, deger is string metin ? DestekMaskesi.Metin(metin) : deger, null);

        var tur = TaramaSql.Metin(s["surumTuru"]);
        var surum = TaramaSql.Metin(s["surum"]);
        // The version and edition go into the part summary. MakineOzeti gets the SQL part
        // appended, or, if kunye did not set it, the same prefix is rebuilt first.
        p.Ozet["sql"] = (surum + " " + tur).Trim();
        MakineOzeti = (MakineOzeti ?? "IsYeriApi " + SurumKisa()) + $"; SQL Server {surum} {TaramaSql.Metin(s["seviye"])} {tur}";
        // The SQL time is tagged as UTC explicitly before subtracting. The value is application
        // minus SQL in seconds, and more than 60 either way is a warning.
        if (TaramaSql.Tarih(s["utc"]) is { } utc)
        {
            var fark = (DateTime.UtcNow - DateTime.SpecifyKind(utc, DateTimeKind.Utc)).TotalSeconds;
            b.Alan("uygulamaSqlSaatFarkiSn", Math.Round(fark, 1), "Uygulama – SQL saat farkı (sn)");
            if (Math.Abs(fark) > 60)
                b.Bulgu(BulguSeviyesi.Uyari, $"SQL Server ile uygulama sunucusunun saati {Math.Round(fark)} sn farklı.",
                    "İki makinenin saat eşitlemesini düzeltin (tarih kıyasları kayar).");
        }
        // Edition notes: Express gets its limits as info, and Developer or Evaluation get a
        // licensing note. An RTM level with an empty CU value gets an info about missing updates.
        if (tur.Contains("Express", StringComparison.OrdinalIgnoreCase))
            b.Bulgu(BulguSeviyesi.Bilgi, "SQL Server Express: veritabanı başına 10 GB veri sınırı, 1 soket / 4 çekirdek, ~1,4 GB tampon.",
                "Boyutlar 'Veritabanları' bölümünde; 8 GB'ı geçen varsa lisanslı sürüme geçiş planlanmalı.");
        if (tur.Contains("Developer", StringComparison.OrdinalIgnoreCase) || tur.Contains("Evaluation", StringComparison.OrdinalIgnoreCase))
            b.Bulgu(BulguSeviyesi.Bilgi, "SQL Server " + tur + " üretimde lisanslı değil.", "Müşteri/bayi ile lisans durumunu konuşun.");
        if (string.Equals(TaramaSql.Metin(s["seviye"]), "RTM", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(TaramaSql.Metin(s["cu"])))
            b.Bulgu(BulguSeviyesi.Bilgi, "SQL Server " + surum + " güncellemesiz (RTM, CU yok).", "Bilinen hataların çoğu toplu güncellemelerle kapanır.");

        // Reads the in-use values of the listed server settings. TaramaSql.Tablo writes them as a
        // table and as data under "ayarlar".
        var ayarlar = await TaramaSql.SatirlarAsync(c, """
            SELECT name AS ad, CAST(value_in_use AS bigint) AS deger FROM sys.configurations
             WHERE name IN ('max server memory (MB)', 'min server memory (MB)', 'max degree of parallelism',
                            'cost threshold for parallelism', 'optimize for ad hoc workloads', 'user connections',
                            'remote admin connections', 'clr enabled', 'xp_cmdshell') ORDER BY name
            """, ct, 20);
        TaramaSql.Tablo(b, "ayarlar", ayarlar, null, 60, 200);
        var bellek = ayarlar.FirstOrDefault(r => TaramaSql.Metin(r["ad"]) == "max server memory (MB)");
        // A max server memory value at or above int.MaxValue is treated as no limit and raises a
        // warning; a missing row gives no finding.
        if (bellek != null && TaramaSql.Sayi(bellek["deger"]) >= int.MaxValue)
            b.Bulgu(BulguSeviyesi.Uyari, "SQL 'max server memory' sınırsız: SQL Server makinenin belleğini tüketebilir.",
                "Özellikle uzak masaüstü sunucusunda toplam belleğin ~%60–70'ine sınırlayın.");

        // The OS views need VIEW SERVER STATE. Only a permission error is caught and turned into a
        // line; any other failure leaves this section.
        try
        {
            var sistem = await TaramaSql.SatirAsync(c, """
                SELECT i.cpu_count, i.physical_memory_kb / 1024 AS fizikselMb, i.committed_kb / 1024 AS sqlKullanilanMb,
                       i.committed_target_kb / 1024 AS sqlHedefMb, i.sqlserver_start_time,
                       m.available_physical_memory_kb / 1024 AS bosMb, m.system_memory_state_desc
                  FROM sys.dm_os_sys_info i CROSS JOIN sys.dm_os_sys_memory m
                """, ct, 20);
            if (sistem != null)
                foreach (var (ad, deger) in sistem) b.Alan(ad, deger, null);
            if (sistem != null && TaramaSql.Metin(sistem["system_memory_state_desc"]).Contains("low", StringComparison.OrdinalIgnoreCase))
                b.Bulgu(BulguSeviyesi.Uyari, "SQL Server makinede bellek sıkışıklığı görüyor (system_memory_state: low).",
                    "Bellek/başka süreçler; 'Windows' bölümüne bakın.");
        }
        catch (Exception ex) when (TaramaSql.YetkiHatasi(ex))
        {
            b.Satir("Sistem/bellek ölçülemedi: uygulama girişinde VIEW SERVER STATE yok.");
        }
    }

    // ---- veritabanları: dosyalar, disk, yedek

    private async Task VeritabanlariAsync(Bolum b, TaramaBaglami bag, CancellationToken ct)
    {
        // Lists the state and options of the configured databases and of those whose names start
        // with a firm's MikroDb name plus "_". It then reads file sizes per database, the disk
        // volumes holding SQL files and backup history from msdb, and raises findings on each.
        if (bag.TemelDize is null) { b.Olculemedi("bağlantı dizesi yok"); return; }
        await using var c = await TaramaSql.AcAsync(bag.TemelDize, null, ct, "CaltavexTarama");
        // The starting database is remembered because the file loop below switches c to other
        // databases.
        var ilk = c.Database;
        var ilgili = bag.IlgiliVeritabanlari();
        // An empty name list ends the section as unmeasured; this also keeps the IN list below
        // from ever being empty.
        if (ilgili.Count == 0) { b.Olculemedi("yapılandırmada veritabanı adı yok"); return; }

        var mikrolar = bag.Firmalar.Select(bag.MikroDb).Where(m => !string.IsNullOrWhiteSpace(m))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Every name becomes a parameter (@d0, @d1 …) and every distinct MikroDb a LIKE parameter
        // (@m0 …), so no database name is spliced into the SQL text.
        var inListe = string.Join(",", ilgili.Select((_, i) => "@d" + i));
        var benzer = string.Join(" OR ", mikrolar.Select((_, i) => $"d.name LIKE @m{i}"));
        // The LIKE pattern escapes [, _ and % with brackets and then appends "[_]%". For example,
        // MikroDb ABC_X gives ABC[_]X[_]%, which matches ABC_X_01 but not ABCZX_01 and not ABC_X
        // itself.
        var parametreler = ilgili.Select((a, i) => ("@d" + i, (object)a))
            .Concat(mikrolar.Select((m, i) => ("@m" + i, (object)(m.Replace("[", "[[]").Replace("_", "[_]").Replace("%", "[%]") + "[_]%"))))
            .ToArray();
        var dbler = await TaramaSql.SatirlarAsync(c, $"""
            SELECT d.name AS ad, d.state_desc AS durum, d.user_access_desc AS erisim, d.is_read_only AS saltOkunur,
                   d.recovery_model_desc AS kurtarma, d.log_reuse_wait_desc AS gunlukBekleme, d.compatibility_level AS uyumluluk,
                   d.collation_name AS harmanlama, d.is_read_committed_snapshot_on AS rcsi,
                   d.snapshot_isolation_state_desc AS snapshot, d.is_auto_close_on AS autoClose, d.is_auto_shrink_on AS autoShrink,
                   d.page_verify_option_desc AS sayfaDogrulama, d.create_date AS olusturma, HAS_DBACCESS(d.name) AS erisimVar
              FROM sys.databases d
             WHERE d.name IN ({inListe}){(benzer.Length > 0 ? " OR " + benzer : "")}
             ORDER BY d.name
            """, ct, 20, parametreler);
        TaramaSql.Tablo(b, "veritabanlari", dbler,
            new[] { "ad", "durum", "erisim", "kurtarma", "gunlukBekleme", "uyumluluk", "harmanlama", "rcsi", "autoClose", "autoShrink", "erisimVar" }, 60, 200);
        // A configured name with no matching row, compared without regard to case, is a problem:
        // it does not exist or this login cannot see it.
        foreach (var eksik in ilgili.Where(a => !dbler.Any(d => string.Equals(TaramaSql.Metin(d["ad"]), a, StringComparison.OrdinalIgnoreCase))))
            b.Bulgu(BulguSeviyesi.Sorun, "Yapılandırmadaki veritabanı sunucuda görünmüyor: " + eksik,
                "Veritabanı adı yanlış, silinmiş ya da uygulama girişi onu göremiyor.");
        // Per database: any state other than ONLINE and any access other than MULTI_USER is a
        // problem. AUTO_CLOSE or AUTO_SHRINK gives a warning with the ALTER statement; these
        // checks need the value to arrive as a boolean true.
        foreach (var d in dbler)
        {
            var ad = TaramaSql.Metin(d["ad"]);
            if (TaramaSql.Metin(d["durum"]) != "ONLINE")
                b.Bulgu(BulguSeviyesi.Sorun, ad + " veritabanı " + TaramaSql.Metin(d["durum"]) + ".",
                    "SQL Server hata günlüğüne bakın (SSMS → Management → SQL Server Logs).");
            if (TaramaSql.Metin(d["erisim"]) != "MULTI_USER")
                b.Bulgu(BulguSeviyesi.Sorun, ad + " veritabanı " + TaramaSql.Metin(d["erisim"]) + " kipinde.", "ALTER DATABASE ... SET MULTI_USER.");
            if (d["autoClose"] is true)
                b.Bulgu(BulguSeviyesi.Uyari, ad + ": AUTO_CLOSE açık (her bağlantıda veritabanı yeniden açılır, yavaşlatır).",
                    "ALTER DATABASE " + TaramaSql.Koseli(ad) + " SET AUTO_CLOSE OFF;");
            if (d["autoShrink"] is true)
                b.Bulgu(BulguSeviyesi.Uyari, ad + ": AUTO_SHRINK açık (parçalanma ve yük).",
                    "ALTER DATABASE " + TaramaSql.Koseli(ad) + " SET AUTO_SHRINK OFF;");
        }

        var dosyalar = new List<Dictionary<string, object?>>();
        try
        {
            // Files are read only for databases that are ONLINE and where HAS_DBACCESS is 1. Each
            // database is selected on the same connection with KullanAsync, and a failure there
            // becomes one line without stopping the others.
            foreach (var d in dbler.Where(d => TaramaSql.Sayi(d["erisimVar"]) == 1 && TaramaSql.Metin(d["durum"]) == "ONLINE"))
            {
                var ad = TaramaSql.Metin(d["ad"]);
                try
                {
                    await TaramaSql.KullanAsync(c, ad, ct);
                    foreach (var x in await TaramaSql.SatirlarAsync(c, """
                        SELECT DB_NAME() AS veritabani, type_desc AS tur, name AS dosya, physical_name AS yol,
                               CAST(size / 128.0 AS decimal(18,1)) AS boyutMb,
                               CAST(FILEPROPERTY(name, 'SpaceUsed') / 128.0 AS decimal(18,1)) AS kullanilanMb,
                               CASE max_size WHEN -1 THEN NULL WHEN 0 THEN 0 ELSE CAST(max_size / 128.0 AS decimal(18,1)) END AS azamiMb,
                               CASE WHEN is_percent_growth = 1 THEN CAST(growth AS varchar(10)) + '%'
                                    ELSE CAST(CAST(growth / 128.0 AS decimal(18,1)) AS varchar(20)) + ' MB' END AS buyume
                          FROM sys.database_files
                        """, ct, 20))
                        dosyalar.Add(x);
                }
                catch (Exception ex)
                {
                    b.Satir(ad + ": dosyalar okunamadı — " + TaramaSql.HataMetni(ex));
                }
            }
        }
        finally
        {
            // The starting database is restored with CancellationToken.None so that, even after
            // cancellation, c is left in its original database for the queries below. A failed
            // restore is ignored.
            if (!string.IsNullOrEmpty(ilk))
            {
                try { await TaramaSql.KullanAsync(c, ilk, CancellationToken.None); }
                catch (Exception) { }
            }
        }
        b.Satir("");
        TaramaSql.Tablo(b, "dosyalar", dosyalar,
            new[] { "veritabani", "tur", "dosya", "boyutMb", "kullanilanMb", "azamiMb", "buyume", "yol" }, 120, 200);

        // An EngineEdition of 4 is treated as Express. If this lookup fails, express stays false
        // and the Express size checks are skipped.
        var express = false;
        try
        {
            var motor = await TaramaSql.SatirAsync(c, "SELECT CAST(SERVERPROPERTY('EngineEdition') AS int) AS m", ct, 20);
            express = TaramaSql.Sayi(motor?["m"]) == 4;
        }
        catch (Exception) { }
        foreach (var f in dosyalar)
        {
            var db = TaramaSql.Metin(f["veritabani"]);
            var boyutMb = TaramaSql.Ondalik(f["boyutMb"]);
            var tur = TaramaSql.Metin(f["tur"]);
            // The recovery model and log-reuse wait of the file's database come from dbler and are
            // used in the log-size finding text.
            var kurtarma = TaramaSql.Metin(dbler.FirstOrDefault(d => TaramaSql.Metin(d["ad"]) == db)?["kurtarma"]);
            var bekleme = TaramaSql.Metin(dbler.FirstOrDefault(d => TaramaSql.Metin(d["ad"]) == db)?["gunlukBekleme"]);
            // A log file over 10240 MB is a warning and over 51200 MB a problem; for example,
            // 20480 MB prints as 20 GB with a warning. The advice names log backups only for FULL
            // recovery waiting on LOG_BACKUP.
            if (tur == "LOG" && boyutMb > 10240)
                b.Bulgu(boyutMb > 51200 ? BulguSeviyesi.Sorun : BulguSeviyesi.Uyari,
                    $"{db} günlük dosyası {boyutMb / 1024:0.#} GB (kurtarma {kurtarma}, bekleme {bekleme}).",
                    kurtarma == "FULL" && bekleme == "LOG_BACKUP"
                        ? "Günlük yedeği alınmıyor: ya düzenli LOG yedeği planlayın ya da kurtarma modelini SIMPLE yapıp dosyayı küçültün."
                        : "Günlük neden büyüdü: gunlukBekleme sütunu; açık işlem varsa 'Açık işlemler' bölümü.");
            // On Express, a data file over 8192 MB is a warning and over 9728 MB a problem.
            if (express && tur == "ROWS" && boyutMb > 8192)
                b.Bulgu(boyutMb > 9728 ? BulguSeviyesi.Sorun : BulguSeviyesi.Uyari,
                    $"{db} veri dosyası {boyutMb / 1024:0.#} GB — SQL Express'in 10 GB sınırına yakın.",
                    "Sınır dolunca yazma durur: arşivleme ya da lisanslı SQL sürümü.");
            // An unlimited file has a null azamiMb, so the decimal pattern fails and the file is
            // skipped, and 0 is skipped by the > 0 test. For example, a maximum of 10240 MB with
            // 9900 MB used leaves 340 MB, under 512, so there is a warning.
            if (f["azamiMb"] is decimal azami && azami > 0 && (double)azami - TaramaSql.Ondalik(f["kullanilanMb"]) < 512)
                b.Bulgu(BulguSeviyesi.Uyari, $"{db} {TaramaSql.Metin(f["dosya"])} dosyası azami boyutuna yakın ({azami} MB).",
                    "Dosyanın MAXSIZE sınırını yükseltin.");
        }

        try
        {
            // Volumes that hold any SQL Server file, listed once each, with the same thresholds as
            // the Windows disk check: below 5% or under 2 GB is a problem, below 10% or under 5 GB
            // a warning.
            var diskler = await TaramaSql.SatirlarAsync(c, """
                SELECT DISTINCT vs.volume_mount_point AS birim, CAST(vs.total_bytes / 1073741824.0 AS decimal(18,1)) AS toplamGb,
                       CAST(vs.available_bytes / 1073741824.0 AS decimal(18,1)) AS bosGb
                  FROM sys.master_files mf CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) vs
                """, ct, 20);
            b.Satir("");
            TaramaSql.Tablo(b, "sqlDiskleri", diskler, null, 60, 200);
            foreach (var disk in diskler)
            {
                var toplamGb = TaramaSql.Ondalik(disk["toplamGb"]);
                var bosGb = TaramaSql.Ondalik(disk["bosGb"]);
                if (toplamGb > 0 && (bosGb / toplamGb < 0.05 || bosGb < 2))
                    b.Bulgu(BulguSeviyesi.Sorun, $"SQL dosyalarının diski {TaramaSql.Metin(disk["birim"])} dolmak üzere ({bosGb:0.#} GB boş / {toplamGb:0.#} GB).",
                        "Yer açın; dolarsa veritabanı yazamaz.");
                else if (toplamGb > 0 && (bosGb / toplamGb < 0.1 || bosGb < 5))
                    b.Bulgu(BulguSeviyesi.Uyari, $"SQL dosyalarının diski {TaramaSql.Metin(disk["birim"])} az ({bosGb:0.#} GB boş / {toplamGb:0.#} GB).",
                        "Günlük dosyaları ve eski yedekleri kontrol edin.");
            }
        }
        catch (Exception ex) when (TaramaSql.YetkiHatasi(ex))
        {
            b.Satir("SQL diskleri ölçülemedi: VIEW SERVER STATE yok (Windows bölümündeki disk listesine bakın).");
        }

        try
        {
            // For each configured database that has backup rows, finds the latest full,
            // differential and log backup finish times; databases with no backups have no row at
            // all.
            var yedekler = await TaramaSql.SatirlarAsync(c, $"""
                SELECT database_name AS veritabani,
                       MAX(CASE WHEN type = 'D' THEN backup_finish_date END) AS sonTam,
                       MAX(CASE WHEN type = 'I' THEN backup_finish_date END) AS sonFark,
                       MAX(CASE WHEN type = 'L' THEN backup_finish_date END) AS sonGunluk
                  FROM msdb.dbo.backupset
                 WHERE database_name IN ({inListe})
                 GROUP BY database_name
                """, ct, 20, ilgili.Select((a, i) => ("@d" + i, (object)a)).ToArray());
            b.Satir("");
            TaramaSql.Tablo(b, "yedekler", yedekler, null, 60, 200);
            // Only configured names that exist on the server are checked. No full backup row is a
            // warning, and so is a last full backup more than 7 days old, shown with its age in
            // whole days.
            foreach (var ad in ilgili.Where(a => dbler.Any(d => TaramaSql.Metin(d["ad"]) == a)))
            {
                var sonTam = TaramaSql.Tarih(yedekler.FirstOrDefault(r => string.Equals(TaramaSql.Metin(r["veritabani"]), ad, StringComparison.OrdinalIgnoreCase))?["sonTam"]);
                if (sonTam is null)
                    b.Bulgu(BulguSeviyesi.Uyari, ad + ": bu SQL Server'da hiç tam yedek kaydı yok.",
                        "Yedekleme başka araçla alınıyorsa sorun değil; yoksa günlük tam yedek planlayın.");
                else if ((DateTime.Now - sonTam.Value).TotalDays > 7)
                    b.Bulgu(BulguSeviyesi.Uyari, $"{ad}: son tam yedek {sonTam:dd.MM.yyyy} ({(int)(DateTime.Now - sonTam.Value).TotalDays} gün önce).",
                        "Yedekleme planını kontrol edin.");
            }
        }
        catch (Exception ex)
        {
            b.Satir("Yedek geçmişi okunamadı (msdb): " + TaramaSql.HataMetni(ex));
        }
    }

    // ---- açık işlemler ve kilitler

    private async Task IslemlerAsync(Bolum b, TaramaBaglami bag, CancellationToken ct)
    {
        // Needs VIEW SERVER STATE. It lists transactions open for more than 60 seconds, blocked
        // requests, head blockers, the session count per program and the top wait types, and
        // raises findings for long transactions, blocking and a high session count.
        if (bag.TemelDize is null) { b.Olculemedi("bağlantı dizesi yok"); return; }
        await using var c = await TaramaSql.AcAsync(bag.TemelDize, null, ct, "CaltavexTarama");
        var yetki = await TaramaSql.SatirAsync(c, "SELECT HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') AS v, SUSER_SNAME() AS g", ct, 20);
        // Without the permission, the section writes an info finding that includes a GRANT
        // suggestion naming the login, and returns before any DMV query.
        if (TaramaSql.Sayi(yetki?["v"]) != 1)
        {
            b.Olculemedi("uygulama girişinde VIEW SERVER STATE yok — başka oturumların işlemleri ve kilitleri görünmez");
            b.Bulgu(BulguSeviyesi.Bilgi, "Açık işlem / kilit ölçümü yapılamadı (VIEW SERVER STATE yok).",
                "İstenirse DBA: GRANT VIEW SERVER STATE TO " + TaramaSql.Koseli(TaramaSql.Metin(yetki?["g"])) + "; (salt okuma, kilit teşhisi için)");
            return;
        }

        // The 30 oldest transactions older than 60 seconds, leaving out this scan's own session.
        // The database join skips ids up to 4 so system databases do not add rows; the duration is
        // in seconds.
        var acikIslemler = await TaramaSql.SatirlarAsync(c, """
            SELECT TOP 30 s.session_id AS oturum, s.login_name AS giris, s.host_name AS makine, s.program_name AS program,
                   DB_NAME(COALESCE(dt.database_id, s.database_id)) AS veritabani,
                   at.transaction_begin_time AS baslangic,
                   DATEDIFF(SECOND, at.transaction_begin_time, SYSDATETIME()) AS sureSn,
                   s.status AS durum, r.command AS komut, r.wait_type AS bekleme, r.blocking_session_id AS bloklayan,
                   s.open_transaction_count AS acikIslem,
                   CAST(dt.database_transaction_log_bytes_used / 1048576.0 AS decimal(18,1)) AS gunlukMb
              FROM sys.dm_tran_active_transactions at
              JOIN sys.dm_tran_session_transactions st ON st.transaction_id = at.transaction_id
              JOIN sys.dm_exec_sessions s ON s.session_id = st.session_id
              LEFT JOIN sys.dm_tran_database_transactions dt ON dt.transaction_id = at.transaction_id AND dt.database_id > 4
              LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id
             WHERE at.transaction_begin_time < DATEADD(SECOND, -60, SYSDATETIME()) AND s.session_id <> @@SPID
             ORDER BY at.transaction_begin_time
            """, ct, 20);
        b.Satir("60 sn'den uzun açık işlemler:");
        TaramaSql.Tablo(b, "acikIslemler", acikIslemler, null, 60, 200);
        // Transactions over 300 s are problems. There is at most one finding per session and at
        // most five in all. The minutes shown use integer division, so 1250 s shows as 20.
        foreach (var r in acikIslemler.Where(r => TaramaSql.Sayi(r["sureSn"]) > 300).DistinctBy(r => TaramaSql.Sayi(r["oturum"])).Take(5))
            b.Bulgu(BulguSeviyesi.Sorun,
                $"Oturum {r["oturum"]} ({TaramaSql.Metin(r["program"])}, {TaramaSql.Metin(r["makine"])}) {TaramaSql.Sayi(r["sureSn"]) / 60} dakikadır açık işlem tutuyor ({TaramaSql.Metin(r["veritabani"])}).",
                "Kilit başıysa uygulama ve Mikro bekler. Programı kapattırın; olmazsa DBA 'KILL <oturum>' (işlem geri alınır).");

        var bloklananlar = await TaramaSql.SatirlarAsync(c, """
            SELECT TOP 50 r.session_id AS oturum, r.blocking_session_id AS bloklayan, r.wait_type AS bekleme,
                   r.wait_time / 1000 AS bekleSn, r.wait_resource AS kaynak, DB_NAME(r.database_id) AS veritabani,
                   r.command AS komut, s.login_name AS giris, s.host_name AS makine, s.program_name AS program
              FROM sys.dm_exec_requests r JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id
             WHERE r.blocking_session_id <> 0
             ORDER BY r.wait_time DESC
            """, ct, 20);
        b.Satir("");
        b.Satir("Bloklanan istekler:");
        TaramaSql.Tablo(b, "bloklananlar", bloklananlar, null, 60, 200);
        // The severity is a problem when any blocked request has waited more than 30 s, and a
        // warning otherwise; the text gives the count and the longest wait.
        if (bloklananlar.Count > 0)
            b.Bulgu(bloklananlar.Any(r => TaramaSql.Sayi(r["bekleSn"]) > 30) ? BulguSeviyesi.Sorun : BulguSeviyesi.Uyari,
                $"{bloklananlar.Count} istek kilit bekliyor (en uzun {bloklananlar.Max(r => TaramaSql.Sayi(r["bekleSn"]))} sn).",
                "Kilit başı oturum aşağıdaki listede; onu tutan programı bulun.");

        // A head blocker is a session that blocks some request but is not itself blocked. The
        // table is written only when at least one exists.
        var kilitBaslari = await TaramaSql.SatirlarAsync(c, """
            SELECT TOP 10 s.session_id AS oturum, s.login_name AS giris, s.host_name AS makine, s.program_name AS program,
                   s.status AS durum, s.open_transaction_count AS acikIslem, s.last_request_end_time AS sonIstekBitis,
                   LEFT(REPLACE(REPLACE(t.text, CHAR(13), ' '), CHAR(10), ' '), 400) AS sonSql
              FROM sys.dm_exec_sessions s
              LEFT JOIN sys.dm_exec_connections cn ON cn.session_id = s.session_id
              OUTER APPLY sys.dm_exec_sql_text(cn.most_recent_sql_handle) t
             WHERE s.session_id IN (SELECT blocking_session_id FROM sys.dm_exec_requests WHERE blocking_session_id <> 0)
               AND s.session_id NOT IN (SELECT session_id FROM sys.dm_exec_requests WHERE blocking_session_id <> 0)
            """, ct, 20);
        if (kilitBaslari.Count > 0)
        {
            b.Satir("");
            b.Satir("Kilit başı oturumlar:");
            TaramaSql.Tablo(b, "kilitBaslari", kilitBaslari, null, 120, 200);
        }

        // Sessions of user processes grouped by program and login, with an empty program name
        // shown as "(adsız)".
        var oturumlar = await TaramaSql.SatirlarAsync(c, """
            SELECT TOP 20 COALESCE(NULLIF(program_name, ''), '(adsız)') AS program, login_name AS giris,
                   COUNT(*) AS oturum, SUM(CASE WHEN status = 'running' THEN 1 ELSE 0 END) AS calisan,
                   SUM(open_transaction_count) AS acikIslem
              FROM sys.dm_exec_sessions WHERE is_user_process = 1
             GROUP BY program_name, login_name ORDER BY COUNT(*) DESC
            """, ct, 20);
        b.Satir("");
        b.Satir("Oturum dağılımı:");
        TaramaSql.Tablo(b, "oturumlar", oturumlar, null, 60, 200);
        // Only rows for the SqlClient default program name or "IsYeriApi" are checked, and more
        // than 90 sessions in such a row gives a warning.
        foreach (var r in oturumlar.Where(r => TaramaSql.Metin(r["program"]).StartsWith("Core Microsoft SqlClient", StringComparison.Ordinal)
                                                || TaramaSql.Metin(r["program"]) == "IsYeriApi"))
        {
            if (TaramaSql.Sayi(r["oturum"]) > 90)
                b.Bulgu(BulguSeviyesi.Uyari, $"Uygulamanın {TaramaSql.Sayi(r["oturum"])} açık SQL oturumu var (havuz sınırı 100).",
                    "Bağlantı sızıntısı ya da kilitte bekleyen istekler; 'Bloklanan istekler'e bakın.");
        }

        // The top 12 wait types since SQL Server started, leaving out the listed idle and
        // background waits. The percentage is of the total for the remaining types, with NULLIF
        // preventing a division by zero.
        var beklemeler = await TaramaSql.SatirlarAsync(c, """
            SELECT TOP 12 wait_type AS tur, waiting_tasks_count AS adet, wait_time_ms / 1000 AS toplamSn,
                   CAST(100.0 * wait_time_ms / NULLIF(SUM(wait_time_ms) OVER (), 0) AS decimal(5,1)) AS yuzde
              FROM sys.dm_os_wait_stats
             WHERE wait_type NOT IN ('SLEEP_TASK','BROKER_TASK_STOP','BROKER_TO_FLUSH','SQLTRACE_BUFFER_FLUSH','CLR_AUTO_EVENT',
                   'CLR_MANUAL_EVENT','LAZYWRITER_SLEEP','SLEEP_SYSTEMTASK','SLEEP_BPOOL_FLUSH','BROKER_EVENTHANDLER',
                   'XE_DISPATCHER_WAIT','FT_IFTSHC_MUTEX','CHECKPOINT_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH','XE_TIMER_EVENT',
                   'BROKER_RECEIVE_WAITFOR','LOGMGR_QUEUE','ONDEMAND_TASK_QUEUE','DIRTY_PAGE_POLL','HADR_FILESTREAM_IOMGR_IOCOMPLETION',
                   'SP_SERVER_DIAGNOSTICS_SLEEP','QDS_PERSIST_TASK_MAIN_LOOP_SLEEP','QDS_CLEANUP_STALE_QUERIES_TASK_MAIN_LOOP_SLEEP',
                   'WAITFOR','SQLTRACE_INCREMENTAL_FLUSH_SLEEP','XE_DISPATCHER_JOIN','SOS_WORK_DISPATCHER','PREEMPTIVE_XE_DISPATCHER',
                   'PWAIT_EXTENSIBILITY_CLEANUP_TASK','PREEMPTIVE_OS_FLUSHFILEBUFFERS','CXCONSUMER','PARALLEL_REDO_WORKER_WAIT_WORK')
               AND wait_time_ms > 0
             ORDER BY wait_time_ms DESC
            """, ct, 20);
        b.Satir("");
        b.Satir("Bekleme türleri (SQL açılışından beri):");
        TaramaSql.Tablo(b, "beklemeler", beklemeler, null, 60, 200);
    }

    // ---- uygulama veritabanı: tablolar, synonym, lisans, kuyruklar

    private async Task UygulamaAsync(Bolum b, TaramaBaglami bag, CancellationToken ct)
    {
        // Visits the shared database and every firm's application database, skipping blank names
        // and duplicates without regard to case. Each one gets its own connection and
        // UygulamaDbAsync, and all results are nested under one "veritabanlari" object keyed by
        // database name.
        if (bag.TemelDize is null) { b.Olculemedi("bağlantı dizesi yok"); return; }
        var dbler = new List<string>();
        void Ekle(string a)
        {
            if (!string.IsNullOrWhiteSpace(a) && !dbler.Contains(a, StringComparer.OrdinalIgnoreCase)) dbler.Add(a);
        }
        Ekle(bag.Ortak);
        foreach (var f in bag.Firmalar) Ekle(bag.UygulamaDb(f));

        var hepsi = new JsonObject();
        foreach (var db in dbler)
        {
            var d = new JsonObject();
            hepsi[db] = d;
            b.Satir("");
            b.Satir("-- " + db + " --");
            // A database that cannot be opened is both a line and a problem finding; the loop
            // moves on to the next database.
            SqlConnection c;
            try
            {
                c = await TaramaSql.AcAsync(bag.TemelDize, db, ct, "CaltavexTarama");
            }
            catch (Exception ex)
            {
                b.Satir("Bağlanılamadı: " + TaramaSql.HataMetni(ex));
                b.Bulgu(BulguSeviyesi.Sorun, db + " uygulama veritabanına bağlanılamadı: " + TaramaSql.HataMetni(ex),
                    "Uygulama girişinin bu veritabanında kullanıcısı ve yetkisi.");
                continue;
            }
            // The connection is disposed as soon as that database's checks finish, before the next
            // one is opened.
            await using (c)
                await UygulamaDbAsync(b, c, db, d, ct);
        }
        b.VeriyeYaz("veritabanlari", hepsi);
    }

    private static async Task<bool> TabloVarAsync(SqlConnection c, string tablo, CancellationToken ct)
    {
        // Checks for dbo.<tablo> with OBJECT_ID; a missing row counts as absent. The optional
        // checks below run only when their table exists.
        var satir = await TaramaSql.SatirAsync(c, "SELECT CASE WHEN OBJECT_ID(@t) IS NULL THEN 0 ELSE 1 END AS v", ct, 10,
            new (string, object)[] { ("@t", "dbo." + tablo) });
        return TaramaSql.Sayi(satir?["v"]) == 1;
    }

    private static async Task AltAsync(Bolum b, string ad, Func<Task> islem)
    {
        // Runs one sub-check so that its failure becomes a "name: ölçülemedi" line instead of
        // ending the other sub-checks; cancellation is rethrown.
        try
        {
            await islem();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            b.Satir(ad + ": ölçülemedi — " + TaramaSql.HataMetni(ex));
        }
    }

    private async Task UygulamaDbAsync(Bolum b, SqlConnection c, string db, JsonObject d, CancellationToken ct)
    {
        // Runs the sub-checks for one application database in order. Each table TaramaSql.Tablo
        // writes into b.Veri under a db-prefixed key is copied into d and then removed from
        // b.Veri, so the per-database results appear only inside the nested object.
        await AltAsync(b, "tablolar", async () =>
        {
            // Row counts come from the heap or clustered index partitions (index_id 0 or 1). The
            // size is total_pages × 8 KB converted to MB. Only tables whose names start with
            // "APP_" are included, with the underscore escaped in LIKE.
            var tablolar = await TaramaSql.SatirlarAsync(c, """
                SELECT t.name AS tablo, SUM(p.rows) AS satir,
                       CAST(SUM(a.total_pages) * 8 / 1024.0 AS decimal(18,1)) AS mb
                  FROM sys.tables t
                  JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
                  JOIN sys.allocation_units a ON a.container_id = p.partition_id
                 WHERE t.name LIKE 'APP[_]%'
                 GROUP BY t.name ORDER BY SUM(a.total_pages) DESC
                """, ct, 30);
            b.Satir($"APP_ tabloları: {tablolar.Count}");
            TaramaSql.Tablo(b, db + ".tablolar", tablolar, null, 60, 200);
            d["tablolar"] = b.Veri[db + ".tablolar"]?.DeepClone();
            b.Veri.Remove(db + ".tablolar");
        });

        await AltAsync(b, "synonym", async () =>
        {
            // A synonym whose base object name no longer resolves with OBJECT_ID counts as broken.
            var sayim = await TaramaSql.SatirAsync(c, """
                SELECT COUNT(*) AS toplam, SUM(CASE WHEN OBJECT_ID(base_object_name) IS NULL THEN 1 ELSE 0 END) AS kirik
                  FROM sys.synonyms
                """, ct, 60);
            var toplam = TaramaSql.Sayi(sayim?["toplam"]);
            var kirik = TaramaSql.Sayi(sayim?["kirik"]);
            b.Satir($"Synonym: {toplam} (kırık {kirik})");
            d["synonym"] = toplam;
            d["kirikSynonym"] = kirik;
            // Up to 20 broken synonyms are listed by name. More than 20 broken ones is a problem,
            // and 1 to 20 is a warning.
            if (kirik > 0)
            {
                var ornekler = await TaramaSql.SatirlarAsync(c, """
                    SELECT TOP 20 name AS ad, base_object_name AS hedef FROM sys.synonyms
                     WHERE OBJECT_ID(base_object_name) IS NULL ORDER BY name
                    """, ct, 60);
                TaramaSql.Tablo(b, db + ".kirikSynonym", ornekler, null, 100, 200);
                d["kirikOrnek"] = b.Veri[db + ".kirikSynonym"]?.DeepClone();
                b.Veri.Remove(db + ".kirikSynonym");
                b.Bulgu(kirik > 20 ? BulguSeviyesi.Sorun : BulguSeviyesi.Uyari, $"{db}: {kirik} synonym hedefini bulamıyor.",
                    "Mikro veritabanı adı değişmiş/taşınmış olabilir. Bakım turu synonym'leri yeniden kurar (API yeniden başlatılınca 30 sn sonra).");
            }
        });

        if (await TabloVarAsync(c, "APP_LISANS", ct))
        {
            await AltAsync(b, "lisans", async () =>
            {
                var satir = await TaramaSql.SatirAsync(c, """
                    SELECT lisans_kademe AS kademe, bitis, kalan_gun AS kalanGun, son_basarili_t AS sonBasarili,
                           son_deneme_t AS sonDeneme, son_hata AS sonHata, sunucu_uygula AS uygula, yayin_surumu AS yayinSurumu
                      FROM dbo.APP_LISANS
                    """, ct, 20);
                // With no row in APP_LISANS, a line is written and the other license checks are
                // skipped.
                if (satir is null) { b.Satir("APP_LISANS: satır yok"); return; }
                var lisans = new JsonObject();
                // String values are masked and cut to 300 characters on one line; other values go
                // through TaramaSql.Metin.
                foreach (var (ad, deger) in satir)
                    lisans[ad] = deger is string metin ? DestekMaskesi.MetinTekSatir(metin, 300) : TaramaSql.Metin(deger);
                d["lisans"] = lisans;
                b.Satir("Lisans: " + string.Join(" · ", satir.Select(kv =>
                    kv.Key + "=" + (kv.Value is string metin ? DestekMaskesi.MetinTekSatir(metin, 120) : TaramaSql.Metin(kv.Value)))));
                var sonBasarili = TaramaSql.Tarih(satir["sonBasarili"]);
                // A stored error raises a warning only when there has never been a success or the
                // last success is more than 26 hours old, so an error followed by a recent success
                // stays quiet.
                if (satir["sonHata"] is string hata && !string.IsNullOrWhiteSpace(hata)
                    && (sonBasarili is null || (DateTime.UtcNow - sonBasarili.Value).TotalHours > 26))
                    b.Bulgu(BulguSeviyesi.Uyari, "Lisans doğrulaması başarısız: " + DestekMaskesi.MetinTekSatir(hata, 200),
                        "İnternet/lisans sunucusu erişimi ('Ağ erişimi') ve Lisans:ApiAnahtari.");
                // Any tier above 0 is a warning, shown with the remaining days.
                if (TaramaSql.Sayi(satir["kademe"]) > 0)
                    b.Bulgu(BulguSeviyesi.Uyari, $"Lisans kademesi {TaramaSql.Sayi(satir["kademe"])} (0 = normal); kalan gün {TaramaSql.Metin(satir["kalanGun"])}.",
                        "Panelden lisans süresi/durumu.");
            });
        }

        if (await TabloVarAsync(c, "APP_SISTEM_ASKI", ct))
        {
            await AltAsync(b, "askı", async () =>
            {
                // Shows at most five rows with all columns of APP_SISTEM_ASKI, with no ordering.
                var aski = await TaramaSql.SatirlarAsync(c, "SELECT TOP 5 * FROM dbo.APP_SISTEM_ASKI", ct, 20);
                TaramaSql.Tablo(b, db + ".aski", aski, null, 60, 200);
                d["aski"] = b.Veri[db + ".aski"]?.DeepClone();
                b.Veri.Remove(db + ".aski");
            });
        }

        if (await TabloVarAsync(c, "APP_NABIZ_UYARI", ct))
        {
            await AltAsync(b, "nabız uyarıları", async () =>
            {
                // Open alerts, those with no kapanma_t, come first, each group newest first; every
                // open alert gives its own warning with its detail masked to 200 characters.
                var uyarilar = await TaramaSql.SatirlarAsync(c, """
                    SELECT kod, detay, acilma_t AS acilma, son_gorulme_t AS sonGorulme, kapanma_t AS kapanma,
                           bildirim_t AS bildirim, bildirilen_cihaz AS cihaz
                      FROM dbo.APP_NABIZ_UYARI ORDER BY CASE WHEN kapanma_t IS NULL THEN 0 ELSE 1 END, son_gorulme_t DESC
                    """, ct, 20);
                b.Satir("Sistem Nabzı uyarıları:");
                TaramaSql.Tablo(b, db + ".nabiz", uyarilar, null, 100, 200);
                d["nabizUyarilari"] = b.Veri[db + ".nabiz"]?.DeepClone();
                b.Veri.Remove(db + ".nabiz");
                foreach (var u in uyarilar.Where(r => r["kapanma"] is null))
                    b.Bulgu(BulguSeviyesi.Uyari, "Açık Sistem Nabzı uyarısı: " + TaramaSql.Metin(u["kod"]) + " — " + DestekMaskesi.MetinTekSatir(u["detay"] as string, 200), null);
            });
        }

        if (await TabloVarAsync(c, "APP_API_KULLANIM_LOG", ct))
        {
            await AltAsync(b, "API kullanımı", async () =>
            {
                // Summary of the last 24 hours by SQL Server UTC time: total requests, 5xx and 4xx
                // counts, distinct users, and average and longest duration.
                var ozet = await TaramaSql.SatirAsync(c, """
                    SELECT COUNT(*) AS istek, SUM(CASE WHEN status_code >= 500 THEN 1 ELSE 0 END) AS h5xx,
                           SUM(CASE WHEN status_code BETWEEN 400 AND 499 THEN 1 ELSE 0 END) AS h4xx,
                           COUNT(DISTINCT kullanici_id) AS kullanici, AVG(CAST(sure_ms AS bigint)) AS ortMs, MAX(sure_ms) AS enUzunMs
                      FROM dbo.APP_API_KULLANIM_LOG WHERE tarih_saat >= DATEADD(HOUR, -24, SYSUTCDATETIME())
                    """, ct, 60);
                var istek = TaramaSql.Sayi(ozet?["istek"]);
                var h5xx = TaramaSql.Sayi(ozet?["h5xx"]);
                b.Satir($"Son 24 saat: {istek} istek, 5xx {h5xx}, 4xx {TaramaSql.Sayi(ozet?["h4xx"])}, {TaramaSql.Sayi(ozet?["kullanici"])} kullanıcı, ort {TaramaSql.Sayi(ozet?["ortMs"])} ms, en uzun {TaramaSql.Sayi(ozet?["enUzunMs"])} ms");
                d["son24Saat"] = new JsonObject
                {
                    ["istek"] = istek,
                    ["h5xx"] = h5xx,
                    ["h4xx"] = TaramaSql.Sayi(ozet?["h4xx"]),
                    ["kullanici"] = TaramaSql.Sayi(ozet?["kullanici"]),
                    ["ortMs"] = TaramaSql.Sayi(ozet?["ortMs"]),
                };
                // More than 20 server errors, or more than 1% of over 100 requests, gives a
                // warning; for example, 500 requests with 6 errors gives 600 > 500, so there is a
                // warning.
                if (h5xx > 20 || (istek > 100 && h5xx * 100 > istek))
                    b.Bulgu(BulguSeviyesi.Uyari, $"{db}: son 24 saatte {h5xx} sunucu hatası (5xx) / {istek} istek.",
                        "En çok hata veren uçlar aşağıda; ayrıntı 'günlükler' parçasında.");

                // Up to 20 endpoints, sorted by 5xx count and then by average duration, both
                // descending.
                var uclar = await TaramaSql.SatirlarAsync(c, """
                    SELECT TOP 20 method AS yontem, route AS uc, COUNT(*) AS istek,
                           SUM(CASE WHEN status_code >= 500 THEN 1 ELSE 0 END) AS h5xx,
                           SUM(CASE WHEN status_code BETWEEN 400 AND 499 THEN 1 ELSE 0 END) AS h4xx,
                           AVG(CAST(sure_ms AS bigint)) AS ortMs, MAX(sure_ms) AS enUzunMs
                      FROM dbo.APP_API_KULLANIM_LOG WHERE tarih_saat >= DATEADD(HOUR, -24, SYSUTCDATETIME())
                     GROUP BY method, route
                     ORDER BY SUM(CASE WHEN status_code >= 500 THEN 1 ELSE 0 END) DESC, AVG(CAST(sure_ms AS bigint)) DESC
                    """, ct, 60);
                b.Satir("Uçlar (son 24 saat; önce hata, sonra yavaşlık):");
                TaramaSql.Tablo(b, db + ".uclar", uclar, null, 70, 200);
                d["uclar"] = b.Veri[db + ".uclar"]?.DeepClone();
                b.Veri.Remove(db + ".uclar");

                // Client platform and version pairs from the last 7 days, newest activity first,
                // with missing values shown as "?".
                var istemciler = await TaramaSql.SatirlarAsync(c, """
                    SELECT TOP 25 COALESCE(platform, '?') AS platform, COALESCE(app_version, '?') AS surum,
                           COUNT(DISTINCT kullanici_id) AS kullanici, COUNT(*) AS istek, MAX(tarih_saat) AS son
                      FROM dbo.APP_API_KULLANIM_LOG WHERE tarih_saat >= DATEADD(DAY, -7, SYSUTCDATETIME())
                     GROUP BY platform, app_version ORDER BY MAX(tarih_saat) DESC
                    """, ct, 60);
                b.Satir("İstemci sürümleri (son 7 gün):");
                TaramaSql.Tablo(b, db + ".istemciler", istemciler, null, 60, 200);
                d["istemciSurumleri"] = b.Veri[db + ".istemciler"]?.DeepClone();
                b.Veri.Remove(db + ".istemciler");
            });
        }

        if (await TabloVarAsync(c, "APP_EIRSALIYE_KUYRUK", ct))
        {
            await AltAsync(b, "e-İrsaliye kuyruğu", async () =>
            {
                // Queue counts per state, with the oldest kesim_t and the latest attempt per
                // state.
                var kuyruk = await TaramaSql.SatirlarAsync(c, """
                    SELECT durum, COUNT(*) AS adet, MIN(kesim_t) AS enEski, MAX(son_deneme_t) AS sonDeneme
                      FROM dbo.APP_EIRSALIYE_KUYRUK GROUP BY durum ORDER BY durum
                    """, ct, 20);
                b.Satir("e-İrsaliye kuyruğu:");
                TaramaSql.Tablo(b, db + ".eirsaliye", kuyruk, null, 60, 200);
                d["eirsaliyeKuyrugu"] = b.Veri[db + ".eirsaliye"]?.DeepClone();
                b.Veri.Remove(db + ".eirsaliye");

                // Up to 15 entries that still have an error and no send time, newest attempt
                // first; when any exist, they give one warning with the count.
                var hatalar = await TaramaSql.SatirlarAsync(c, """
                    SELECT TOP 15 seri, sira, durum, deneme_sayisi AS deneme, son_hata_kodu AS hataKodu,
                           LEFT(son_hata, 300) AS hata, son_deneme_t AS sonDeneme
                      FROM dbo.APP_EIRSALIYE_KUYRUK WHERE son_hata IS NOT NULL AND gonderim_t IS NULL
                     ORDER BY son_deneme_t DESC
                    """, ct, 20);
                if (hatalar.Count > 0)
                {
                    b.Satir("Gönderilemeyen (son hata):");
                    TaramaSql.Tablo(b, db + ".eirsaliyeHata", hatalar, null, 120, 200);
                    d["eirsaliyeHatalari"] = b.Veri[db + ".eirsaliyeHata"]?.DeepClone();
                    b.Veri.Remove(db + ".eirsaliyeHata");
                    b.Bulgu(BulguSeviyesi.Uyari, $"{db}: e-İrsaliye kuyruğunda {hatalar.Count} gönderilemeyen belge (son hata ile).",
                        "Hata kodları 'Uygulama veritabanı' bölümünde; e-belge kılavuzuna bakın.");
                }
            });
        }
    }


    /// <summary>Ayrı süresi verilmeyen bölümlerin zaman bütçesi.</summary>
    private static readonly TimeSpan Butce = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One probe result. Durum is null when no HTTP response arrived, and then Hata holds the
    /// classified reason; Govde is set only for probes that read the body.
    /// </summary>
    private sealed record AgSonucu(string Ad, string Adres, int? Durum, long SureMs, string? Hata, string? Govde);

    /// <summary>
    /// An array gives its object elements, a single object gives itself, and anything else,
    /// including null, gives nothing, so callers loop without null checks.
    /// </summary>
    internal static IEnumerable<JsonObject> Nesneler(JsonNode? n) => n switch
    {
        JsonArray dizi => dizi.OfType<JsonObject>(),
        JsonObject nesne => new[] { nesne },
        _ => [],
    };

    /// <summary>
    /// Reads the value as a double and truncates it, so 12.9 gives 12; a missing or non-numeric
    /// node gives 0.
    /// </summary>
    internal static long SayiDegeri(JsonNode? n) => n is JsonValue deger && deger.TryGetValue<double>(out var sayi) ? (long)sayi : 0;

    /// <summary>
    /// Same rules as SayiDegeri but without truncation; a missing or non-numeric node gives 0,
    /// which turns off the disk checks that require a positive total.
    /// </summary>
    internal static double OndalikDegeri(JsonNode? n) => n is JsonValue deger && deger.TryGetValue<double>(out var sayi) ? sayi : 0;

    /// <summary>
    /// A string value comes back as is, any other node as its JSON text (true gives "true", an
    /// object its JSON), and null gives an empty string.
    /// </summary>
    internal static string MetinDegeri(JsonNode? n) => n is JsonValue deger && deger.TryGetValue<string>(out var metin) ? metin : n?.ToJsonString() ?? "";

    /// <summary>
    /// Database names and connection string for one scan, resolved from configuration once in the
    /// constructor.
    /// </summary>
    internal sealed class TaramaBaglami
    {
        /// <summary>
        /// Ana bağlantı dizesi; boşsa ya da çözülemezse null, bölümler o zaman "bağlantı dizesi yok" der.
        /// </summary>
        public string? TemelDize { get; }
        /// <summary>
        /// The firms as CalismaFirmalari.Coz returns them; with more than one, application database
        /// names can be derived per firm.
        /// </summary>
        public IReadOnlyList<CalismaFirmasi> Firmalar { get; }
        public bool CokFirmali => Firmalar.Count > 1;
        /// <summary>
        /// The database named in the connection string; empty when there is no connection string or
        /// it could not be parsed.
        /// </summary>
        public string Ortak { get; } = "";
        public string Merkez { get; }

        public TaramaBaglami(IConfiguration y)
        {
            // A connection string SqlConnectionStringBuilder cannot parse is treated as absent:
            // TemelDize becomes null and Ortak stays empty.
            TemelDize = Microsoft.Extensions.Configuration.ConfigurationExtensions.GetConnectionString(y, "DefaultConnection");
            if (!string.IsNullOrWhiteSpace(TemelDize))
            {
                try { Ortak = new SqlConnectionStringBuilder(TemelDize).InitialCatalog ?? ""; }
                catch (Exception) { TemelDize = null; }
            }
            Firmalar = CalismaFirmalari.Coz(y);
            Merkez = MikroMerkeziVeritabani.Adi(y);
        }

        /// <summary>Firma satırındaki Mikro adı; boşsa ortak veritabanı adı (tek firmalı kurulum).</summary>
        public string MikroDb(CalismaFirmasi f) =>
            !string.IsNullOrWhiteSpace(f.MikroVeritabani) ? f.MikroVeritabani! : Ortak;

        /// <summary>Firma satırındaki uygulama adı; boşsa ortak, çok firmalıda firmaya göre türetilen ad.</summary>
        public string UygulamaDb(CalismaFirmasi f)
        {
            // An explicit name on the firm row wins. Otherwise single-firm installs and installs
            // with no shared name use Ortak, and multi-firm installs derive a name from the firm
            // and Ortak.
            if (!string.IsNullOrWhiteSpace(f.UygulamaVeritabani)) return f.UygulamaVeritabani!;
            return !CokFirmali || string.IsNullOrWhiteSpace(Ortak) ? Ortak : CalismaFirmalari.UygulamaVeritabaniAdi(f, Ortak);
        }

        /// <summary>Bu kurulumun dokunduğu tüm veritabanı adları.</summary>
        public IReadOnlyList<string> IlgiliVeritabanlari()
        {
            // Order is Ortak, then each firm's application and MikroDb names, then Merkez. Blanks
            // are skipped and duplicates are removed without regard to case, keeping the first
            // spelling.
            var liste = new List<string>();
            void Ekle(string a) { if (!string.IsNullOrWhiteSpace(a) && !liste.Contains(a, StringComparer.OrdinalIgnoreCase)) liste.Add(a); }
            Ekle(Ortak);
            foreach (var f in Firmalar) { Ekle(UygulamaDb(f)); Ekle(MikroDb(f)); }
            Ekle(Merkez);
            return liste;
        }

        /// <summary>
        /// Sorguları salt okunur denetimden geçirir (biri bile geçmezse hiçbiri koşmaz), sonra verilen
        /// veritabanında sırayla koşar; her sonuç kümesi bir tablo, en çok AzamiSatir satır.
        /// </summary>
        public async Task<IReadOnlyList<SonucTablosu>> OlculenSorgulariCalistirAsync(string veritabani, IReadOnlyList<string> sorgular, CancellationToken ct)
        {
            // All queries are checked by SaltOkumaAyristirici before any of them runs; the first
            // violation throws SaltOkumaIhlaliException and nothing is executed.
            if (TemelDize is null) throw new InvalidOperationException("Bağlantı dizesi yok.");
            foreach (var sql in sorgular)
                if (SaltOkumaAyristirici.Ihlal(sql) is { } ihlal) throw new SaltOkumaIhlaliException(ihlal);

            var tablolar = new List<SonucTablosu>();
            // One connection for all queries, opened on the given database with the application
            // name and timeout from SqlKonsoluEndpoints.
            await using var c = await TaramaSql.AcAsync(TemelDize, veritabani, ct, SqlKonsoluEndpoints.UygulamaAdi);
            foreach (var sql in sorgular)
            {
                await using var cmd = new SqlCommand(sql, c) { CommandTimeout = (int)SqlKonsoluEndpoints.ZamanAsimi.TotalSeconds };
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // Every result set of a query is read in turn, and each becomes one table with its
                // column names.
                do
                {
                    var kolonlar = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                    var satirlar = new List<object[]>();
                    var kirpildi = false;
                    while (await r.ReadAsync(ct))
                    {
                        // Once AzamiSatir rows are collected and another row exists, the table is
                        // marked as cut and reading stops for this query.
                        if (satirlar.Count >= SqlKonsoluEndpoints.AzamiSatir) { kirpildi = true; break; }
                        var degerler = new object[r.FieldCount];
                        r.GetValues(degerler);
                        // DBNull values become null in the row arrays.
                        satirlar.Add([.. degerler.Select(d => d is DBNull ? null! : d)]);
                    }
                    // Tables are numbered across all queries; for example, two sets from the first
                    // query and one from the second give sonuc1, sonuc2 and sonuc3.
                    tablolar.Add(new SonucTablosu("sonuc" + (tablolar.Count + 1), kolonlar, satirlar, kirpildi));
                    // After a cut, the remaining result sets of this query are skipped, but the
                    // next query in the list still runs.
                    if (kirpildi) break;
                }
                while (await r.NextResultAsync(ct));
            }
            return tablolar;
        }
    }
}
