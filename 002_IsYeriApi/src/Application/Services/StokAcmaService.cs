/*
 * Validates and opens Mikro stock cards from a short request (code, name, unit, VAT rate), without
 * the full registration form. SecenekleriCozAsync is the shared source of allowed units and VAT
 * options: it takes configured lists, or derives them from the repository's catalog profile.
 * SecenekleriGetirAsync adds live accounting-group details to those options for display.
 * StokAcAsync validates the request in a fixed order before any write: request id, code, name,
 * then unit and VAT against freshly resolved options, then the accounting group. Only after all
 * checks pass does it call the repository's StokAcAsync.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Stok;
using Microsoft.Extensions.Options;
using System.Globalization;
using System.Text;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mikro stoklarını tam kayıt formu olmadan açar.
///
/// Birim ve KDV seçenekleri konfigürasyondan ya da stok kartlarının gözlenen
/// kullanımından (katalog profili) üretilir. Açma isteği yalnızca bu seçeneklerden
/// biriyle kabul edilir.
/// </summary>
public class StokAcmaService : IStokAcmaService
{
    private readonly IStokAcmaRepository _repository;
    private readonly IOptions<StokOptions> _stokOptions;
    private readonly ILogger<StokAcmaService> _logger;

    /// <summary>
    /// Public bounds for option derivation and input length. The code and name limits are enforced
    /// in StokAcAsync, and KdvEnAzKart is used in KdvyiTuret.
    /// </summary>
    public const double BirimOranEsigi = 0.01;
    public const int BirimEnAzKart = 5;
    public const int EnFazlaBirim = 8;
    public const int KdvEnAzKart = 10;
    public const int KodEnFazlaHane = 25;
    public const int IsimEnFazlaHane = 254;

    public StokAcmaService(
        IStokAcmaRepository repository,
        IOptions<StokOptions> stokOptions,
        ILogger<StokAcmaService> logger)
    {
        _repository = repository;
        _stokOptions = stokOptions;
        _logger = logger;
    }

    /// <summary>
    /// Açmada sunulan birim ve KDV seçeneklerini çözer:
    /// 1) Stok:Birimler / Stok:KdvSecenekleri konfigürasyonda doluysa onlar kullanılır,
    /// 2) eksik olan liste canlı katalog profilinden (stok kartlarının gözlenen kullanımı)
    ///    türetilir; iki liste de konfigürasyonda doluysa canlı profil sorgulanmaz.
    /// </summary>
    public async Task<CozulmusSecenekler> SecenekleriCozAsync(CancellationToken ct = default)
    {
        // Options are read on every call, so option lists follow the current configuration.
        var opt = _stokOptions.Value;

        // Configured units are trimmed, blanks dropped and case-insensitive duplicates removed,
        // keeping the first spelling: "Adet", " ADET " gives ["Adet"].
        var konfigBirim = opt.Birimler?
            .Where(b => !string.IsNullOrWhiteSpace(b))
            .Select(b => b.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Configured VAT entries with a non-positive rate or a blank group code are discarded;
        // duplicate rates are kept, and later lookups take the first one.
        var konfigKdv = opt.KdvSecenekleri?
            .Where(k => k.Oran > 0 && !string.IsNullOrWhiteSpace(k.MuhGrupKodu))
            .ToList();

        // Birim ve KDV listeleri konfigürasyonda doluysa canlı profil sorgusu atlanır.
        var profil = konfigBirim is { Count: > 0 } && konfigKdv is { Count: > 0 }
            ? new StokKatalogProfili { Birimler = [], VergiGruplari = [], AktifKartSayisi = 0 }
            : await _repository.KatalogProfiliAsync(ct);

        // Each list is chosen independently: configured units can sit alongside derived VAT
        // options, and the reverse.
        var birimler = konfigBirim is { Count: > 0 }
            ? konfigBirim
            : BirimleriTuret(profil);
        var kdv = konfigKdv is { Count: > 0 }
            ? KonfigKdvyiCoz(konfigKdv, profil)
            : KdvyiTuret(profil);

        return new CozulmusSecenekler(birimler, kdv);
    }

    /// <summary>
    /// Katalog profilinden sunulan birimler: en az max(5, aktif kartların %1'i) kartta
    /// kullanılan birimler, kullanıma göre azalan sırada, en fazla 8 tane.
    /// </summary>
    private static List<string> BirimleriTuret(StokKatalogProfili profil)
    {
        // The threshold is the larger of 5 and 1% of active cards, rounded up. For example, 1234
        // cards gives ceil(12.34) = 13, while 300 cards gives ceil(3) = 3, raised to 5.
        var esik = Math.Max(5, (int)Math.Ceiling(profil.AktifKartSayisi * 0.01));
        return profil.Birimler
            .Where(b => b.Adet >= esik)
            .OrderByDescending(b => b.Adet)
            .Take(8)
            .Select(b => b.Birim)
            .ToList();
    }

    /// <summary>
    /// Katalog profilinden sunulan KDV seçenekleri: bilinen vergi işaretçilerinden en az
    /// KdvEnAzKart kartta kullanılan ve oranı sıfırdan büyük olanlar. Her işaretçi için en
    /// çok kullanılan muhasebe grubu temsilci alınır; sıralama kullanıma göre azalandır.
    /// </summary>
    private static List<(int Oran, byte VergiPntr, string MuhGrupKodu)> KdvyiTuret(StokKatalogProfili profil)
    {
        // Adet is carried only for ordering and is dropped in the final projection.
        var adaylar = new List<(int Oran, byte Pntr, string Grup, int Adet)>();
        // Profile rows are grouped by pointer, because one pointer can appear with several
        // accounting groups.
        foreach (var pntr in profil.VergiGruplari.GroupBy(v => v.VergiPntr))
        {
            if (!KdvPointerHelper.Bilinir(pntr.Key)) continue;

            // The minimum applies to the pointer's total across all its groups. For example,
            // groups with 6 and 7 cards give 13, which passes the limit of 10.
            var toplam = pntr.Sum(g => g.Adet);
            if (toplam < KdvEnAzKart) continue;

            var oran = (int)KdvPointerHelper.OranYuzde(pntr.Key);
            if (oran <= 0) continue;

            // The most-used group becomes the option's group. OrderByDescending is stable, so on a
            // tie the group listed first in the profile wins.
            var temsilci = pntr.OrderByDescending(g => g.Adet).First();
            adaylar.Add((oran, pntr.Key, temsilci.MuhGrupKodu, toplam));
        }

        return adaylar
            .OrderByDescending(x => x.Adet)
            .Select(x => (x.Oran, x.Pntr, x.Grup))
            .ToList();
    }

    /// <summary>
    /// Stok:KdvSecenekleri konfigürasyonunu çözer: her oran için önce gözlenen kullanımda
    /// bu orana karşılık gelen bilinen vergi işaretçisi, yoksa oran tablosundaki işaretçi
    /// alınır. İşaretçisi çözülemeyen oranlar loglanır ve listeye alınmaz.
    /// </summary>
    private List<(int Oran, byte Pntr, string Grup)> KonfigKdvyiCoz(
        IReadOnlyList<StokKdvSecenegiAyari> konfig, StokKatalogProfili profil)
    {
        var sonuc = new List<(int, byte, string)>();
        foreach (var girdi in konfig)
        {
            // Only known pointers whose percentage, truncated to int, equals the configured rate
            // can match. If several match, the first in profile order is taken.
            byte? esleyen = profil.VergiGruplari
                .Select(v => v.VergiPntr)
                .Distinct()
                .Where(pn => KdvPointerHelper.Bilinir(pn) && (int)KdvPointerHelper.OranYuzde(pn) == girdi.Oran)
                .Select(pn => (byte?)pn)
                .FirstOrDefault();
            // If no pointer was observed, the rate table lookup is tried instead.
            byte? pntr = esleyen ?? (byte?)KdvPointerHelper.PointerBul(girdi.Oran);
            // An unresolved rate is logged at error level and skipped, while the other configured
            // rates are still returned.
            if (pntr == null)
            {
                _logger.LogError(
                    "Stok açma: Stok:KdvSecenekleri içindeki %{Oran} oranının Mikro vergi işaretçisi çözülemedi, seçenek listeye ALINMADI",
                    girdi.Oran);
                continue;
            }
            // The configured group code is trimmed here; derived options keep the code as the
            // profile gave it.
            sonuc.Add((girdi.Oran, pntr.Value, girdi.MuhGrupKodu.Trim()));
        }
        return sonuc;
    }

    public async Task<StokAcmaSecenekleriSonucu> SecenekleriGetirAsync(bool acmaAcik, CancellationToken ct = default)
    {
        var cozulmus = await SecenekleriCozAsync(ct);

        // All distinct group codes are looked up in a single repository call.
        var gruplar = await _repository.MuhasebeGruplariAsync(
            cozulmus.Kdv.Select(e => e.MuhGrupKodu).Distinct().ToArray(), ct);

        var kdv = new List<StokKdvSecenegiDto>(cozulmus.Kdv.Count);
        foreach (var (oran, pntr, muhGrupKodu) in cozulmus.Kdv)
        {
            // An option whose group is not found live is left out of the response, not reported as
            // an error.
            if (!gruplar.TryGetValue(muhGrupKodu, out var grup))
            {
                _logger.LogError(
                    "Stok açma: muhasebe grubu canlıda bulunamadı, KDV %{Oran} seçeneği kapatıldı — grup: {Grup}",
                    oran, muhGrupKodu);
                continue;
            }

            kdv.Add(new StokKdvSecenegiDto
            {
                Oran = oran,
                VergiPntr = pntr,
                MuhGrupKodu = grup.Kod,
                MuhGrupAdi = grup.Ad,
                MuhKod = grup.MuhKod
            });
        }

        return new StokAcmaSecenekleriSonucu
        {
            AcmaAcik = acmaAcik,
            Birimler = cozulmus.Birimler,
            KdvSecenekleri = kdv
        };
    }

    public async Task<StokKodMusaitDto?> KodMusaitMiAsync(string? kod, CancellationToken ct = default)
    {
        var normal = KodNormalle(kod);
        // A code that normalizes to empty yields null rather than an availability answer.
        if (normal.Length == 0) return null;

        // The code counts as available exactly when no existing stock name is returned for it.
        var mevcut = await _repository.MevcutStokAdiAsync(normal, ct);
        return new StokKodMusaitDto
        {
            Kod = normal,
            Musait = mevcut is null,
            MevcutStokAdi = mevcut
        };
    }

    public async Task<StokAcmaSonucu> StokAcAsync(
        StokAcmaIstek istek, int kullaniciId, string kullaniciAdi, short? mikroKullaniciNo,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(istek);
        var uyarilar = new List<string>();

        // An unparsable or all-zero request id is rejected before any other check.
        if (!Guid.TryParse(istek.IstekKimligi, out var istekKimligi) || istekKimligi == Guid.Empty)
            throw new GecersizStokAcmaIstegiException(
                "İstek kimliği eksik veya geçersiz. Lütfen ekranı yenileyip tekrar deneyin.");

        // Boş/boşluk-only kod servis katmanında sert hata.
        var ham = istek.Kod ?? string.Empty;
        var kod = KodNormalle(ham);
        if (kod.Length == 0)
            throw new GecersizStokAcmaIstegiException("Stok kodu boş olamaz.");
        if (kod.Length > KodEnFazlaHane)
            throw new GecersizStokAcmaIstegiException(
                $"Stok kodu en fazla {KodEnFazlaHane} karakter olabilir (girilen: {kod.Length}).");
        // The warning is added whenever normalization changed the input in any way, including
        // removal of control characters.
        if (!kod.Equals(ham, StringComparison.Ordinal))
            uyarilar.Add($"Stok kodu \"{kod}\" olarak düzeltildi (baş/son boşluk ve fazla boşluklar temizlendi).");

        var isim = BosluklariSadelestir(istek.Isim ?? string.Empty);
        if (isim.Length == 0)
            throw new GecersizStokAcmaIstegiException("Stok adı boş olamaz.");
        if (isim.Length > IsimEnFazlaHane)
            throw new GecersizStokAcmaIstegiException(
                $"Stok adı en fazla {IsimEnFazlaHane} karakter olabilir (girilen: {isim.Length}).");

        // Birim ve KDV oranı sunulan seçeneklerden biri olmak zorunda; sessiz varsayılan yok.
        var cozulmus = await SecenekleriCozAsync(ct);

        var birim = (istek.Birim ?? string.Empty).Trim();
        // The match ignores case, but the option's own spelling is what gets stored: "adet"
        // against the option "ADET" opens with "ADET".
        var birimEsi = cozulmus.Birimler
            .FirstOrDefault(b => b.Equals(birim, StringComparison.OrdinalIgnoreCase));
        if (birimEsi is null)
            throw new GecersizStokAcmaIstegiException(cozulmus.Birimler.Count == 0
                ? "Bu kurulumda stok birimi tanımlı değil — ofisle görüşün."
                : "Birim " + string.Join(" / ", cozulmus.Birimler) + " seçeneklerinden biri olmalı.");

        // Duplicate rates resolve to their first entry.
        var esleme = cozulmus.Kdv.FirstOrDefault(e => e.Oran == istek.KdvOrani);
        // With no match, FirstOrDefault returns the default tuple, whose null MuhGrupKodu is the
        // only signal of "not found".
        if (esleme.MuhGrupKodu is null)
            throw new GecersizStokAcmaIstegiException(cozulmus.Kdv.Count == 0
                ? "Bu kurulumda stok açma için KDV oranı çözülemedi — ofisle görüşün."
                : "KDV oranı " + string.Join(" / ", cozulmus.Kdv.Select(e => "%" + e.Oran)) +
                  " seçeneklerinden biri olmalı.");

        // The chosen group is looked up live again, so a group that has disappeared stops the
        // opening.
        var gruplar = await _repository.MuhasebeGruplariAsync(new[] { esleme.MuhGrupKodu }, ct);
        if (!gruplar.TryGetValue(esleme.MuhGrupKodu, out var grup))
            throw new GecersizStokAcmaIstegiException(
                "Muhasebe grubu \"" + esleme.MuhGrupKodu + "\" Mikro'da bulunamadı — stok açılamaz, ofisle görüşün.");
        // Unlike the options listing, opening also requires the group to have a stock accounting
        // account.
        if (string.IsNullOrWhiteSpace(grup.MuhKod))
            throw new GecersizStokAcmaIstegiException(
                "Muhasebe grubu \"" + grup.Ad + "\" için stok muhasebe hesabı tanımlı değil — stok açılamaz, ofisle görüşün.");

        var girdi = new StokAcmaGirdisi
        {
            IstekKimligi = istekKimligi,
            Kod = kod,
            Isim = isim,
            BirimAdi = birimEsi,
            VergiPntr = esleme.VergiPntr,
            KdvOrani = esleme.Oran,
            Grup = grup,
            MikroKullaniciNo = mikroKullaniciNo ?? 0,
            KullaniciId = kullaniciId,
            KullaniciAdi = kullaniciAdi,
            Uyarilar = uyarilar
        };

        // The returned stock code comes from the repository, not the normalized input. The same
        // warning list instance goes into both the input and the result.
        var stokKod = await _repository.StokAcAsync(girdi, ct);
        return new StokAcmaSonucu
        {
            StokKod = stokKod,
            StokAdi = isim,
            Birim = birimEsi,
            KdvOrani = esleme.Oran,
            MuhGrupKodu = grup.Kod,
            MuhGrupAdi = grup.Ad,
            Uyarilar = uyarilar
        };
    }

    /// <summary>
    /// Stok kodunu normaller: baş/son boşluklar atılır, iç boşluklar tek boşluğa iner,
    /// kontrol karakterleri silinir.
    /// </summary>
    public static string KodNormalle(string? deger) => BosluklariSadelestir(deger ?? string.Empty);

    private static string BosluklariSadelestir(string deger)
    {
        // Whitespace is tested before the control-character check, so tab and newline become
        // separators instead of being deleted.
        var sb = new StringBuilder(deger.Length);
        // Marks a pending single space. It is set only after some content exists, and it is
        // written only before the next kept character, so leading and trailing whitespace
        // disappear.
        var beklenen = false;
        foreach (var ch in deger)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (sb.Length > 0) beklenen = true;
                continue;
            }
            if (char.GetUnicodeCategory(ch) == UnicodeCategory.Control)
                continue;
            if (beklenen)
            {
                sb.Append(' ');
                beklenen = false;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Açmada sunulan birim ve KDV seçenekleri.</summary>
    public sealed record CozulmusSecenekler(
        IReadOnlyList<string> Birimler,
        IReadOnlyList<(int Oran, byte VergiPntr, string MuhGrupKodu)> Kdv);
}
