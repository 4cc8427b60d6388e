/*
 * Looks up tax numbers, serves the province, tax office and sales representative lists, previews
 * the next account code for a plate, and validates and opens new customer accounts through the
 * repository. VknSorgulaAsync cleans and classifies the number, searches only lengths 10 and 11,
 * then asks the scope service about each match and blanks the details of matches the caller may
 * not see. CariAcAsync first replays an earlier result for a known request id, then checks the
 * fields in a fixed order and stops at the first failure with GecersizCariAcmaIstegiException.
 * Non-fatal findings go into a per-call warning list, which is stored with the new account and
 * also returned. The only shared state is the injected dependencies and the static lookup tables.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using Microsoft.Extensions.Logging;
using static IsYeriApi.Common.PlakaKodlari;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Cari açma iş kuralları: vergi numarası sorgusu, il / vergi dairesi / plasiyer listeleri,
/// cari kodu önizlemesi ve doğrulanmış cari açma.
/// </summary>
public class CariAcmaService : ICariAcmaService
{
    private readonly ICariAcmaRepository _repository;
    /// <summary>
    /// Decides per account code whether an identity sees a match in full or masked.
    /// </summary>
    private readonly IAuthScopeService _kapsam;
    private readonly ILogger<CariAcmaService> _logger;

    /// <summary>Cari kartın ikinci ünvanına yazılan yer tutucu.</summary>
    public const string Unvan2YerTutucu = "-";

    /// <summary>Telefon 10 hane (5551234567 formatı; ülke kodlu gelirse ülke kodu atılır).</summary>
    public const int TelefonHaneSayisi = 10;

    /// <summary>Posta kodu 5 haneli (20100 formatı).</summary>
    public const int PostaKoduHaneSayisi = 5;

    /// <summary>"Ülke Kodu"yla yazıldığında telefonun kapladığı hane (90 + 10 hane).</summary>
    private const int UlkeKoduluHaneSayisi = 12;

    /// <summary>Yurt içi ülke kodu.</summary>
    private const string UlkeKodu = "90";

    // Büyük harf kuralı Tr: "i" → "İ" (en-US ToUpper her yere "I" koyardı).
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Kabul edilen cari grubu girdileri ve karta yazılan karşılıkları.</summary>
    private static readonly Dictionary<string, string> GrupKodlari = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PESIN"] = "PEŞİN", ["PEŞİN"] = "PEŞİN",
        ["VADELI"] = "VADELİ", ["VADELİ"] = "VADELİ",
    };

    public CariAcmaService(
        ICariAcmaRepository repository,
        IAuthScopeService kapsam,
        ILogger<CariAcmaService> logger)
    {
        _repository = repository;
        _kapsam = kapsam;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<CariVknSorguSonucu> VknSorgulaAsync(
        string vkn,
        TokenValidationResult? identity,
        CancellationToken ct = default)
    {
        // The cleaned value, not the raw input, is classified, searched and returned as Vkn.
        string temiz = VergiNoDogrulama.SadeceRakam(vkn);
        VergiNoDogrulama.Tip tip = VergiNoDogrulama.Sinifla(temiz);

        // Yalnız 10 (VKN) veya 11 (TCKN) haneli numara veritabanında aranır.
        IReadOnlyList<CariVknEslesmesiDto> eslesmeler = temiz.Length is 10 or 11
            ? await _repository.VknEslesmeleriAsync(temiz, ct)
            : [];

        // MevcutCariler keeps the order and count of the repository matches; only the contents of
        // inaccessible ones change.
        return new CariVknSorguSonucu
        {
            Vkn = temiz,
            GecerliMi = tip != VergiNoDogrulama.Tip.Gecersiz,
            Tip = VergiNoDogrulama.TipMetni(tip),
            MevcutCariler = await KapsamaGoreMaskeleAsync(eslesmeler, identity, ct),
        };
    }

    /// <summary>
    /// Kullanıcının erişebildiği kartları olduğu gibi, diğerlerini kısmi (<see cref="Maskele"/>)
    /// döndürür. <paramref name="identity"/> null ise tüm eşleşmeler maskelenir.
    /// </summary>
    private async Task<IReadOnlyList<CariVknEslesmesiDto>> KapsamaGoreMaskeleAsync(
        IReadOnlyList<CariVknEslesmesiDto> eslesmeler,
        TokenValidationResult? identity,
        CancellationToken ct)
    {
        // No matches means no scope calls at all.
        if (eslesmeler.Count == 0)
        {
            return eslesmeler;
        }

        var sonuc = new List<CariVknEslesmesiDto>(eslesmeler.Count);
        foreach (CariVknEslesmesiDto eslesme in eslesmeler)
        {
            // The null check short-circuits, so without an identity the scope service is never
            // called and every match is masked. With an identity there is one scope call per
            // match, in sequence.
            bool erisim = identity is not null && await _kapsam.CanAccessCariEkraniAsync(eslesme.CariKod, identity, ct);
            sonuc.Add(erisim ? eslesme : Maskele(eslesme));
        }

        return sonuc;
    }

    /// <summary>
    /// Kapsam dışı eşleşme: temsilci, vergi dairesi, il/ilçe, adres, posta kodu ve
    /// e-Fatura/e-İrsaliye alanları boşaltılır; cari kod ve ünvan kalır.
    /// </summary>
    private static CariVknEslesmesiDto Maskele(CariVknEslesmesiDto e) => e with
    {
        TemsilciKodu = string.Empty,
        VdaireAdi = string.Empty,
        VdaireKodu = string.Empty,
        Il = string.Empty,
        Ilce = string.Empty,
        Adres = string.Empty,
        PostaKodu = string.Empty,
        EfaturaAlias = string.Empty,
        EirsaliyeAlias = string.Empty,
        Kapsamimda = false,
    };

    /// <inheritdoc />
    public IReadOnlyList<CariIlDto> Iller()
    {
        // Tumu comes from the statically imported PlakaKodlari; each call builds a new array.
        return Tumu
            .Select(il => new CariIlDto { Plaka = il.Plaka, Ad = il.Ad, MikroAdi = il.MikroAdi })
            .ToArray();
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> PlasiyerAdlariAsync(CancellationToken ct = default)
        => _repository.PlasiyerAdlariAsync(ct);

    /// <inheritdoc />
    public Task<CariVergiDaireleriSonucu> VergiDaireleriAsync(string plaka, CancellationToken ct = default)
    {
        // The plate is normalised here before the repository sees it, while the preview resolves
        // it through Bul.
        return _repository.VergiDaireleriAsync(PlakaKodlari.Normalize(plaka), ct);
    }

    /// <inheritdoc />
    public async Task<CariKodOnizlemeDto?> KodOnizlemeAsync(string plaka, CancellationToken ct = default)
    {
        // An unknown plate and an exhausted code pool both return null; only the pool case is
        // logged.
        Il? il = Bul(plaka);
        if (il is null)
        {
            return null;
        }

        string? onerilenKod = await _repository.SonrakiKodOnizlemeAsync(il.Plaka, ct);
        if (onerilenKod is null)
        {
            _logger.LogWarning("Cari kodu havuzu dolu — plaka: {Plaka}", il.Plaka);
            return null;
        }

        return new CariKodOnizlemeDto
        {
            Plaka = il.Plaka,
            Il = il.Ad,
            OnerilenKod = onerilenKod,
        };
    }

    /// <inheritdoc />
    /// <remarks>
    /// Akış (her biri kısa devre; hatalı girdi <see cref="GecersizCariAcmaIstegiException"/>):
    /// <list type="number">
    /// <item>İstek kimliği — daha önce işlenmişse mevcut cari kodu döner</item>
    /// <item>Vergi numarası — şekil</item>
    /// <item>Plaka → illerden</item>
    /// <item>Ünvan / Adres / İlçe / Vergi Dairesi — boş olamaz; Posta Kodu 5 hane</item>
    /// <item>Telefon — boşsa geçer, doluysa 10 hane</item>
    /// <item>Cari Grubu — yalnız PESIN/VADELI</item>
    /// <item>Ödeme Planı Günü — 0–365 aralığı</item>
    /// <item>Plasiyer — kullanıcıya tanımlı kodlar ya da plasiyer listesi</item>
    /// <item>Mükerrer VKN — uyarı satırı</item>
    /// </list>
    /// </remarks>
    public async Task<CariAcmaSonucu> CariAcAsync(
        CariAcmaIstek istek,
        int kullaniciId,
        string kullaniciAdi,
        short? mikroKullaniciNo,
        string? zorunluTemsilciKodu,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(istek);
        var uyarilar = new List<string>();

        // A null or blank id becomes an empty string and fails to parse; the all-zero Guid is
        // rejected even though it parses.
        if (!Guid.TryParse((istek.IstekKimligi ?? string.Empty).Trim(), out Guid istekKimligi)
            || istekKimligi == Guid.Empty)
        {
            throw new GecersizCariAcmaIstegiException("İstek kimliği (istekKimligi) geçerli bir UUID olmalı.");
        }

        // 1) İstek kimliği — aynı istek tekrar gelirse yeni cari açılmaz, önceki kod döner.
        string? oncekiKod = await _repository.IstekKimligiIleCariKoduAsync(istekKimligi, ct);
        // This runs before any validation, so a replayed id returns the stored code even if the
        // other fields have changed since. Unvan in the reply is taken from the current request.
        if (oncekiKod is not null)
        {
            _logger.LogInformation("Cari açma isteği zaten işlenmiş — istek: {Istek}, kod: {Kod}", istekKimligi, oncekiKod);
            return new CariAcmaSonucu
            {
                CariKod = oncekiKod,
                Unvan = (istek.Unvan ?? string.Empty).Trim(),
                Uyarilar = ["Bu istek daha önce işlenmiş; mevcut cari kodu döndürüldü."],
            };
        }

        // 2) VKN/TCKN şekil + tür.
        string vkn = VergiNoDogrulama.SadeceRakam(istek.VknTckn);
        VergiNoDogrulama.Tip tip = VergiNoDogrulama.Sinifla(vkn);
        // Only the wording depends on TekRakamTekrariMi; either way the request is rejected.
        if (tip == VergiNoDogrulama.Tip.Gecersiz)
        {
            throw new GecersizCariAcmaIstegiException(
                VergiNoDogrulama.TekRakamTekrariMi(vkn)
                    ? "Tüm haneleri aynı olan vergi/TC numarası kullanılamaz. Gerçek numarayı girin."
                    : "Vergi numarası (10 hane) veya TC kimlik numarası (11 hane) geçersiz.");
        }

        // 3) Plaka
        Il? il = Bul(istek.PlakaKodu);
        if (il is null)
        {
            throw new GecersizCariAcmaIstegiException("Geçerli bir il (plaka 01–81) seçilmeli.");
        }

        // 4) İl adı — plakanın Mikro adı yazılır; gelen farklıysa uyarı döner.
        string il_ = BuyukHarf(istek.Il);
        // An empty province name passes silently. Otherwise the Turkish-uppercased input is
        // compared ordinally with the plate's Mikro name, so "izmir" becomes "İZMİR" before the
        // comparison. The Mikro name is written either way.
        if (il_.Length > 0 && !il_.Equals(il.MikroAdi, StringComparison.Ordinal))
        {
            uyarilar.Add($"Adresteki il '{il.MikroAdi}' olarak yazıldı (plaka {il.Plaka}).");
        }

        string unvan = (istek.Unvan ?? string.Empty).Trim();
        if (unvan.Length == 0)
        {
            throw new GecersizCariAcmaIstegiException("Ünvan boş olamaz.");
        }

        // 5) Adres + ilçe
        string adres = (istek.Adres ?? string.Empty).Trim();
        if (adres.Length == 0)
        {
            throw new GecersizCariAcmaIstegiException("Adres boş olamaz.");
        }

        // Uppercased with tr-TR, so "merkez" is stored as "MERKEZ" and "istiklal" as "İSTİKLAL".
        string ilce = BuyukHarf(istek.Ilce);
        if (ilce.Length == 0)
        {
            throw new GecersizCariAcmaIstegiException("İlçe boş olamaz.");
        }

        // 6) Vergi dairesi
        string vad = (istek.VdaireAdi ?? string.Empty).Trim();
        if (vad.Length == 0)
        {
            throw new GecersizCariAcmaIstegiException("Vergi dairesi boş olamaz.");
        }

        // Only the digit count matters: the cleaned code must be exactly 5 digits, so 4- or
        // 6-digit codes are refused.
        string postaKodu = VergiNoDogrulama.SadeceRakam(istek.PostaKodu);
        if (postaKodu.Length != PostaKoduHaneSayisi)
        {
            throw new GecersizCariAcmaIstegiException("Posta kodu 5 haneli olmalı (örn. 20100).");
        }

        // 7) Telefon — boş ya da 10 hane (başında 0 olmadan)
        string telefon = TelefonNormalize(istek.Telefon);
        // An empty phone passes. Any other value must be exactly 10 digits after TelefonNormalize.
        if (telefon.Length != 0 && TelefonHaneSayisi != telefon.Length)
        {
            throw new GecersizCariAcmaIstegiException($"Telefon 10 haneli olmalı — başında 0 olmadan (örn. 5551234567).");
        }

        // 8) Cari grubu — yalnız PESIN/VADELI
        string grupKodu = (istek.GrupKodu ?? string.Empty).Trim();
        // The dictionary ignores case, so "vadeli" resolves to "VADELİ". The resolved value, not
        // the input, is what gets stored.
        if (!GrupKodlari.TryGetValue(grupKodu, out string? grupAdi))
        {
            throw new GecersizCariAcmaIstegiException("Cari grubu 'PESIN' veya 'VADELI' olmalı.");
        }

        // 9) Ödeme planı günü — 0–365 aralığı; vade günü eksi işaretli plan numarası olarak yazılır.
        int vade = istek.OdemePlanGun;
        // Both ends are inclusive: 0 and 365 pass, while -1 and 366 are rejected.
        if (vade < 0 || vade > 365)
        {
            throw new GecersizCariAcmaIstegiException("Ödeme planı günü 0–365 aralığında olmalı.");
        }

        // A term of 30 days is stored as plan number -30; 0 days gives 0.
        int odemePlanNo = istek.OdemePlanGun > 0 ? -istek.OdemePlanGun : 0;
        // A cash group with a term is still accepted; it only adds a warning.
        if (grupAdi == "PEŞİN" && istek.OdemePlanGun > 0)
        {
            uyarilar.Add($"Grup PEŞİN seçildi ama {istek.OdemePlanGun} gün vade yazıldı.");
        }

        // 10) Plasiyer
        string temsilciKodu = await TemsilciKoduCozAsync(istek.TemsilciKodu, zorunluTemsilciKodu, uyarilar, ct);

        // 11) Mükerrer VKN — uyarı
        IReadOnlyList<CariVknEslesmesiDto> mevcut = await _repository.VknEslesmeleriAsync(vkn, ct);
        // A duplicate tax number never blocks opening. One match names its code and title; several
        // matches give the count and the first code.
        if (mevcut.Count > 0)
        {
            uyarilar.Add(mevcut.Count == 1
                ? $"Aynı vergi numarasıyla zaten bir cari var: {mevcut[0].CariKod} — {mevcut[0].Unvan}"
                : $"Aynı vergi numarasıyla zaten {mevcut.Count} cari var (ilki: {mevcut[0].CariKod}).");
        }

        string efatura = (istek.EFaturaAlias ?? string.Empty).Trim();
        string eirsaliye = (istek.EIrsaliyeAlias ?? string.Empty).Trim();
        // The e-invoice and e-dispatch flags are stored as sent, even when their alias is empty.
        if (istek.EFaturaMukellefi && efatura.Length == 0)
        {
            uyarilar.Add("e-Fatura etiketi boş — ofis tamamlamalı.");
        }

        if (istek.EIrsaliyeMukellefi && eirsaliye.Length == 0)
        {
            uyarilar.Add("e-İrsaliye etiketi boş — ofis tamamlamalı.");
        }

        // Şirket türü ünvandan çözülür; 1 = şahıs firması.
        byte sirketTuru = SirketTuruCozumleyici.Coz(unvan);
        // Only value 1 triggers this rejection, and only together with a 10-digit VKN. A value of
        // 0 triggers neither this check nor the warning below.
        if (sirketTuru == 1 && tip == VergiNoDogrulama.Tip.Vkn)
        {
            throw new GecersizCariAcmaIstegiException(
                "Ünvan şahıs firması gibi görünüyor; şahıs firmasında TC kimlik numarası zorunludur (11 hane). Tüzel kişiyse ünvanın sonuna şirket türünü ekleyin (örn. LTD. ŞTİ. veya A.Ş.).");
        }

        if (tip == VergiNoDogrulama.Tip.Tckn && sirketTuru > 1)
        {
            uyarilar.Add("TC kimlik numarası girildi ama ünvan tüzel kişi gibi görünüyor.");
        }

        // Null and 0 are treated alike; GetValueOrDefault below writes 0 for null.
        if (mikroKullaniciNo is null or 0)
        {
            uyarilar.Add("Mikro kullanıcı eşleşmeniz yok — kayıt sahipsiz kullanıcı ile açıldı.");
        }

        // Uyarilar is the same list instance that is returned below, so it holds every warning
        // gathered up to this point. Il is the plate's Mikro name, never the request's spelling.
        var girdi = new CariAcmaGirdisi
        {
            IstekKimligi = istekKimligi,
            Plaka = il.Plaka,
            VknTckn = vkn,
            Unvan = unvan,
            Unvan2 = Unvan2YerTutucu,
            VdaireAdi = vad,
            VdaireKodu = (istek.VdaireKodu ?? string.Empty).Trim(),
            GrupKodu = grupAdi,
            OdemePlanNo = odemePlanNo,
            TemsilciKodu = temsilciKodu,
            Email = (istek.Email ?? string.Empty).Trim(),
            Adres = adres,
            Il = il.MikroAdi,
            Ilce = ilce,
            PostaKodu = postaKodu,
            Telefon = telefon,
            EFaturaMukellefi = istek.EFaturaMukellefi,
            EIrsaliyeMukellefi = istek.EIrsaliyeMukellefi,
            EFaturaAlias = efatura,
            EIrsaliyeAlias = eirsaliye,
            SirketTuru = sirketTuru,
            MikroKullaniciNo = mikroKullaniciNo.GetValueOrDefault(),
            KullaniciId = kullaniciId,
            KullaniciAdi = kullaniciAdi,
            Uyarilar = uyarilar,
        };

        // Any repository exception propagates unchanged; the warnings are returned only after a
        // code comes back.
        string cariKod = await _repository.CariAcAsync(girdi, ct);

        return new CariAcmaSonucu
        {
            CariKod = cariKod,
            Unvan = unvan,
            Uyarilar = uyarilar,
        };
    }

    /// <summary>
    /// Plasiyer çözümü. Kullanıcıya tanımlı kodlar (virgülle ayrılmış) varsa seçim bunlardan biri
    /// olmalıdır; tek kod tanımlıysa ve seçim boşsa o kullanılır. Tanımlı kod yoksa seçim
    /// plasiyer listesinde aranır.
    /// </summary>
    private async Task<string> TemsilciKoduCozAsync(string? istektekiHam, string? zorunlu,
        List<string> uyarilar, CancellationToken ct)
    {
        string istekteki = (istektekiHam ?? string.Empty).Trim();

        // Blank pieces are dropped and entries are trimmed, so " P1, ,P2 " gives ["P1", "P2"],
        // while null, "" or " , " gives an empty array.
        string[] izinliPlasiyerKodlari = (zorunlu ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (izinliPlasiyerKodlari.Length > 0)
        {
            if (istekteki.Length == 0)
            {
                // With exactly one allowed code an empty choice defaults to it; with two or more,
                // the user has to choose.
                if (izinliPlasiyerKodlari.Length == 1)
                {
                    return izinliPlasiyerKodlari[0];
                }

                throw new GecersizCariAcmaIstegiException("Cari hangi plasiyer adına açılacak — plasiyer seçilmeli.");
            }

            // Matching uses DbCollation.Comparer, and the returned value is the allowed code's own
            // spelling, not the request's.
            string? izinli = izinliPlasiyerKodlari.FirstOrDefault(
                p => DbCollation.Comparer.Equals(p, istekteki));
            if (izinli is not null)
            {
                return izinli;
            }

            _logger.LogWarning("Cari açmada kullanıcıya tanımlı olmayan temsilci reddedildi — istenen: {Temsilci}", istekteki);
            throw new GecersizCariAcmaIstegiException("Seçilen plasiyer size tanımlı değil.");
        }

        // Reached when the user's code string exists but yields no codes, for example " , ". A
        // null string adds no warning.
        if (zorunlu is not null)
        {
            uyarilar.Add("Kullanıcınızın temsilci kodu tanımlı değil; seçtiğiniz plasiyer kullanıldı.");
        }

        if (istekteki.Length == 0)
        {
            throw new GecersizCariAcmaIstegiException("Cari hangi plasiyer adına açılacak — plasiyer seçilmeli.");
        }

        // The choice is checked against the repository list and stored in that list's spelling.
        IReadOnlyList<string> plasiyerAdlari = await _repository.PlasiyerAdlariAsync(ct);
        string? temsilci = plasiyerAdlari.FirstOrDefault(
            p => DbCollation.Comparer.Equals(p, istekteki));
        if (temsilci is null)
        {
            _logger.LogWarning("Cari açmada tanımsız temsilci reddedildi — istenen: {Temsilci}", istekteki);
            throw new GecersizCariAcmaIstegiException($"'{istekteki}' tanımlı bir plasiyer değil. Listeden seçin.");
        }

        return temsilci;
    }

    /// <summary>
    /// Null becomes an empty string. The tr-TR culture maps "i" to "İ", so "istanbul" becomes
    /// "İSTANBUL".
    /// </summary>
    private static string BuyukHarf(string? ham) =>
        (ham ?? string.Empty).Trim().ToUpper(Tr);

    /// <summary>
    /// Telefondan rakam dışı karakterleri ve baştaki sıfırları atar; "90" ile başlayan 12 haneli
    /// numarada ülke kodunu ardından 2–5 geliyorsa kaldırır.
    /// </summary>
    private static string TelefonNormalize(string? ham)
    {
        // Leading zeros are removed before the country-code check. For example, "0555 123 45 67"
        // gives "5551234567", and "0090 555 123 45 67" first gives "905551234567" and then
        // "5551234567". A 12-digit number starting "906" is returned unchanged and later fails the
        // 10-digit check.
        string temiz = VergiNoDogrulama.SadeceRakam(ham).TrimStart('0');
        if (temiz.Length == UlkeKoduluHaneSayisi
            && temiz.StartsWith(UlkeKodu, StringComparison.Ordinal)
            && temiz[UlkeKodu.Length] is >= '2' and <= '5')
        {
            return temiz[UlkeKodu.Length..];
        }

        return temiz;
    }
}
