/*
 * Runs the back end of the first-run setup: it keeps a wizard key file and a health-detail key
 * file on disk, tests SQL Server logins and lists candidate firm databases, builds the application
 * schema and login, and stores results in a JSON setup file. Key files are read, created and
 * deleted under one shared lock. The setup file is read again on every access, and every write
 * goes through a temp-file swap followed by a configuration reload, so IConfiguration and new
 * connections see the new values. Schema setup takes a DBA-script path, a single-firm path or a
 * multi-firm path with a shared database plus one database per firm, and each path stops at the
 * first gate that reports a half-finished synonym retarget or a failed target record. Before the
 * wizard is closed, KapanisTutarlilikHatasiAsync reopens the configured databases and compares
 * their synonyms and target records with configuration.
 */
using System.Data;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Application.Services;

/// <summary>
/// İlk kurulum sihirbazının arka ucu: Mikro + uygulama veritabanına bağlanıp durumu okumak,
/// şemayı kurmak ve sonucu kurulum dosyasına yazmak. Tek firma ya da çok firmalı kurulum:
/// çok firmalıda tüm firma veritabanları + ortak veritabanı kurulur.
/// </summary>
public sealed partial class KurulumService(IConfiguration yapilandirma, ILogger<KurulumService> logger, SemaKurucu semaKurucu, SqlConnectionFactory baglantiFabrikasi, IOptions<ModulOptions> modulOptions, KurulumDizini? dizin = null)
{
    /// <summary>
    /// Values for a step-two status field. Adim2YarimMesaji treats only the "running" value, after
    /// trimming and with an ordinal comparison, as an unfinished step.
    /// </summary>
    public const string Adim2DurumAlani = "Adim2Durum";
    public const string Adim2Suruyor = "suruyor";
    public const string Adim2Tamam = "tamam";

    /// <summary>
    /// Indented output, used by Kaydet when serialising the whole setup document.
    /// </summary>
    private static readonly JsonSerializerOptions Yazim = new() { WriteIndented = true };

    /// <summary>
    /// Anahtar dosyasının ACL'inde tam yetki alan kimlikler.
    /// </summary>
    private static readonly SecurityIdentifier SistemSid = new(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// These two SIDs and the current process user are the only allow rules that KisitliYaz adds.
    /// SistemSid is also compared against the current user, so LocalSystem is not added twice.
    /// </summary>
    private static readonly SecurityIdentifier YoneticilerSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Returned by TekDenemeAsync when the login worked and user databases exist, but none of them
    /// passed the firm-table probe. An empty server gets SqlHataTeshisi.BosListe instead.
    /// </summary>
    public static SqlTeshis FirmaVeritabaniYokTeshisi { get; } = new(
        "Bağlanıldı ama Mikro firma veritabanı bulunamadı.",
        [
            "Listede yalnız STOKLAR ve CARI_HESAPLAR tabloları olan veritabanları gösterilir; Mikro'nun merkezi veritabanı (MikroDesktop) ve _LOGDATA / _REPORT / _WORKDATA veritabanları bilerek listelenmez.",
            "Bu SQL kullanıcısının firma veritabanına erişimi olmayabilir — yetkili bir kullanıcıyla (örn. sa) tekrar deneyin.",
            "Doğru SQL örneğine bağlandığınızdan emin olun — makinede birden fazla örnek kurulu olabilir.",
        ],
        true);

    /// <summary>
    /// Sihirbaz anahtar dosyasının yolu.
    /// </summary>
    public string AnahtarYolu => Kurulum.AnahtarDosyaYolu(kokDizin);

    /// <summary>
    /// Sihirbazın hangi klasördeki dosyalarla çalıştığı: <paramref name="dizin"/> DI'dan gelir,
    /// yoksa <see cref="AppContext.BaseDirectory"/>.
    /// </summary>
    private readonly string kokDizin = dizin?.Yol ?? AppContext.BaseDirectory;
    /// <summary>
    /// The JSON setup file lives under the same root folder as the key, so an injected
    /// KurulumDizini moves both files together.
    /// </summary>
    private string DosyaYolu => Kurulum.DosyaYolu(kokDizin);

    /// <summary>Anahtar dosyasını okuyup yazan yerlerin kilidi.</summary>
    private readonly System.Threading.Lock anahtarKilidi = new();

    /// <summary>
    /// Başlangıçta çağrılır: sihirbaz açıksa anahtarı hazırlar, değilse kalıntı dosyayı siler.
    /// Hata loglanır, süreç açılmaya devam eder.
    /// </summary>
    public void AnahtariEsitle()
    {
        // SihirbazAcik itself reads the setup file and configuration, so failures there are also
        // caught here. Startup is never stopped by the key step.
        try
        {
            if (SihirbazAcik())
                AnahtarHazirla();
            else
                AnahtarSil();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Kurulum sihirbazı anahtarı açılışta hazırlanamadı: {Yol}", AnahtarYolu);
        }
    }

    /// <summary>
    /// Returns the existing key or a newly written one, or null on an IO or permission failure.
    /// AnahtarDogru calls this on every check, so the key file is created lazily if startup could
    /// not create it.
    /// </summary>
    public string? AnahtarHazirla() => DosyaAnahtariHazirla(AnahtarYolu, "Kurulum sihirbazı anahtarı");

    /// <summary>
    /// Anahtar dosyasını okur; yoksa ya da biçimi bozuksa yeni anahtar üretip yazar. Windows'ta dosya
    /// kısıtlı ACL ile, başka yerde klasör izinleriyle yazılır. Yazılamazsa null.
    /// </summary>
    private string? DosyaAnahtariHazirla(string yol, string etiket)
    {
        // The read, check and create sequence must not interleave. Without the lock, two
        // concurrent callers could both see no file and write different keys. AnahtarSil takes the
        // same lock, so a delete cannot run in the middle of a create.
        lock (anahtarKilidi)
        {
            try
            {
                var mevcut = AnahtarOku(yol, out var dosyaVar);
                if (mevcut is not null)
                    return mevcut;
                // A malformed file is removed first because KisitliYaz opens the file with
                // FileMode.CreateNew, which fails when the file already exists.
                if (dosyaVar)
                    File.Delete(yol);
                // The key may sit in a subfolder that does not exist yet, so the folder is created
                // before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
                var yeni = Kurulum.AnahtarUret();
                // On Windows the key is written with an explicit ACL. Elsewhere it is written as
                // UTF-8 without a BOM, which matches what AnahtarOku reads back.
                if (OperatingSystem.IsWindows())
                    KisitliYaz(yol, yeni);
                else
                    File.WriteAllText(yol, yeni, new UTF8Encoding(false));
                // Logged as a warning so that creation of a new key stands out in the log.
                logger.LogWarning("{Etiket} hazırlandı: {Yol}", etiket, yol);
                return yeni;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogError(ex, "{Etiket} hazırlanamadı: {Yol}", etiket, yol);
                return null;
            }
        }
    }

    /// <summary>
    /// Anahtar dosyasını okur; dosya yoksa ya da içerik geçerli biçimde değilse null.
    /// </summary>
    private static string? AnahtarOku(string yol, out bool dosyaVar)
    {
        // A missing file gives null with dosyaVar false. An existing file with bad content gives
        // null with dosyaVar true, and that case makes the caller delete the file.
        dosyaVar = File.Exists(yol);
        if (!dosyaVar)
            return null;
        // Trimming first means that trailing whitespace or a newline does not make an otherwise
        // valid key fail the format check.
        var icerik = File.ReadAllText(yol, System.Text.Encoding.UTF8).Trim();
        return Kurulum.AnahtarBicimiGecerli(icerik) ? icerik : null;
    }

    /// <summary>
    /// Kriptografik rastgele baytlardan 40 karakterlik harf-rakam anahtar üretir.
    /// </summary>
    public static string ApiAnahtariUret()
    {
        // The alphabet has 62 symbols, and each random byte picks one symbol by modulo. For
        // example, byte 200 gives 200 % 62 = 14, which is 'o', and byte 61 gives '9'.
        const string alfabe = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var baytlar = new byte[40];
        RandomNumberGenerator.Fill(baytlar);
        // string.Create fills the new string's buffer directly. The byte array is passed in as
        // state, so the lambda captures only the constant alphabet.
        return string.Create(40, baytlar, (hedef, kaynak) =>
        {
            for (var i = 0; i < hedef.Length; i++)
                hedef[i] = alfabe[kaynak[i] % alfabe.Length];
        });
    }

    /// <summary>
    /// Derin sağlık ayrıntı anahtarının dosyası.
    /// </summary>
    public string SaglikAnahtariYolu => Path.Combine(kokDizin, "secrets", "saglik-anahtari.txt");

    /// <summary>
    /// Uses the same lock, read-or-create logic and Windows ACL as the wizard key, but with its own
    /// file and log label.
    /// </summary>
    public string? SaglikAnahtariHazirla() => DosyaAnahtariHazirla(SaglikAnahtariYolu, "Derin sağlık ayrıntı anahtarı");

    public bool SaglikAnahtariDogru(string? verilen)
    {
        // A null or empty value is rejected before the key file is touched, so a request without a
        // key does not cause the file to be created.
        if (string.IsNullOrEmpty(verilen))
            return false;
        var dogru = SaglikAnahtariHazirla();
        return dogru is not null && Kurulum.AnahtarEsit(dogru, verilen);
    }

    /// <summary>
    /// Veritabanı adımında alınan anahtarı denetler. Anahtar hazırlanamazsa false döner.
    /// </summary>
    public bool AnahtarDogru(string? verilen)
    {
        // No null check is made here; a null or empty value goes straight to Kurulum.AnahtarEsit.
        // Calling this method creates the key file if it is missing.
        var dogru = AnahtarHazirla();
        return dogru is not null && Kurulum.AnahtarEsit(dogru, verilen);
    }

    /// <summary>
    /// Sihirbaz kapandıktan sonra anahtar artık işe yaramaz; dosyası silinir.
    /// </summary>
    public void AnahtarSil()
    {
        lock (anahtarKilidi)
        {
            var yol = AnahtarYolu;
            try
            {
                // A missing file is a silent no-op. A failed delete is only logged as a warning
                // and is not rethrown.
                if (!File.Exists(yol))
                    return;
                File.Delete(yol);
                logger.LogWarning("Kurulum sihirbazı kapandı — anahtar dosyası silindi: {Yol}", yol);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning("Kurulum sihirbazı anahtar dosyası silinemedi ({Yol}): {Mesaj}", yol, ex.Message);
            }
        }
    }

    /// <summary>
    /// Collects three facts: the setup file exists, Kurulum.Tamamlandi is true, and the
    /// DefaultConnection string is not blank. Kurulum.SihirbazAcik makes the decision from them.
    /// Because Oku returns an empty object on a read failure, a corrupt file counts as not
    /// completed.
    /// </summary>
    public bool SihirbazAcik()
    {
        var dosyaVar = File.Exists(DosyaYolu);
        var tamamlandi = dosyaVar && Oku()["Kurulum"]?["Tamamlandi"]?.GetValue<bool>() == true;
        var kayitVar = !string.IsNullOrWhiteSpace(yapilandirma.GetConnectionString("DefaultConnection"));
        return Kurulum.SihirbazAcik(dosyaVar, tamamlandi, kayitVar);
    }

    /// <summary>
    /// Makes two separate writes, and each one is a full read, temp-file swap and configuration
    /// reload. The timestamp is written first in round-trip ISO 8601 UTC form, so a failure on the
    /// second write leaves a time but no completed flag.
    /// </summary>
    public void TamamlandiIsaretle()
    {
        AlanYaz("Kurulum", "Zaman", DateTime.UtcNow.ToString("O"));
        AlanYaz("Kurulum", "Tamamlandi", true);
        // Kurulum bitti: sihirbaz anahtarı da kapanır.
        AnahtarSil();
    }

    /// <summary>
    /// Dosya ACL'i: SYSTEM + Administrators tam yetki, kurulumu yapan kullanıcı da tam yetki,
    /// devralma kesilir. Korumalı ACL kurulamazsa dosya klasör izinleriyle yazılır.
    /// </summary>
    private void KisitliYaz(string yol, string icerik)
    {
        // Protection is on and inherited rules are not preserved, so only the explicit rules added
        // below apply to the new file.
        var guvenlik = new FileSecurity();
        guvenlik.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        guvenlik.AddAccessRule(new FileSystemAccessRule(SistemSid, FileSystemRights.FullControl, AccessControlType.Allow));
        guvenlik.AddAccessRule(new FileSystemAccessRule(YoneticilerSid, FileSystemRights.FullControl, AccessControlType.Allow));
        using (var kimlik = WindowsIdentity.GetCurrent())
        {
            // The current process user gets full control unless it is LocalSystem, which the rule
            // above already covers. The identity is disposed when the block ends.
            var kurucuSid = kimlik.User;
            if (kurucuSid is not null && kurucuSid != SistemSid)
                guvenlik.AddAccessRule(new FileSystemAccessRule(kurucuSid, FileSystemRights.FullControl, AccessControlType.Allow));
        }
        // The content is encoded before the try, so the fallback writes exactly the same bytes, as
        // UTF-8 without a BOM.
        var baytlar = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(icerik);
        try
        {
            // The ACL is applied when the file is created, so the key never exists with inherited
            // permissions on this path. CreateNew fails if the file exists. FileShare.None and
            // WriteThrough keep other handles out and push the bytes to disk.
            using var akis = new FileInfo(yol).Create(FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, guvenlik);
            akis.Write(baytlar);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or PlatformNotSupportedException or IdentityNotMappedException)
        {
            // A partial file from the failed protected create is removed, and the bytes are then
            // written plainly with the folder's inherited permissions. Any other exception type
            // propagates, and DosyaAnahtariHazirla turns an IOException into null.
            logger.LogWarning("Kurulum anahtarı korumalı ACL ile yazılamadı ({Mesaj}); klasör izinleri miras alınıyor.", ex.Message);
            if (File.Exists(yol))
                File.Delete(yol);
            File.WriteAllBytes(yol, baytlar);
        }
    }

    /// <summary>
    /// Read path that tolerates errors: any IO or parse error is logged and an empty object is
    /// returned, so callers that index sections get null. Writers use YazmaIcinOku instead, so a
    /// corrupt file makes a write throw rather than being replaced by a nearly empty document.
    /// </summary>
    public JsonObject Oku()
    {
        try
        {
            return YazmaIcinOku();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Kurulum dosyası okunamadı: {Yol}", DosyaYolu);
            return new JsonObject();
        }
    }

    /// <summary>
    /// Replaces the whole section. Fields that were in the old section but are not in icerik are
    /// lost, whereas AlanlariYaz merges field by field.
    /// </summary>
    public void BolumYaz(string bolum, JsonObject icerik)
    {
        var kok = YazmaIcinOku();
        kok[bolum] = icerik;
        Kaydet(kok);
        logger.LogInformation("Kurulum katmanına '{Bolum}' bölümü yazıldı.", bolum);
    }

    /// <summary>
    /// Wraps a single value in a new one-field object and goes through the same merge path as
    /// AlanlariYaz.
    /// </summary>
    public void AlanYaz(string bolum, string alan, JsonNode? deger)
        => AlanlariYaz(bolum, new JsonObject { [alan] = deger });

    public void AlanlariYaz(string bolum, JsonObject alanlar)
    {
        var kok = YazmaIcinOku();
        // An existing section object is kept and merged into. A missing section, or a section
        // value that is not an object, is replaced by a new object.
        var hedef = kok[bolum] as JsonObject ?? new JsonObject();
        var yazilan = new List<string>();
        // The fields are copied to a list before the loop, because Remove inside the loop would
        // change the collection being enumerated. As a side effect, the caller's alanlar object
        // ends up empty.
        foreach (var (ad, deger) in alanlar.ToList())
        {
            // Bir düğümün tek ebeveyni olabilir: önce kaynaktan ayrılır.
            alanlar.Remove(ad);
            hedef[ad] = deger;
            yazilan.Add(ad);
        }
        kok[bolum] = hedef;
        Kaydet(kok);
        logger.LogInformation("Kurulum katmanına '{Bolum}' alanları yazıldı: {Alanlar}", bolum, string.Join(", ", yazilan));
    }

    /// <summary>
    /// A missing file gives an empty object, and the JSON literal null also gives an empty object.
    /// A root that is not an object makes AsObject throw, and parse or IO errors propagate. Each of
    /// these failures stops the write before anything is saved.
    /// </summary>
    private JsonObject YazmaIcinOku()
    {
        if (!File.Exists(DosyaYolu))
            return new JsonObject();
        var metin = File.ReadAllText(DosyaYolu, new UTF8Encoding(false));
        return JsonNode.Parse(metin)?.AsObject() ?? new JsonObject();
    }

    private void Kaydet(JsonObject kok)
    {
        var json = kok.ToJsonString(Yazim);
        // The whole document goes to a sibling file, for example setup.json.tmp. It is parsed
        // back, and only then is it moved over the real file. If the read-back fails, the temp
        // file is deleted and the original file is left untouched.
        var gecici = DosyaYolu + ".tmp";
        File.WriteAllText(gecici, json, new UTF8Encoding(false));
        var geriOkunan = JsonNode.Parse(File.ReadAllText(gecici, new UTF8Encoding(false)));
        if (geriOkunan is null)
        {
            File.Delete(gecici);
            throw new InvalidOperationException("Kurulum dosyası yazıldı ama geri okunamadı — yazma iptal edildi.");
        }
        File.Move(gecici, DosyaYolu, overwrite: true);
        // Every successful write reloads configuration and refreshes the connection factory, so
        // connection strings and settings read later reflect the new file.
        YapilandirmayiTazele();
    }

    public void YapilandirmayiTazele()
    {
        (yapilandirma as IConfigurationRoot)?.Reload();
        baglantiFabrikasi.Yenile();
    }

    /// <summary>
    /// Local instances come first, each with a label and flagged true. Fixed names follow only if
    /// not already seen, compared without regard to case. For example, a local
    /// "localhost\SQLEXPRESS" suppresses the fixed "localhost\SQLEXPRESS" entry, and duplicate
    /// local entries collapse to the first one.
    /// </summary>
    public static IReadOnlyList<SunucuOnerisi> SunucuOnerileri(IReadOnlyList<YerelSqlOrnegi> yerel)
    {
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var oneriler = new List<SunucuOnerisi>();
        foreach (var ornek in yerel)
        {
            if (gorulen.Add(ornek.Sunucu))
                oneriler.Add(new SunucuOnerisi(ornek.Sunucu, OrnekEtiketi(ornek), true));
        }
        foreach (var sunucu in SabitSunucuOnerileri())
        {
            if (gorulen.Add(sunucu))
                oneriler.Add(new SunucuOnerisi(sunucu, null, false));
        }
        return oneriler;
    }

    /// <summary>
    /// The order here is the display order after the local instances. Two of the entries depend on
    /// this machine's name, read from the environment.
    /// </summary>
    public static IReadOnlyList<string> SabitSunucuOnerileri()
        => ["localhost", @"localhost\SQLEXPRESS", @".\SQLEXPRESS", "(local)", Environment.MachineName, Environment.MachineName + @"\SQLEXPRESS"];

    public static string? OnerilenSunucu(IReadOnlyList<YerelSqlOrnegi>? yerel)
        => yerel is { Count: 1 } && yerel[0] is { Durum: SqlServisDurumu.Calisiyor } tek ? tek.Sunucu : null;

    /// <summary>
    /// Joins the non-empty parts with commas. For example, a running instance whose version name is
    /// empty gives "bu makinede, çalışıyor". A status with no text is left out.
    /// </summary>
    internal static string OrnekEtiketi(YerelSqlOrnegi o)
    {
        var parcalar = new List<string> { "bu makinede" };
        var surum = SqlHataTeshisi.SurumAdi(o.Surum);
        if (!string.IsNullOrEmpty(surum))
            parcalar.Add(surum);
        var durum = ServisDurumuMetni(o.Durum);
        if (durum is not null)
            parcalar.Add(durum);
        return string.Join(", ", parcalar);
    }

    /// <summary>
    /// Any status value not listed here maps to null, and OrnekEtiketi then omits the status part.
    /// </summary>
    private static string? ServisDurumuMetni(SqlServisDurumu durum) => durum switch
    {
        SqlServisDurumu.Calisiyor => "çalışıyor",
        SqlServisDurumu.Durdu => "servisi durdurulmuş",
        SqlServisDurumu.Basliyor => "servisi başlatılıyor",
        SqlServisDurumu.Duruyor => "servisi durduruluyor",
        SqlServisDurumu.Duraklatildi => "servisi duraklatılmış",
        SqlServisDurumu.Yok => "servisi bulunamadı",
        _ => null,
    };

    public async Task<SqlDenemeSonucu> SqlDeneAsync(string sunucu, string? kullanici, string? sifre, CancellationToken ct = default)
    {
        // The first attempt uses the default encryption setting. Only a failure numbered 10054,
        // the case the log below calls a dropped TLS handshake, leads to a second attempt with
        // encryption optional.
        var ilk = await TekDenemeAsync(sunucu, kullanici, sifre, false, ct);
        if (ilk.Basarili || ilk.HataNo != 10054)
            return ilk;

        logger.LogWarning("Kurulum: TLS el sıkışması düştü (10054), şifrelemesiz deneniyor — sunucu: {Sunucu}", sunucu);
        var ikinci = await TekDenemeAsync(sunucu, kullanici, sifre, true, ct);
        // If the retry also fails, the first attempt's result is returned, so the diagnosis still
        // describes the original failure.
        return ikinci.Basarili ? ikinci : ilk;
    }

    private async Task<SqlDenemeSonucu> TekDenemeAsync(string sunucu, string? kullanici, string? sifre, bool sifrelemeKapali, CancellationToken ct)
    {
        var kurucu = KurulumKurucusu(sunucu, null, kullanici, sifre, sifrelemeKapali);
        // A blank user name means integrated security in KurulumKurucusu, and the diagnosis is
        // tailored to that case. A backslash in the server name, for example
        // "localhost\SQLEXPRESS", marks a named instance.
        var windowsKimligi = string.IsNullOrWhiteSpace(kullanici);
        var ornekAdiVerildi = sunucu.Contains('\\');
        try
        {
            await using var conn = new SqlConnection(kurucu.ConnectionString);
            await conn.OpenAsync(ct);

            var hepsi = new List<string>();
            // database_id > 4 skips the four system databases, and state = 0 keeps only ONLINE
            // databases, so offline or restoring databases are not listed.
            await using (var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name", conn))
            await using (var okuyucu = await cmd.ExecuteReaderAsync(ct))
            {
                while (await okuyucu.ReadAsync(ct))
                    hepsi.Add(okuyucu.GetString(0));
            }

            // Names are first filtered by the name rule. Each remaining candidate is then probed
            // one after another on the same open connection, and the name/result pairs decide the
            // final list.
            var adaylar = new List<(string, bool)>();
            foreach (var aday in hepsi.Where(VeritabaniKimligi.FirmaVeritabaniAdayiMi))
                adaylar.Add((aday, await FirmaTablolariVarMiAsync(conn, aday, ct)));

            var liste = VeritabaniKimligi.FirmaVeritabanlari(adaylar);
            var unvanlar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // For each listed database a title is read and shortened. A null title or an empty
            // short form leaves that database without an entry. The dictionary ignores case.
            foreach (var db in liste)
            {
                var unvan = await FirmaUnvani.MikrodanOkuAsync(conn, db, ct, 5);
                if (unvan is null)
                    continue;
                var kisa = FirmaUnvani.Kisalt(unvan);
                if (!string.IsNullOrEmpty(kisa))
                    unvanlar[db] = kisa;
            }

            var surum = conn.ServerVersion;
            // The diagnosis is null when the list has entries, BosListe when the server has no
            // user databases at all, and FirmaVeritabaniYokTeshisi when databases exist but none
            // qualify.
            return new SqlDenemeSonucu(
                true,
                liste,
                null,
                liste.Count > 0 ? null : hepsi.Count == 0 ? SqlHataTeshisi.BosListe : FirmaVeritabaniYokTeshisi,
                SqlHataTeshisi.SurumAdi(surum),
                SqlHataTeshisi.TlsGuncellemesiGerekebilir(surum),
                null,
                sifrelemeKapali,
                unvanlar);
        }
        catch (SqlException ex)
        {
            logger.LogWarning(ex, "Kurulum SQL denemesi başarısız (no {No}) — sunucu: {Sunucu}", ex.Number, sunucu);
            // The SQL error number feeds both the diagnosis and HataNo. HataNo is what
            // SqlDeneAsync checks for 10054.
            return new SqlDenemeSonucu(false, [], ex.Message, SqlHataTeshisi.Teshis(ex.Number, windowsKimligi, ornekAdiVerildi), null, false, ex.Number, false, null);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Kurulum SQL denemesi başarısız — sunucu: {Sunucu}", sunucu);
            // Non-SQL failures carry no error number, so SqlDeneAsync never retries them without
            // encryption.
            return new SqlDenemeSonucu(false, [], ex.Message, SqlHataTeshisi.Teshis(null, windowsKimligi, ornekAdiVerildi), null, false, null, false, null);
        }
    }

    private async Task<bool> FirmaTablolariVarMiAsync(SqlConnection conn, string veritabani, CancellationToken ct)
    {
        try
        {
            // A single scalar query checks access first, then checks that both tables exist as
            // user tables (type 'U') through three-part names. The names are passed as parameters
            // rather than spliced into the text, and the probe has a 10-second limit.
            await using var cmd = new SqlCommand(
                "SELECT CASE WHEN HAS_DBACCESS(@db) = 1\n" +
                "             AND OBJECT_ID(@stok, N'U') IS NOT NULL\n" +
                "             AND OBJECT_ID(@cari, N'U') IS NOT NULL\n" +
                "            THEN 1 ELSE 0 END", conn) { CommandTimeout = 10 };
            cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = veritabani;
            cmd.Parameters.Add("@stok", SqlDbType.NVarChar, 600).Value = VeritabaniKimligi.FirmaTablosu(veritabani, "STOKLAR");
            cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 600).Value = VeritabaniKimligi.FirmaTablosu(veritabani, "CARI_HESAPLAR");
            var sonuc = await cmd.ExecuteScalarAsync(ct);
            return Convert.ToInt32(sonuc) == 1;
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogInformation("Kurulum: {Db} yoklanamadı, listeye alınmadı (SQL {No}): {Mesaj}", veritabani, ex.Number, ex.Message);
            return false;
        }
    }

    private static SqlConnectionStringBuilder KurulumKurucusu(string sunucu, string? veritabani, string? kullanici, string? sifre, bool sifrelemeKapali)
    {
        // Used only during setup: it has an 8-second connect timeout, trusts the server
        // certificate, and sets an initial database only when one is given.
        var kurucu = new SqlConnectionStringBuilder { DataSource = sunucu, TrustServerCertificate = true, ConnectTimeout = 8 };
        if (!string.IsNullOrWhiteSpace(veritabani))
            kurucu.InitialCatalog = veritabani;
        if (sifrelemeKapali)
            kurucu.Encrypt = SqlConnectionEncryptOption.Optional;
        // A blank user means Windows integrated security. Otherwise SQL authentication is used,
        // and a null password becomes an empty string.
        if (string.IsNullOrWhiteSpace(kullanici))
        {
            kurucu.IntegratedSecurity = true;
        }
        else
        {
            kurucu.UserID = kullanici;
            kurucu.Password = sifre ?? "";
        }
        return kurucu;
    }

    public IReadOnlySet<string> AcikModuller()
    {
        // Takes the names of every bool property of ModulOptions that is currently true.
        var acik = typeof(ModulOptions).GetProperties()
            .Where(p => p.PropertyType == typeof(bool) && p.GetValue(modulOptions.Value) is true)
            .Select(p => p.Name)
            .ToArray();
        // Kurulum.Moduller in the setup file is a comma-separated choice. A missing or empty
        // choice keeps every enabled module. For example, with A and B enabled and C disabled, the
        // choice "b, c" gives {A→no, B} = {B}, because C is not enabled in the options.
        var secili = (Oku()["Kurulum"]?["Moduller"]?.ToString() ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ad in acik)
        {
            if (secili.Length == 0 || secili.Contains(ad, StringComparer.OrdinalIgnoreCase))
                sonuc.Add(ad);
        }
        return sonuc;
    }

    public string UygulamaLoginAdi() => VeritabaniKimligi.LoginAdi(LisansKodu());

    public string UygulamaVeritabaniAdi() => VeritabaniKimligi.VeritabaniAdi(LisansKodu());

    /// <summary>
    /// Both the login name and the database name are derived from the license code. Without
    /// Lisans.Kod in the file, the fixed fallback "app" is used.
    /// </summary>
    private string LisansKodu() => Oku()["Lisans"]?["Kod"]?.ToString() ?? "app";

    public async Task<SemaKurulumRaporu> SemaVeKimlikKurAsync(string sunucu, string veritabani, string? kullanici, string? sifre, bool sifrelemeKapali, bool dbaKuruldu, IReadOnlyCollection<string> oncekiMikrolar, CancellationToken ct = default)
    {
        // Connects to the chosen firm database, finds the central database, reads seller details
        // and checks permissions. With missing permissions or an already-run DBA script, it only
        // verifies and never creates anything. Otherwise it refuses Windows-only authentication
        // mode and builds either the single-firm or the multi-firm layout.
        var uygulamaDb = UygulamaVeritabaniAdi();
        string? merkez = null;
        var kayitliMerkez = Oku()["Kurulum"]?["MerkeziVeritabani"]?.ToString();
        // The previous central database is the one recorded in the setup file, or the configured
        // default when none is recorded.
        var oncekiMerkez = !string.IsNullOrEmpty(kayitliMerkez) ? kayitliMerkez : MikroMerkeziVeritabani.Adi(yapilandirma);
        // True when the file recorded a central database or previous firm databases were passed
        // in. It decides whether leftover cleanup receives oncekiMerkez.
        var oncekiKosuIzi = !string.IsNullOrEmpty(Oku()["Kurulum"]?["MerkeziVeritabani"]?.ToString()) || oncekiMikrolar.Count > 0;
        try
        {
            await using var conn = new SqlConnection(KurulumKurucusu(sunucu, veritabani, kullanici, sifre, sifrelemeKapali).ConnectionString);
            await conn.OpenAsync(ct);
            merkez = await semaKurucu.MerkeziVeritabaniBulAsync(conn, ct);
            var satici = await SaticiKunyesiOkuAsync(conn, ct, merkez);
            var yetkili = await SemaKurucu.YetkiYeterliMiAsync(conn, ct);
            IReadOnlyList<string> yetkiEksikleri = [];

            // The detailed permission probe runs only when the login looks authorised and the DBA
            // path is not in use. When more than one firm is configured, all firm databases are
            // checked. Any missing item turns yetkili to false, so nothing is written, and the
            // branch below reports yetki_yetersiz with that list.
            if (yetkili && !dbaKuruldu)
            {
                var tumFirmalar = CalismaFirmalari.Coz(yapilandirma);
                var ekMikrolar = tumFirmalar is { Count: > 1 } ? tumFirmalar.Select(f => f.MikroVeritabani).ToArray() : Array.Empty<string>();
                yetkiEksikleri = await KurulumYetkiYoklamasi.EksiklerAsync(conn, merkez ?? MikroMerkeziVeritabani.Adi(yapilandirma), ekMikrolar, ct);
                if (yetkiEksikleri.Count > 0)
                {
                    logger.LogWarning("Kurulum: kimlik seçilen Mikro'da yetkili ama eksikler var, hiçbir şey yazılmadı: {Eksikler}", string.Join("; ", yetkiEksikleri));
                    yetkili = false;
                }
            }

            // Verify-only branch: neither database creation nor scripts run here.
            if (dbaKuruldu || !yetkili)
            {
                var semaVar = false;
                // Schema detection switches the connection into the application database. An SQL
                // error, such as no access, counts as no schema. The DBA checks below run only
                // when that switch succeeded, so their queries run in the application database.
                if (await SemaKurucu.VeritabaniVarMiAsync(conn, uygulamaDb, ct))
                {
                    try
                    {
                        conn.ChangeDatabase(uygulamaDb);
                        semaVar = await SemaKurucu.SemaVarMiAsync(conn, ct);
                    }
                    catch (SqlException)
                    {
                        semaVar = false;
                    }
                }

                if (dbaKuruldu && semaVar)
                {
                    // On this path the login that was entered becomes the application identity,
                    // and its password is returned unchanged in the report.
                    logger.LogWarning("Kurulum: DBA yolu — girilen kimlik uygulama kimliği olarak kabul edildi ({Kullanici}), {Db}",
                        string.IsNullOrWhiteSpace(kullanici) ? "(Windows)" : kullanici, uygulamaDb);
                    var dbaUyarilari = new List<string>();
                    var gorunumUyarisi = await KullaniciGorunumuYoklaAsync(conn, string.IsNullOrWhiteSpace(kullanici) ? "(Windows kimliği)" : kullanici, ct);
                    if (gorunumUyarisi is not null)
                        dbaUyarilari.Add(gorunumUyarisi);

                    // The DBA gates run in order: the synonym target check, then the remaining
                    // wrong targets, then the leftover rows, then the target record. Each failure
                    // returns a report that still carries the central database name.
                    var hedefHatasi = await SemaKurucu.DbaHedefDenetleAsync(conn, veritabani, ct);
                    if (hedefHatasi is not null)
                    {
                        logger.LogWarning("Kurulum: DBA yolu — synonym hedefi seçili firma değil ({Secili}): {Hata}", veritabani, hedefHatasi);
                        return SemaKurulumRaporu.Hata("dba_hedef", hedefHatasi, true) with { MerkeziVeritabani = merkez };
                    }

                    var dbaYanlislar = await SemaKurucu.KalanYanlisHedeflerAsync(conn, veritabani, false, ct);
                    if (dbaYanlislar.Count > 0)
                    {
                        var yarimMesaji = VeritabaniKimligi.DbaSynonymYarimMesaji(uygulamaDb, veritabani, dbaYanlislar);
                        logger.LogWarning("Kurulum: DBA yolu — yeniden hedefleme yarım ({Secili}): {Hata}", veritabani, yarimMesaji);
                        return SemaKurulumRaporu.Hata("synonym_yarim", yarimMesaji, true) with { MerkeziVeritabani = merkez };
                    }

                    // The names to keep: the chosen firm database, the central database and, in
                    // multi-firm mode, every configured firm database. They are passed to the
                    // leftover scan.
                    string[] korunanlar =
                    [
                        veritabani,
                        merkez ?? MikroMerkeziVeritabani.Adi(yapilandirma),
                        .. CalismaFirmalari.CokFirmaliMi(yapilandirma)
                            ? CalismaFirmalari.Coz(yapilandirma).Select(f => f.MikroVeritabani)
                            : Array.Empty<string>(),
                    ];
                    dbaUyarilari.AddRange(await semaKurucu.DbaKalintiSatirlariAsync(conn, UygulamaLoginAdi(), korunanlar, oncekiMikrolar,
                        merkez is null || !oncekiKosuIzi || CalismaFirmalari.CokFirmaliMi(yapilandirma) ? null : oncekiMerkez, ct));

                    // The target record is written on the DBA path too. A stop result from it
                    // becomes a hedef_kaydi report with SemaVar set to true.
                    var dbaKaydi = await semaKurucu.HedefKaydiYazAsync(conn, uygulamaDb, [("CaltavexMikroHedef", veritabani)], ct);
                    var dbaKapisi = HedefKaydiKapisi(dbaKaydi);
                    if (dbaKapisi is not null)
                        return dbaKapisi with { SemaVar = true, MerkeziVeritabani = merkez };

                    dbaUyarilari.AddRange(dbaKaydi.Uyarilar);
                    return new SemaKurulumRaporu(true, null, null, kullanici, sifre, 0, 0, dbaUyarilari, true, true, uygulamaDb, 0, satici, merkez);
                }

                // DBA path without a schema gives sema_yok. On the non-DBA path, yetki_yetersiz is
                // returned with semaVar, so the caller knows whether a schema already exists.
                if (dbaKuruldu)
                    return SemaKurulumRaporu.Hata("sema_yok", $"'{uygulamaDb}' veritabanında uygulama şeması bulunamadı; DBA betiği henüz koşulmamış görünüyor ya da girilen kimlik o veritabanına giremiyor.", false) with { MerkeziVeritabani = merkez };

                return SemaKurulumRaporu.Hata("yetki_yetersiz", KurulumYetkiYoklamasi.YetersizMesaji(yetkiEksikleri), semaVar) with { MerkeziVeritabani = merkez };
            }

            // Checked only on the building path. The message explains that the created SQL login
            // could not sign in while the server is in this mode.
            if (await SemaKurucu.YalnizWindowsKimligiMiAsync(conn, ct))
            {
                return SemaKurulumRaporu.Hata("kimlik_kipi",
                    "SQL Server 'yalnız Windows kimliği' kipinde. Ürün kendi SQL kullanıcısıyla bağlanır, bu kipte o kullanıcı oturum açamaz ve kurulum çalışmayan bir sonuç üretirdi. SSMS'te sunucuya sağ tıklayın → Properties → Security → 'SQL Server and Windows Authentication mode' seçin ve SQL Server hizmetini yeniden başlatın; sonra bu adımı tekrarlayın.",
                    false) with { MerkeziVeritabani = merkez };
            }

            var loginAdi = UygulamaLoginAdi();
            // A new password is generated on every run. A firm list with more than one entry goes
            // to the multi-firm builder. One or zero entries use the single chosen database.
            var uygulamaSifresi = VeritabaniKimligi.SifreUret();
            var acikModuller = AcikModuller();
            var collation = await SemaKurucu.CollationAsync(conn, ct);
            var firmalar = CalismaFirmalari.Coz(yapilandirma);
            if (firmalar.Count > 1)
                return await CokFirmaliSemaKurAsync(conn, firmalar, loginAdi, uygulamaSifresi, uygulamaDb, veritabani, collation, satici, acikModuller, merkez, oncekiMerkez, oncekiMikrolar, ct);

            // The single-firm order is: create the database (which may give an auto-close
            // warning), switch into it, point the synonyms at the firm database, stop on dropped
            // batches, and stop on synonyms that still point elsewhere. Only then are the scripts
            // applied, so they never run against half-retargeted synonyms.
            var autoCloseUyarisi = await semaKurucu.VeritabaniOlusturAsync(conn, uygulamaDb, collation, ct);
            conn.ChangeDatabase(uygulamaDb);
            var synonymSonucu = await semaKurucu.SynonymKurAsync(conn, veritabani, ct, true);
            var synonym = synonymSonucu.Acilan;
            var batchKapisi = SynonymBatchKapisi(synonymSonucu, uygulamaDb, veritabani);
            if (batchKapisi is not null)
                return batchKapisi with { MerkeziVeritabani = merkez };

            var yarim = await YenidenHedeflemeYarimMiAsync(conn, uygulamaDb, veritabani, false, ct);
            if (yarim is not null)
                return yarim with { MerkeziVeritabani = merkez };

            var sonuc = await semaKurucu.UygulaAsync(conn, LisansNabizService.SurumDamgasi(), ct, null, null, acikModuller);
            var acilanlar = new List<int>();
            // Checked before KimlikKurAsync can create the login, so it records whether the login
            // existed before this run. acilanlar is filled by the identity steps and passed on to
            // later steps.
            var loginOnceVardi = await SemaKurucu.LoginVarMiAsync(conn, loginAdi, ct);
            IReadOnlyList<string> uyarilar =
            [
                .. YenidenHedeflemeSatirlari(synonymSonucu, veritabani),
                .. sonuc.Uyarilar,
                .. await semaKurucu.KimlikKurAsync(conn, loginAdi, uygulamaSifresi, uygulamaDb, veritabani, acikModuller, acilanlar, ct),
            ];
            // The auto-close warning, when there is one, is appended after the retarget, script
            // and identity warnings.
            if (autoCloseUyarisi is not null)
                uyarilar = [.. uyarilar, autoCloseUyarisi];

            var merkezHedef = merkez ?? MikroMerkeziVeritabani.Adi(yapilandirma);
            try
            {
                uyarilar = [.. uyarilar, .. await semaKurucu.MerkeziYetkiKurAsync(conn, loginAdi, merkezHedef, acilanlar, ct)];
            }
            catch (SqlException yetkiHatasi)
            {
                logger.LogWarning(yetkiHatasi, "Kurulum: merkezi veritabanı ({Merkez}) kullanıcısı açılamadı (no {No})", merkezHedef, yetkiHatasi.Number);
                return SemaKurulumRaporu.Hata("yetki_yetersiz", MerkeziYetkiHatasi(merkezHedef, yetkiHatasi.Message), true) with { MerkeziVeritabani = merkez };
            }

            // The leftover-user scan runs only when the login already existed, because a login
            // created in this run cannot have leftovers from an earlier attempt.
            if (loginOnceVardi)
            {
                uyarilar = [.. uyarilar, .. await semaKurucu.KalintiKullanicilariKaldirAsync(conn, loginAdi, [veritabani], [merkezHedef], acilanlar, merkez is null ? null : oncekiMerkez, oncekiMikrolar, ct)];
            }
            else
            {
                logger.LogInformation("Kurulum: {Login} bu koşuda ilk kez açıldı — önceki denemeden kalan kullanıcı taraması gereksiz", loginAdi);
            }

            // A failed firm schema check adds warning lines and broken-gate lines, but it does not
            // stop setup.
            var mikroRaporu = await MikroSemaDenetimi.DenetleAsync(conn, veritabani, acikModuller, logger, ct);
            if (!mikroRaporu.Temiz)
                uyarilar = [.. uyarilar, .. mikroRaporu.UyariSatirlari(), .. MikroSemaKatalogu.AcikKirikKapilar(mikroRaporu, yapilandirma)];

            // Signs in with the new login and password, with pooling off so that a real fresh
            // sign-in is made. A failure becomes a warning, not an error.
            var kimlikUyarisi = await UygulamaKimligiYoklaAsync(sunucu, uygulamaDb, loginAdi, uygulamaSifresi, sifrelemeKapali, ct);
            if (kimlikUyarisi is not null)
                uyarilar = [.. uyarilar, kimlikUyarisi];

            // The target record is written last. A stop result returns with SemaVar set to true,
            // because the schema is already built at this point.
            var hedefKaydi = await semaKurucu.HedefKaydiYazAsync(conn, uygulamaDb, [("CaltavexMikroHedef", veritabani)], ct);
            var kayitKapisi = HedefKaydiKapisi(hedefKaydi);
            if (kayitKapisi is not null)
                return kayitKapisi with { SemaVar = true, MerkeziVeritabani = merkez };

            uyarilar = [.. uyarilar, .. hedefKaydi.Uyarilar];
            logger.LogWarning("Kurulum: şema kuruldu — {App} (Mikro: {Mikro}, merkez: {Merkez}, {Synonym} synonym): {Uygulanan} betik uygulandı, {Atlanan} atlandı, login {Login}, {Uyari} uyarı",
                uygulamaDb, veritabani, merkezHedef, synonym, sonuc.Uygulanan.Count, sonuc.Atlanan, loginAdi, uyarilar.Count);
            // On success the report carries the generated login and password, the count of applied
            // scripts and the count of skipped scripts.
            return new SemaKurulumRaporu(true, null, null, loginAdi, uygulamaSifresi, sonuc.Uygulanan.Count, sonuc.Atlanan, uyarilar, false, true, uygulamaDb, synonym, satici, merkez);
        }
        catch (SqlException ex)
        {
            // These error reports do not carry MerkeziVeritabani. Exceptions other than SQL errors
            // and InvalidOperationException propagate to the caller.
            logger.LogWarning(ex, "Kurulum: şema kurulumu SQL hatası (no {No})", ex.Number);
            return SemaKurulumRaporu.Hata("sql", ex.Message, false);
        }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning(ex, "Kurulum: şema betiği düştü");
            return SemaKurulumRaporu.Hata("sema", ex.Message, false);
        }
    }

    private async Task<SemaKurulumRaporu> CokFirmaliSemaKurAsync(SqlConnection conn, IReadOnlyList<CalismaFirmasi> firmalar, string loginAdi, string uygulamaSifresi, string ortakVeritabani, string varsayilanMikro, string collation, JsonObject? satici, IReadOnlySet<string> acikModuller, string? merkez, string oncekiMerkez, IReadOnlyCollection<string> oncekiMikrolar, CancellationToken ct)
    {
        // The shared database gets the scripts scoped to Ortak. Each firm then gets its own
        // database with synonyms to its firm database and to the shared database, followed by the
        // Firma-scoped scripts. The login, central permissions, cleanup and target records come
        // last. A gate failure returns at once with the firm code as a prefix, and firms built
        // earlier in the loop stay built.
        var hepsi = SemaBetikleri.Yukle(null);
        var uyarilar = new List<string>();
        var uygulanan = 0;
        var atlanan = 0;
        var synonym = 0;
        var merkezler = new List<string>();
        if (merkez is not null)
            merkezler.Add(merkez);
        // Becomes true if the first central lookup or any firm's central lookup fails. Cleanup
        // then receives null in place of the previous central database.
        var merkezEksik = merkez is null;

        var ortakUyarisi = await semaKurucu.VeritabaniOlusturAsync(conn, ortakVeritabani, collation, ct);
        if (ortakUyarisi is not null)
            uyarilar.Add(ortakUyarisi);
        // The shared database uses the collation read from the initial connection.
        conn.ChangeDatabase(ortakVeritabani);
        var ortakSonuc = await semaKurucu.UygulaAsync(conn, LisansNabizService.SurumDamgasi(), ct, SemaKapsami.Suz(hepsi, TabloKapsami.Ortak), null, acikModuller);
        uygulanan += ortakSonuc.Uygulanan.Count;
        atlanan += ortakSonuc.Atlanan;
        uyarilar.AddRange(ortakSonuc.Uyarilar);

        foreach (var firma in firmalar)
        {
            var firmaDb = CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortakVeritabani);
            // A firm with a blank database name falls back to the database chosen in the wizard.
            var mikro = string.IsNullOrWhiteSpace(firma.MikroVeritabani) ? varsayilanMikro : firma.MikroVeritabani;
            conn.ChangeDatabase(mikro);
            // Collation and central database are read from each firm's own database, so each
            // firm's application database matches the database it reads from. Central names are
            // collected once, compared ordinally.
            var firmaCollation = await SemaKurucu.CollationAsync(conn, ct);
            var firmaMerkezi = await semaKurucu.MerkeziVeritabaniBulAsync(conn, ct);
            if (firmaMerkezi is null)
                merkezEksik = true;
            else if (!merkezler.Contains(firmaMerkezi, StringComparer.Ordinal))
                merkezler.Add(firmaMerkezi);

            var olusturmaUyarisi = await semaKurucu.VeritabaniOlusturAsync(conn, firmaDb, firmaCollation, ct);
            if (olusturmaUyarisi is not null)
                uyarilar.Add(firma.Kod + ": " + olusturmaUyarisi);

            conn.ChangeDatabase(firmaDb);
            var mikroSynonym = await semaKurucu.SynonymKurAsync(conn, mikro, ct, true);
            var ortakSynonym = await semaKurucu.OrtakSynonymKurAsync(conn, ortakVeritabani, ct, true);
            synonym += mikroSynonym.Acilan + ortakSynonym.Acilan;
            uyarilar.AddRange(YenidenHedeflemeSatirlari(mikroSynonym, mikro)
                .Concat(YenidenHedeflemeSatirlari(ortakSynonym, ortakVeritabani))
                .Select(u => firma.Kod + ": " + u));

            // The firm database gate is checked before the shared database gate, and the first
            // non-null result is returned.
            var batchKapisi = SynonymBatchKapisi(mikroSynonym, firmaDb, mikro) ?? SynonymBatchKapisi(ortakSynonym, firmaDb, ortakVeritabani);
            if (batchKapisi is not null)
                return batchKapisi with { Mesaj = firma.Kod + ": " + batchKapisi.Mesaj, MerkeziVeritabani = merkez };

            var mikroYarim = await YenidenHedeflemeYarimMiAsync(conn, firmaDb, mikro, false, ct);
            if (mikroYarim is not null)
                return mikroYarim with { Mesaj = firma.Kod + ": " + mikroYarim.Mesaj, MerkeziVeritabani = merkez };

            // The ortak flag makes the check look at synonyms that point to the shared database.
            var ortakYarim = await YenidenHedeflemeYarimMiAsync(conn, firmaDb, ortakVeritabani, true, ct);
            if (ortakYarim is not null)
                return ortakYarim with { Mesaj = firma.Kod + ": " + ortakYarim.Mesaj, MerkeziVeritabani = merkez };

            var firmaSonuc = await semaKurucu.UygulaAsync(conn, LisansNabizService.SurumDamgasi(), ct, SemaKapsami.Suz(hepsi, TabloKapsami.Firma), null, acikModuller);
            uygulanan += firmaSonuc.Uygulanan.Count;
            atlanan += firmaSonuc.Atlanan;
            uyarilar.AddRange(firmaSonuc.Uyarilar.Select(u => firma.Kod + ": " + u));

            var denetim = await MikroSemaDenetimi.DenetleAsync(conn, mikro, acikModuller, logger, ct);
            if (!denetim.Temiz)
            {
                uyarilar.AddRange(denetim.UyariSatirlari().Select(u => firma.Kod + ": " + u));
                uyarilar.AddRange(MikroSemaKatalogu.AcikKirikKapilar(denetim, yapilandirma).Select(u => firma.Kod + ": " + u));
            }

            logger.LogWarning("Kurulum: {Firma} hazır — {Db} (Mikro {Mikro}, collation {Collation})", firma.Kod, firmaDb, mikro, firmaCollation);
        }

        conn.ChangeDatabase(ortakVeritabani);
        var acilanlar = new List<int>();
        var loginOnceVardi = await SemaKurucu.LoginVarMiAsync(conn, loginAdi, ct);
        uyarilar.AddRange(await semaKurucu.CokFirmaliKimlikKurAsync(conn, loginAdi, uygulamaSifresi, ortakVeritabani, firmalar, acikModuller, acilanlar, ct));

        // If no central database was found at all, the configured default is used.
        if (merkezler.Count == 0)
            merkezler.Add(MikroMerkeziVeritabani.Adi(yapilandirma));

        // Each distinct central database gets permissions. The first failure stops the whole run,
        // and the warnings gathered so far are not returned.
        foreach (var merkeziDb in merkezler)
        {
            try
            {
                uyarilar.AddRange(await semaKurucu.MerkeziYetkiKurAsync(conn, loginAdi, merkeziDb, acilanlar, ct));
            }
            catch (SqlException ex)
            {
                logger.LogWarning(ex, "Kurulum: merkezi veritabanı ({Merkez}) kullanıcısı açılamadı (no {No})", merkeziDb, ex.Number);
                return SemaKurulumRaporu.Hata("yetki_yetersiz", MerkeziYetkiHatasi(merkeziDb, ex.Message), true) with { MerkeziVeritabani = merkez };
            }
        }

        // Distinct firm databases, with blanks replaced by the default. The comparison is ordinal,
        // so names that differ only in case are counted separately.
        var mikrolar = firmalar
            .Select(f => string.IsNullOrWhiteSpace(f.MikroVeritabani) ? varsayilanMikro : f.MikroVeritabani)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (loginOnceVardi)
            uyarilar.AddRange(await semaKurucu.KalintiKullanicilariKaldirAsync(conn, loginAdi, mikrolar, merkezler, acilanlar, merkezEksik ? null : oncekiMerkez, oncekiMikrolar, ct));

        // Target records are written only after every firm is built, with one key for the firm
        // database and one for the shared database.
        foreach (var firma in firmalar)
        {
            var firmaDb = CalismaFirmalari.UygulamaVeritabaniAdi(firma, ortakVeritabani);
            var mikro = string.IsNullOrWhiteSpace(firma.MikroVeritabani) ? varsayilanMikro : firma.MikroVeritabani;
            var hedefKaydi = await semaKurucu.HedefKaydiYazAsync(conn, firmaDb, [("CaltavexMikroHedef", mikro), ("CaltavexOrtakHedef", ortakVeritabani)], ct);
            var kayitKapisi = HedefKaydiKapisi(hedefKaydi);
            if (kayitKapisi is not null)
                return kayitKapisi with { Mesaj = firma.Kod + ": " + kayitKapisi.Mesaj, SemaVar = true, MerkeziVeritabani = merkez };
            uyarilar.AddRange(hedefKaydi.Uyarilar.Select(u => firma.Kod + ": " + u));
        }

        // This summary line is always added to a successful multi-firm report.
        uyarilar.Add($"Çok firmalı düzen: {firmalar.Count} firma veritabanı + ortak {ortakVeritabani}. "
            + "Firma tablolarından APP_KULLANICILAR'a giden yabancı anahtarlar KURULMAZ (veritabanları arası FK yok); kullanıcı bütünlüğü uygulama tarafında.");
        logger.LogWarning("Kurulum: çok firmalı şema kuruldu — ortak {Ortak} + {Sayi} firma, {Uygulanan} betik, {Synonym} synonym", ortakVeritabani, firmalar.Count, uygulanan, synonym);
        return new SemaKurulumRaporu(true, null, null, loginAdi, uygulamaSifresi, uygulanan, atlanan, uyarilar, false, true, ortakVeritabani, synonym, satici, merkez);
    }

    internal static IEnumerable<string> YenidenHedeflemeSatirlari(SynonymKurulumSonucu sonuc, string yeniHedef)
    {
        // Builds up to three summary lines plus every error line. A line is added only for a
        // non-empty list or a present note.
        var satirlar = new List<string>();
        if (sonuc.EskiHedefler.Count > 0)
            satirlar.Add(VeritabaniKimligi.YenidenHedeflemeMesaji(sonuc.EskiHedefler, yeniHedef, sonuc.YenidenHedeflenen));
        if (sonuc.YalnizDusenler.Count > 0)
            satirlar.Add($"{sonuc.YalnizDusenler.Count} synonym {yeniHedef} veritabanında karşılığı olmadığı için yalnız düşürüldü "
                + $"(eski firmayı okumasınlar): {Ozetle(sonuc.YalnizDusenler)}");
        if (sonuc.KilitNotu is not null)
            satirlar.Add("Synonym yeniden hedeflemesi yapılmadı: " + sonuc.KilitNotu);
        satirlar.AddRange(sonuc.Hatalar);
        return satirlar;

        // Caps the list of names at ten. For example, 12 names print the first 10 followed by " …
        // (+2)".
        static string Ozetle(IReadOnlyList<string> adlar)
            => adlar.Count > 10
                ? string.Join(", ", adlar.Take(10)) + $" … (+{adlar.Count - 10})"
                : string.Join(", ", adlar);
    }

    private async Task<SemaKurulumRaporu?> YenidenHedeflemeYarimMiAsync(SqlConnection conn, string uygulamaDb, string hedef, bool ortak, CancellationToken ct)
    {
        // Returns null when no synonym still points at another database. Otherwise it logs an
        // error and returns synonym_yarim with SemaVar false.
        var yanlislar = await SemaKurucu.KalanYanlisHedeflerAsync(conn, hedef, ortak, ct);
        if (yanlislar.Count == 0)
            return null;
        var mesaj = VeritabaniKimligi.SynonymYarimMesaji(uygulamaDb, hedef, yanlislar);
        logger.LogError("Kurulum: yeniden hedefleme TAMAMLANAMADI, 2. adım durduruldu — {Mesaj}", mesaj);
        return SemaKurulumRaporu.Hata("synonym_yarim", mesaj, false);
    }

    internal static SemaKurulumRaporu? SynonymBatchKapisi(SynonymKurulumSonucu sonuc, string uygulamaDb, string hedef)
        => sonuc.DusenBatchler.Count != 0
            ? SemaKurulumRaporu.Hata("synonym_yarim", VeritabaniKimligi.SynonymEksikMesaji(uygulamaDb, hedef, sonuc.DusenBatchler), false)
            : null;

    internal static SemaKurulumRaporu? HedefKaydiKapisi(HedefKaydiSonucu sonuc)
        => sonuc.Durdur is not null ? SemaKurulumRaporu.Hata("hedef_kaydi", sonuc.Durdur, false) : null;

    public static string? Adim2YarimMesaji(string? durum)
    {
        // " suruyor " matches after trimming and returns the message. "Suruyor", "tamam" and null
        // all return null, because the comparison is ordinal and case-sensitive.
        if (!string.Equals(durum?.Trim(), Adim2Suruyor, StringComparison.Ordinal))
            return null;
        return "Kurulum KAPATILMADI: son veritabanı adımı (2. adım) yarıda kaldı — hata ile döndü ya da kesildi. Yapılandırma o adımın yarım bıraktığı hâlde (firma listesi değişmiş, bağlantı ayarı ve Mikro bağlantıları eski olabilir); bu hâlde kapatılsaydı uygulama girişten sonra tabloları bulamayabilirdi. 2. adımı seçtiğiniz firma(lar)la yeniden koşun, başarıyla bitince tamamlayın.";
    }

    public IReadOnlyList<string> OncekiMikroVeritabanlari()
        =>
        [
            .. CalismaFirmalari.Coz(yapilandirma)
                .Select(f => f.MikroVeritabani)
                .Append(yapilandirma["Kurulum:MikroVeritabani"])
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d!.Trim())
                .Distinct(StringComparer.Ordinal),
        ];

    public async Task<string?> KapanisTutarlilikHatasiAsync(CancellationToken ct)
    {
        // With no application database in configuration, there is nothing to check and null is
        // returned. The connection comes from the factory, so it uses the current configuration.
        var uygulamaDb = KurulumBakimServisi.SemaTuruHedefi(yapilandirma)?.Trim();
        if (string.IsNullOrWhiteSpace(uygulamaDb))
            return null;

        var sorunlar = new List<string>();
        var firmalar = CalismaFirmalari.Coz(yapilandirma);
        await using var conn = await baglantiFabrikasi.CreateOpenConnectionAsync(ct);
        // In multi-firm mode each firm database is checked against its firm target and its shared
        // target. In single-firm mode Kurulum:MikroVeritabani is required, and a missing value is
        // itself reported as a problem.
        if (firmalar.Count > 1)
        {
            foreach (var firma in firmalar)
            {
                var firmaDb = CalismaFirmalari.UygulamaVeritabaniAdi(firma, uygulamaDb);
                conn.ChangeDatabase(firmaDb);
                await KapanisDenetleAsync(conn, firmaDb, "CaltavexMikroHedef", firma.MikroVeritabani, false, sorunlar, ct);
                await KapanisDenetleAsync(conn, firmaDb, "CaltavexOrtakHedef", uygulamaDb, true, sorunlar, ct);
            }
        }
        else
        {
            var mikro = yapilandirma["Kurulum:MikroVeritabani"]?.Trim();
            if (string.IsNullOrWhiteSpace(mikro))
            {
                sorunlar.Add(uygulamaDb + ": yapılandırmada Kurulum:MikroVeritabani yok.");
            }
            else
            {
                conn.ChangeDatabase(uygulamaDb);
                await KapanisDenetleAsync(conn, uygulamaDb, "CaltavexMikroHedef", mikro, false, sorunlar, ct);
            }
        }

        // Problems from all databases are collected before one combined message is built, so a
        // single result lists every inconsistency.
        if (sorunlar.Count == 0)
            return null;
        var mesaj = VeritabaniKimligi.KapanisTutarsizMesaji(sorunlar);
        logger.LogError("Kurulum: tamamlama DURDURULDU — {Mesaj}", mesaj);
        return mesaj;
    }

    private static async Task KapanisDenetleAsync(SqlConnection conn, string db, string kayitAdi, string hedef, bool ortak, List<string> sorunlar, CancellationToken ct)
    {
        // Runs in the connection's current database, so the caller must switch to the right
        // database before calling.
        var yanlis = await SemaKurucu.KalanYanlisHedeflerAsync(conn, hedef, ortak, ct);
        var (kayit, kayitUyusuyor) = await SemaKurucu.HedefKaydiOkuAsync(conn, kayitAdi, hedef, ct);
        var sorun = KapanisSorunu(db, hedef, yanlis, kayit, kayitUyusuyor);
        if (sorun is not null)
            sorunlar.Add(sorun);
    }

    internal static string? KapanisSorunu(string db, string hedef, IReadOnlyList<(string, int)> yanlis, string? kayit, bool kayitUyusuyor)
    {
        // Example: db "APP_1", target "F1", wrong targets [("F0",3),("",1)], record "F0" not
        // matching gives "APP_1: yapılandırma F1 diyor; 4 synonym F0, (veritabanı adı yok)
        // veritabanını gösteriyor, hedef kaydı F0 diyor." A blank record is ignored even when it
        // does not match.
        var parcalar = new List<string>();
        if (yanlis.Count > 0)
        {
            parcalar.Add($"{yanlis.Sum(y => y.Item2)} synonym "
                + string.Join(", ", yanlis.Select(y => y.Item1.Length == 0 ? "(veritabanı adı yok)" : y.Item1))
                + " veritabanını gösteriyor");
        }
        if (!string.IsNullOrWhiteSpace(kayit) && !kayitUyusuyor)
            parcalar.Add("hedef kaydı " + kayit + " diyor");
        return parcalar.Count != 0 ? $"{db}: yapılandırma {hedef} diyor; {string.Join(", ", parcalar)}." : null;
    }

    internal static string MerkeziYetkiHatasi(string merkez, string sqlMesaji)
        => $"Mikro merkezi veritabanında ({merkez}) uygulama kimliği açılamadı: {sqlMesaji} — Bu yetki olmadan "
            + "uygulamaya giriş yapılır ama giriş sonrası HER istek düşer (KULLANICILAR_VIEW merkezdeki KULLANICILAR'ı okur). Merkezi veritabanında yetkili (sysadmin) bir kimlikle tekrar deneyin ya da DBA betiğini indirip SSMS'te koşturun (6. bölüm merkezi veritabanı yetkisidir).";

    internal static async Task<string?> KullaniciGorunumuYoklaAsync(SqlConnection conn, string kimlik, CancellationToken ct)
    {
        try
        {
            // Reads one row with a 15-second limit and ignores the value. Only whether the query
            // can run at all matters.
            await using var cmd = new SqlCommand("SELECT TOP (1) KULLANICI_NO FROM dbo.KULLANICILAR_VIEW", conn) { CommandTimeout = 15 };
            await cmd.ExecuteScalarAsync(ct);
            return null;
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            return KullaniciGorunumuUyarisi(kimlik, ex.Number, ex.Message);
        }
    }

    internal static string KullaniciGorunumuUyarisi(string kimlik, int hataNo, string sqlMesaji)
    {
        var giris = $"Uygulama kimliği ({kimlik}) Mikro kullanıcı listesini (KULLANICILAR_VIEW) okuyamıyor — SQL {hataNo}: {sqlMesaji}. ";
        // Error numbers 229, 230 and 916 get the advice to grant permission. 208 gets the advice
        // that the view or central database is missing. Any other number gets the support line.
        var yetkiHatasi = hataNo is 229 or 230 or 916;
        return giris + "Uygulamaya giriş yapılır ama giriş sonrası HER istek düşer. "
            + (yetkiHatasi
                ? "Mikro merkezi veritabanında bu kimliğe kullanıcı ve KULLANICILAR okuma yetkisi verilmeli (DBA betiği, 6. bölüm)."
                : hataNo == 208
                    ? "Bu Mikro'da KULLANICILAR_VIEW ya da merkezi veritabanı bulunamadı; Mikro kurulumunu kontrol edin."
                    : "Destek hattına iletin.");
    }

    private async Task<string?> UygulamaKimligiYoklaAsync(string sunucu, string uygulamaDb, string loginAdi, string sifre, bool sifrelemeKapali, CancellationToken ct)
    {
        try
        {
            var kurucu = KurulumKurucusu(sunucu, uygulamaDb, loginAdi, sifre, sifrelemeKapali);
            // Pooling is turned off so the probe opens a real new session with the new
            // credentials.
            kurucu.Pooling = false;
            await using var conn = new SqlConnection(kurucu.ConnectionString);
            await conn.OpenAsync(ct);
            return await KullaniciGorunumuYoklaAsync(conn, loginAdi, ct);
        }
        catch (SqlException ex) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Kurulum: uygulama kimliği yoklaması bağlanamadı ({Login} → {Db})", loginAdi, uygulamaDb);
            // A failed sign-in is returned as a warning line with the SQL number and message;
            // setup does not stop.
            return $"Uygulama kimliğiyle ({loginAdi}) {uygulamaDb} veritabanına bağlanılamadı — SQL {ex.Number}: {ex.Message}";
        }
    }

    public async Task<JsonObject?> SaticiKunyesiOkuAsync(SqlConnection conn, CancellationToken ct, string? merkeziVeritabani = null)
    {
        // Four reads run independently, and each failure is logged and leaves its part null.
        // FIRMALAR and SUBELER are read from the connection's current database, taking the first
        // non-cancelled row by its ordering column.
        var merkez = merkeziVeritabani ?? MikroMerkeziVeritabani.Adi(yapilandirma);
        MikroFirmaBilgisi? firma = null;
        MikroSubeBilgisi? sube = null;
        string? mersisYedek = null;

        try
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 fir_unvan, fir_unvan2, fir_FVergiDaire, fir_FVergiNo, fir_TicSicilNo " +
                "FROM dbo.FIRMALAR WHERE ISNULL(fir_iptal, 0) = 0 ORDER BY fir_sirano", conn) { CommandTimeout = 15 };
            await using var okuyucu = await cmd.ExecuteReaderAsync(ct);
            if (await okuyucu.ReadAsync(ct))
                firma = new MikroFirmaBilgisi(MetinOku(okuyucu, 0), MetinOku(okuyucu, 1), MetinOku(okuyucu, 2), null, MetinOku(okuyucu, 3), MetinOku(okuyucu, 4));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Kurulum: FIRMALAR okunamadı, künye eksik kalacak");
        }

        try
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 sube_Mahalle, sube_Cadde, sube_Sokak, sube_Semt, sube_Apt_No, sube_Daire_No, " +
                "sube_Posta_Kodu, sube_Ilce, sube_Il, sube_TelUlkeKodu, sube_TelBolgekodu, sube_TelNo1, " +
                "sube_TelFaxno, sube_yetkili_email, Sube_MersisNo " +
                "FROM dbo.SUBELER WHERE ISNULL(Sube_iptal, 0) = 0 ORDER BY Sube_no", conn) { CommandTimeout = 15 };
            await using var okuyucu = await cmd.ExecuteReaderAsync(ct);
            if (await okuyucu.ReadAsync(ct))
            {
                sube = new MikroSubeBilgisi(
                    MetinOku(okuyucu, 0), MetinOku(okuyucu, 1), MetinOku(okuyucu, 2), MetinOku(okuyucu, 3), MetinOku(okuyucu, 4),
                    MetinOku(okuyucu, 5), MetinOku(okuyucu, 6), MetinOku(okuyucu, 7), MetinOku(okuyucu, 8), MetinOku(okuyucu, 9),
                    MetinOku(okuyucu, 10), MetinOku(okuyucu, 11), MetinOku(okuyucu, 12), MetinOku(okuyucu, 13), MetinOku(okuyucu, 14));
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Kurulum: SUBELER okunamadı, adres/telefon eksik kalacak");
        }

        try
        {
            // Fallback registration number: the first non-cancelled branch whose value is not
            // blank, in case the first branch row lacks one.
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 Sube_MersisNo FROM dbo.SUBELER " +
                "WHERE ISNULL(Sube_iptal, 0) = 0 AND LTRIM(RTRIM(ISNULL(Sube_MersisNo, ''))) <> '' " +
                "ORDER BY Sube_no", conn) { CommandTimeout = 15 };
            var deger = await cmd.ExecuteScalarAsync(ct);
            mersisYedek = deger?.ToString();
        }
        catch (Exception ex)
        {
            logger.LogInformation(ex, "Kurulum: Mersis yedeği okunamadı");
        }

        // Tax office name lookup runs only when a firm row was read and its tax office code is not
        // empty. The code is matched against either of two code columns in the central database.
        if (firma is not null && !SaticiKunyesi.Bos(firma.VergiDairesiKodu))
        {
            try
            {
                await using var cmd = new SqlCommand(
                    "SELECT TOP 1 LTRIM(RTRIM(Vgd_adi)) FROM " + MikroMerkeziVeritabani.Nesne(merkez, "VERGI_DAIRELERI") +
                    " WHERE ISNULL(Vgd_iptal, 0) = 0" +
                    " AND (LTRIM(RTRIM(Vgd_orj_kod)) = @kod OR LTRIM(RTRIM(Vgd_Kodu)) = @kod)", conn) { CommandTimeout = 15 };
                cmd.Parameters.AddWithValue("@kod", firma.VergiDairesiKodu!.Trim());
                var ad = (await cmd.ExecuteScalarAsync(ct))?.ToString();
                if (!string.IsNullOrWhiteSpace(ad))
                    firma = firma with { VergiDairesiAdi = ad };
            }
            catch (Exception ex)
            {
                logger.LogInformation(ex, "Kurulum: vergi dairesi adı çözülemedi ({Merkez}), kod yazılacak", merkez);
            }
        }

        // Olustur may return null, and in that case nothing is logged and null is returned.
        var kunye = SaticiKunyesi.Olustur(firma, sube, mersisYedek);
        if (kunye is not null)
            logger.LogWarning("Kurulum: PDF künyesi Mikro'dan türetildi — {Ozet}", SaticiKunyesi.Ozet(kunye));
        return kunye;
    }

    public string DbaBetigi(string mikroVeritabani, string? merkeziVeritabani = null)
        => VeritabaniKimligi.DbaBetigi(
            UygulamaLoginAdi(),
            mikroVeritabani,
            UygulamaVeritabaniAdi(),
            AcikModuller(),
            SemaBetikleri.Yukle(null),
            MikroMerkeziVeritabani.GecerliMi(merkeziVeritabani) ? merkeziVeritabani!.Trim() : MikroMerkeziVeritabani.Adi(yapilandirma));

    public static string BaglantiDizesiKur(string sunucu, string veritabani, string? kullanici, string? sifre, bool sifrelemeKapali = false)
    {
        // Runtime connection string, unlike the setup builder: the database is required, the
        // connect timeout is 5 seconds, and the pool holds between 2 and 50 connections.
        var kurucu = new SqlConnectionStringBuilder
        {
            DataSource = sunucu,
            InitialCatalog = veritabani,
            TrustServerCertificate = true,
            ConnectTimeout = 5,
            MaxPoolSize = 50,
            MinPoolSize = 2,
        };
        if (sifrelemeKapali)
            kurucu.Encrypt = SqlConnectionEncryptOption.Optional;
        // A blank user means integrated security. Otherwise SQL authentication is used, and a null
        // password becomes an empty string.
        if (string.IsNullOrWhiteSpace(kullanici))
        {
            kurucu.IntegratedSecurity = true;
        }
        else
        {
            kurucu.UserID = kullanici;
            kurucu.Password = sifre ?? "";
        }
        return kurucu.ConnectionString;
    }

    internal static string? MetinOku(SqlDataReader okuyucu, int sira)
        => okuyucu.IsDBNull(sira) ? null : okuyucu.GetValue(sira)?.ToString();
}
