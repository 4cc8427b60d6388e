/*
 * Builds and sends requests to a bank virtual-POS gateway. It produces a self-submitting HTML form
 * for the hosted 3D payment. It also posts card data server-side to get back the bank's 3D
 * verification page, checks the hash the bank posts back after 3D, and runs XML status-inquiry,
 * void and refund calls. Every HTTP exchange goes through the injected HttpClient and decodes body
 * bytes with BankaMetinKodlama.Coz using the response charset. Timeouts, transport errors,
 * non-success statuses and unparsable bodies come back as failed result objects rather than
 * exceptions; only cancellation through the caller's token propagates. The class keeps no mutable
 * state beyond the injected client and logger.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using IsYeriApi.Common;
using IsYeriApi.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// QNB Finans VPOS Hosted Payment Page client.
/// SHA-1 hash ile 3D Secure form üretimi, durum sorgusu, ödeme iptali/iadesi.
/// </summary>
public sealed class QnbVposClient : IQnbVposClient
{
    /// <summary>
    /// Shared by every gateway call; a TaskCanceledException from it that is not caused by the
    /// caller's token is treated as a timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<QnbVposClient> _logger;

    /// <summary>
    /// Sent as the Currency field in the form, 3D Pay, inquiry, void and refund requests.
    /// </summary>
    private const string CurrencyTry = "949";
    private const string LangTr = "TR";

    public QnbVposClient(HttpClient httpClient, ILogger<QnbVposClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    // ---------------------------------------------------------------
    // 3D Secure form builder
    // ---------------------------------------------------------------

    public string Build3dHostForm(QnbVpos3dHostIstek istek)
    {
        // F2 with the invariant culture always gives a dot and two decimals with no grouping, e.g.
        // 1234.5 becomes "1234.50"; this same string goes into both the hash and the PurchAmount
        // field, so they must stay identical.
        var purchAmount = istek.Tutar.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        // Taksit of 1 or less is sent as "0", e.g. 1 becomes "0" and 3 becomes "3"; the value is
        // also part of the hash.
        var installmentCount = istek.Taksit > 1 ? istek.Taksit.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
        const string txnType = "Auth";
        // Current UTC ticks serve as Rnd, which is hashed, so two forms for the same order still
        // carry different hashes.
        var rnd = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The hash covers the exact strings placed in the form below; changing any of them after
        // this call without recomputing makes the hash stop matching.
        var hash = ComputeRequestHash(
            istek.OrderId, purchAmount, istek.OkUrl, istek.FailUrl,
            txnType, installmentCount, rnd, istek.Kimlik.MerchantPass);

        // Keys are the gateway's field names and are compared ordinally, so their casing must be
        // kept exactly.
        var parametreler = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MbrId"] = "5",
            ["MerchantId"] = istek.Kimlik.MerchantId,
            ["UserCode"] = istek.Kimlik.UserCode,
            ["SecureType"] = "3DHost",
            ["TxnType"] = txnType,
            ["PurchAmount"] = purchAmount,
            ["Currency"] = CurrencyTry,
            ["InstallmentCount"] = installmentCount,
            ["OrderId"] = istek.OrderId,
            ["OkUrl"] = istek.OkUrl,
            ["FailUrl"] = istek.FailUrl,
            ["Rnd"] = rnd,
            ["Lang"] = LangTr,
            ["Hash"] = hash,
        };
        // BillToCompany is added only when non-blank and is not part of the hash.
        if (!string.IsNullOrWhiteSpace(istek.CariUnvan))
            parametreler["BillToCompany"] = istek.CariUnvan!;

        // Returns a page that the browser auto-posts to GatewayHostUrl, so card entry happens on
        // the bank's host page.
        return BuildAutoSubmitHtml(istek.Kimlik.GatewayHostUrl, parametreler);
    }

    /// <summary>
    /// Posts card data with the order fields to GatewayDefaultUrl and expects the bank's 3D
    /// verification page in return. On success it returns that page with a base tag injected. Every
    /// other outcome returns a failed result with a user-facing message.
    /// </summary>
    public async Task<Qnb3dPayBaslatSonuc> Initiate3dPayAsync(QnbVpos3dPayIstek istek, CancellationToken ct = default)
    {
        var purchAmount = istek.Tutar.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        var installmentCount = istek.Taksit > 1
            ? istek.Taksit.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
        const string txnType = "Auth";
        var rnd = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var hash = ComputeRequestHash(
            istek.OrderId, purchAmount, istek.OkUrl, istek.FailUrl,
            txnType, installmentCount, rnd, istek.Kimlik.MerchantPass);

        // Unlike the hosted form, this request carries UserPass and the card fields Pan, Expiry
        // and Cvv2; the hash uses the same formula as Build3dHostForm.
        var parametreler = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MbrId"] = "5",
            ["MerchantId"] = istek.Kimlik.MerchantId,
            ["UserCode"] = istek.Kimlik.UserCode,
            ["UserPass"] = istek.Kimlik.UserPass,
            ["SecureType"] = "3DPay",
            ["TxnType"] = txnType,
            ["Pan"] = istek.Pan,
            ["Expiry"] = istek.Expiry,
            ["Cvv2"] = istek.Cvv2,
            ["PurchAmount"] = purchAmount,
            ["Currency"] = CurrencyTry,
            ["InstallmentCount"] = installmentCount,
            ["OrderId"] = istek.OrderId,
            ["OkUrl"] = istek.OkUrl,
            ["FailUrl"] = istek.FailUrl,
            ["Rnd"] = rnd,
            ["Lang"] = LangTr,
            ["Hash"] = hash,
        };
        if (!string.IsNullOrWhiteSpace(istek.CariUnvan))
            parametreler["BillToCompany"] = istek.CariUnvan!;

        HttpResponseMessage resp;
        try
        {
            // The content is disposed when the try block ends, after PostAsync has completed.
            using var content = new FormUrlEncodedContent(parametreler);
            resp = await _httpClient.PostAsync(istek.Kimlik.GatewayDefaultUrl, content, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter leaves caller-requested cancellation uncaught, so only other
            // cancellations are reported as a timeout.
            _logger.LogWarning("QNB 3D Pay timeout — gateway: {Url}", istek.Kimlik.GatewayDefaultUrl);
            return new Qnb3dPayBaslatSonuc(false, null, "Banka cevap vermedi (timeout).");
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "QNB 3D Pay HTTP hatası — gateway: {Url}", istek.Kimlik.GatewayDefaultUrl);
            // Only the exception type name reaches the returned message; details go to the log.
            return new Qnb3dPayBaslatSonuc(false, null, $"Banka erişim hatası: {ex.GetType().Name}");
        }

        // The body is read as bytes and decoded with the declared charset so that non-UTF-8 bank
        // pages are decoded correctly.
        var bodyBytes = await resp.Content.ReadAsByteArrayAsync(ct);
        var body = BankaMetinKodlama.Coz(bodyBytes, resp.Content.Headers.ContentType?.CharSet);
        if (!resp.IsSuccessStatusCode)
        {
            // The body is logged only after Maskele hides card-like numbers and credentials and
            // cuts it to 2000 characters.
            _logger.LogWarning("QNB 3D Pay HTTP {Code} — gateway: {Url} govde={Govde}",
                (int)resp.StatusCode, istek.Kimlik.GatewayDefaultUrl, Maskele(body));
            // A bank ErrMsg, when present in the error body, is preferred over the generic HTTP
            // message.
            var hataMesaji = AlanCek(body, "ErrMsg");
            return new Qnb3dPayBaslatSonuc(false, null,
                !string.IsNullOrWhiteSpace(hataMesaji)
                    ? hataMesaji
                    : $"Banka ödeme sunucusu isteği reddetti (HTTP {(int)resp.StatusCode}). " +
                      "Tahsilat alınamadı; lütfen yöneticinize bildirin.");
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            _logger.LogWarning("QNB 3D Pay boş cevap — gateway: {Url}", istek.Kimlik.GatewayDefaultUrl);
            return new Qnb3dPayBaslatSonuc(false, null, "Banka boş cevap döndü.");
        }

        // AlanCek returns an empty string when the field is absent, so both checks below treat a
        // missing field as blank.
        var procReturnCode = AlanCek(body, "ProcReturnCode");
        var errMsg = AlanCek(body, "ErrMsg");

        // Banka 3D doğrulama sayfası yerine doğrudan red dönerse sebep görünsün
        if (!string.IsNullOrWhiteSpace(errMsg) || (!string.IsNullOrWhiteSpace(procReturnCode) && procReturnCode != "00"))
        {
            _logger.LogWarning("QNB 3D Pay reddetti: order={OrderId} ProcReturnCode={Code} ErrMsg={Msg}",
                istek.OrderId, procReturnCode, errMsg);
            // Composition example: with ErrMsg empty and ProcReturnCode "05", the message becomes
            // "İşlem reddedildi (05)"; with only ErrMsg set, it is returned without a code suffix.
            var opMesaji = string.IsNullOrWhiteSpace(errMsg) ? "İşlem reddedildi" : errMsg;
            return new Qnb3dPayBaslatSonuc(false, null,
                string.IsNullOrWhiteSpace(procReturnCode) ? opMesaji : $"{opMesaji} ({procReturnCode})",
                ProcReturnCode: procReturnCode);
        }

        // A 200 response that shows no form-and-token pattern is rejected, so non-ACS HTML is
        // never handed to the browser.
        if (!AcsSayfasiGibiMi(body))
        {
            _logger.LogWarning(
                "QNB 3D Pay: ACS sayfası tanınmadı — order={OrderId} http={Code} ctype={Ct} len={Len} govde={Govde}",
                istek.OrderId, (int)resp.StatusCode, resp.Content.Headers.ContentType?.ToString(),
                body.Length, Maskele(body));
            return new Qnb3dPayBaslatSonuc(false, null,
                "Banka beklenmeyen bir sayfa döndü (3D doğrulama formu alınamadı).");
        }

        // Banka sayfasındaki göreli adresler banka origin'ine göre çözülsün diye <base href> eklenir.
        var lastSlash = istek.Kimlik.GatewayDefaultUrl.LastIndexOf('/');
        var baseHref = lastSlash > 8 ? istek.Kimlik.GatewayDefaultUrl[..(lastSlash + 1)] : istek.Kimlik.GatewayDefaultUrl;
        // The base tag is inserted right after every opening head tag, matched case-insensitively.
        var bodyWithBase = Regex.Replace(body, @"(<head[^>]*>)", $"$1<base href=\"{baseHref}\"/>", RegexOptions.IgnoreCase);
        // If the replacement changed nothing, no head tag was found, and the base tag is prepended
        // to the whole page instead.
        if (bodyWithBase == body) bodyWithBase = $"<base href=\"{baseHref}\"/>" + body;
        return new Qnb3dPayBaslatSonuc(true, bodyWithBase, null);
    }

    /// <summary>
    /// Verifies the hash the bank posted back after 3D. It returns false when ResponseHash is
    /// missing or empty. The order id comes from the caller rather than the form, so a posted
    /// OrderId has no influence.
    /// </summary>
    public bool Verify3dResponseHash(
        IReadOnlyDictionary<string, string> formData,
        QnbVpos3dKimlik kimlik,
        string orderId)
    {
        if (!formData.TryGetValue("ResponseHash", out var bankaHash) || string.IsNullOrEmpty(bankaHash))
            return false;

        // Missing fields join the hash input as empty strings instead of failing the check.
        var authCode = formData.GetValueOrDefault("AuthCode") ?? string.Empty;
        var procReturnCode = formData.GetValueOrDefault("ProcReturnCode") ?? string.Empty;
        var threeDStatus = formData.GetValueOrDefault("3DStatus") ?? string.Empty;
        var responseRnd = formData.GetValueOrDefault("ResponseRnd") ?? string.Empty;

        // Desen: MerchantId+MerchantPass+OrderId+AuthCode+ProcReturnCode+3DStatus+ResponseRnd+UserCode
        var plain = kimlik.MerchantId + kimlik.MerchantPass + orderId +
            authCode + procReturnCode + threeDStatus + responseRnd + kimlik.UserCode;

        // Either a SHA-256 or a SHA-1 Base64 digest is accepted; the comparison is ordinal, so
        // Base64 case must match exactly.
        return string.Equals(Sha256Base64(plain), bankaHash, StringComparison.Ordinal) ||
               string.Equals(Sha1Base64(plain), bankaHash, StringComparison.Ordinal);
    }

    // ---------------------------------------------------------------
    // Hash helpers
    // ---------------------------------------------------------------

    private static string ComputeRequestHash(
        string orderId, string purchAmount, string okUrl, string failUrl,
        string txnType, string installmentCount, string rnd, string merchantPass)
    {
        // İstek hash'i: MbrId+OrderId+PurchAmount+OkUrl+FailUrl+TxnType+InstallmentCount+Rnd+MerchantPass
        var plain = "5" + orderId + purchAmount + okUrl + failUrl + txnType + installmentCount + rnd + merchantPass;
        // The literal "5" mirrors the MbrId field sent in the form; changing one without the other
        // breaks the bank's hash check.
        return Sha1Base64(plain);
    }

    /// <summary>
    /// Encoding.ASCII turns each non-ASCII character into '?' before hashing, so Turkish characters
    /// in any input hash as '?'.
    /// </summary>
    private static string Sha1Base64(string s)
        => Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(s)));

    private static string Sha256Base64(string s)
        => Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(s)));

    /// <summary>
    /// Extracts the first value of a named field from a JSON, XML or hidden-input HTML body,
    /// case-insensitively, and trims it. The capture stops at a double quote or '&lt;', e.g.
    /// "&lt;ErrMsg&gt;Hata&lt;/ErrMsg&gt;" gives "Hata". It returns an empty string when nothing
    /// matches.
    /// </summary>
    private static string AlanCek(string body, string alan)
    {
        // Yanıt biçimleri: JSON "ProcReturnCode" : "00" ; XML: <ProcReturnCode>00</..> ; HTML: name="..." value="..."
        var m = Regex.Match(body,
            $@"(?:""{alan}""\s*:\s*""|<{alan}>|name=""{alan}""\s+value="")([^""<]*)",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Treats a body as an ACS page only when it contains a form tag and at least one of the listed
    /// 3D tokens, in any case.
    /// </summary>
    private static bool AcsSayfasiGibiMi(string body)
    {
        if (body.IndexOf("<form", StringComparison.OrdinalIgnoreCase) < 0) return false;
        string[] tokenler = ["PaReq", "ACSUrl", "TermUrl", "creq", "threeDS", "Default.aspx", "submit()"];
        return tokenler.Any(t => body.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prepares a response body for logging. Runs of 12 to 19 digits, optionally separated by
    /// single spaces or dashes (e.g. "4111 1111 1111 1111"), become ***PAN***. It then masks
    /// credential fields and keeps at most 2000 characters.
    /// </summary>
    private static string Maskele(string body)
    {
        if (string.IsNullOrEmpty(body)) return string.Empty;
        var maskeli = body;
        maskeli = Regex.Replace(maskeli, @"(?:\d[ -]?){11,18}\d", "***PAN***");
        // Both key=value and hidden-input forms are masked, e.g. "Pan=123&" becomes "Pan=***&" and
        // name="Cvv2" value="123" becomes "Cvv2=***".
        maskeli = Regex.Replace(maskeli, @"(?i)\b(Pan|Cvv2?|Expiry|UserPass|MerchantPass)\b""?(?:\s+value)?\s*[=:]\s*""?[^&""<\s]*", "$1=***");
        return maskeli.Length > 2000 ? maskeli[..2000] : maskeli;
    }

    /// <summary>
    /// Builds a page whose body onload submits the first form. The action URL and every field name
    /// and value are HTML-encoded. A noscript button lets the user submit by hand when scripts are
    /// disabled.
    /// </summary>
    private static string BuildAutoSubmitHtml(string actionUrl, IDictionary<string, string> formParams)
    {
        var sb = new StringBuilder(2048);
        sb.Append("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<title>3D Güvenli Ödemeye Yönlendiriliyor</title>");
        sb.Append("<style>body{font-family:sans-serif;text-align:center;padding:40px;}</style>");
        sb.Append("</head><body onload=\"document.forms[0].submit()\">");
        sb.Append("<p>QNB güvenli ödeme sayfasına yönlendiriliyorsunuz...</p>");
        sb.Append("<form method=\"POST\" action=\"");
        sb.Append(System.Net.WebUtility.HtmlEncode(actionUrl));
        sb.Append("\" accept-charset=\"UTF-8\">");
        foreach (var (key, value) in formParams)
        {
            sb.Append($"<input type=\"hidden\" name=\"{System.Net.WebUtility.HtmlEncode(key)}\" value=\"{System.Net.WebUtility.HtmlEncode(value)}\"/>");
        }
        sb.Append("<noscript><button type=\"submit\">Devam</button></noscript>");
        sb.Append("</form></body></html>");
        return sb.ToString();
    }

    // ---------------------------------------------------------------
    // Order status + XML helpers
    // ---------------------------------------------------------------

    public async Task<NestPayDurumCevap> OrderStatusAsync(QnbVposKimlik kimlik, string orderId, CancellationToken ct = default)
    {
        // QNB Finans Sanal Pos — OrderInquiry durum sorgusu
        var root = new XElement("QNBRequest",
            new XElement("MbrId", "5"),
            new XElement("MerchantId", kimlik.MerchantId),
            new XElement("UserCode", kimlik.UserCode),
            new XElement("UserPass", kimlik.UserPass),
            new XElement("SecureType", "Inquiry"),
            new XElement("TxnType", "OrderInquiry"),
            new XElement("OrgOrderId", orderId),
            new XElement("Currency", CurrencyTry),
            new XElement("Lang", LangTr));
        // Sends an order-status inquiry and maps the reply into a status result. The XML
        // declaration is prepended by hand and formatting is disabled, so the bytes sent are
        // exactly this string.
        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + root.ToString(SaveOptions.DisableFormatting);

        using var content = new StringContent(body, Encoding.UTF8, "text/xml");
        HttpResponseMessage resp;
        try
        {
            resp = await _httpClient.PostAsync(kimlik.GatewayXmlUrl, content, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("QNB OrderInquiry timeout — order={OrderId}", orderId);
            // Ulasilamadi leaves every flag false, marking a reply that was not obtained or not
            // parsed, and carries the raw body when one exists.
            return Ulasilamadi("Banka cevap vermedi (timeout).", string.Empty);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "QNB OrderInquiry HTTP hatası — order={OrderId}", orderId);
            return Ulasilamadi($"Banka erişim hatası: {ex.GetType().Name}", string.Empty);
        }

        var bodyBytes = await resp.Content.ReadAsByteArrayAsync(ct);
        var raw = BankaMetinKodlama.Coz(bodyBytes, resp.Content.Headers.ContentType?.CharSet);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("QNB OrderInquiry HTTP {Code} — order={OrderId}", (int)resp.StatusCode, orderId);
            // On a non-success status the raw body is still returned for the caller to inspect.
            return Ulasilamadi($"HTTP {(int)resp.StatusCode}", raw);
        }

        try
        {
            var belge = System.Xml.Linq.XDocument.Parse(raw);
            var kok = belge.Root ?? throw new InvalidOperationException("XML root yok");
            // KokAra searches only the root's direct children, so fields nested deeper are not
            // found.
            var procReturnCode = NullIfBlank(KokAra(kok, "ProcReturnCode"));
            var authCode = NullIfBlank(KokAra(kok, "AuthCode"));
            var hostRefNum = NullIfBlank(KokAra(kok, "HostRefNum"));
            var transId = NullIfBlank(KokAra(kok, "TransId"));
            // ErrorMessage is used only when ErrMsg is missing or blank.
            var errMsg = NullIfBlank(KokAra(kok, "ErrMsg", "ErrorMessage"));
            var isVoided = KokAra(kok, "IsVoided");
            var isRefunded = KokAra(kok, "IsRefunded");
            var txnResult = KokAra(kok, "TxnResult");

            var voidMi = string.Equals(isVoided, "true", StringComparison.OrdinalIgnoreCase);
            var refundMi = string.Equals(isRefunded, "true", StringComparison.OrdinalIgnoreCase);
            // Success needs ProcReturnCode "00", a non-blank auth code, and neither IsVoided nor
            // IsRefunded equal to "true" in any case; any other value of those flags counts as not
            // voided or refunded.
            var basarili = procReturnCode == "00" && !string.IsNullOrWhiteSpace(authCode) && !voidMi && !refundMi;

            if (basarili)
            {
                // The amount is read from PurchAmount, or Amount if that is blank; an unparsable
                // value gives null rather than failing the inquiry.
                var tutar = ParseTutar(KokAra(kok, "PurchAmount", "Amount"));
                return new NestPayDurumCevap(true, true, true, false,
                    authCode, transId, hostRefNum, procReturnCode, tutar, errMsg ?? txnResult, raw);
            }
            // Checked only after success has failed; when both flags are true, the message reports
            // the void.
            if (voidMi || refundMi)
            {
                return new NestPayDurumCevap(true, true, false, true,
                    authCode, transId, hostRefNum, procReturnCode, null,
                    voidMi ? "İşlem iptal edilmiş (Void)" : "İşlem iade edilmiş (Refund)", raw);
            }
            // The message falls back from ErrMsg to TxnResult to the bare return code.
            return new NestPayDurumCevap(true, true, false, false,
                authCode, transId, hostRefNum, procReturnCode, null, errMsg ?? txnResult ?? procReturnCode, raw);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "QNB OrderInquiry XML parse hatası — order={OrderId}", orderId);
            // Any exception during parsing, including a missing root, returns a failed result with
            // the raw body kept.
            return Ulasilamadi($"Durum sorgusu cevabı parse edilemedi: {ex.GetType().Name}", raw);
        }
    }

    /// <summary>
    /// Returns the first non-blank value among the given child-element names, trimmed, or null when
    /// none is found.
    /// </summary>
    private static string? KokAra(XElement kok, params string[] adlar)
        => adlar.Select(ad => kok.Element(ad)?.Value)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    private static NestPayDurumCevap Ulasilamadi(string mesaj, string raw)
        => new(false, false, false, false, null, null, null, null, null, mesaj, raw);

    /// <summary>
    /// Accepts amounts written with either separator style. A last separator followed by one or two
    /// digits is taken as the decimal point, and every other separator is dropped as grouping.
    /// Examples: "46,34" gives 46.34, "1.234,56" gives 1234.56, "1,234.5" gives 1234.5, "1.234"
    /// gives 1234, and "100" gives 100.
    /// </summary>
    private static decimal? ParseTutar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var temiz = s.Trim();
        static string Ayraclari(string x) => x.Replace(".", "").Replace(",", "");

        var sonAyrac = Math.Max(temiz.LastIndexOf('.'), temiz.LastIndexOf(','));
        string normal;
        if (sonAyrac < 0)
        {
            // Ayraç yok → tamsayı.
            normal = Ayraclari(temiz);
        }
        else
        {
            // Counts the characters after the last separator, e.g. "1.234" has 3 and is therefore
            // read as a thousands value.
            var decimalAdet = temiz.Length - sonAyrac - 1;
            // Son ayraçtan sonra 1-2 hane varsa → ondalık (hem "46,34" hem "46.34"); aksi halde binlik ayraç.
            normal = decimalAdet is 1 or 2
                ? Ayraclari(temiz[..sonAyrac]) + "." + temiz[(sonAyrac + 1)..]
                : Ayraclari(temiz);
        }

        // Only a decimal point and a leading sign are allowed, so spaces, currency symbols or
        // letters make the result null.
        return decimal.TryParse(normal, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
    }
    // ---------------------------------------------------------------
    // XML write helpers (VoidAsync / RefundAsync için)
    // ---------------------------------------------------------------

    public Task<QnbVposCevap> VoidAsync(QnbVposVoidIstek istek, CancellationToken ct = default)
    {
        // QNB Finans VPOS — PayforRequest iptal isteği
        var root = new XElement("PayforRequest",
            new XElement("MbrId", "5"),
            new XElement("MerchantID", istek.Kimlik.MerchantId),
            new XElement("UserCode", istek.Kimlik.UserCode),
            new XElement("UserPass", istek.Kimlik.UserPass),
            new XElement("OrderId", istek.OrgOrderId),
            new XElement("SecureType", "NonSecure"),
            new XElement("TxnType", "Void"),
            new XElement("Currency", CurrencyTry),
            new XElement("Lang", LangTr));

        // Void sends no amount; the original order id is sent in the OrderId element, and the
        // reply is parsed by SendAsync.
        return SendAsync(istek.Kimlik.GatewayXmlUrl, root, ct);
    }

    /// <summary>
    /// The amount decides a partial or full refund and is formatted with F2 in the invariant
    /// culture, like the payment amount.
    /// </summary>
    public Task<QnbVposCevap> RefundAsync(QnbVposRefundIstek istek, CancellationToken ct = default)
    {
        // QNB Finans VPOS — PayforRequest iade isteği (kısmi/tam)
        var root = new XElement("PayforRequest",
            new XElement("MbrId", "5"),
            new XElement("MerchantID", istek.Kimlik.MerchantId),
            new XElement("UserCode", istek.Kimlik.UserCode),
            new XElement("UserPass", istek.Kimlik.UserPass),
            new XElement("OrderId", istek.OrgOrderId),
            new XElement("SecureType", "NonSecure"),
            new XElement("TxnType", "Refund"),
            new XElement("PurchAmount", istek.Tutar.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)),
            new XElement("Currency", CurrencyTry),
            new XElement("Lang", LangTr));

        return SendAsync(istek.Kimlik.GatewayXmlUrl, root, ct);
    }

    // ---------------------------------------------------------------
    // Shared XML round-trip + parse
    // ---------------------------------------------------------------

    private async Task<QnbVposCevap> SendAsync(string gatewayUrl, XElement requestXml, CancellationToken ct)
    {
        // Posts an XML request and parses the flat reply for the void and refund calls. It returns
        // failed results with a message on timeout, transport error, non-success status or parse
        // error, keeping the raw body whenever one was read.
        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + requestXml.ToString(SaveOptions.DisableFormatting);

        using var content = new StringContent(body, Encoding.UTF8, "text/xml");
        HttpResponseMessage httpResponse;

        try
        {
            httpResponse = await _httpClient.PostAsync(gatewayUrl, content, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("QNB VPOS timeout — gateway: {Url}", gatewayUrl);
            return new QnbVposCevap(false, null, null, null, null, "Banka cevap vermedi (timeout).", string.Empty);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "QNB VPOS HTTP hatası — gateway: {Url}", gatewayUrl);
            return new QnbVposCevap(false, null, null, null, null, $"Banka erişim hatası: {ex.GetType().Name}", string.Empty);
        }

        var bodyBytes = await httpResponse.Content.ReadAsByteArrayAsync(ct);
        var respBody = IsYeriApi.Common.BankaMetinKodlama.Coz(bodyBytes, httpResponse.Content.Headers.ContentType?.CharSet);

        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning("QNB VPOS HTTP {Code} — gateway: {Url}", (int)httpResponse.StatusCode, gatewayUrl);
            return new QnbVposCevap(false, null, null, null, null, $"HTTP {(int)httpResponse.StatusCode}", respBody);
        }

        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(respBody);
            var root = doc.Root ?? throw new InvalidOperationException("XML root yok");

            // Values are read straight from the root's direct children without trimming, unlike
            // KokAra in the status inquiry.
            var procReturnCode = root.Element("ProcReturnCode")?.Value;
            var authCode = root.Element("AuthCode")?.Value;
            var transId = root.Element("TransId")?.Value;
            var hostRefNum = root.Element("HostRefNum")?.Value;
            var errMsg = root.Element("ErrMsg")?.Value ?? root.Element("ErrorMessage")?.Value;
            // Success depends only on ProcReturnCode "00"; unlike the status inquiry, no auth code
            // is required here.
            var success = procReturnCode == "00";

            return new QnbVposCevap(success, NullIfBlank(authCode), NullIfBlank(transId), NullIfBlank(hostRefNum), NullIfBlank(procReturnCode), NullIfBlank(errMsg), respBody);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "QNB VPOS cevap XML parse hatası — gateway: {Url}", gatewayUrl);
            return new QnbVposCevap(false, null, null, null, null, $"Banka cevabı parse edilemedi: {ex.GetType().Name}", respBody);
        }
    }

    /// <summary>
    /// Whitespace-only or null becomes null; any other string is returned unchanged, not trimmed.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
