/*
 * Manages staff accounts on top of IKullaniciYonetimiRepository: opening accounts (including a
 * one-time first administrator), password changes, name and representative-code edits, role and
 * active-state changes, permanent deletion, Mikro user-number mapping and per-role permission deny
 * lists. Most public operations first trim and validate their input, then read the target row
 * through HedefOkuAsync and apply the caller-scope rules, and only then make a single repository
 * write and log it. Only the "sales:gelistirici" scope may assign the developer role or edit
 * developer accounts. Every rejection is a KullaniciYonetimiHatasi carrying a short code plus a
 * user-facing message. The optional MikroDamgaKurali options turn on a mode where a new account's
 * id is the chosen Mikro number.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.KullaniciYonetimi;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>Personel hesapları: açma, şifre, bilgi, rol, aktiflik, Mikro eşlemesi ve rol yetkileri.</summary>
public class KullaniciYonetimiService
{
    private readonly IKullaniciYonetimiRepository _repository;
    private readonly ILogger<KullaniciYonetimiService> _logger;
    /// <summary>
    /// Optional options monitor; when it is not registered, the numbered-identity rule counts as
    /// off.
    /// </summary>
    private readonly IOptionsMonitor<MikroDamgaKurali>? _damga;

    /// <summary>
    /// The options parameter defaults to null, so the service can be built with only a repository
    /// and a logger.
    /// </summary>
    public KullaniciYonetimiService(IKullaniciYonetimiRepository repository, ILogger<KullaniciYonetimiService> logger,
        IOptionsMonitor<MikroDamgaKurali>? damga = null)
    {
        _repository = repository;
        _logger = logger;
        _damga = damga;
    }

    /// <summary>Numara ile kimlik kuralı açık mı?</summary>
    private bool NumaraKimlikle => _damga?.CurrentValue.NumaraKimlikle ?? false;

    /// <summary>Şifre alt sınırı (karakter).</summary>
    private const int AsgariSifreUzunlugu = 6;
    /// <summary>BCrypt'in sessizce kestiği sınır (bayt) — bunun üstü için açık hata dönülür.</summary>
    private const int EnUzunSifreBayti = 72;
    /// <summary>
    /// Upper limit for the full name in characters. Only BilgiDegistirAsync checks it.
    /// </summary>
    private const int AdSoyadSiniri = 100;
    /// <summary>Temsilci kodu üst sınırı (karakter).</summary>
    private const int TemsilciKoduSiniri = 2000;

    /// <summary>Personel rolleri ve açıklamaları.</summary>
    private static readonly (string Rol, string Aciklama)[] PersonelRolleri =
    {
        ("yonetici", "Tam erişim; kullanıcı yönetebilir"),
        ("mudur", "Tüm carileri görür, plasiyer kapsamı yok"),
        ("muhasebeci", "Muhasebe ekranları; yönetici uçlarının bir kısmına erişir"),
        ("plasiyer", "Yalnız kendi temsilci kodundaki cariler"),
        ("depocu", "Depo/irsaliye ekranları; cari verisine erişmez"),
        ("kullanici", "Asgari erişim: yalnız mesajlar, geri bildirim ve kataloglar"),
        ("gelistirici", "Her kapıyı açar — YALNIZ geliştirici atayabilir"),
    };

    /// <summary>
    /// Lists every staff role with its description and whether the given caller scope may assign
    /// it. Only "gelistirici" can come back as not assignable, and that happens whenever the scope
    /// is anything other than "sales:gelistirici", including null.
    /// </summary>
    public static IReadOnlyList<RolSecenegi> Roller(string? isteyenScope)
        => PersonelRolleri.Select(r => new RolSecenegi(r.Rol, r.Aciklama, AtayabilirMi(r.Rol, isteyenScope))).ToList();

    /// <summary>Geliştirici rolü yalnız geliştirici tarafından atanabilir.</summary>
    private static bool AtayabilirMi(string rol, string? isteyenScope)
        => rol != "gelistirici" || isteyenScope == "sales:gelistirici";

    /// <summary>
    /// The first and last characters must be a lowercase letter or digit, with 1 to 48 allowed
    /// characters between them, so the length is 3 to 50. Example: "a.b" matches, while "ab", ".ab"
    /// and "Ab1" do not.
    /// </summary>
    private static readonly Regex KullaniciAdiDeseni =
        new(@"^[a-z0-9][a-z0-9._-]{1,48}[a-z0-9]$", RegexOptions.Compiled);

    /// <summary>
    /// Passes the requester id through unchanged; any filtering by requester happens in the
    /// repository.
    /// </summary>
    public Task<IReadOnlyList<KullaniciSatiri>> ListeleAsync(int isteyenId, CancellationToken ct = default) =>
        _repository.ListeleAsync(isteyenId, ct);

    /// <summary>Yeni personel hesabı. Şifre boşsa otomatik üretilir ve yanıtta döner.</summary>
    public async Task<KullaniciAcmaYaniti> AcAsync(KullaniciAcmaIstegi istek, int yapanId, string? yapanAdi,
        string? yapanScope, CancellationToken ct = default)
    {
        // Every text field is trimmed and null is turned into an empty string. The checks that
        // follow and the values stored therefore never see surrounding spaces.
        ArgumentNullException.ThrowIfNull(istek);
        var kullaniciAdi = (istek.KullaniciAdi ?? string.Empty).Trim();
        var adSoyad = (istek.AdSoyad ?? string.Empty).Trim();
        var rol = (istek.Rol ?? string.Empty).Trim();
        var temsilci = (istek.TemsilciKodu ?? string.Empty).Trim();

        if (!KullaniciAdiDeseni.IsMatch(kullaniciAdi))
            throw new KullaniciYonetimiHatasi("gecersiz_kullanici_adi",
                "Kullanıcı adı 3-50 karakter olmalı; yalnız küçük harf, rakam, nokta, tire ve alt tire içerebilir.");
        if (adSoyad.Length == 0)
            throw new KullaniciYonetimiHatasi("ad_soyad_bos", "Ad soyad boş olamaz.");
        // Rejects unknown roles, and also rejects "gelistirici" unless the caller has the
        // developer scope.
        RolDogrula(rol, yapanScope);
        // A developer-scoped caller may open an account under the reserved name; every other
        // caller is stopped here.
        if (yapanScope != "sales:gelistirici")
            AyrilmisAdKontrol(kullaniciAdi);

        // This pre-check gives a readable error. It does not lock the name, so a concurrent insert
        // is left to the repository.
        if (await _repository.KullaniciAdiAlinmisMiAsync(kullaniciAdi, ct))
            throw new KullaniciYonetimiHatasi("kullanici_adi_alinmis", $"'{kullaniciAdi}' kullanıcı adı zaten alınmış.");

        // A blank password means one is generated. Either way the plain password goes back in the
        // response, so the caller can hand it to the new user.
        var sifre = (istek.Sifre ?? string.Empty).Trim();
        if (sifre.Length == 0) sifre = SifreUret();
        else if (sifre.Length < AsgariSifreUzunlugu)
            throw new KullaniciYonetimiHatasi("sifre_kisa", $"Şifre en az {AsgariSifreUzunlugu} karakter olmalı.");

        // Work factor 11 is used for every hash in this class.
        var hash = BCrypt.Net.BCrypt.HashPassword(sifre, workFactor: 11);
        var uyarilar = new List<string>();

        // Temsilci kodu eşleşmiyorsa ya da plasiyer temsilci kodsuz açılıyorsa hesap yine açılır, yanıtta uyarı döner.
        if (temsilci.Length > 0 && !await _repository.TemsilciKoduEslesiyorMuAsync(temsilci, ct))
            uyarilar.Add($"'{temsilci}' temsilci kodu hiçbir cariyle eşleşmiyor — plasiyer bu hâliyle boş liste görür.");
        else if (temsilci.Length == 0 && rol == "plasiyer")
            uyarilar.Add("Plasiyer rolü temsilci kodu olmadan açıldı — kullanıcı hiçbir cari göremez.");

        // A null number passes this range check. Values above short.MaxValue are rejected here
        // because the numbered path later casts the number to short.
        if (istek.MikroKullaniciNo is > 32767 or < 0)
            throw new KullaniciYonetimiHatasi("gecersiz_mikro_no", $"Mikro kullanıcı no 0-{short.MaxValue} aralığında olmalı.");

        int id;
        // There are three ways to open the account. In numbered mode the Mikro person must exist
        // and be unmapped, and the account id comes from that number. Otherwise a positive number
        // is stored as the mapping, and otherwise the account is stored with number 0.
        if (NumaraKimlikle)
        {
            // Throws when the number is missing, zero, too large, unknown to Mikro, or already
            // linked to an account.
            var mikro = await MikroKisiDogrulaAsync(istek.MikroKullaniciNo, ct);
            id = await MikroNumarasiylaAcAsync(kullaniciAdi, adSoyad, rol, temsilci, hash, mikro, yapanId, yapanAdi, ct);
        }
        else if (istek.MikroKullaniciNo is > 0)
        {
            // Reached only when numbered mode is off and the number is at least 1. Example:
            // MikroKullaniciNo = 7 is stored as the mapping for an account whose id the repository
            // chooses.
            id = await _repository.OlusturAsync(kullaniciAdi, adSoyad, rol, temsilci, hash,
                istek.MikroKullaniciNo.Value, yapanId, yapanAdi, ct);
        }
        else
        {
            // Here the number is null or 0. Only the plasiyer and mudur roles get the
            // missing-trace warning.
            if (rol is "plasiyer" or "mudur") uyarilar.Add(
                "Mikro kullanıcı no boş — bu kişinin Mikro'ya yazdığı değişikliklerde 'kim değiştirdi' izi oluşmaz.");
            // Turns a null number into 0 for the repository.
            id = await _repository.OlusturAsync(kullaniciAdi, adSoyad, rol, temsilci, hash,
                istek.MikroKullaniciNo ?? 0, yapanId, yapanAdi, ct);
        }

        _logger.LogInformation("Personel hesabı açıldı — id: {Id}, ad: {Ad}, rol: {Rol}, acan: {Acan}", id, kullaniciAdi, rol, yapanId);
        return new KullaniciAcmaYaniti(id, kullaniciAdi, adSoyad, rol, sifre, uyarilar);
    }

    /// <summary>İlk yönetici (kurulum sihirbazı). Numara ile kimlik kuralı kapalıyken Mikro numarası 0 ile açılır.</summary>
    public async Task<KullaniciAcmaYaniti> IlkYoneticiAcAsync(string? kullaniciAdi, string? adSoyad, string? sifre,
        int? mikroKullaniciNo = null, CancellationToken ct = default)
    {
        // All validation, including the check that no administrator exists yet, runs in the shared
        // pre-check before anything is hashed or written.
        var (ad, adSoyadTemiz, sifreTemiz) = await IlkYoneticiOnKontrolAsync(kullaniciAdi, adSoyad, sifre, ct);
        // Hashes the password the caller supplied, so the response carries an empty string in its
        // password slot.
        var hash = BCrypt.Net.BCrypt.HashPassword(sifreTemiz, workFactor: 11);
        int id;
        if (NumaraKimlikle)
        {
            var mikro = await MikroKisiDogrulaAsync(mikroKullaniciNo, ct);
            // In numbered mode the first administrator also needs a valid, unmapped Mikro number.
            // No acting user id is passed, and the actor name is the wizard label.
            id = await MikroNumarasiylaAcAsync(ad, adSoyadTemiz, "yonetici", string.Empty, hash, mikro, null, "kurulum sihirbazı", ct);
        }
        else id = await _repository.OlusturAsync(ad, adSoyadTemiz, "yonetici", string.Empty, hash, 0, null,
            "kurulum sihirbazı", ct);
        // Logged at warning level so that the bootstrap step stands out in the logs.
        _logger.LogWarning("Kurulum: ilk yönetici açıldı — id: {Id}, ad: {Ad}", id, ad);
        return new KullaniciAcmaYaniti(id, ad, adSoyadTemiz, "yonetici", string.Empty, Array.Empty<string>());
    }

    /// <summary>İlk yönetici açmadan önceki doğrulamalar ve normalize değerler.</summary>
    public async Task<(string Ad, string AdSoyad, string Sifre)> IlkYoneticiOnKontrolAsync(
        string? kullaniciAdi, string? adSoyad, string? sifre, CancellationToken ct = default)
    {
        // Returns the trimmed values so the caller hashes and stores exactly what was validated.
        var ad = (kullaniciAdi ?? string.Empty).Trim();
        var adSoyadTemiz = (adSoyad ?? string.Empty).Trim();
        var sifreTemiz = (sifre ?? string.Empty).Trim();

        if (!KullaniciAdiDeseni.IsMatch(ad))
            throw new KullaniciYonetimiHatasi("gecersiz_kullanici_adi",
                "Kullanıcı adı 3-50 karakter olmalı; yalnız küçük harf, rakam, nokta, tire ve alt tire içerebilir.");
        if (adSoyadTemiz.Length == 0)
            throw new KullaniciYonetimiHatasi("ad_soyad_bos", "Ad soyad boş olamaz.");
        // Unlike AcAsync, an empty password is not replaced by a generated one; it fails this
        // length check.
        if (sifreTemiz.Length < AsgariSifreUzunlugu)
            throw new KullaniciYonetimiHatasi("sifre_kisa", $"Şifre en az {AsgariSifreUzunlugu} karakter olmalı.");
        // The reserved-name check always applies on this path, with no scope exception.
        AyrilmisAdKontrol(ad);
        // Zero is passed as the excluded id, so any positive count of active administrators closes
        // this path for good once the first one exists.
        if (await _repository.DigerAktifYoneticiSayisiAsync(0, ct) > 0)
            throw new KullaniciYonetimiHatasi("yonetici_var",
                "Bu kurulumda zaten bir yönetici var; ilk yönetici yolu kapalı. Yeni hesabı yönetici açar.");
        if (await _repository.KullaniciAdiAlinmisMiAsync(ad, ct))
            throw new KullaniciYonetimiHatasi("kullanici_adi_alinmis", $"'{ad}' kullanıcı adı zaten alınmış.");
        return (ad, adSoyadTemiz, sifreTemiz);
    }

    /// <summary>Kullanıcının kendi şifresini değiştirmesi. Mevcut şifreyi BCrypt ile doğrular.</summary>
    public async Task KendiSifresiniDegistirAsync(int kullaniciId, string? mevcutSifre, string? yeniSifre,
        CancellationToken ct = default)
    {
        // Null becomes empty. The current password is not trimmed, so it is verified exactly as
        // typed.
        var mevcut = mevcutSifre ?? string.Empty;
        var yeni = yeniSifre ?? string.Empty;
        if (mevcut.Length == 0)
            throw new KullaniciYonetimiHatasi("mevcut_sifre_bos", "Mevcut şifreni yaz.");
        // The minimum length is counted after trimming, but the untrimmed new password is what
        // gets hashed.
        if (yeni.Trim().Length < AsgariSifreUzunlugu)
            throw new KullaniciYonetimiHatasi("sifre_kisa", $"Yeni şifre en az {AsgariSifreUzunlugu} karakter olmalı.");
        // BCrypt only looks at the first 72 bytes. Example: 40 characters of "ş" take 80 UTF-8
        // bytes and are rejected, although the string is only 40 characters long.
        if (System.Text.Encoding.UTF8.GetByteCount(yeni) > EnUzunSifreBayti)
            throw new KullaniciYonetimiHatasi("sifre_uzun",
                "Yeni şifre çok uzun (en çok 72 bayt; Türkçe harfler 2 bayt sayılır).");
        // Ordinal string equality; comparing the raw strings is enough to spot a reused password.
        if (mevcut == yeni)
            throw new KullaniciYonetimiHatasi("ayni_sifre", "Yeni şifre mevcut şifreyle aynı olamaz.");

        // An inactive account gets the same "not found" error as a missing one, so the caller
        // cannot tell the two apart.
        var hesap = await _repository.KendiHesabiOkuAsync(kullaniciId, ct)
            ?? throw Bulunamadi();
        if (!hesap.Aktif)
            throw Bulunamadi();
        bool dogru;
        // An empty stored hash counts as a wrong password without calling Verify.
        try { dogru = !string.IsNullOrEmpty(hesap.SifreHash) && BCrypt.Net.BCrypt.Verify(mevcut, hesap.SifreHash); }
        catch (BCrypt.Net.SaltParseException)
        {
            // A stored value that BCrypt cannot parse is logged and treated as a wrong password
            // instead of surfacing as an exception.
            _logger.LogWarning("Geçersiz sifre_hash biçimi — kullanıcı id: {Id}", kullaniciId);
            dogru = false;
        }
        if (!dogru)
            throw new KullaniciYonetimiHatasi("mevcut_sifre_hatali", "Mevcut şifre hatalı.");

        var hash = BCrypt.Net.BCrypt.HashPassword(yeni, workFactor: 11);
        // The user is passed as both target and actor. The trailing null is the reason argument
        // that SifreBelirleAsync fills in. A null result is reported as "not found", and the value
        // is logged as the number of closed sessions.
        var iptal = await _repository.SifreYenileAsync(kullaniciId, hash, kullaniciId, hesap.KullaniciAdi, ct, null)
            ?? throw Bulunamadi();
        _logger.LogInformation("Kullanıcı kendi şifresini değiştirdi — id: {Id}, ad: {Ad}, kapatılan oturum: {Iptal}",
            kullaniciId, hesap.KullaniciAdi, iptal);
    }

    /// <summary>
    /// Resets another user's password to a generated one and returns it in plain text, together
    /// with the repository's cancelled-session value.
    /// </summary>
    public async Task<SifreYenilemeYaniti> SifreYenileAsync(int id, int yapanId, string? yapanAdi, string? yapanScope,
        CancellationToken ct = default)
    {
        // The target is read before the self check, so a missing id fails as "not found" even when
        // it equals the caller's id.
        var hedef = await HedefOkuAsync(id, yapanId, ct);
        KendineDokunmaKontrol(id, yapanId, "Kendi şifreni bu ekrandan sıfırlayamazsın.");
        // Non-developers cannot reset a developer's password; the message points them to
        // deactivation instead.
        if (hedef.Rol == "gelistirici" && yapanScope != "sales:gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_sifresi",
                "Geliştirici hesabının şifresini yalnız geliştirici yenileyebilir. Hesabı kapatmak için pasifleştirebilirsiniz.");

        // The generated password is returned only in the response and never logged.
        var sifre = SifreUret();
        var hash = BCrypt.Net.BCrypt.HashPassword(sifre, workFactor: 11);
        var iptal = await _repository.SifreYenileAsync(id, hash, yapanId, yapanAdi, ct)
            ?? throw Bulunamadi();
        _logger.LogInformation("Personel şifresi yenilendi — id: {Id}, ad: {Ad}, iptal edilen oturum: {Iptal}, yapan: {Yapan}",
            id, hedef.KullaniciAdi, iptal, yapanId);
        return new SifreYenilemeYaniti(id, hedef.KullaniciAdi, sifre, iptal);
    }

    /// <summary>Şifre belirle — sıfırla'dan farkı şifreyi yöneticinin kendi girmesi.
    /// Geliştirici hesabına dokunma kuralı sıfırla ile aynı.</summary>
    public async Task<SifreYenilemeYaniti> SifreBelirleAsync(int id, string? yeniSifre, int yapanId, string? yapanAdi,
        string? yapanScope, CancellationToken ct = default)
    {
        // The password checks run before any repository read, so invalid input never reaches the
        // database.
        var yeni = yeniSifre ?? string.Empty;
        if (yeni.Trim().Length < AsgariSifreUzunlugu)
            throw new KullaniciYonetimiHatasi("sifre_kisa", $"Şifre en az {AsgariSifreUzunlugu} karakter olmalı.");
        if (System.Text.Encoding.UTF8.GetByteCount(yeni) > EnUzunSifreBayti)
            throw new KullaniciYonetimiHatasi("sifre_uzun",
                "Şifre çok uzun (en çok 72 bayt; Türkçe harfler 2 bayt sayılır).");

        var hedef = await HedefOkuAsync(id, yapanId, ct);
        KendineDokunmaKontrol(id, yapanId, "Kendi şifreni bu ekrandan belirleyemezsin; Şifre değiştir ekranını kullan.");
        if (hedef.Rol == "gelistirici" && yapanScope != "sales:gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_sifresi",
                "Geliştirici hesabının şifresini yalnız geliştirici belirleyebilir. Hesabı kapatmak için pasifleştirebilirsiniz.");

        var hash = BCrypt.Net.BCrypt.HashPassword(yeni, workFactor: 11);
        // Passes a reason text that SifreYenileAsync and KendiSifresiniDegistirAsync do not pass.
        // The response leaves the password empty because the administrator typed it.
        var iptal = await _repository.SifreYenileAsync(id, hash, yapanId, yapanAdi, ct, "yonetici sifreyi belirledi")
            ?? throw Bulunamadi();
        _logger.LogInformation("Personel şifresi yönetici tarafından belirlendi — id: {Id}, ad: {Ad}, iptal edilen oturum: {Iptal}, yapan: {Yapan}",
            id, hedef.KullaniciAdi, iptal, yapanId);
        return new SifreYenilemeYaniti(id, hedef.KullaniciAdi, string.Empty, iptal);
    }

    /// <summary>Ad soyad ve temsilci kodu düzelt — kullanıcı adı/rol/şifre DEĞİŞMEZ; bunlar ayrı uçlar.
    /// Geliştirici hesabına yalnız geliştirici dokunur.</summary>
    public async Task<KullaniciBilgiYaniti> BilgiDegistirAsync(int id, KullaniciBilgiIstegi? istek, int yapanId,
        string? yapanAdi, string? yapanScope, CancellationToken ct = default)
    {
        // Accepts a null request and treats it as empty fields, which then fail the empty-name
        // check.
        var adSoyad = (istek?.AdSoyad ?? string.Empty).Trim();
        var temsilci = (istek?.TemsilciKodu ?? string.Empty).Trim();
        if (adSoyad.Length == 0)
            throw new KullaniciYonetimiHatasi("ad_soyad_bos", "Ad soyad boş olamaz.");
        if (adSoyad.Length > AdSoyadSiniri)
            throw new KullaniciYonetimiHatasi("ad_soyad_uzun", $"Ad soyad en çok {AdSoyadSiniri} karakter olabilir.");
        if (temsilci.Length > TemsilciKoduSiniri)
            throw new KullaniciYonetimiHatasi("temsilci_uzun", $"Temsilci kodu en çok {TemsilciKoduSiniri} karakter olabilir.");

        var hedef = await HedefOkuAsync(id, yapanId, ct);
        if (hedef.Rol == "gelistirici" && yapanScope != "sales:gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_hesabi",
                "Geliştirici hesabının bilgilerini yalnız geliştirici düzenleyebilir.");
        // Ordinal comparison of the trimmed input with the stored values. Example: a stored name
        // "Ali Veli" and an input " Ali Veli " count as no change.
        if (string.Equals(hedef.AdSoyad, adSoyad, StringComparison.Ordinal)
            && string.Equals(hedef.TemsilciKodu, temsilci, StringComparison.Ordinal))
            throw new KullaniciYonetimiHatasi("degisiklik_yok", "Bilgilerde değişiklik yok.");

        var uyarilar = new List<string>();
        // The representative code is saved even when it matches no customer; the result only adds
        // a warning.
        if (temsilci.Length > 0 && !await _repository.TemsilciKoduEslesiyorMuAsync(temsilci, ct))
            uyarilar.Add($"'{temsilci}' temsilci kodu hiçbir cariyle eşleşmiyor — plasiyer bu hâliyle boş liste görür.");
        else if (temsilci.Length == 0 && hedef.Rol == "plasiyer")
            uyarilar.Add("Plasiyer rolünde temsilci kodu boş — kullanıcı hiçbir cari göremez.");

        // Only a null repository result matters here and is reported as "not found"; the value
        // itself is not used further.
        var iptal = await _repository.BilgiDegistirAsync(id, adSoyad, temsilci, yapanId, yapanAdi, ct)
            ?? throw Bulunamadi();
        _logger.LogInformation("Personel bilgisi düzenlendi — id: {Id}, ad: {Ad}, yapan: {Yapan}",
            id, hedef.KullaniciAdi, yapanId);
        return new KullaniciBilgiYaniti(id, hedef.KullaniciAdi, adSoyad, temsilci, uyarilar);
    }

    /// <summary>Hesabı kalıcı sil — yalnız geliştiriciye açık, yalnız kapalı ve geliştirici olmayan hesaplarda.
    /// Depo sonucu silinen ya da silmeyi engelleyen kayıtların sayısını döner.</summary>
    public async Task<KullaniciSilmeYaniti> KaliciSilAsync(int id, int yapanId, string? yapanAdi, string? yapanScope,
        CancellationToken ct = default)
    {
        // The scope is checked before the database is read, so non-developers learn nothing about
        // whether the id exists.
        if (yapanScope != "sales:gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_gerekli", "Hesabı kalıcı silmek yalnız geliştiriciye açık.");
        var hedef = await HedefOkuAsync(id, yapanId, ct);
        KendineDokunmaKontrol(id, yapanId, "Kendi hesabını silemezsin.");
        if (hedef.Rol == "gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_silinemez",
                "Geliştirici hesabı kalıcı silinemez. Gerekirse hesabı kapatabilirsiniz.");
        // Only closed accounts can be deleted permanently.
        if (hedef.Aktif)
            throw new KullaniciYonetimiHatasi("hesap_aktif", "Önce hesabı kapatın; kalıcı silme yalnız kapalı hesaplarda yapılır.");

        // The repository reports its outcome as a status and does its own checks. Each status
        // other than Silindi becomes an error below.
        var sonuc = await _repository.KaliciSilAsync(id, yapanId, yapanAdi, ct);
        switch (sonuc.Durum)
        {
        // The cleaned-up record counts are logged as "name=count" and returned as "name: count"
        // lines.
        case KullaniciSilmeDurumu.Silindi:
            _logger.LogWarning("Personel hesabı KALICI silindi — id: {Id}, ad: {Ad}, rol: {Rol}, temizlenen: {Temizlenen}, yapan: {Yapan}",
                id, hedef.KullaniciAdi, hedef.Rol,
                string.Join(", ", sonuc.Kayitlar.Select(k => $"{k.Kayit}={k.Adet}")), yapanId);
            return new KullaniciSilmeYaniti(id, hedef.KullaniciAdi,
                sonuc.Kayitlar.Select(k => $"{k.Kayit}: {k.Adet}").ToList());
        // Blocked when the account has history. The blocking record counts are listed in the
        // message.
        case KullaniciSilmeDurumu.Engelli:
            throw new KullaniciYonetimiHatasi("islem_gecmisi_var",
                "Bu hesabın işlem geçmişi var (" + string.Join(", ", sonuc.Kayitlar.Select(k => $"{k.Kayit}: {k.Adet}")) +
                "); silinirse geçmiş kayıtlar sahipsiz kalır. Hesabı kapalı bırakın.");
        // The database user was not allowed to delete; the account stays closed.
        case KullaniciSilmeDurumu.YetkiYok:
            throw new KullaniciYonetimiHatasi("silme_yetkisi_yok",
                "Bu kurulumda veritabanı kullanıcısının silme yetkisi yok; hesap silinmedi (kapalı kalır).");
        // The row became active or turned into a developer account between the read above and the
        // delete.
        case KullaniciSilmeDurumu.Uygunsuz:
            throw new KullaniciYonetimiHatasi("hesap_aktif",
                "Hesabın durumu değişmiş (açık ya da geliştirici); silinmedi. Listeyi yenileyip tekrar deneyin.");
        // Any other status, including one added to the enum later, is reported as "not found".
        default:
            throw Bulunamadi();
        }
    }

    public async Task<KullaniciDurumYaniti> RolDegistirAsync(int id, string? yeniRol, int yapanId, string? yapanAdi,
        string? yapanScope, CancellationToken ct = default)
    {
        // The new role is trimmed before it is compared with the stored role, so " mudur " and
        // "mudur" count as the same role.
        yeniRol = (yeniRol ?? string.Empty).Trim();
        var hedef = await HedefOkuAsync(id, yapanId, ct);
        KendineDokunmaKontrol(id, yapanId, "Kendi rolünü değiştiremezsin.");
        if (hedef.Rol == "gelistirici" && yapanScope != "sales:gelistirici")
            throw new KullaniciYonetimiHatasi("gelistirici_hesabi",
                "Geliştirici hesabının rolünü yalnız geliştirici değiştirebilir.");
        // The new role is validated only after the target and self checks, so errors about those
        // come first.
        RolDogrula(yeniRol, yapanScope);
        if (hedef.Rol == yeniRol)
            throw new KullaniciYonetimiHatasi("degisiklik_yok", $"Kullanıcı zaten '{yeniRol}' rolünde.");
        // The last-administrator check runs only when leaving the yonetici/gelistirici pair.
        // Example: yonetici to gelistirici skips it, but yonetici to mudur runs it.
        if (YetkiliRolMu(hedef.Rol) && !YetkiliRolMu(yeniRol))
            await SonYoneticiKontrolAsync(id, ct);
        var iptal = await _repository.RolDegistirAsync(id, yeniRol, yapanId, yapanAdi, ct)
            ?? throw Bulunamadi();
        _logger.LogWarning("Personel rolü değişti — id: {Id}, ad: {Ad}, {Onceki} -> {Yeni}, iptal edilen oturum: {Iptal}, yapan: {Yapan}",
            id, hedef.KullaniciAdi, hedef.Rol, yeniRol, iptal, yapanId);
        // Returns the new role together with the unchanged active flag and the repository's
        // cancelled-session value.
        return new KullaniciDurumYaniti(id, hedef.KullaniciAdi, yeniRol, hedef.Aktif, iptal);
    }

    public async Task<KullaniciDurumYaniti> AktiflikDegistirAsync(int id, bool aktif, int yapanId, string? yapanAdi,
        CancellationToken ct = default)
    {
        var hedef = await HedefOkuAsync(id, yapanId, ct);
        KendineDokunmaKontrol(id, yapanId, "Kendi hesabını pasifleştiremezsin.");
        // Asking for the state the account already has is an error rather than a silent success.
        if (hedef.Aktif == aktif)
            throw new KullaniciYonetimiHatasi("degisiklik_yok", aktif ? "Hesap zaten aktif." : "Hesap zaten pasif.");
        // Only deactivation can remove the last privileged account, so reactivation skips the
        // check.
        if (!aktif && YetkiliRolMu(hedef.Rol))
            await SonYoneticiKontrolAsync(id, ct);
        var iptal = await _repository.AktiflikDegistirAsync(id, aktif, yapanId, yapanAdi, ct)
            ?? throw Bulunamadi();
        _logger.LogWarning("Personel hesabı {Durum} — id: {Id}, ad: {Ad}, iptal edilen oturum: {Iptal}, yapan: {Yapan}",
            aktif ? "aktifleştirildi" : "pasifleştirildi", id, hedef.KullaniciAdi, iptal, yapanId);
        return new KullaniciDurumYaniti(id, hedef.KullaniciAdi, hedef.Rol, aktif, iptal);
    }

    /// <summary>Mikro kullanıcı listesi, numara ile kimlik kuralının durumuyla birlikte.</summary>
    public async Task<MikroKullaniciListesi> MikroKullaniciListesiAsync(CancellationToken ct = default)
    {
        // The flag is read once, so the returned flag belongs to this request even if the options
        // change during the await.
        var numaraKimlikle = NumaraKimlikle;
        var liste = await _repository.MikroKullanicilariAsync(ct);
        return new MikroKullaniciListesi(numaraKimlikle, liste);
    }

    /// <summary>
    /// Returns the raw list without the rule flag, for callers that need only the Mikro users.
    /// </summary>
    public Task<IReadOnlyList<MikroKullanicisi>> MikroKullanicilariAsync(CancellationToken ct = default) =>
        _repository.MikroKullanicilariAsync(ct);

    /// <summary>Numara ile kimlik kuralı açıkken: geçerli bir Mikro numarası seçilmiş olmalı, kişi Mikro'da bulunmalı
    /// ve henüz hiçbir hesaba bağlı olmamalı — bir Mikro kişisi yalnız bir hesaba bağlanabilir.</summary>
    private async Task<MikroKullanicisi> MikroKisiDogrulaAsync(int? mikroKullaniciNo, CancellationToken ct)
    {
        // Zero counts as "no number", so in this mode 0 is rejected together with null.
        if (mikroKullaniciNo is null or <= 0)
            throw new KullaniciYonetimiHatasi("mikro_no_gerekli", $"Bu kurulumda her personel bir Mikro kullanıcısına bağlı açılır ve " +
                "kullanıcı numarası Mikro numarasıyla aynı olur: Mikro kullanıcısını seçin. Listede yoksa önce Mikro'da kullanıcı açın.");
        // Keeps the later cast to short in MikroNumarasiylaAcAsync within range.
        if (mikroKullaniciNo is > 32767)
            throw new KullaniciYonetimiHatasi("gecersiz_mikro_no", $"Mikro kullanıcı no 1-{short.MaxValue} aralığında olmalı.");
        var liste = await _repository.MikroKullanicilariAsync(ct);
        // Matches on No, and the error lists the numbers that do exist so the user can pick a
        // valid one.
        var kisi = liste.FirstOrDefault(m => m.No == mikroKullaniciNo)
            ?? throw MikroYok(mikroKullaniciNo.Value, liste);
        // Any existing link blocks the new one, so in this mode a Mikro person maps to at most one
        // account.
        if (kisi.EslenenHesaplar.Count > 0)
            throw new KullaniciYonetimiHatasi("mikro_kullanici_esli",
                $"Mikro {kisi.No} ({kisi.UzunAd ?? kisi.KisaAd}) zaten şu hesaba bağlı: {string.Join(", ", kisi.EslenenHesaplar)}. " +
                "Bu kurulumda bir Mikro kullanıcısı tek hesaba bağlanır.");
        return kisi;
    }

    /// <summary>
    /// Creates the account with id equal to the Mikro number. The cast cannot overflow because
    /// MikroKisiDogrulaAsync limits the number to 32767.
    /// </summary>
    private async Task<int> MikroNumarasiylaAcAsync(string kullaniciAdi, string adSoyad, string rol, string temsilci,
        string hash, MikroKullanicisi mikro, int? yapanId, string? yapanAdi, CancellationToken ct)
    {
        var id = await _repository.OlusturMikroNumarasiylaAsync(kullaniciAdi, adSoyad, rol, temsilci, hash,
            (short)mikro.No, yapanId, yapanAdi, ct);
        // A negative id means the repository found an existing account already using that number
        // as its id.
        if (id < 0)
            throw new KullaniciYonetimiHatasi("kimlik_dolu",
                $"Uygulamada {mikro.No} numaralı eski bir hesap var (Mikro'ya bağlı değil); Mikro {mikro.No} " +
                "için hesap açılamıyor. Destek hattına bildirin.");
        return id;
    }

    /// <summary>
    /// When the list is empty the message says it could not be read or is empty, rather than
    /// showing an empty list of numbers.
    /// </summary>
    private static KullaniciYonetimiHatasi MikroYok(int no, IReadOnlyList<MikroKullanicisi> liste) =>
        new("mikro_kullanici_yok", $"Mikro'da {no} numaralı kullanıcı yok. Tanımlı numaralar: " +
            (liste.Count == 0 ? "(liste okunamadı ya da boş)" : string.Join(", ", liste.Select(m => m.No))) + ".");

    /// <summary>Mikro eşlemesi değiştir. Numara ile kimlik kuralı açıkken numara değiştirilemez. Geçerli bir numara
    /// verilince Mikro'yu okur: kişi Mikro'da yoksa kaydetmez, aynı numaraya başka hesap bağlıysa uyarı döndürür.</summary>
    public async Task<MikroNoDegistirmeYaniti> MikroNoDegistirAsync(int id, int? mikroKullaniciNo, int yapanId,
        string? yapanAdi, CancellationToken ct = default)
    {
        // Null and 0 both mean "remove the mapping".
        var no = mikroKullaniciNo ?? 0;
        if (no is > 32767 or < 0)
            throw new KullaniciYonetimiHatasi("gecersiz_mikro_no", $"Mikro kullanıcı no 0-{short.MaxValue} aralığında olmalı (0 = eşlemeyi kaldır).");

        var hedef = await HedefOkuAsync(id, yapanId, ct);
        // In numbered mode the only accepted number is the account's own id. Example: account 12
        // may only be set to 12, and if it is already mapped to 12 the next check reports no
        // change.
        if (NumaraKimlikle && no != id)
            throw new KullaniciYonetimiHatasi("mikro_no_sabit",
                $"Bu kurulumda kullanıcı numarası Mikro numarasıyla aynıdır ({id}) ve değiştirilemez. Başka bir " +
                "Mikro kullanıcısı için yeni hesap açın; bu hesabı kapatmak için pasifleştirin.");
        if (hedef.MikroKullaniciNo == no)
            throw new KullaniciYonetimiHatasi("degisiklik_yok", no == 0 ? "Hesabın zaten Mikro eşlemesi yok." : $"Hesap zaten Mikro {no} numarasına eşli.");

        string? mikroAdi = null;
        var uyarilar = new List<string>();
        if (no > 0)
        {
            // Setting a number re-reads Mikro. An unknown number fails, but sharing a number with
            // another account only produces a warning here, unlike account opening in numbered
            // mode.
            var liste = await _repository.MikroKullanicilariAsync(ct);
            var kisi = liste.FirstOrDefault(m => m.No == no)
                ?? throw MikroYok(no, liste);
            mikroAdi = kisi.UzunAd ?? kisi.KisaAd;
            // The target's own username is dropped, so it is not reported as a conflict with
            // itself.
            var diger = kisi.EslenenHesaplar.Where(a => !string.Equals(a, hedef.KullaniciAdi, StringComparison.Ordinal)).ToList();
            if (diger.Count > 0)
                uyarilar.Add($"Mikro {no} ({mikroAdi}) şu hesaplara da eşli: {string.Join(", ", diger)}. " +
                    "Mikro ekranında bu kişilerin yazdıkları ayırt edilemez.");
        }
        else
            uyarilar.Add("Mikro eşlemesi kaldırıldı: bu kişinin Mikro'ya yazan işlemlerinin çoğu (teklif, irsaliye, onay) artık reddedilir.");

        // Builds the audit summary. The object cast makes both branches of the conditional the
        // same type. Example: from 0 to 5 with the name "Ayse" gives "mikro_kullanici_no yok -> 5
        // (Ayse)".
        var ozet = $"mikro_kullanici_no {(hedef.MikroKullaniciNo == 0 ? "yok" : (object)hedef.MikroKullaniciNo)} -> " +
            $"{(no == 0 ? "yok" : no + (mikroAdi == null ? "" : " (" + mikroAdi + ")"))}";
        // Removing the mapping sends null instead of 0 to the repository.
        var iptal = await _repository.MikroNoDegistirAsync(id, no == 0 ? null : (short)no, yapanId, yapanAdi, ozet, ct)
            ?? throw Bulunamadi();
        _logger.LogWarning("Personelin Mikro eşlemesi değişti — id: {Id}, ad: {Ad}, {Onceki} -> {Yeni}, yapan: {Yapan}",
            id, hedef.KullaniciAdi, hedef.MikroKullaniciNo, no, yapanId);
        return new MikroNoDegistirmeYaniti(id, hedef.KullaniciAdi, no, mikroAdi, uyarilar);
    }

    /// <summary>Yetkileri yönetilebilen roller — personel rolleri ve 'musteri'.</summary>
    private static IEnumerable<string> YetkiRolleri =>
        PersonelRolleri.Select(r => r.Rol).Append("musteri");

    /// <summary>
    /// Returns a new list on each call, so callers cannot change the role set.
    /// </summary>
    public static IReadOnlyList<string> YetkiYonetilebilirRoller() => YetkiRolleri.ToList();

    /// <summary>Bir rolün yetki tablosu — katalogdaki her anahtar için kapalı mı, sunucu zorluyor mu, kapsamı ne;
    /// katalogda olmayan kapalı anahtarlar da işaretlenerek eklenir.</summary>
    public async Task<RolYetkileriYaniti> RolYetkileriAsync(string? rol, CancellationToken ct = default)
    {
        // "musteri" is valid here although RolDogrula rejects it for accounts, because permissions
        // cover customers as well.
        rol = (rol ?? string.Empty).Trim();
        YetkiRolDogrula(rol);
        // Ordinal set, so keys that differ only in case count as different.
        var kapalilar = (await _repository.RolDenyListesiAsync(rol, ct)).ToHashSet(StringComparer.Ordinal);
        // Denylist'te ama katalogda olmayan anahtar da listede, açıkça işaretlenir.
        var bilinmeyen = kapalilar.Where(a => !YetkiAnahtarKatalogu.Gecerli(a)).Select(a => new RolYetkiSatiri(a,
            "⚠ Katalogda yok — büyük ihtimalle yazım hatası, hiçbir işlemi kapatmıyor.", true, false, "bilinmiyor"));
        // Each catalog key appears once. It is marked closed when it is in the deny set, and its
        // scope enum is shown in lowercase.
        var katalog = YetkiAnahtarKatalogu.Tumu.Select(a => new RolYetkiSatiri(a.Anahtar, a.Aciklama,
            kapalilar.Contains(a.Anahtar), a.SunucuZorlar, a.Kapsam.ToString().ToLowerInvariant()));
        return new RolYetkileriYaniti(rol, katalog.Concat(bilinmeyen).ToList());
    }

    /// <summary>Rol-anahtar yetkisini aç/kapat. Kapatmada anahtar katalogda olmalı. Yapanın kendi rolüne
    /// yapılan değişiklik ayrıca günlüğe yazılır.</summary>
    public async Task<YetkiDegistirmeYaniti> YetkiDegistirAsync(string? rol, string? anahtar, bool kapat,
        int yapanId, string? yapanAdi, string? yapanRol, CancellationToken ct = default)
    {
        // Both inputs are trimmed before validation and storage, so spaces around a key never
        // become part of it.
        rol = (rol ?? string.Empty).Trim();
        anahtar = (anahtar ?? string.Empty).Trim();
        YetkiRolDogrula(rol);
        // Only closing needs a catalog key. Opening may take any key, which lets an unknown key be
        // removed from the deny list.
        if (kapat && !YetkiAnahtarKatalogu.Gecerli(anahtar))
            throw new KullaniciYonetimiHatasi("gecersiz_anahtar",
                $"'{anahtar}' bilinen bir yetki anahtarı değil. Geçerli anahtarları GET /kullanicilar/yetki-anahtarlari ucundan alın.");
        var etkilendi = kapat
            ? await _repository.YetkiKapatAsync(rol, anahtar, yapanId, yapanAdi, ct)
            : await _repository.YetkiAcAsync(rol, anahtar, yapanId, yapanAdi, ct);
        // A false result from the repository means the key was already in the requested state.
        if (!etkilendi)
            throw new KullaniciYonetimiHatasi("degisiklik_yok", kapat ? "Bu işlem o rol için zaten kapalı." : "Bu işlem o rol için zaten açık.");
        // Ordinal comparison. When the caller's role is unknown (null), the extra self-role
        // warning is skipped.
        if (yapanRol is not null && string.Equals(yapanRol, rol, StringComparison.Ordinal))
            _logger.LogWarning("Yetki değişimi KENDİ ROLÜNE yapıldı — rol: {Rol}, anahtar: {Anahtar}, yapan: {Yapan}",
                rol, anahtar, yapanId);
        _logger.LogWarning("Rol yetkisi {Durum} — rol: {Rol}, anahtar: {Anahtar}, yapan: {Yapan}",
            kapat ? "KAPATILDI" : "açıldı", rol, anahtar, yapanId);
        // A key that is not in the catalog counts as not enforced by the server, so the last
        // response value is true for it.
        var sunucuZorlar = YetkiAnahtarKatalogu.Bul(anahtar)?.SunucuZorlar ?? false;
        return new YetkiDegistirmeYaniti(rol, anahtar, kapat, !sunucuZorlar);
    }

    private static void YetkiRolDogrula(string rol)
    {
        // Checks against personnel roles plus "musteri".
        if (!YetkiRolleri.Contains(rol, StringComparer.Ordinal))
            throw new KullaniciYonetimiHatasi("gecersiz_rol",
                $"'{rol}' geçerli bir rol değil. Geçerli roller: {string.Join(", ", YetkiRolleri)}");
    }

    /// <summary>
    /// Every targeted operation goes through this read, so a missing row always produces the same
    /// "bulunamadi" error.
    /// </summary>
    private async Task<KullaniciSatiri> HedefOkuAsync(int id, int isteyenId, CancellationToken ct) =>
        await _repository.OkuAsync(id, isteyenId, ct) ?? throw Bulunamadi();

    private static KullaniciYonetimiHatasi Bulunamadi() => new("bulunamadi", "Kullanıcı bulunamadı.");

    private static void AyrilmisAdKontrol(string kullaniciAdi)
    {
        // Exact, case-sensitive match on one reserved username; names that only look similar are
        // allowed.
        if (string.Equals(kullaniciAdi, "ornek.destek", StringComparison.Ordinal))
            throw new KullaniciYonetimiHatasi("ad_ayrilmis",
                $"'{kullaniciAdi}' Örnek Yazılım destek hesabına ayrılmıştır; başka bir kullanıcı adı seçin.");
    }

    private static void KendineDokunmaKontrol(int hedefId, int yapanId, string mesaj)
    {
        // Compares ids only, so it applies whatever the roles are.
        if (hedefId == yapanId) throw new KullaniciYonetimiHatasi("kendine_islem", mesaj);
    }

    private static void RolDogrula(string rol, string? yapanScope)
    {
        // Only the seven personnel roles are accepted here; "musteri" is rejected.
        if (!PersonelRolleri.Any(r => r.Rol == rol))
            throw new KullaniciYonetimiHatasi("gecersiz_rol",
                $"'{rol}' geçerli bir personel rolü değil. Geçerli roller: {string.Join(", ", PersonelRolleri.Select(r => r.Rol))}");
        if (!AtayabilirMi(rol, yapanScope))
            throw new KullaniciYonetimiHatasi("rol_atanamaz", "'gelistirici' rolünü yalnız geliştirici atayabilir.");
    }

    /// <summary>
    /// These are the two roles that count for the last-administrator rule.
    /// </summary>
    private static bool YetkiliRolMu(string rol) => rol is "yonetici" or "gelistirici";

    /// <summary>Tam yetkili rolden düşürmek ya da pasifleştirmek — sistemde başka aktif yetkili yoksa reddedilir.</summary>
    private async Task SonYoneticiKontrolAsync(int hedefId, CancellationToken ct)
    {
        // The target is excluded from the count, so zero means no other active yonetici or
        // gelistirici would remain.
        if (await _repository.DigerAktifYoneticiSayisiAsync(hedefId, ct) == 0)
            throw new KullaniciYonetimiHatasi("son_yonetici",
                "Sistemdeki son aktif yönetici — pasifleştirilemez veya rütbesi düşürülemez. Önce başka bir yönetici hesabı açın.");
    }

    private static string SifreUret()
    {
        // The alphabet has 24 letters and 8 digits, so tumu has 32 characters in all.
        const string harfler = "abcdefghijkmnpqrstuvwxyz";
        const string rakamlar = "23456789";
        const string tumu = harfler + rakamlar;
        var karakterler = new char[10];
        // Each character is drawn from RandomNumberGenerator, a cryptographic source.
        for (var i = 0; i < karakterler.Length; i++) karakterler[i] = tumu[RandomNumberGenerator.GetInt32(tumu.Length)];
        // A number from 10 to 99 is appended, so the result is always 12 characters long: 10
        // random characters and two digits.
        return $"{new string(karakterler)}{RandomNumberGenerator.GetInt32(10, 100)}";
    }
}
