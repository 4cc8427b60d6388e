using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Akbank sanal POS istemcisi: 3D formları (tarayıcı bankaya POST eder) ve sunucudan sunucuya
/// JSON işlemleri (iptal, iade, 3D'siz satış, durum sorgusu). Her istek ve dönüş
/// HMAC-SHA512 (gizli anahtar) ile imzalanır; başarılı işlem kodu VPS-0000.
/// </summary>
public sealed class AkbankPosClient : IAkbankPosClient
{
    public const string BasariliKod = "VPS-0000";
    /// <summary>
    /// ISO 4217 numeric code; every amount sent here uses it.
    /// </summary>
    private const string CurrencyTry = "949";
    /// <summary>
    /// Transaction codes placed in txnCode.
    /// </summary>
    private const string TxnSatis = "1000";
    private const string TxnIade = "1002";
    private const string TxnIptal = "1003";
    private const string TxnDurum = "1010";
    private const string Txn3d = "3000";

    private readonly HttpClient _http;
    private readonly ILogger<AkbankPosClient> _logger;

    public AkbankPosClient(HttpClient httpClient, ILogger<AkbankPosClient> logger)
    {
        _http = httpClient;
        _logger = logger;
    }

    public string Build3dHostingForm(AkbankPos3dIstek istek)
    {
        var alanlar = Ortak3dAlanlar(istek.Kimlik, istek.PaymentModel, istek.OrderId, istek.Tutar,
            istek.Taksit, istek.Lang, istek.OkUrl, istek.FailUrl);
        // Added before Form signs, so the email is covered by the hash.
        if (!string.IsNullOrWhiteSpace(istek.Email)) alanlar.Add(("emailAddress", istek.Email));
        return Form(istek.Kimlik, alanlar);
    }

    public string Build3dPayForm(AkbankPos3dPayIstek istek)
    {
        var alanlar = Ortak3dAlanlar(istek.Kimlik, "3D_PAY", istek.OrderId, istek.Tutar,
            istek.Taksit, istek.Lang, istek.OkUrl, istek.FailUrl);
        // Card fields are added before Form, so they are signed too.
        alanlar.Add(("creditCard", istek.Pan));
        alanlar.Add(("expiredDate", istek.Expiry));
        alanlar.Add(("cvv", istek.Cvv));
        return Form(istek.Kimlik, alanlar);
    }

    /// <summary>
    /// Dönüş formundaki hashParams ('+' ile ayrılmış alan adları) sırasıyla alan değerleri
    /// birleştirilip imzalanır ve hash alanıyla sabit sürede karşılaştırılır.
    /// </summary>
    public bool Verify3dCallbackHash(IReadOnlyDictionary<string, string> formData, string secretKey)
    {
        // A missing or empty hash or hashParams fails verification.
        if (!formData.TryGetValue("hash", out var gelen) || string.IsNullOrEmpty(gelen)
            || !formData.TryGetValue("hashParams", out var parametreler) || string.IsNullOrEmpty(parametreler))
            return false;
        // Values follow hashParams order; an absent field adds "". For example, "a+b" with a="1"
        // and no b signs "1".
        var veri = string.Concat(parametreler
            .Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Select(a => formData.GetValueOrDefault(a) ?? string.Empty));
        // Returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Imza(veri, secretKey)), Encoding.UTF8.GetBytes(gelen));
    }

    public Task<AkbankPosIslemSonuc> IptalAsync(AkbankPosKimlik kimlik, string apiUrl, string orderId,
        CancellationToken ct = default)
        => IslemAsync(kimlik, apiUrl, Govde(kimlik, TxnIptal, orderId), ct);

    public Task<AkbankPosIslemSonuc> IadeAsync(AkbankPosKimlik kimlik, string apiUrl, string orderId, decimal tutar,
        CancellationToken ct = default)
    {
        var govde = Govde(kimlik, TxnIade, orderId);
        // A refund carries an amount; cancellation sends none.
        govde["transaction"] = new JsonObject { ["amount"] = Tutar(tutar), ["currencyCode"] = CurrencyTry };
        return IslemAsync(kimlik, apiUrl, govde, ct);
    }

    public Task<AkbankPosIslemSonuc> SatisNonSecureAsync(AkbankPosKimlik kimlik, string apiUrl, string orderId,
        decimal tutar, string pan, string expiry, string cvv, string? istemciIp = null, CancellationToken ct = default)
    {
        var govde = Govde(kimlik, TxnSatis, orderId);
        govde["transaction"] = new JsonObject
        {
            ["amount"] = Tutar(tutar), ["currencyCode"] = CurrencyTry, ["motoInd"] = 1, ["installCount"] = 1,
        };
        govde["card"] = new JsonObject { ["cardNumber"] = pan, ["expireDate"] = expiry, ["cvv2"] = cvv };
        // The customer block is sent only when an IP is given.
        if (!string.IsNullOrWhiteSpace(istemciIp)) govde["customer"] = new JsonObject { ["ipAddress"] = istemciIp };
        return IslemAsync(kimlik, apiUrl, govde, ct);
    }

    /// <summary>
    /// Siparişin bankadaki durumu. İşlem durumu S = onaylı satış, V = iptal, R = iade.
    /// </summary>
    public async Task<NestPayDurumCevap> OrderStatusAsync(AkbankPosKimlik kimlik, string apiUrl, string orderId,
        CancellationToken ct = default)
    {
        var (ulasildi, ham, hata) = await PostAsync(kimlik, apiUrl, Govde(kimlik, TxnDurum, orderId), ct);
        // Transport failure: all flags false, the error text set, and the raw body kept.
        if (!ulasildi)
            return new NestPayDurumCevap(false, false, false, false, null, null, null, null, null, hata, ham);
        try
        {
            // JSON "null" makes AsObject throw NullReferenceException, and an array throws
            // InvalidOperationException; both are caught below.
            var kok = JsonNode.Parse(ham)!.AsObject();
            var kod = Oku(kok, "responseCode");
            var islem = kok["transaction"] as JsonObject;
            var durum = Oku(islem, "txnStatus");
            // Counts as a record only with the success code and a transaction object.
            var kayit = kod == BasariliKod && islem is not null;
            // A missing or unparseable amount gives null.
            decimal? tutar = decimal.TryParse(Oku(islem, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var t)
                ? t : null;
            // Reads as durum is ("V" or "R"), so either a cancel or a refund marks it reversed.
            return new NestPayDurumCevap(true, kayit, kayit && durum == "S", kayit && durum is "V" or "R",
                Oku(islem, "authCode"), Oku(islem, "txnId"), Oku(islem, "rrn"), kod, tutar,
                Oku(kok, "responseMessage"), ham);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            // Any other exception type propagates.
            _logger.LogError(ex, "Akbank durum cevabı çözülemedi — order: {OrderId}", orderId);
            return new NestPayDurumCevap(false, false, false, false, null, null, null, null, null,
                "Banka cevabı çözülemedi: " + ex.GetType().Name, ham);
        }
    }

    // ---------------------------------------------------------------- yardımcılar

    private static List<(string Ad, string Deger)> Ortak3dAlanlar(AkbankPosKimlik k, string model, string orderId,
        decimal tutar, int taksit, string lang, string okUrl, string failUrl)
        =>
        [
            ("paymentModel", model),
            ("txnCode", Txn3d),
            ("merchantSafeId", k.MerchantSafeId),
            ("terminalSafeId", k.TerminalSafeId),
            ("orderId", orderId),
            ("lang", lang),
            ("amount", Tutar(tutar)),
            ("currencyCode", CurrencyTry),
            ("installCount", Math.Max(1, taksit).ToString(CultureInfo.InvariantCulture)),
            ("okUrl", okUrl),
            ("failUrl", failUrl),
            ("randomNumber", RastgeleSayi()),
            ("requestDateTime", IstekZamani()),
        ];

    /// <summary>Gönderilen alanların hepsi sırasıyla imzalanır; imzalanan adlar hashParams'ta taşınır.</summary>
    private static string Form(AkbankPosKimlik kimlik, List<(string Ad, string Deger)> alanlar)
    {
        // Signed in list order; hashParams and hash are appended after signing, so they are not
        // part of it.
        var hashParams = string.Join("+", alanlar.Select(a => a.Ad));
        var hash = Imza(string.Concat(alanlar.Select(a => a.Deger)), kimlik.SecretKey);
        alanlar.Add(("hashParams", hashParams));
        alanlar.Add(("hash", hash));

        var sb = new StringBuilder(2048);
        sb.Append("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<title>3D Güvenli Ödemeye Yönlendiriliyor</title></head>");
        // Submits on load; the noscript button covers browsers without script.
        sb.Append("<body onload=\"document.forms[0].submit()\">");
        sb.Append("<p>Güvenli ödeme sayfasına yönlendiriliyorsunuz...</p>");
        // The action URL and every name and value are HTML-encoded.
        sb.Append("<form method=\"POST\" action=\"").Append(WebUtility.HtmlEncode(kimlik.Gateway3D)).Append("\" accept-charset=\"UTF-8\">");
        foreach (var (ad, deger) in alanlar)
        {
            sb.Append("<input type=\"hidden\" name=\"").Append(WebUtility.HtmlEncode(ad))
              .Append("\" value=\"").Append(WebUtility.HtmlEncode(deger)).Append("\"/>");
        }
        sb.Append("<noscript><button type=\"submit\">Devam</button></noscript></form></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Each body gets a fresh requestDateTime and randomNumber.
    /// </summary>
    private static JsonObject Govde(AkbankPosKimlik k, string txnCode, string orderId) => new()
    {
        ["version"] = "1.00",
        ["txnCode"] = txnCode,
        ["requestDateTime"] = IstekZamani(),
        ["randomNumber"] = RastgeleSayi(),
        ["terminal"] = new JsonObject { ["merchantSafeId"] = k.MerchantSafeId, ["terminalSafeId"] = k.TerminalSafeId },
        ["order"] = new JsonObject { ["orderId"] = orderId },
    };

    private async Task<AkbankPosIslemSonuc> IslemAsync(AkbankPosKimlik kimlik, string apiUrl, JsonObject govde, CancellationToken ct)
    {
        var (ulasildi, ham, hata) = await PostAsync(kimlik, apiUrl, govde, ct);
        if (!ulasildi)
            return new AkbankPosIslemSonuc(false, null, hata, ham, Ulasildi: false);
        try
        {
            var kok = JsonNode.Parse(ham)!.AsObject();
            var kod = Oku(kok, "responseCode");
            var islem = kok["transaction"] as JsonObject;
            return new AkbankPosIslemSonuc(kod == BasariliKod, kod, Oku(kok, "responseMessage"), ham,
                Oku(islem, "authCode"), Oku(islem, "rrn"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            _logger.LogError(ex, "Akbank cevabı çözülemedi — {Url}", apiUrl);
            return new AkbankPosIslemSonuc(false, null, "Banka cevabı çözülemedi: " + ex.GetType().Name, ham);
        }
    }

    /// <summary>Gövde imzası auth-hash başlığında gider.</summary>
    private async Task<(bool Ulasildi, string Govde, string? Hata)> PostAsync(AkbankPosKimlik kimlik, string apiUrl,
        JsonObject govde, CancellationToken ct)
    {
        // The signature covers exactly this string, so the body must not be serialized again.
        var metin = govde.ToJsonString();
        using var istek = new HttpRequestMessage(HttpMethod.Post, apiUrl)
        {
            Content = new StringContent(metin, Encoding.UTF8, "application/json"),
        };
        // Added without header validation.
        istek.Headers.TryAddWithoutValidation("auth-hash", Imza(metin, kimlik.SecretKey));
        HttpResponseMessage yanit;
        try
        {
            // Caller cancellation still throws; only the HttpClient's own timeout is caught below.
            yanit = await _http.SendAsync(istek, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("Akbank timeout — {Url}", apiUrl);
            return (false, string.Empty, "Banka cevap vermedi (timeout).");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Akbank HTTP hatası — {Url}", apiUrl);
            return (false, string.Empty, "Banka erişim hatası: " + ex.GetType().Name);
        }
        using (yanit)
        {
            // Read and decoded by charset before the status check, so error bodies are returned
            // too.
            var ham = BankaMetinKodlama.Coz(await yanit.Content.ReadAsByteArrayAsync(ct),
                yanit.Content.Headers.ContentType?.CharSet);
            if (!yanit.IsSuccessStatusCode)
            {
                _logger.LogWarning("Akbank HTTP {Kod} — {Url}", (int)yanit.StatusCode, apiUrl);
                return (false, ham, $"HTTP {(int)yanit.StatusCode}");
            }
            return (true, ham, null);
        }
    }

    /// <summary>
    /// HMAC-SHA512 over the UTF-8 bytes gives 64 bytes, which is 88 Base64 characters.
    /// </summary>
    internal static string Imza(string veri, string gizliAnahtar)
        => Convert.ToBase64String(HMACSHA512.HashData(Encoding.UTF8.GetBytes(gizliAnahtar), Encoding.UTF8.GetBytes(veri)));

    /// <summary>
    /// Invariant, two decimals, no grouping: 1234.5 gives "1234.50".
    /// </summary>
    private static string Tutar(decimal tutar) => tutar.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fixed UTC+3 with milliseconds: 09:00:00.000 UTC gives "T12:00:00.000".
    /// </summary>
    private static string IstekZamani() => DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// 64 random bytes make 128 uppercase hex characters.
    /// </summary>
    private static string RastgeleSayi() => Convert.ToHexString(RandomNumberGenerator.GetBytes(64));

    /// <summary>
    /// Missing fields, non-value nodes and blank values all come back as null.
    /// </summary>
    private static string? Oku(JsonObject? nesne, string ad)
        => nesne?[ad] is JsonValue v ? (string.IsNullOrWhiteSpace(v.ToString()) ? null : v.ToString()) : null;
}
