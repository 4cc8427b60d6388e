using System.Net.Http.Json;
using System.Text.Json;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Lisans;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Lisans sunucusunun istemci tarafı.
/// <para>
/// Bu sınıf <b>hiçbir zaman fırlatmaz</b> — her hatayı <see cref="LisansCagriSonucu{T}"/> olarak döndürür
/// (başarısız + hata özeti, varsa sunucunun hata kodu). Çağıranın kendi iptalinde sonuç
/// "başarısız + hata yok" olur.
/// </para>
/// <para>
/// Kimlik bilgisi (<c>LisansKodu</c>/<c>ApiAnahtari</c>) ASLA ne dönüş değerine ne de bir günlük
/// satırına yazılmaz.
/// </para>
/// </summary>
public sealed class LisansIstemcisi
{
    /// <summary>
    /// Lisans çağrılarının kullandığı adlı HttpClient'in adı (<see cref="IHttpClientFactory.CreateClient(string)"/>).
    /// </summary>
    public const string HttpClientAdi = "caltavex-lisans";

    /// <summary>
    /// Lisans sunucusu sözleşmesindeki alan adları <c>camelCase</c>; okurken büyük/küçük harf ayrımı yapılmaz.
    /// </summary>
    public static readonly JsonSerializerOptions JsonAyarlari = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The factory and the options monitor are kept rather than a client and a snapshot, so every
    /// call gets a fresh named client and the current BaseUrl, timeout and credentials.
    /// </summary>
    private readonly IHttpClientFactory kurulumKaydi;
    private readonly IOptionsMonitor<LisansOptions> seceneKacaklam;
    private readonly ILogger<LisansIstemcisi> gunlugKez;

    public LisansIstemcisi(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<LisansOptions> options,
        ILogger<LisansIstemcisi> logger)
    {
        kurulumKaydi = httpClientFactory;
        seceneKacaklam = options;
        gunlugKez = logger;
    }

    /// <summary>POST lisans/dogrula — lisans kodu, API anahtarı, sürüm ve ortam bilgisiyle lisansı doğrular.</summary>
    public Task<LisansCagriSonucu<LisansDogrulaYaniti>> DogrulaAsync(string? surum, LisansOrtamBilgisi? ortam = null,
        CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        LisansDogrulaIstegi istek = new LisansDogrulaIstegi(opts.Kod, opts.ApiAnahtari, surum, ortam);
        return CagirAsync<LisansDogrulaYaniti>("lisans/dogrula", istek, opts, ct);
    }

    /// <summary>
    /// POST kurulum/etkinlestir — verilen kurulum koduyla kurulumu sunucuda etkinleştirir.
    /// </summary>
    public Task<LisansCagriSonucu<LisansEtkinlestirYaniti>> EtkinlestirAsync(string kurulumKodu,
        CancellationToken ct = default)
    {
        return CagirAsync<LisansEtkinlestirYaniti>("kurulum/etkinlestir",
            new LisansEtkinlestirIstegi(kurulumKodu), seceneKacaklam.CurrentValue, ct);
    }

    /// <summary>
    /// POST kurulum/onizle — aynı kurulum koduyla, etkinleştirme yapılmadan önce sunucunun ön-gösterimini alır.
    /// </summary>
    public Task<LisansCagriSonucu<LisansOnizleYaniti>> OnizleAsync(string kurulumKodu,
        CancellationToken ct = default)
    {
        return CagirAsync<LisansOnizleYaniti>("kurulum/onizle",
            new LisansEtkinlestirIstegi(kurulumKodu), seceneKacaklam.CurrentValue, ct);
    }

    /// <summary>
    /// POST lisans/logo — sunucudaki firma logosunu indirir; <paramref name="koyu"/> ise koyu tema varyasyonu istenir.
    /// </summary>
    public Task<LisansCagriSonucu<LisansLogoYaniti>> LogoIndirAsync(bool koyu, CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        string? varyasyon = koyu ? "koyu" : null;
        LisansLogoIstegi istek = new LisansLogoIstegi(opts.Kod, opts.ApiAnahtari, varyasyon);
        return CagirAsync<LisansLogoYaniti>("lisans/logo", istek, opts, ct);
    }

    /// <summary>
    /// POST lisans/gelistirici — bir geliştirici emrinin sonucunu sunucuya bildirir.
    /// </summary>
    public Task<LisansCagriSonucu<LisansGelistiriciSonucYaniti>> GelistiriciSonucAsync(string emir, string? sonuc,
        CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        LisansGelistiriciSonucIstegi istek = new LisansGelistiriciSonucIstegi(opts.Kod, opts.ApiAnahtari, emir, sonuc);
        return CagirAsync<LisansGelistiriciSonucYaniti>("lisans/gelistirici", istek, opts, ct);
    }

    /// <summary>
    /// POST kurulum/yardim — kurulum sihirbazından yardım isteğini sunucuya iletir.
    /// </summary>
    public Task<LisansCagriSonucu<KurulumYardimYaniti>> YardimAsync(KurulumYardimIstegi istek,
        CancellationToken ct = default)
    {
        return CagirAsync<KurulumYardimYaniti>("kurulum/yardim", istek, seceneKacaklam.CurrentValue, ct);
    }

    /// <summary>POST tarama/emir — panelde bekleyen destek taraması emrini sorar.</summary>
    public Task<LisansCagriSonucu<TaramaEmirYaniti>> TaramaEmriAsync(string surum, CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        return CagirAsync<TaramaEmirYaniti>("tarama/emir", new TaramaEmirIstegi(opts.Kod, opts.ApiAnahtari, surum), opts, ct);
    }

    /// <summary>POST tarama/durum — taramanın aşamasını bildirir; yanıt iptal ya da kapanış işareti taşır.</summary>
    public Task<LisansCagriSonucu<TaramaDurumYaniti>> TaramaDurumAsync(string id, string durum, string? asama, string? mesaj,
        CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        return CagirAsync<TaramaDurumYaniti>("tarama/durum", new TaramaDurumIstegi(opts.Kod, opts.ApiAnahtari, id, durum, asama, mesaj), opts, ct);
    }

    /// <summary>POST tarama/yukle — tarama raporunu ve veri ağacını yükler.</summary>
    public Task<LisansCagriSonucu<TaramaYukleYaniti>> TaramaYukleAsync(string id, string rapor, System.Text.Json.Nodes.JsonObject veri,
        string betikSurumu, string? veritabani, string? makineOzeti, CancellationToken ct = default)
    {
        LisansOptions opts = seceneKacaklam.CurrentValue;
        var istek = new TaramaYukleIstegi(opts.Kod, opts.ApiAnahtari, id, Guid.NewGuid().ToString("N"), rapor, veri, betikSurumu, veritabani, makineOzeti);
        return CagirAsync<TaramaYukleYaniti>("tarama/yukle", istek, opts, ct);
    }

    /// <summary>
    /// Every public call funnels here; the method never throws and the three catch branches map
    /// caller cancellation, timeout and any other failure to distinct results.
    /// </summary>
    private async Task<LisansCagriSonucu<TYanit>> CagirAsync<TYanit>(string yol, object istek,
        LisansOptions opts, CancellationToken ct) where TYanit : class
    {
        try
        {
            HttpClient istemci = kurulumKaydi.CreateClient(HttpClientAdi);
            string taban = opts.BaseUrl.TrimEnd('/');

            using CancellationTokenSource zamanSinirli =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is clamped to 5–120 seconds: a configured 0 becomes 5 and 600 becomes
            // 120. The summary still reports the unclamped configured value.
            zamanSinirli.CancelAfter(TimeSpan.FromSeconds(
                Math.Clamp(opts.HttpTimeoutSeconds, 5, 120)));

            using HttpResponseMessage cevap = await istemci.PostAsJsonAsync(taban + "/" + yol, istek,
                JsonAyarlari, zamanSinirli.Token);

            // A non-success status still yields a result, not an exception; the summary carries
            // the status code and a sanitised body excerpt.
            if (!cevap.IsSuccessStatusCode)
            {
                (string Ozet, string? HataKodu) gucluce = await OkuGuvenliAsync(cevap, zamanSinirli.Token);
                // For example, a 403 with a structured body gives "HTTP 403: <message>" plus the
                // server's error code.
                string kisalMetin = $"HTTP {(int)cevap.StatusCode}: {gucluce.Ozet}";
                gunlugKez.LogWarning("Lisans çağrısı başarısız ({Yol}) — {Ozet}", yol, kisalMetin);
                return new LisansCagriSonucu<TYanit>(false, null, kisalMetin, gucluce.HataKodu);
            }

            // A 2xx with an empty or "null" body, or one that deserialises to null, is treated as
            // failure rather than success with no payload.
            TYanit? gövde = await cevap.Content.ReadFromJsonAsync<TYanit>(JsonAyarlari, zamanSinirli.Token);
            if (gövde is null)
            {
                return new LisansCagriSonucu<TYanit>(false, null, "Yanıt gövdesi boş/çözümlenemedi.");
            }
            return new LisansCagriSonucu<TYanit>(true, gövde, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Çağıranın kendi iptali — hata sayılmaz, sonuç "başarısız + hata yok".
            return new LisansCagriSonucu<TYanit>(false, null, HataOzeti: null);
        }
        catch (OperationCanceledException)
        {
            // Reached when the linked token fired but the caller's token did not, so only the
            // internal timeout can have caused it.
            return new LisansCagriSonucu<TYanit>(false, null,
                HataOzeti: $"Zaman aşımı ({opts.HttpTimeoutSeconds} sn).");
        }
        catch (Exception ex)
        {
            gunlugKez.LogWarning(ex, "Lisans çağrısı hata aldı ({Yol})", yol);
            // Only the exception type and message go into the summary; the request object holding
            // the credentials is never logged or returned.
            return new LisansCagriSonucu<TYanit>(false, null, HataOzeti: $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Başarısız yanıtın gövdesini okur: sunucu <see cref="LisansHataYaniti"/> döndürdüyse mesajını ve hata kodunu,
    /// yoksa düz gövdeyi özet olarak verir; gövde okunamazsa fırlatmaz, sabit bir özet döner.
    /// </summary>
    private static async Task<(string Ozet, string? HataKodu)> OkuGuvenliAsync(HttpResponseMessage cevap, CancellationToken ct)
    {
        try
        {
            // Read with the linked token, so a slow error body is still bounded by the same
            // timeout.
            string gövde = await cevap.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(gövde))
            {
                return ("(boş gövde)", null);
            }
            // Sunucu yapılandırılmış hata gövdesi döndürdüyse onu kullan, yoksa gövde özeti.
            LisansHataYaniti? yapi = JsonSerializer.Deserialize<LisansHataYaniti>(gövde, JsonAyarlari);
            // Falls back to the raw body when it is not structured JSON or has no message; a
            // malformed JSON body throws and lands in the catch below.
            string ozet = yapi?.Mesaj ?? gövde;
            return (GunlukIcinTemizle(ozet), yapi?.Hata);
        }
        catch
        {
            // Swallows everything so that a failure while reading an error body cannot turn into
            // an exception from the calling method.
            return ("(gövde okunamadı)", null);
        }
    }

    /// <summary>
    /// Kontrol karakterlerini (CR/LF dahil) boşluğa çevirir ve metni günlük satırı için 200 karaktere kısaltır.
    /// </summary>
    private static string GunlukIcinTemizle(string metin)
    {
        // The capacity never exceeds 200, matching the cap enforced in the loop.
        System.Text.StringBuilder tampon = new System.Text.StringBuilder(Math.Min(metin.Length, 200));
        foreach (char karakter in metin)
        {
            if (tampon.Length >= 200)
            {
                break;
            }
            // Control characters, including CR/LF, become spaces so server text cannot split or
            // forge log lines.
            tampon.Append(char.IsControl(karakter) ? ' ' : karakter);
        }
        string kesilmis = tampon.ToString().Trim();
        if (kesilmis.Length == 0)
            return "(boş gövde)";
        // The ellipsis depends on the original length, so a 250-character body gives 200
        // characters plus "…", even if trimming shortened the kept part.
        return metin.Length > 200 ? kesilmis + "…" : kesilmis;
    }
}
