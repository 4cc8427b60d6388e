/*
 * Builds the payments tab by reading plan rows from the payment table and open cheque/note and
 * credit items from Mikro, then handing both to OdemePlaniBirlestirme for merging. Mikro is only
 * read, and the read is cached per working firm and day. A table that throws
 * OdemeTablosuYokException or a failing Mikro read still yields a partial result; the Mikro
 * failure comes back with a warning text. Removing an item either updates a table row or writes a
 * marker for a Mikro item. Static helpers validate requests and throw ArgumentException before
 * anything is written.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Ödemeler sekmesi. Tablo (dbo.APP_ODEME_PLANI) ile Mikro'daki açık çek/senet ve kredi kalemlerini
/// birleştirir; Mikro'ya YAZMAZ — yalnız okur.
/// </summary>
public sealed class OdemePlaniService : IOdemePlaniService
{
    /// <summary>Mikro çek/senet + kredi okumasının önbellek süresi (saniye).</summary>
    public const int MikroOnbellekSaniye = 300;

    /// <summary>Çıkarılanlar listesinin üst sınırı.</summary>
    public const int CikarilanSiniri = 200;

    /// <summary>"Son N gündekiler" varsayılanı; istemci <c>?gun=</c> ile ayarlar.</summary>
    public const int VarsayilanGun = 30;

    /// <summary>Azami gün penceresi; taşan değer sessizce kırpılır.</summary>
    public const int AzamiGun = 365;

    /// <summary>Mikro okunamadığında dönen durum metni — istemci "liste eksik" olduğunu böyle anlar.</summary>
    public const string MikroHataMesaji = "Mikro okunamadı; liste yalnız ödeme tablosundaki satırları gösteriyor.";

    private readonly IOdemePlaniRepository _repository;
    private readonly IPatronRepository _patronRepository;
    private readonly IMemoryCache _onbellek;
    private readonly ILogger<OdemePlaniService> _logger;

    public OdemePlaniService(IOdemePlaniRepository repository, IPatronRepository patronRepository,
        IMemoryCache onbellek, ILogger<OdemePlaniService> logger)
    {
        _repository = repository;
        _patronRepository = patronRepository;
        _onbellek = onbellek;
        _logger = logger;
        // The constructor sets the production clock first; an init assignment in an object
        // initializer runs afterwards, so tests can replace it.
        Simdi = TrZaman.Simdi;
    }

    /// <summary>Test kancası; üretimde <see cref="TrZaman.Simdi"/>.</summary>
    internal Func<DateTime> Simdi { get; init; }

    /// <inheritdoc />
    public async Task<PatronOdemelerDto> ListeAsync(bool yenile, CancellationToken ct = default)
    {
        // Computed once, so the merge and the Mikro cache key both use the same day.
        var bugun = Simdi().Date;

        IReadOnlyList<OdemePlaniSatiri>? tablo;
        try
        {
            tablo = await _repository.TumuAsync(ct);
        }
        catch (OdemeTablosuYokException e)
        {
            _logger.LogWarning(e, "Ödemeler: APP_ODEME_PLANI yok ya da yetkisi eksik; plan yalnız Mikro kalemleri");
            // Left null rather than empty, so Kur receives the table failure as null.
            tablo = null;
        }

        MikroHam? mikro = null;
        string? mikroHatasi = null;
        try
        {
            mikro = await MikroHamAsync(bugun, yenile, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        // Mikro okunamazsa plan yalnız tablodan kurulur ve uyarı döner.
        catch (Exception e)
        {
            _logger.LogError(e, "Ödemeler: Mikro çek/senet ya da kredi okuması düştü; plan yalnız tablo satırları");
            // mikro stays null here, so Kur gets null for both the cheques and the credit.
            mikroHatasi = MikroHataMesaji;
        }

        return OdemePlaniBirlestirme.Kur(tablo, mikro?.Cekler, mikro?.Kredi, bugun, mikroHatasi);
    }

    /// <inheritdoc />
    public async Task<PatronOdemeCikarilanlarDto> CikarilanlarAsync(int? gun, CancellationToken ct = default)
    {
        // Missing defaults to 30, and out-of-range values are clamped: 0 becomes 1 and 1000
        // becomes 365.
        var pencere = Math.Clamp(gun ?? VarsayilanGun, 1, AzamiGun);
        try
        {
            // The repository returns at most CikarilanSiniri (200) records.
            var kayitlar = await _repository.CikarilanlarAsync(pencere, CikarilanSiniri, ct);
            return new PatronOdemeCikarilanlarDto
            {
                Kalemler = kayitlar.Select(OdemePlaniBirlestirme.CikarilanKalemi).ToList(),
            };
        }
        catch (OdemeTablosuYokException)
        {
            // Tablo yoksa liste boş gelir.
            return new PatronOdemeCikarilanlarDto();
        }
    }

    /// <inheritdoc />
    public async Task<PatronOdemeKalemiDto> EkleAsync(
        PatronOdemeEkleIstegi istek, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        var yazim = Dogrula(istek);
        var satir = await _repository.EkleAsync(yazim, kullanici, ct);
        // The returned item is classified against today's date, the same way ListeAsync does it.
        return OdemePlaniBirlestirme.TabloKalemi(satir, Simdi().Date);
    }

    /// <inheritdoc />
    public async Task<OdemeCikarSonuc> CikarAsync(
        PatronOdemeCikarIstegi istek, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        if (istek is null) throw new ArgumentException("İstek gövdesi boş.");
        // The status is validated before the key is examined, so a bad status fails even when the
        // key is valid.
        var durum = CikarmaDurumu(istek.Durum);
        var anahtar = istek.Anahtar?.Trim();

        // Keys that resolve to a table id update that row, and a false result means no such row.
        if (OdemePlaniBirlestirme.TabloIdCoz(anahtar) is { } id)
        {
            return await _repository.TabloSatiriCikarAsync(id, durum, kullanici, ct)
                ? OdemeCikarSonuc.Cikarildi
                : OdemeCikarSonuc.Bulunamadi;
        }

        // Any key that is neither a table id nor a Mikro key is rejected without a Mikro read.
        if (!OdemePlaniBirlestirme.MikroAnahtariMi(anahtar))
            throw new ArgumentException("Geçersiz anahtar.");

        // Anahtar Mikro kalemleri arasında aranır; bulunamazsa işaret yazılmaz.
        var mikro = await MikroHamAsync(Simdi().Date, yenile: false, ct);
        var kalem = OdemePlaniBirlestirme.MikroKalemleri(mikro.Cekler, mikro.Kredi)
            .FirstOrDefault(m => DbCollation.Comparer.Equals(m.Anahtar, anahtar));
        if (kalem is null) return OdemeCikarSonuc.MikroKalemiYok;

        // Only the marker is stored; Mikro itself is not written.
        await _repository.MikroIsaretiYazAsync(kalem, durum, kullanici, ct);
        return OdemeCikarSonuc.Cikarildi;
    }

    /// <inheritdoc />
    public Task<bool> GeriAlAsync(PatronOdemeGeriAlIstegi istek, OdemePlaniKullanici kullanici, CancellationToken ct = default)
    {
        // Ids must be positive, and the caller receives the repository's bool unchanged.
        if (istek is null || istek.Id <= 0) throw new ArgumentException("Geçersiz kayıt numarası.");
        return _repository.GeriAlAsync(istek.Id, kullanici, ct);
    }

    /// <summary>Mikro'daki açık çek/senet + kredi; çalışma firması ve gün bazında önbelleğe alınır.</summary>
    private async Task<MikroHam> MikroHamAsync(DateTime bugun, bool yenile, CancellationToken ct)
    {
        // The key combines the resolved firm code ('-' when none) with the date formatted
        // invariantly as yyyyMMdd, so each firm and day gets its own entry.
        var anahtar = "odemeler|mikro|" + (CalismaFirmasiBaglami.CozulmusKod ?? "-")
                                        + "|" + bugun.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        // yenile skips the lookup, but the fresh value below still overwrites the entry.
        if (!yenile && _onbellek.TryGetValue<MikroHam>(anahtar, out var onbellekli) && onbellekli is not null)
            return onbellekli;

        // The two reads run one after the other; if either throws, nothing is cached.
        var cekler = await _patronRepository.CekSenetAcikAsync(bugun, ct);
        var kredi = await _patronRepository.KrediAsync(bugun, ct);

        var deger = new MikroHam(cekler, kredi);
        // The entry has an absolute expiry of 300 seconds.
        _onbellek.Set(anahtar, deger, TimeSpan.FromSeconds(MikroOnbellekSaniye));
        return deger;
    }

    /// <summary>Ekleme isteğini doğrular ve yazım kaydına çevirir.</summary>
    internal static OdemePlaniYazim Dogrula(PatronOdemeEkleIstegi istek)
    {
        if (istek is null) throw new ArgumentException("İstek gövdesi boş.");

        // TarihCoz gives null for blank or malformed text, which becomes the required-field error.
        var vade = TarihCoz(istek.Vade)
            ?? throw new ArgumentException("Vade zorunlu ve yyyy-AA-gg biçiminde olmalı.");
        // Both bounds are inclusive, so the years 2000 and 2100 are accepted.
        if (vade.Year is < 2000 or > 2100)
            throw new ArgumentException("Vade 2000 ile 2100 arasında olmalı.");

        // The creditor is limited to 200 characters via CikarilanSiniri; blank text is treated as
        // missing.
        var alacakli = Metin(istek.Alacakli, CikarilanSiniri, "Alacaklı")
            ?? throw new ArgumentException("Alacaklı zorunlu.");

        // The type is normalised by Kanonik first, and only then checked against EvrakTurleri.
        var evrak = OdemePlaniBirlestirme.Kanonik(istek.EvrakTuru);
        if (!OdemePlaniBirlestirme.EvrakTurleri.Contains(evrak))
            throw new ArgumentException($"Geçersiz evrak türü; {string.Join(", ", OdemePlaniBirlestirme.EvrakTurleri)} olmalı.");

        if (istek.Tutar <= 0m) throw new ArgumentException("Tutar sıfırdan büyük olmalı.");
        if (istek.Tutar > AzamiTutar) throw new ArgumentException("Tutar en çok 1.000.000.000.000 olabilir.");
        // Rounding exposes extra decimals: 10.005 rounds to 10.01 and is rejected, while 10.50
        // passes.
        if (decimal.Round(istek.Tutar, 2) != istek.Tutar)
            throw new ArgumentException("Tutar en çok 2 ondalık basamak içerebilir.");

        // Optional text fields become null when blank, and the currency becomes null for TL.
        return new OdemePlaniYazim(
            vade,
            alacakli,
            evrak,
            istek.Tutar,
            DovizKodu(istek.DovizKodu),
            Metin(istek.Banka, 100, "Banka"),
            Metin(istek.BelgeNo, 50, "Belge no"),
            Metin(istek.BorcluFirma, 50, "Borçlu firma"),
            Metin(istek.Aciklama, 500, "Açıklama"));
    }

    /// <summary>Çıkarma durumu yalnız <c>odendi</c> ya da <c>iptal</c>; başka değer hata verir.</summary>
    internal static string CikarmaDurumu(string? durum)
    {
        // Only values whose canonical form is exactly odendi or iptal pass, and the canonical form
        // is returned.
        var k = OdemePlaniBirlestirme.Kanonik(durum);
        if (k is not ("odendi" or "iptal"))
            throw new ArgumentException("Geçersiz durum; 'odendi' ya da 'iptal' olmalı.");
        return k;
    }

    private static string? Metin(string? deger, int uzunluk, string ad)
    {
        // Blank input is returned as null without a length check; for other input, length is
        // measured after trimming, so surrounding spaces never cause the error.
        if (string.IsNullOrWhiteSpace(deger)) return null;
        var gecerli = deger.Trim();
        if (gecerli.Length > uzunluk)
            throw new ArgumentException($"{ad} en çok {uzunluk} karakter olabilir.");
        return gecerli;
    }

    /// <summary>Döviz kodunu çözer; yalnız 3 harfli ISO kodu kabul edilir, TL için boş.</summary>
    private static string? DovizKodu(string? kod)
    {
        var k = OdemePlaniBirlestirme.DovizKoduCoz(kod);
        if (k is null) return null;
        // Anything other than exactly three ASCII uppercase letters is rejected; for example, a
        // result of "US" or "usd" fails.
        if (k.Length != 3 || !k.All(char.IsAsciiLetterUpper))
            throw new ArgumentException("Döviz kodu 3 harfli olmalı (USD, EUR…); TL için boş bırakın.");
        return k;
    }

    /// <summary>Tutar üst sınırı.</summary>
    public const decimal AzamiTutar = 1_000_000_000_000m;

    private static DateOnly? TarihCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        // The parse is exact and culture-invariant, so a single-digit month or day without a
        // leading zero fails and returns null.
        return DateOnly.TryParseExact(metin.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>Okuma çiftinin önbellek değeri (bkz. <see cref="MikroHamAsync"/>).</summary>
    private sealed record MikroHam(IReadOnlyList<PatronCekSenetHam> Cekler, PatronKrediHam Kredi);
}
