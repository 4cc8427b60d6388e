/*
 * Validates and normalises cash-book requests, then passes them to the repository. Date strings
 * are parsed as yyyy-MM-dd and range-checked, and amounts are rounded and kept within
 * 0..100,000,000. Paging values are clamped, and referenced categories, people and ledger rows are
 * looked up before writing. Read methods turn optional query parameters into filters, and write
 * methods build a write model through the private helpers and pass it on with the calling user.
 * Invalid input raises ArgumentException, and some edits return null for an unknown id.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>Kasa Defteri servisi: istek kurallarını uygular.</summary>
public sealed class KasaService : IKasaService
{
    private IKasaRepository _repo;
    private ILogger<KasaService> _logger;

    /// <summary>
    /// Used as the page size, with page 1, by the *TumuAsync export methods, so one call is not
    /// bound by the 50..200 limits of normal paging.
    /// </summary>
    private const int ExcelTavan = 200000;

    public KasaService(IKasaRepository repo, ILogger<KasaService> logger)
    {
        _repo = repo;
        _logger = logger;
    }

    public async Task<KasaTanimlarDto> GetTanimlarAsync(CancellationToken ct = default)
    {
        KasaTanimlarDto tanimlar = await _repo.GetTanimlarAsync(ct);
        // The repository's definitions are copied with the personnel movement types replaced by
        // the fixed KasaKurallari list, so that field never comes from the repository result.
        return tanimlar with { PersonelHareketTurleri = KasaKurallari.PersonelHareketTurleri };
    }

    public Task<IReadOnlyList<KasaKategoriDto>> GetKategorilerAsync(CancellationToken ct = default)
        => _repo.GetKategorilerAsync(ct);

    /// <summary>
    /// Builds a paged filter: Aralik parses and orders the dates, LimitKirp clamps the limit to
    /// 1..200 (50 by default), the search text goes through Kirp with 100, and null flags become
    /// false.
    /// </summary>
    public Task<KasaHareketSayfaDto> GetHareketlerAsync(
        string? baslangic, string? bitis, int? kategoriId, bool? belirsiz, int? personelId,
        string? arama, bool? supheli, int? sayfa, int? limit, bool? sonSayfa = null,
        CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        // When belirsiz is true the category id is dropped, so the repository never gets both
        // filters at once.
        bool bl = belirsiz ?? false;
        // The limit is clamped before SayfaNo sees it. For example, limit 500 and sayfa 0 give lim
        // 200 and page 1.
        int lim = LimitKirp(limit);
        return _repo.GetHareketlerAsync(new KasaHareketFiltre
        {
            Baslangic = a,
            Bitis = b,
            KategoriId = bl ? null : kategoriId,
            Belirsiz = bl,
            PersonelId = personelId,
            Arama = KasaKurallari.Kirp(arama, 100),
            Supheli = supheli ?? false,
            Sayfa = SayfaNo(sayfa, lim, sonSayfa ?? false),
            Limit = lim,
            SonSayfa = sonSayfa ?? false
        }, ct);
    }

    /// <summary>
    /// Uses the same filter rules as GetHareketlerAsync, but page and limit are fixed for export
    /// and SonSayfa is always false.
    /// </summary>
    public Task<KasaHareketSayfaDto> GetHareketlerTumuAsync(
        string? baslangic, string? bitis, int? kategoriId, bool? belirsiz, int? personelId,
        string? arama, bool? supheli, CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        bool bl = belirsiz ?? false;
        return _repo.GetHareketlerAsync(new KasaHareketFiltre
        {
            Baslangic = a,
            Bitis = b,
            KategoriId = bl ? null : kategoriId,
            Belirsiz = bl,
            PersonelId = personelId,
            Arama = KasaKurallari.Kirp(arama, 100),
            Supheli = supheli ?? false,
            Sayfa = 1,
            Limit = ExcelTavan,
            SonSayfa = false
        }, ct);
    }

    public Task<KasaOzetDto> GetOzetAsync(string? baslangic, string? bitis, CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        return _repo.GetOzetAsync(a, b, ct);
    }

    public async Task<KasaHareketDto> HareketEkleAsync(
        KasaHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
    {
        // An insert passes no current date, so the date must pass both the future and the too-old
        // checks, and the request's OncekiHareketId is kept.
        KasaHareketYazim yazim = await HareketYazimAsync(istek, ekleme: true, null, ct);
        return await _repo.HareketEkleAsync(yazim, kullanici, ct);
    }

    public async Task<KasaHareketDto?> HareketDuzeltAsync(
        long id, KasaHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
    {
        // The existing row is loaded first, both to return null for an unknown id and to get its
        // stored date. If that date does not parse, TarihCoz yields null and the new date gets the
        // full range checks.
        KasaHareketDto? mevcut = await _repo.GetHareketAsync(id, ct);
        if (mevcut is null) return null;
        // With ekleme false the write model's OncekiHareketId is null. Resubmitting the stored
        // date unchanged passes IsTarihi even if it now falls outside the allowed window.
        KasaHareketYazim yazim = await HareketYazimAsync(istek, ekleme: false, TarihCoz(mevcut.Tarih), ct);
        KasaHareketDto? sonuc = await _repo.HareketDuzeltAsync(id, yazim, kullanici, ct);

        // Excel göçünden gelen kaydın düzeltilmesi görünür olsun ve izlensin.
        if (sonuc != null && string.Equals(sonuc.Kaynak, "EXCEL_GOC", StringComparison.Ordinal))
            _logger.LogInformation(
                "Kasa: Excel gocundan gelen hareket duzeltildi. id={Id} excelSatir={Satir} kullanici={Kullanici}",
                id, sonuc.ExcelSatir, kullanici.Adi);

        return sonuc;
    }

    public Task<bool> HareketSilAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.HareketSilAsync(id, kullanici, ct);

    public Task<KasaGeriAlSonuc> HareketGeriAlAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.HareketGeriAlAsync(id, kullanici, ct);

    /// <summary>
    /// Log entries are read by entity kind "HAREKET" and the movement id.
    /// </summary>
    public Task<IReadOnlyList<KasaLogDto>> GetHareketLogAsync(long hareketId, CancellationToken ct = default)
        => _repo.GetLogAsync("HAREKET", hareketId, ct);

    public Task<KasaSayimSayfaDto> GetSayimlarAsync(
        string? baslangic, string? bitis, int? sayfa, int? limit, bool? sonSayfa = null, CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        // Paging follows the same clamping and last-page rules as the movement list.
        int lim = LimitKirp(limit);
        return _repo.GetSayimlarAsync(a, b, SayfaNo(sayfa, lim, sonSayfa ?? false), lim, sonSayfa ?? false, ct);
    }

    public async Task<KasaSayimDto> SayimEkleAsync(
        KasaSayimIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
        => await _repo.SayimEkleAsync(await SayimYazimAsync(istek, ct), kullanici, ct);

    public async Task<KasaSayimDto?> SayimDuzeltAsync(
        long id, KasaSayimIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
        => await _repo.SayimDuzeltAsync(id, await SayimYazimAsync(istek, ct), kullanici, ct);

    public Task<bool> SayimSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.SayimSilAsync(id, kullanici, ct);

    public Task<KasaGeriAlSonuc> SayimGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.SayimGeriAlAsync(id, kullanici, ct);

    public Task<IReadOnlyList<KasaPersonelDto>> GetPersonellerAsync(
        string? tip, bool? aktif, string? arama, bool? silinmis, CancellationToken ct = default)
    {
        string? normTip = null;
        // A blank type means no type filter. Any other value must canonicalise against
        // PersonelTipleri, or the call throws.
        if (!string.IsNullOrWhiteSpace(tip))
        {
            normTip = KasaKurallari.Kanonik(KasaKurallari.PersonelTipleri, tip)
                      ?? throw new ArgumentException("Geçersiz kişi tipi.");
        }
        // Deleted people are excluded unless silinmis is true.
        return _repo.GetPersonellerAsync(normTip, aktif, KasaKurallari.Kirp(arama, 100), silinmis ?? false, ct);
    }

    public Task<KasaPersonelDto> PersonelEkleAsync(
        KasaPersonelIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.PersonelEkleAsync(new KasaPersonelYazim
        {
            Ad = Ad(istek.Ad),
            Tip = Tip(istek.Tip),
            Aktif = istek.Aktif,
            IseBaslama = IseBaslama(istek.IseBaslama),
            Notlar = KasaKurallari.Kirp(istek.Notlar, 400),
            AdDurumu = "NET" // Yeni kayıt "NET" ad durumuyla doğar
        }, kullanici, ct);

    public async Task<KasaPersonelDto?> PersonelDuzeltAsync(
        int id, KasaPersonelIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
    {
        // Ad durumu arayüzden gelmiyor; verilmedi ise mevcut kayıttan geçirilir — aksi
        // hâlde her düzeltme yama/manuel işaretini sessizce "NET"e çekerdi.
        string adDurumu;
        if (!string.IsNullOrWhiteSpace(istek.AdDurumu))
        {
            // An explicit value must match AdDurumlari through Kanonik; an unknown value throws
            // instead of being ignored.
            adDurumu = KasaKurallari.Kanonik(KasaKurallari.AdDurumlari, istek.AdDurumu)
                       ?? throw new ArgumentException("Geçersiz ad durumu.");
        }
        else
        {
            // The existence check happens only in this branch. When AdDurumu is given, a missing
            // id is not checked here, and the result comes from the repository's
            // PersonelDuzeltAsync.
            KasaPersonelDto? mevcut = await _repo.GetPersonelAsync(id, ct);
            if (mevcut is null) return null;
            adDurumu = mevcut.AdDurumu;
        }

        return await _repo.PersonelDuzeltAsync(id, new KasaPersonelYazim
        {
            Ad = Ad(istek.Ad),
            Tip = Tip(istek.Tip),
            Aktif = istek.Aktif,
            IseBaslama = IseBaslama(istek.IseBaslama),
            Notlar = KasaKurallari.Kirp(istek.Notlar, 400),
            AdDurumu = adDurumu
        }, kullanici, ct);
    }

    public Task<KasaPersonelSilSonuc> PersonelSilAsync(
        int id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.PersonelSilAsync(id, kullanici, ct);

    public Task<KasaGeriAlSonuc> PersonelGeriAlAsync(
        int id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.PersonelGeriAlAsync(id, kullanici, ct);

    public Task<KasaEkstreDto> GetPersonelEkstresiAsync(
        int personelId, string? baslangic, string? bitis, int? sayfa, int? limit, bool? sonSayfa = null,
        CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        int lim = LimitKirp(limit);
        // When sonSayfa is true the page is forced to 1 and the flag is passed on, so page
        // selection is left to the repository.
        return _repo.GetPersonelEkstresiAsync(personelId, a, b, SayfaNo(sayfa, lim, sonSayfa ?? false),
            lim, sonSayfa ?? false, ct);
    }

    public Task<KasaEkstreDto> GetPersonelEkstresiTumuAsync(
        int personelId, string? baslangic, string? bitis, CancellationToken ct = default)
    {
        (DateOnly? a, DateOnly? b) = Aralik(baslangic, bitis);
        // Uses a fixed page 1 with ExcelTavan rows and no last-page flag, for export.
        return _repo.GetPersonelEkstresiAsync(personelId, a, b, 1, ExcelTavan, false, ct);
    }

    public async Task<KasaPersonelHareketDto> PersonelHareketEkleAsync(
        KasaPersonelHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
    {
        // The person must exist before the insert. Their id is then taken from the request into
        // the write model.
        KasaPersonelKisaDto? personel = await _repo.GetPersonelKisaAsync(istek.PersonelId, ct);
        if (personel is null)
            throw new ArgumentException("Geçersiz personel.");
        return await _repo.PersonelHareketEkleAsync(
            PersonelHareketYazim(istek, istek.PersonelId, null), kullanici, ct);
    }

    public async Task<KasaPersonelHareketDto?> PersonelHareketDuzeltAsync(
        long id, KasaPersonelHareketIstekDto istek, KasaKullanici kullanici, CancellationToken ct = default)
    {
        var mevcut = await _repo.GetPersonelHareketAsync(id, ct);
        if (mevcut is null) return null;
        // The write model gets PersonelId 0, so istek.PersonelId is not used on edits. The stored
        // date lets an unchanged date skip the range checks.
        var yazim = PersonelHareketYazim(istek, 0, TarihCoz(mevcut.Tarih));
        return await _repo.PersonelHareketDuzeltAsync(id, yazim, kullanici, ct);
    }

    public Task<bool> PersonelHareketSilAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.PersonelHareketSilAsync(id, kullanici, ct);

    public Task<KasaGeriAlSonuc> PersonelHareketGeriAlAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
        => _repo.PersonelHareketGeriAlAsync(id, kullanici, ct);

    // ---- Doğrulama ----

    private async Task<KasaHareketYazim> HareketYazimAsync(
        KasaHareketIstekDto istek, bool ekleme, DateOnly? mevcutTarih, CancellationToken ct)
    {
        // mevcutTarih is null on inserts, so the full date window applies there.
        DateOnly tarih = IsTarihi(istek.Tarih, mevcutTarih);
        decimal giren = Tutar(istek.Giren);
        decimal cikan = Tutar(istek.Cikan);
        // Both amounts may be zero only for a non-cash entry. For example, Giren 0, Cikan 0 and
        // NakitDisi false throw.
        if (giren == 0 && cikan == 0 && !istek.NakitDisi)
            throw new ArgumentException("Giren veya çıkan tutardan biri sıfırdan büyük olmalı.");

        // A category is checked only when given. It must exist and be Aktif, and this also applies
        // to edits, so an edit that keeps an inactive category is rejected.
        if (istek.KategoriId is int kid)
        {
            KasaKategoriDto? kategori = await _repo.GetKategoriAsync(kid, ct);
            if (kategori is null || !kategori.Aktif)
                throw new ArgumentException("Geçersiz kasa kategorisi.");
        }
        // For a person, only existence is checked; there is no active-state check.
        if (istek.PersonelId is int pid)
        {
            KasaPersonelKisaDto? personel = await _repo.GetPersonelKisaAsync(pid, ct);
            if (personel is null)
                throw new ArgumentException("Geçersiz personel.");
        }

        return new KasaHareketYazim
        {
            Tarih = tarih,
            KategoriId = istek.KategoriId,
            Aciklama = KasaKurallari.Kirp(istek.Aciklama, 400),
            Giren = giren,
            Cikan = cikan,
            PersonelId = istek.PersonelId,
            NakitDisi = istek.NakitDisi,
            OncekiHareketId = ekleme ? istek.OncekiHareketId : null
        };
    }

    private async Task<KasaSayimYazim> SayimYazimAsync(KasaSayimIstekDto istek, CancellationToken ct)
    {
        // No current date is passed, so every count date, new or edited, must lie between
        // EnErkenTarih and today.
        DateOnly tarih = IsTarihi(istek.Tarih);
        // The bounds apply to the rounded value, matching Tutar's order for movements.
        decimal sayilan = KasaKurallari.TutarYuvarla(istek.Sayilan);
        if (sayilan < 0) throw new ArgumentException("Sayılan tutar negatif olamaz.");
        if (sayilan > 100_000_000) throw new ArgumentException("Tutar aşırı büyük.");
        // The ledger row is optional. A non-positive value throws before the repository is
        // queried, and a positive one must exist.
        if (istek.DefterSira is long sira)
        {
            if (sira <= 0) throw new ArgumentException("Geçersiz defter sırası.");
            if (!await _repo.DefterSirasiVarMiAsync(sira, ct))
                throw new ArgumentException("Sayımın bağlanacağı defter satırı bulunamadı.");
        }
        return new KasaSayimYazim
        {
            Tarih = tarih,
            Sayilan = sayilan,
            Notu = KasaKurallari.Kirp(istek.Notu, 200),
            DefterSira = istek.DefterSira
        };
    }

    private static KasaPersonelHareketYazim PersonelHareketYazim(
        KasaPersonelHareketIstekDto istek, int personelId, DateOnly? mevcutTarih)
    {
        // The type is canonicalised first, so an unknown type fails before the date and amounts
        // are looked at.
        string tur = KasaKurallari.Kanonik(KasaKurallari.PersonelHareketTurleri, istek.Tur)
                     ?? throw new ArgumentException("Geçersiz hareket türü.");
        DateOnly tarih = IsTarihi(istek.Tarih, mevcutTarih);
        decimal borc = Tutar(istek.Borc);
        decimal alacak = Tutar(istek.Alacak);
        // Tutarsız olaylar (izin vb.) 0/0 borç/alacak ile geçebilir; diğer türler geçemez.
        if (borc == 0 && alacak == 0 && !KasaKurallari.TutarsizOlayMi(tur))
            throw new ArgumentException("Borç veya alacak tutarından biri sıfırdan büyük olmalı.");
        return new KasaPersonelHareketYazim
        {
            PersonelId = personelId,
            Tarih = tarih,
            Tur = tur,
            Aciklama = KasaKurallari.Kirp(istek.Aciklama, 400),
            Borc = borc,
            Alacak = alacak
        };
    }

    /// <summary>İş tarihi: gelecek ve çok eski tarih yasak (düzeltmede kaydın mevcut tarihi korunabilir).</summary>
    private static DateOnly IsTarihi(string? metin, DateOnly? mevcutTarih = null)
    {
        // Missing or badly formatted text throws. An exact match with the stored date returns
        // before the bounds, so edits that keep their date pass.
        DateOnly tarih = TarihCoz(metin) ?? throw new ArgumentException("Geçersiz tarih.");
        if (mevcutTarih is { } m && tarih == m) return tarih;
        // Today comes from KasaKurallari.BugunTr. The lower bound is inclusive: a date equal to
        // EnErkenTarih passes, and one day earlier throws.
        if (tarih > KasaKurallari.BugunTr())
            throw new ArgumentException("Kasa tarihi gelecekte olamaz.");
        if (tarih < KasaKurallari.EnErkenTarih)
            throw new ArgumentException("Kasa tarihi çok eski.");
        return tarih;
    }

    private static DateOnly? IseBaslama(string? metin)
    {
        // A start date is optional, and unlike IsTarihi only the lower bound is checked, so future
        // start dates are accepted.
        if (string.IsNullOrWhiteSpace(metin)) return null;
        DateOnly tarih = TarihCoz(metin) ?? throw new ArgumentException("Geçersiz tarih.");
        if (tarih < KasaKurallari.EnErkenTarih)
            throw new ArgumentException("İşe başlama tarihi çok eski.");
        return tarih;
    }

    private static (DateOnly? A, DateOnly? B) Aralik(string? baslangic, string? bitis)
    {
        // Each bound is optional: blank gives null and unparseable text throws. Equal dates are
        // allowed and select a single day, while a start after the end throws.
        DateOnly? a = null, b = null;
        if (!string.IsNullOrWhiteSpace(baslangic))
            a = TarihCoz(baslangic) ?? throw new ArgumentException("Geçersiz tarih.");
        if (!string.IsNullOrWhiteSpace(bitis))
            b = TarihCoz(bitis) ?? throw new ArgumentException("Geçersiz tarih.");
        if (a is { } x && b is { } y && x > y)
            throw new ArgumentException("Başlangıç tarihi bitişten sonra olamaz.");
        return (a, b);
    }

    private static DateOnly? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // The text is trimmed and must match yyyy-MM-dd exactly in the invariant culture. A
        // single-digit month or another separator yields null instead of throwing, and each caller
        // decides whether that is an error.
        return DateOnly.TryParseExact(
            metin.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly t)
            ? t : null;
    }

    private static decimal Tutar(decimal ham)
    {
        // The value is rounded before the checks, so 0 and exactly 100,000,000 are accepted and
        // anything rounding above that throws.
        decimal t = KasaKurallari.TutarYuvarla(ham);
        if (t < 0) throw new ArgumentException("Tutar negatif olamaz.");
        if (t > 100_000_000) throw new ArgumentException("Tutar aşırı büyük.");
        return t;
    }

    private static string Ad(string? ham)
        => KasaKurallari.Kirp(ham, 60) ?? throw new ArgumentException("Kişi adı boş olamaz.");

    private static string Tip(string? ham)
    {
        // Blank input defaults to "PERSONEL" here, whereas in GetPersonellerAsync a blank type
        // means no filter.
        if (string.IsNullOrWhiteSpace(ham)) return "PERSONEL";
        return KasaKurallari.Kanonik(KasaKurallari.PersonelTipleri, ham)
               ?? throw new ArgumentException("Geçersiz kişi tipi.");
    }

    private static int SayfaNo(int? sayfa, int limit, bool sonSayfa = false)
    {
        // The last-page flag wins over any requested page. Otherwise null or values below 1 become
        // 1, so sayfa -3 gives 1 and sayfa 4 gives 4.
        if (sonSayfa) return 1;
        int p = sayfa is null or < 1 ? 1 : sayfa.Value;
        // KasaKurallari.Atla is given the page and the clamped limit, and the page is then
        // returned unchanged.
        KasaKurallari.Atla(p, limit);
        return p;
    }

    private static int LimitKirp(int? limit)
        => limit is null or < 1 ? 50 : (limit.Value > 200 ? 200 : limit.Value);
}
