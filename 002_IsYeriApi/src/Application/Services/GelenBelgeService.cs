using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.GelenBelge;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Tedarikçiden gelen e-belgeler (Mikro API'nin gelen fatura/irsaliye listeleri). Listedeki kaydın
/// tarihi, tutarı ve kalem sayısı belgenin UBL'inden özetlenir (<see cref="GelenBelgeXmlOzetleyici"/>);
/// özetler UUID başına bellekte saklanır ve arka planda ısıtılır. Bir istek özetlemeye firmanın
/// <see cref="MikroApiOptions.OzetButcesiSaniye"/>'si kadar bekler; kalanları ısıtıcı doldurur.
/// <para>Taslak: gelmiş ama ERP'ye henüz işlenmemiş alış faturası — reddedilmiş/iptal ya da cari
/// harekete işlenmiş UUID'ler ve defterde belge no ya da tarih+tutarla eşleşenler
/// (<see cref="IslenmisFaturaEslestirici"/>) taslak sayılmaz. Taslağın bakiye etkisi carinin
/// bakiyesinden düşülür; iade faturası ters yönde etkiler.</para>
/// </summary>
public sealed class GelenBelgeService(
    IMikroApiClient mikro,
    IGelenBelgeRepository repo,
    IMemoryCache onbellek,
    ILogger<GelenBelgeService> logger,
    IOptionsMonitor<MikroApiOptions> ayarlar,
    IConfiguration? yapilandirma = null) : IGelenBelgeService
{
    /// <summary>Listelerin geriye dönük penceresi (gün).</summary>
    private const int PencereGun = 30;
    /// <summary>Bir istekte aynı anda çekilen UBL sayısı.</summary>
    private const int EsZamanliOzet = 4;
    /// <summary>Kullanılmayan özet bu süre sonra bellekten düşer.</summary>
    private static readonly TimeSpan OzetOmru = TimeSpan.FromDays(2);

    private const string FaturaTuru = "Invoice";
    private const string IrsaliyeTuru = "DespatchAdvice";

    public async Task<GelenBelgeListeSonucu> ListeleAsync(MikroGelenBelgeTuru tur, string? plasiyerTemsilciKodlari,
        bool yenile, CancellationToken ct = default)
    {
        var (bas, bit) = Pencere();
        var liste = await ListeAsync(tur, bas, bit, yenile, ct);
        if (!liste.Basarili) return Basarisiz(liste);

        var kayitlar = liste.Belgeler!;
        // The request waits only for the firm's budget. The count still unsummarised is returned
        // to the caller rather than awaited.
        var ozetlenemeyen = await OzetleAsync(kayitlar, tur, OzetButcesi(), ct);
        var cariler = await CarilerAsync(kayitlar, ct);
        var kodlar = TemsilciKodlari(plasiyerTemsilciKodlari);
        var belgeler = new List<GelenBelgeDto>();
        foreach (var k in kayitlar)
        {
            // With a filter, a VKN whose cariler all belong to other representatives yields null
            // here.
            var cari = CariSec(cariler, k.Vkn, kodlar);
            // Temsilci süzgeci verilmişse yalnız kendi carilerine eşleşen belgeler görünür.
            if (kodlar is not null && cari is null) continue;
            belgeler.Add(Dto(k, tur, cari?.CariKod, cari?.Unvan));
        }
        return GelenBelgeListeSonucu.Tamam(Yanit(belgeler, bas, bit, ozetlenemeyen));
    }

    public async Task<GelenBelgeListeSonucu> CariTaslakFaturalarAsync(string cariKod, CancellationToken ct = default)
    {
        var (bas, bit) = Pencere();
        if (!mikro.Kullanilabilir)
            return GelenBelgeListeSonucu.Yapilandirilmamis("Mikro API yapılandırılmamış.");
        var vkn = await repo.CariVknAsync(cariKod, ct);
        // Vergi numarası olmayan cariye e-belge eşleştirilemez.
        if (vkn is null)
            return GelenBelgeListeSonucu.Tamam(Yanit([], bas, bit, 0));

        // The list is fetched for this VKN and then filtered again locally by trimmed VKN
        // equality.
        var liste = await mikro.GelenFaturaListesiAsync(bas, bit, vkn, ct);
        if (!liste.Basarili) return Basarisiz(liste);
        var kayitlar = liste.Belgeler!.Where(k => VknEsit(k.Vkn, vkn)).ToList();
        var ozetlenemeyen = await OzetleAsync(kayitlar, MikroGelenBelgeTuru.Fatura, OzetButcesi(), ct);
        var taslaklar = await TaslaklarAsync(kayitlar, bas, bit, ct);
        // The given code is used trimmed. The title is left null because no cari lookup is made.
        var belgeler = taslaklar.Select(k => Dto(k, MikroGelenBelgeTuru.Fatura, cariKod.Trim(), null)).ToList();
        return GelenBelgeListeSonucu.Tamam(Yanit(belgeler, bas, bit, ozetlenemeyen));
    }

    public async Task<CariTaslakToplamlariYaniti> CariTaslakToplamlariAsync(string? plasiyerTemsilciKodlari, CancellationToken ct = default)
    {
        var etkiler = await TaslakBakiyeEtkileriAsync(plasiyerTemsilciKodlari, ct);
        return new CariTaslakToplamlariYaniti
        {
            Toplamlar = etkiler.Etkiler
                .GroupBy(e => e.CariKod, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CariTaslakToplamDto { CariKod = g.Key, Tutar = g.Sum(e => e.Tutar), Adet = g.Count() })
                .OrderBy(t => t.CariKod, StringComparer.Ordinal)
                .ToList(),
            AtlananSayisi = etkiler.AtlananSayisi,
        };
    }

    /// <summary>
    /// Taslakların cari bakiyesine etkisi. Carisi bulunamayan, tutarı okunamayan ya da TL olmayan
    /// taslak etkiye katılmaz, sayısı <see cref="TaslakBakiyeEtkileriSonucu.AtlananSayisi"/>'nda döner.
    /// Mikro API yapılandırılmamışsa etki yoktur.
    /// </summary>
    public async Task<TaslakBakiyeEtkileriSonucu> TaslakBakiyeEtkileriAsync(string? plasiyerTemsilciKodlari, CancellationToken ct = default)
    {
        var (bas, bit) = Pencere();
        var liste = await ListeAsync(MikroGelenBelgeTuru.Fatura, bas, bit, false, ct);
        // An unconfigured API means no effect. Any other list failure throws, unlike ListeleAsync,
        // which returns an error result.
        if (liste.Durum == MikroBelgeDurum.Yapilandirilmamis) return new TaslakBakiyeEtkileriSonucu([], 0);
        if (!liste.Basarili)
            throw new InvalidOperationException(liste.HataMesaji ?? "Gelen faturalar Mikro'dan alınamadı.");

        // Summaries are needed before matching, because number, date and amount come from them.
        // Unsummarised drafts reach Etki without an amount and are counted as skipped.
        await OzetleAsync(liste.Belgeler!, MikroGelenBelgeTuru.Fatura, OzetButcesi(), ct);
        var taslaklar = await TaslaklarAsync(liste.Belgeler!, bas, bit, ct);
        var cariler = await CarilerAsync(taslaklar, ct);
        var kodlar = TemsilciKodlari(plasiyerTemsilciKodlari);

        var etkiler = new List<TaslakBakiyeEtkisi>();
        var atlanan = 0;
        foreach (var k in taslaklar)
        {
            var cari = CariSec(cariler, k.Vkn, kodlar);
            // Drafts outside the filter are neither added nor counted as skipped.
            if (kodlar is not null && cari is null) continue; // süzgeç dışı
            var etki = Etki(k, cari?.CariKod, Ozet(k.Uuid));
            if (etki is null) atlanan++;
            else etkiler.Add(etki);
        }
        return new TaslakBakiyeEtkileriSonucu(etkiler, atlanan);
    }

    public async Task<int> OnbellegiIsitAsync(CancellationToken ct = default)
    {
        if (!mikro.Kullanilabilir) return 0;
        var (bas, bit) = Pencere();
        // Forcing a fresh list also replaces the cached one.
        var liste = await ListeAsync(MikroGelenBelgeTuru.Fatura, bas, bit, true, ct);
        if (!liste.Basarili)
        {
            logger.LogWarning("Gelen belge ısıtma: liste alınamadı — {Mesaj}", liste.HataMesaji);
            return 0;
        }
        var once = liste.Belgeler!.Count(k => Ozet(k.Uuid) is not null);
        // No budget is given, so this runs until every record is tried or ct is cancelled.
        await OzetleAsync(liste.Belgeler!, MikroGelenBelgeTuru.Fatura, null, ct);
        // Returns how many summaries appeared during this call.
        return liste.Belgeler!.Count(k => Ozet(k.Uuid) is not null) - once;
    }

    /// <summary>
    /// Taslağın bakiye etkisi; etkiye katılamıyorsa null. İade faturası carinin bakiyesini ters
    /// yönde etkiler.
    /// </summary>
    private static TaslakBakiyeEtkisi? Etki(MikroGelenBelgeKaydi k, string? cariKod, GelenBelgeXmlOzet? ozet)
    {
        if (cariKod is null || ozet?.Tutar is not { } tutar) return null;
        // A missing currency counts as TRY. For example, an "IADE" invoice of 1000 gives -1000.
        if (ozet.Doviz is { } doviz && !string.Equals(doviz, "TRY", StringComparison.OrdinalIgnoreCase)) return null;
        // An unreadable date is kept as null and does not make the draft skipped.
        var tarih = DateOnly.TryParseExact(ozet.Tarih, "yyyy-MM-dd", out var t) ? t : (DateOnly?)null;
        var iade = string.Equals(k.BelgeTipi?.Trim(), "IADE", StringComparison.OrdinalIgnoreCase);
        return new TaslakBakiyeEtkisi(cariKod, tarih, iade ? -tutar : tutar);
    }

    /// <summary>
    /// Gelen faturalardan taslakları ayırır: reddedilmiş/iptal ya da cari harekete işlenmiş UUID'ler
    /// ve defterdeki alış faturalarıyla eşleşenler çıkar.
    /// </summary>
    private async Task<IReadOnlyList<MikroGelenBelgeKaydi>> TaslaklarAsync(
        IReadOnlyList<MikroGelenBelgeKaydi> kayitlar, DateTime bas, DateTime bit, CancellationToken ct)
    {
        if (kayitlar.Count == 0) return kayitlar;
        var beklemeyen = await repo.BeklemeyenUuidlerAsync(kayitlar.Select(k => k.Uuid).ToList(), ct);
        // Rejected, cancelled or already posted UUIDs are dropped, compared case-insensitively.
        var adaylar = kayitlar.Where(k => !beklemeyen.Contains(k.Uuid, StringComparer.OrdinalIgnoreCase)).ToList();
        if (adaylar.Count == 0) return adaylar;

        // Blank VKNs are left out of the ledger query.
        var vknler = adaylar.Select(k => Vkn(k.Vkn)).Where(v => v.Length > 0).Distinct().ToList();
        var defter = await repo.DefterdekiDalrezaFaturalariAsync(vknler, bas, bit, ct);
        var (islenmis, _) = IslenmisFaturaEslestirici.Esle(
            adaylar.Select(k => TaslakFaturasi(k, Ozet(k.Uuid))).ToList(),
            defter.Select(d => new IslenmisFaturaEslestirici.DefterFaturasi(
                d.Vkn, d.CariKod, d.Seri ?? "", d.Sira, DateOnly.FromDateTime(d.Tarih), d.Tutar, d.BelgeNo)).ToList());
        return adaylar.Where(k => !islenmis.Contains(k.Uuid)).ToList();
    }

    private static IslenmisFaturaEslestirici.TaslakFatura TaslakFaturasi(MikroGelenBelgeKaydi k, GelenBelgeXmlOzet? ozet) => new(
        k.Uuid, Vkn(k.Vkn), ozet?.BelgeNo ?? Bos(k.BelgeNo),
        DateOnly.TryParseExact(ozet?.Tarih, "yyyy-MM-dd", out var t) ? t : null,
        ozet?.Tutar);

    private async Task<MikroGelenListeSonuc> ListeAsync(MikroGelenBelgeTuru tur, DateTime bas, DateTime bit, bool yenile, CancellationToken ct)
    {
        // The end date is not in the key because it is derived from the same day as the start. The
        // key changes at Turkish midnight.
        var anahtar = $"gelen-belge-liste:{CalismaFirmasiBaglami.Kod}|{tur}|{bas:yyyyMMdd}";
        if (!yenile && onbellek.TryGetValue(anahtar, out IReadOnlyList<MikroGelenBelgeKaydi>? sakli))
            return MikroGelenListeSonuc.Tamam(sakli!);
        var sonuc = tur == MikroGelenBelgeTuru.Irsaliye
            ? await mikro.GelenIrsaliyeListesiAsync(bas, bit, ct)
            : await mikro.GelenFaturaListesiAsync(bas, bit, null, ct);
        // Aynı firmanın aynı listesi ListeOnbellekSaniye içinde Mikro'ya yeniden sorulmaz (yenile hariç).
        if (sonuc.Basarili) onbellek.Set(anahtar, sonuc.Belgeler!, TimeSpan.FromSeconds(FirmaAyari().ListeOnbellekSaniye));
        return sonuc;
    }

    /// <summary>
    /// Özeti olmayan kayıtların UBL'ini çeker ve özetler; <paramref name="butce"/> verilmişse o süre
    /// dolunca bırakır. Özetlenemeyen ya da bütçeye yetişmeyenlerin sayısını döner.
    /// </summary>
    private async Task<int> OzetleAsync(IReadOnlyList<MikroGelenBelgeKaydi> kayitlar, MikroGelenBelgeTuru tur,
        TimeSpan? butce, CancellationToken ct)
    {
        // The cache key is trimmed and lowercased, so a UUID in two spellings is fetched once.
        var eksik = kayitlar.Where(k => Ozet(k.Uuid) is null).Select(k => k.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Without a budget, only ct stops the work.
        if (butce is { } b) sure.CancelAfter(b);
        try
        {
            await Parallel.ForEachAsync(eksik, new ParallelOptions { MaxDegreeOfParallelism = EsZamanliOzet, CancellationToken = sure.Token },
                async (uuid, c) =>
                {
                    var xml = await mikro.BelgeXmlAsync(uuid, MikroBelgeYonu.Gelen, tur, c);
                    // A failed fetch or unparsable XML is not cached, so the next call tries that
                    // UUID again.
                    var ozet = xml.Basarili ? GelenBelgeXmlOzetleyici.Ozetle(xml.Xml!) : null;
                    // The expiry is sliding, so each read keeps the summary for another two days.
                    if (ozet is not null) onbellek.Set(OzetAnahtari(uuid), ozet, new MemoryCacheEntryOptions { SlidingExpiration = OzetOmru });
                });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { } // bütçe doldu
        return eksik.Count(u => Ozet(u) is null);
    }

    /// <summary>Bu isteğin firmasının birleşik Mikro API ayarı.</summary>
    private MikroApiOptions FirmaAyari() =>
        MikroApiFirmaAyari.Coz(ayarlar.CurrentValue, yapilandirma, CalismaFirmasiBaglami.Kod).Ayar;

    private TimeSpan OzetButcesi() => TimeSpan.FromSeconds(FirmaAyari().OzetButcesiSaniye);

    private async Task<IReadOnlyDictionary<string, IReadOnlyList<GelenBelgeCariKaydi>>> CarilerAsync(
        IReadOnlyList<MikroGelenBelgeKaydi> kayitlar, CancellationToken ct)
    {
        var vknler = kayitlar.Select(k => Vkn(k.Vkn)).Where(v => v.Length > 0).Distinct().ToList();
        var cariler = vknler.Count == 0 ? [] : await repo.VknCarileriAsync(vknler, ct);
        // Cariler are grouped by trimmed VKN and sorted by code, so the "first cari" is the same
        // on every call.
        return cariler.GroupBy(c => c.Vkn.Trim())
            .ToDictionary(g => g.Key, g => (IReadOnlyList<GelenBelgeCariKaydi>)g.OrderBy(c => c.CariKod, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// VKN'ye eşleşen cari: temsilci süzgeci varsa süzgeçteki temsilcinin ilk carisi, yoksa ilk cari.
    /// </summary>
    private static GelenBelgeCariKaydi? CariSec(IReadOnlyDictionary<string, IReadOnlyList<GelenBelgeCariKaydi>> cariler,
        string? vkn, IReadOnlySet<string>? kodlar)
    {
        if (!cariler.TryGetValue(Vkn(vkn), out var adaylar)) return null;
        return kodlar is null
            ? adaylar.FirstOrDefault()
            : adaylar.FirstOrDefault(c => c.TemsilciKodu is { } t && kodlar.Contains(t.Trim()));
    }

    /// <summary>Virgülle ayrılmış temsilci kodları; süzgeç yoksa null.</summary>
    private static IReadOnlySet<string>? TemsilciKodlari(string? kodlar) =>
        string.IsNullOrWhiteSpace(kodlar)
            ? null
            : kodlar.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private GelenBelgeDto Dto(MikroGelenBelgeKaydi k, MikroGelenBelgeTuru tur, string? cariKod, string? cariUnvan)
    {
        var ozet = Ozet(k.Uuid);
        var fatura = tur == MikroGelenBelgeTuru.Fatura;
        return new GelenBelgeDto
        {
            Uuid = k.Uuid,
            BelgeTuru = fatura ? FaturaTuru : IrsaliyeTuru,
            BelgeNo = ozet?.BelgeNo ?? Bos(k.BelgeNo),
            FaturaTipi = fatura ? Bos(k.BelgeTipi) : null,
            FaturaTuru = Bos(k.BelgeTuru),
            GonderenVkn = Bos(k.Vkn),
            GonderenUnvan = Bos(k.Unvan),
            BelgeTarihi = ozet?.Tarih,
            Tutar = ozet?.Tutar,
            DovizKodu = ozet?.Doviz,
            KalemSayisi = ozet?.KalemSayisi,
            CariKod = cariKod,
            CariUnvan = Bos(cariUnvan),
        };
    }

    private static GelenBelgeListeYaniti Yanit(IReadOnlyList<GelenBelgeDto> belgeler, DateTime bas, DateTime bit, int ozetlenemeyen) => new()
    {
        Belgeler = belgeler,
        BaslangicTarihi = bas.ToString("yyyy-MM-dd"),
        BitisTarihi = bit.ToString("yyyy-MM-dd"),
        OzetlenemeyenSayisi = ozetlenemeyen,
    };

    private static GelenBelgeListeSonucu Basarisiz(MikroGelenListeSonuc liste) =>
        liste.Durum == MikroBelgeDurum.Yapilandirilmamis
            ? GelenBelgeListeSonucu.Yapilandirilmamis(liste.HataMesaji ?? "Mikro API yapılandırılmamış.")
            : GelenBelgeListeSonucu.Hata(liste.HataMesaji ?? "Gelen belgeler Mikro'dan alınamadı.");

    /// <summary>Türkiye günüyle [bugün - 30, bugün].</summary>
    private static (DateTime Bas, DateTime Bit) Pencere()
    {
        // The window spans 31 calendar days, including today, with both ends at midnight.
        var bugun = TrZaman.Simdi().Date;
        return (bugun.AddDays(-PencereGun), bugun);
    }

    private GelenBelgeXmlOzet? Ozet(string uuid) => onbellek.Get<GelenBelgeXmlOzet>(OzetAnahtari(uuid));
    private static string OzetAnahtari(string uuid) => "gelen-belge-ozet:" + uuid.Trim().ToLowerInvariant();
    private static string Vkn(string? vkn) => (vkn ?? "").Trim();
    private static bool VknEsit(string? a, string? b) => Vkn(a) == Vkn(b);
    private static string? Bos(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
