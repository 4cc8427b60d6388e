/*
 * Pulls BIN ranges from the BKM API and merges them into the repository's range table.
 * SenkronizeAsync runs guards in order (configuration, table presence, cooldown since the last
 * attempt) and only then makes HTTP calls: a token request, then the full BIN list. The list goes
 * through the static Normalize, is checked against a minimum row count, and is merged. Outcomes
 * reached after the guards, and the unconfigured case, are written through the repository log,
 * while the missing-table and cooldown skips leave no log row. Normalize and Sekiz are static and
 * need no instance state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// BKM'den BIN (Banka Tanım Numarası) aralıklarını alıp <c>pos_bin_aralik</c>'a birleştiren
/// senkron servisi (<see cref="BkmBinHostedService"/>); kart kaynaklı BIN bulma
/// (<c>BinBulService</c>) bu tablodan okur.
///
/// Akış: OAuth2 token (client_credentials, scope public_bin_read; clientId/clientSecret form
/// gövdesinde) → GET public-bin-api/v1/bin → alan çevrimi + doğrulama → MERGE + log.
/// </summary>
public sealed class BkmBinService : IBkmBinService
{
    /// <summary>Paylaşımlı BIN HttpClient'ın adı (BinBulService ile aynı; BaseAddress'e güvenilmez).</summary>
    public const string HttpClientName = "bkm-bin";

    /// <summary>
    /// All four dependencies are injected and never reassigned; options are read through a monitor
    /// so each run sees the configuration current at its start.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IPosRepository _repository;
    private readonly IOptionsMonitor<BkmBinOptions> _options;
    private readonly ILogger<BkmBinService> _logger;

    public BkmBinService(
        IHttpClientFactory httpClientFactory,
        IPosRepository repository,
        IOptionsMonitor<BkmBinOptions> options,
        ILogger<BkmBinService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _repository = repository;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<BkmBinSenkronSonuc> SenkronizeAsync(CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The snapshot is taken once and passed down, so a configuration change during a run does
        // not mix old and new values.
        var opts = _options.CurrentValue;

        // 1) Yapılandırma yoksa hiç başlama (cagriYapildi:false - surekli bas bas olmasin).
        if (!opts.YapilandirilmisMi())
        {
            var atla = BkmBinSenkronSonuc.Atlandi("BkmBin yapılandırılmamış (Aktif/ClientId/ClientSecret).", 0, (int)sw.ElapsedMilliseconds, cagriYapildi: false);
            // This skip is written to the log, unlike the missing-table and cooldown skips below.
            await Logla(atla, ct);
            return atla;
        }

        // 2) Tablolar kurulmamışsa BKM'ye gitme — kota 5/gün ve log yazılamayacağı için
        //    denemeler kayıt altına alınamaz.
        var durum = await _repository.BinSenkronDurumAsync(ct);
        // Both tables are required: the range table receives the merge and the log table holds the
        // last attempt that drives the cooldown.
        if (!durum.AralikTablosuVar || !durum.LogTablosuVar)
        {
            var atla = BkmBinSenkronSonuc.Atlandi(
                "BKM tabloları kurulmamış (sql/pos_bin_bkm_tablolar.sql). " +
                "Kota korunamayacağı için BKM'ye gidilmedi.", 0, (int)sw.ElapsedMilliseconds, cagriYapildi: false);
            _logger.LogWarning("BKM BIN senkronu atlandı: tablolar yok (aralik={Aralik}, log={Log}).",
                durum.AralikTablosuVar, durum.LogTablosuVar);
            return atla;
        }

        // 3) Cooldown: BKM kotası 5/gün — sık tetiklemeyi (uygulama yeniden başlatma) önle.
        if (durum.SonDeneme is { } sonDeneme)
        {
            // The subtraction treats SonDeneme as a UTC time.
            var gecen = DateTime.UtcNow - sonDeneme;
            // Negative settings clamp to zero. Example: a 6-hour setting with the last attempt 2.5
            // hours ago gives 2.5 < 6, so the run is skipped with the message "2.5 saat … 6 saat".
            var minAralik = TimeSpan.FromHours(System.Math.Max(0, opts.MinSenkronAraligiSaat));
            if (gecen < minAralik)
            {
                _logger.LogInformation("BKM BIN senkronu atlandı (cooldown): son deneme {Son:u}", sonDeneme);
                // No log row is written here, so a skipped run does not move SonDeneme forward.
                return BkmBinSenkronSonuc.Atlandi(
                    $"Son denemeden bu yana {gecen.TotalHours:F1} saat geçti; asgari {minAralik.TotalHours:F0} saat (BKM kotası 5/gün).",
                    0, (int)sw.ElapsedMilliseconds, cagriYapildi: false); // kota korundu — log yazma
            }
        }

        try
        {
            // From here on every result passes through Bitir, so each attempt that reached the
            // network is logged with cagriYapildi true.
            var token = await TokenAlAsync(opts, ct);
            if (token == null)
                return await Bitir(BkmBinSenkronSonuc.Hata("BKM token alınamadı.", (int)sw.ElapsedMilliseconds, cagriYapildi: true), ct);

            var ham = await BinListesiCekAsync(opts, token, ct);
            if (ham == null)
                return await Bitir(BkmBinSenkronSonuc.Hata("BKM BIN listesi çekilemedi.", (int)sw.ElapsedMilliseconds, cagriYapildi: true), ct);

            // Invalid records are dropped here, so the count checked next is the number of usable
            // rows, not the raw response size.
            var satirlar = Normalize(ham, _logger);

            // Güvenlik: boş/anormal küçük liste (örn. format değişimi) tabloyu silip boşaltmasın.
            if (satirlar.Count < System.Math.Max(1, opts.MinKayitSayisi))
            {
                // The threshold is at least 1 even when MinKayitSayisi is 0, so an empty list
                // never reaches the merge. The message shows the configured value, not the clamped
                // one.
                _logger.LogWarning(
                    "BKM BIN senkronu ATLANDI: yalnız {Gelen} kayıt geldi, eşik {Esik}. Tabloya dokunulmadı.",
                    satirlar.Count, opts.MinKayitSayisi);
                return await Bitir(BkmBinSenkronSonuc.Atlandi(
                    $"Gelen kayıt sayısı ({satirlar.Count}) eşiğin altında ({opts.MinKayitSayisi}); tablo korundu.",
                    satirlar.Count, (int)sw.ElapsedMilliseconds, cagriYapildi: true), ct);
            }

            // The repository reports the added, updated and deleted counts; the merge can delete
            // rows, which is why the size check above comes first.
            var merge = await _repository.BinAraliklariMergeAsync(satirlar, ct);
            var sonuc = new BkmBinSenkronSonuc("BASARILI", satirlar.Count, merge.Eklenen, merge.Guncellenen, merge.Silinen, null, (int)sw.ElapsedMilliseconds, CagriYapildi: true);

            _logger.LogInformation(
                "BKM BIN senkronu tamam: {Gelen} aralık geldi, {Eklenen} eklendi, {Guncellenen} güncellendi, {Silinen} silindi ({Sure} ms)",
                sonuc.GelenKayit, sonuc.Eklenen, sonuc.Guncellenen, sonuc.Silinen, sonuc.SureMs);

            return await Bitir(sonuc, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's token propagates. An HttpClient timeout also
            // raises an OperationCanceledException, but with ct not cancelled it falls through to
            // the general catch and is logged as an error.
            throw; // uygulama kapanıyor
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BKM BIN senkronu hata aldı");
            // Messages are cut to 500 characters before being stored.
            return await Bitir(BkmBinSenkronSonuc.Hata(Kisalt(ex.Message), (int)sw.ElapsedMilliseconds, cagriYapildi: true), ct);
        }
    }

    /// <summary>
    /// Writes the log row first and then hands back the same result object unchanged.
    /// </summary>
    private async Task<BkmBinSenkronSonuc> Bitir(BkmBinSenkronSonuc sonuc, CancellationToken ct)
    {
        await Logla(sonuc, ct);
        return sonuc;
    }

    /// <summary>OAuth2 client_credentials ile access token alır (scope: public_bin_read).</summary>
    private async Task<string?> TokenAlAsync(BkmBinOptions opts, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        // The timeout is at least 5 seconds; a setting of 2 becomes 5. Each CreateClient call
        // returns a new instance, so setting Timeout here does not affect other callers.
        client.Timeout = TimeSpan.FromSeconds(System.Math.Max(5, opts.HttpTimeoutSeconds));

        // Kimlik bilgileri Basic Auth yerine form gövdesinde gönderilir.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["scope"] = "public_bin_read",
            ["client_id"] = opts.ClientId,
            ["client_secret"] = opts.ClientSecret
        });

        // The token endpoint path is appended to BaseUrl through TamUrl.
        using var yanit = await client.PostAsync(TamUrl(opts, "/oauth-provider/oauth2/token"), form, ct);
        if (!yanit.IsSuccessStatusCode)
        {
            _logger.LogError("BKM token isteği başarısız: {Status}", (int)yanit.StatusCode);
            return null;
        }
        await using var akis = await yanit.Content.ReadAsStreamAsync(ct);
        var dto = await JsonSerializer.DeserializeAsync<BkmTokenYanit>(akis, JsonOpts, ct);
        // Returns null when the body deserializes to null or the token is blank, and the caller
        // treats both as a token failure.
        return string.IsNullOrWhiteSpace(dto?.AccessToken) ? null : dto!.AccessToken;
    }

    /// <summary>Tüm BIN listesini çeker; başarısızlıkta null döner.</summary>
    private async Task<List<BkmBinKayit>?> BinListesiCekAsync(BkmBinOptions opts, string token, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        client.Timeout = TimeSpan.FromSeconds(System.Math.Max(5, opts.HttpTimeoutSeconds));

        using var istek = new HttpRequestMessage(HttpMethod.Get, TamUrl(opts, "/public-bin-api/v1/bin"));
        // The token is sent as a Bearer header on this request only, not set on the client's
        // default headers.
        istek.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        using var yanit = await client.SendAsync(istek, ct);
        if (!yanit.IsSuccessStatusCode)
        {
            _logger.LogError("BKM BIN listesi isteği başarısız: {Status}", (int)yanit.StatusCode);
            return null;
        }
        await using var akis = await yanit.Content.ReadAsStreamAsync(ct);
        var dto = await JsonSerializer.DeserializeAsync<BkmBinListeYanit>(akis, JsonOpts, ct);
        // A missing body or missing binList gives null, which the caller reports as a fetch
        // failure. An empty list is returned as is and is stopped by the row-count threshold.
        return dto?.BinList;
    }

    /// <summary>
    /// Trailing slashes are removed from BaseUrl so joining it with a path that starts with "/"
    /// does not produce a double slash.
    /// </summary>
    private static string TamUrl(BkmBinOptions opts, string yol)
        => opts.BaseUrl.TrimEnd('/') + yol; // yol "/..." ile başlar

    /// <summary>
    /// Ham BKM kayıtlarını tablo satırlarına çevirir (saf fonksiyon — test edilebilir).
    /// Geçersiz/anlamsız kayıtlar sessizce atlanır, adetleri loglanır.
    /// </summary>
    public static List<BinAralikRow> Normalize(List<BkmBinKayit> ham, ILogger? logger = null)
    {
        // Capacity is the raw count, the upper bound on accepted rows.
        var liste = new List<BinAralikRow>(ham.Count);
        var atlanan = 0;

        foreach (var h in ham)
        {
            // Padding is what makes a short prefix cover a range. For "5418"/"5418" this gives
            // 54180000–54189999.
            var min = Sekiz(h.BinRangeMin, dolgu: '0'); // alt sınır: sağını 0'la doldur
            var max = Sekiz(h.BinRangeMax, dolgu: '9'); // üst sınır: sağını 9'la doldur
            // A reversed range is rejected. For example, min "5418" (54180000) and max "5417"
            // (54179999) are skipped.
            if (min is null || max is null || min > max)
            { atlanan++; continue; }

            // The institution code must parse as an int and the owner name must be non-blank.
            // Either failure skips the record without an exception.
            if (!int.TryParse(h.BinOwnerEftCode, out var kurum)
                || string.IsNullOrWhiteSpace(h.BinOwner))
            { atlanan++; continue; }

            // Each position of the card type code maps independently. "AB" gives VISA and CREDIT,
            // and a null segment because there is no third character.
            var kod = h.CardTypeCode ?? "";
            liste.Add(new BinAralikRow(
                min.Value,
                max.Value,
                Sema(Kar(kod, 0)),
                Kategori(Kar(kod, 1)),
                Segment(Kar(kod, 2)),
                kurum,
                Kirp(h.BinOwner.Trim(), 60),
                Marka(h.BrandName),
                h.CardNoLength is >= 1 and <= 255 ? (byte)h.CardNoLength : null));
        }

        // Skipped records are reported once, as a count, not per record.
        if (atlanan > 0)
            logger?.LogWarning("BKM BIN listesinde {Atlanan} geçersiz kayıt atlandı ({Toplam} kayıttan).", atlanan, ham.Count);

        return liste;
    }

    /// <summary>
    /// BKM BIN aralık sınırını sekiz haneye tamamlar: kısaysa sağına <paramref name="dolgu"/>
    /// eklenir. 4-8 hane arası uzunluklar kabul; daha uzunsa ya da geçersizse null.
    /// Örn: "54178908"→54178908, "7922"→79220000 (alt)/79229999 (üst). Test için public.
    /// </summary>
    public static int? Sekiz(string? deger, char dolgu)
    {
        if (string.IsNullOrWhiteSpace(deger)) return null;
        var d = deger.Trim();
        // Lengths outside 4–8 are rejected: "123" and "123456789" both return null.
        if (d.Length < 4 || d.Length > 8) return null; // 4-8 hane kabul
        // Only ASCII digits are accepted, so signs, spaces inside the value and non-Latin digits
        // are rejected before parsing.
        foreach (var ch in d)
            if (!char.IsAsciiDigit(ch)) return null;
        // The padded value always has eight digits, so it stays below int.MaxValue. "7922" with
        // '9' becomes 79229999.
        return int.TryParse(d.PadRight(8, dolgu), out var v) ? v : null;
    }

    /// <summary>
    /// Returns null past the end of the code, which every mapping below turns into null.
    /// </summary>
    private static char? Kar(string kod, int i) => i < kod.Length ? kod[i] : null;

    /// <summary>
    /// Any letter not listed, including null, maps to null instead of failing the record.
    /// </summary>
    private static string? Sema(char? c) => c switch
    {
        'A' => "VISA",
        'B' => "MASTERCARD",
        'C' => "DINERS",
        'D' => "AMEX",
        'E' => "JCB",
        'F' => "OZEL",
        'M' => "DOMESTIC",
        'T' => "TROY",
        'U' => "UNIONPAY",
        _ => null
    };

    private static string? Kategori(char? c) => c switch
    {
        'A' => "DEBIT",
        'B' => "CREDIT",
        'D' => "PREPAID",
        _ => null
    };

    private static string? Segment(char? c) => c switch
    {
        'A' => "CLASSIC",
        'B' => "GOLD",
        'C' => "BUSINESS",
        'D' => "YURTICI",
        'E' => "ELECTRON",
        'F' => "MAESTRO",
        'G' => "DEBIT",
        _ => null
    };

    private static string? Marka(string? marka)
    {
        if (string.IsNullOrWhiteSpace(marka)) return null;
        var m = marka.Trim();
        // A "Marka Yok" value in any letter case is stored as null. Other brands are cut to 30
        // characters.
        return m.Equals("Marka Yok", StringComparison.OrdinalIgnoreCase) ? null : Kirp(m, 30);
    }

    /// <summary>
    /// Truncates from the start of the string. The owner name keeps its first 60 characters.
    /// </summary>
    private static string Kirp(string s, int max) => s.Length <= max ? s : s[..max];

    private static string Kisalt(string s) => s.Length <= 500 ? s : s[..500];

    /// <summary>Log yazımı sonuç döndürmeyi engellemesin (DB geçici hatası).</summary>
    private async Task Logla(BkmBinSenkronSonuc sonuc, CancellationToken ct)
    {
        try
        {
            // Any exception here is logged as a warning and swallowed, including cancellation, so
            // the caller still receives its result.
            await _repository.BinSenkronLogYazAsync(sonuc, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BKM BIN senkron logu yazılamadı");
        }
    }

    /// <summary>
    /// Matching is case-insensitive and numbers may arrive as strings, so a cardNoLength sent as
    /// "16" still binds to the int property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>OAuth2 token cevabı (yalnız access_token kullanılıyor).</summary>
    internal sealed record BkmTokenYanit([property: JsonPropertyName("access_token")] string? AccessToken,
                                         [property: JsonPropertyName("expires_in")] int ExpiresIn);

    /// <summary>BKM BIN listesi cevap zarfı.</summary>
    internal sealed record BkmBinListeYanit([property: JsonPropertyName("binList")] List<BkmBinKayit>? BinList);

    /// <summary>Tek BIN kaydı (BKM şeması; alanlar string geliyor).</summary>
    public sealed record BkmBinKayit(
        [property: JsonPropertyName("binRangeMin")] string? BinRangeMin,
        [property: JsonPropertyName("binRangeMax")] string? BinRangeMax,
        [property: JsonPropertyName("cardTypeCode")] string? CardTypeCode,
        [property: JsonPropertyName("binOwnerEftCode")] string? BinOwnerEftCode,
        [property: JsonPropertyName("binOwner")] string? BinOwner,
        [property: JsonPropertyName("brandName")] string? BrandName,
        [property: JsonPropertyName("cardNoLength")] int CardNoLength);
}
