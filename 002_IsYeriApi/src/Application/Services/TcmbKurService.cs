using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Tcmb;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// TCMB'nin günlük kur dosyasını (TcmbKur:XmlUrlFormat) çeker, USD/EUR/GBP döviz satış ve
/// dalreza kurlarını ayıklar ve TCMB_DOVIZ_KURU'na yazar. Hafta sonu ve resmi tatillerde
/// TCMB dosya yayınlamaz (404): o gün için kayıt yoktur.
/// </summary>
public sealed class TcmbKurService : ITcmbKurService
{
    public const string Kaynak = "TCMB";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly HttpClient _http;
    private readonly ITcmbKurRepository _repo;
    private readonly IOptionsMonitor<TcmbKurOptions> _options;
    private readonly ILogger<TcmbKurService> _logger;

    public TcmbKurService(
        HttpClient http,
        ITcmbKurRepository repo,
        IOptionsMonitor<TcmbKurOptions> options,
        ILogger<TcmbKurService> logger)
    {
        _http = http;
        _repo = repo;
        _options = options;
        _logger = logger;
        _http.Timeout = TimeSpan.FromSeconds(Math.Max(1, options.CurrentValue.HttpTimeoutSeconds));
    }

    public async Task<TcmbKurKayit?> FetchFromTcmbAsync(DateOnly tarih, CancellationToken ct = default)
    {
        var adres = _options.CurrentValue.XmlUrlFormat
            .Replace("{yyyymm}", tarih.ToString("yyyyMM", Inv))
            .Replace("{ddmmyyyy}", tarih.ToString("ddMMyyyy", Inv));

        using var yanit = await _http.GetAsync(adres, ct);
        // Yayın olmayan gün (hafta sonu/tatil) hata değil: kayıt yok.
        if (yanit.StatusCode == HttpStatusCode.NotFound) return null;
        yanit.EnsureSuccessStatusCode();

        var kok = XDocument.Parse(await yanit.Content.ReadAsStringAsync(ct)).Root;

        decimal? Kur(string kod, string alan)
        {
            var doviz = kok?.Elements("Currency")
                .FirstOrDefault(c => (string?)c.Attribute("Kod") == kod || (string?)c.Attribute("CurrencyCode") == kod);
            // Boş ya da sıfır kur yayınlanmamış sayılır.
            return decimal.TryParse(doviz?.Element(alan)?.Value, NumberStyles.Number, Inv, out var d) && d > 0 ? d : null;
        }

        // UsdSatis zorunlu: USD satışı olmayan dosya o gün için kayıt vermez.
        var usdSatis = Kur("USD", "ForexSelling");
        if (usdSatis is null) return null;

        return new TcmbKurKayit(
            tarih,
            usdSatis.Value,
            Kur("USD", "ForexBuying"),
            Kur("EUR", "ForexSelling"),
            Kur("EUR", "ForexBuying"),
            Kaynak,
            Kur("GBP", "ForexSelling"),
            Kur("GBP", "ForexBuying"));
    }

    /// <summary>
    /// Aralıkta kaydı olmayan (GBP kolonları varsa GBP'si boş olan) günleri sınırlı eşzamanlılıkla
    /// çeker ve bulunanları tek işlemde yazar. Tek bir günün hatası diğerlerini durdurmaz.
    /// </summary>
    public async Task<TcmbKurBootstrapSonuc> BootstrapRangeAsync(DateOnly baslangic, DateOnly bitis, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();

        var mevcut = await _repo.GetExistingDatesAsync(baslangic, bitis, ct);
        var gunler = new List<DateOnly>();
        for (var gun = baslangic; gun <= bitis; gun = gun.AddDays(1))
            if (!mevcut.Contains(gun)) gunler.Add(gun);

        var bulunan = new ConcurrentBag<TcmbKurKayit>();
        int bulunamayan = 0, hatali = 0;
        var paralel = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, _options.CurrentValue.BootstrapMaxConcurrency),
            CancellationToken = ct
        };
        await Parallel.ForEachAsync(gunler, paralel, async (gun, t) =>
        {
            try
            {
                var kayit = await FetchFromTcmbAsync(gun, t);
                if (kayit is null) Interlocked.Increment(ref bulunamayan);
                else bulunan.Add(kayit);
            }
            catch (Exception ex) when (!t.IsCancellationRequested)
            {
                Interlocked.Increment(ref hatali);
                _logger.LogWarning(ex, "TCMB kuru çekilemedi — tarih: {Tarih}", gun);
            }
        });

        var kayitlar = bulunan.OrderBy(k => k.Tarih).ToList();
        var eklenen = await _repo.UpsertManyAsync(kayitlar, ct);

        sw.Stop();
        _logger.LogInformation(
            "TCMB bootstrap {Bas}..{Bit}: istenen {Istenen}, bulunan {Bulunan}, yayınsız {Yok}, hatalı {Hatali}, yazılan {Eklenen}, {Ms}ms",
            baslangic, bitis, gunler.Count, kayitlar.Count, bulunamayan, hatali, eklenen, sw.ElapsedMilliseconds);

        return new TcmbKurBootstrapSonuc(
            baslangic, bitis, gunler.Count, kayitlar.Count, bulunamayan, eklenen, hatali, sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Bugünün (TR günü) kurunu çekip yazar. Bugün için daha önce kayıt yoksa true; yayın
    /// olmayan günde hiçbir şey yazılmaz ve false döner.
    /// </summary>
    public async Task<bool> UpsertBugunAsync(CancellationToken ct = default)
    {
        var bugun = DateOnly.FromDateTime(TrZaman.Simdi());
        var kayit = await FetchFromTcmbAsync(bugun, ct);
        if (kayit is null) return false;

        var onceki = await _repo.GetByDateOrPrevAsync(bugun, ct);
        await _repo.UpsertAsync(kayit, ct);
        return onceki is null || onceki.KurTarihi != bugun;
    }

    public async Task<TcmbKurOkumaSonuc?> GetByDateOrPrevAsync(DateOnly tarih, CancellationToken ct = default) =>
        await _repo.GetByDateOrPrevAsync(tarih, ct);

    public async Task<TcmbKurOkumaSonuc?> GetLatestAsync(CancellationToken ct = default) =>
        await _repo.GetLatestAsync(ct);

    public async Task<(bool Olmali, DateOnly? Tarih)> GetGbpDurumuAsync(CancellationToken ct = default) =>
        await _repo.GbpDurumuAsync(ct);
}
