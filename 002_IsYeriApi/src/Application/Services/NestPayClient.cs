/*
 * Builds requests for a card payment gateway and reads its answers. Build3dPayHostingForm and
 * Build3dPayForm render HTML forms that submit themselves, and their fields are signed by
 * ComputeHashVer3. Verify3dCallbackHash checks a posted callback by recomputing candidate hashes
 * lazily and accepting the first one that matches exactly. AuthAsync, VoidAsync and RefundAsync
 * build CC5Request XML and pass it through SendAsync, which calls PostXmlAsync and turns Response
 * and ProcReturnCode into a success flag. OrderStatusAsync uses the same PostXmlAsync but reads
 * fields from both the Extra element and the root. Timeouts, HttpRequestException, non-2xx replies
 * and unparsable XML come back as failed result records that keep the raw body, while cancellation
 * requested by the caller propagates.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Nestpay API XML istemcisi.
/// Tahsilat (Auth), İptal (Void), İade (Credit) ve durum sorgusu için XML POST yapar; 3D formlarını üretir.
/// </summary>
public sealed class NestPayClient : INestPayClient
{
    /// <summary>
    /// Injected client used for every gateway POST. When its own timeout fires, PostXmlAsync
    /// catches the resulting TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<NestPayClient> _logger;

    /// <summary>
    /// Sent as the currency field in both 3D forms and in the auth and refund XML.
    /// </summary>
    private const string CurrencyTry = "949";
    /// <summary>
    /// Used only as the Mode element of AuthAsync.
    /// </summary>
    private const string ProductionMode = "P";
    private const string Lang3D = "tr";
    /// <summary>
    /// storetype of the hosted form, which carries no card data.
    /// </summary>
    private const string StoreType3DHosting = "3d_pay_hosting";
    /// <summary>
    /// storetype of the form that includes card number, CVV and expiry.
    /// </summary>
    private const string StoreType3DPay = "3d_pay";
    /// <summary>
    /// Value posted in the hashAlgorithm field. ComputeHashVer3 is the formula this class pairs
    /// with it.
    /// </summary>
    private const string HashAlgorithm3D = "ver3";

    public NestPayClient(HttpClient httpClient, ILogger<NestPayClient> logger)
    {
        _http = httpClient;
        _logger = logger;
    }

    // ─────────────────────────────────────────────────────────────────────
    // 3D_PAY_HOSTING — otomatik-submit HTML formu üretici (Faz 1-34)
    // ─────────────────────────────────────────────────────────────────────

    public string Build3dPayHostingForm(NestPay3dHostingIstek istek)
    {
        // The current UTC tick count becomes rnd. Because rnd is one of the hashed fields, each
        // generated form gets a different hash even for the same order.
        var rnd = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        // F2 with the invariant culture always gives a dot and two decimals, so 449.5 becomes
        // "449.50". The hashed amount then matches the posted amount whatever the server culture
        // is.
        var tutarStr = istek.Tutar.ToString("F2", CultureInfo.InvariantCulture);
        // A Taksit of 0 or 1 sends an empty Instalment, while 3 sends "3". An empty value still
        // takes part in the hash as an empty slot between pipes.
        var taksitStr = istek.Taksit > 1 ? istek.Taksit.ToString(CultureInfo.InvariantCulture) : string.Empty;

        // ver3 hash parametreleri (formda gönderilen TÜM alanlar; alfabetik sıralı)
        var formParams = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["clientid"] = istek.Kimlik.ClientId,
            ["amount"] = tutarStr,
            ["oid"] = istek.OrderId,
            ["okUrl"] = istek.OkUrl,
            ["failUrl"] = istek.FailUrl,
            ["TranType"] = "Auth",
            ["Instalment"] = taksitStr,
            ["rnd"] = rnd,
            ["currency"] = CurrencyTry,
            ["storetype"] = StoreType3DHosting,
            ["lang"] = Lang3D,
            ["hashAlgorithm"] = HashAlgorithm3D,
            ["encoding"] = "utf-8",
            ["BillToCompany"] = istek.CariUnvan ?? string.Empty,
            ["clientIp"] = BankaIstemciIp.Alan(istek.IstemciIp)
        };

        // The hash covers every field above except encoding, which ComputeHashVer3 leaves out.
        // hashAlgorithm and clientIp are included.
        var hash = ComputeHashVer3(formParams, istek.Kimlik.StoreKey);
        formParams["hash"] = hash;

        // The dictionary is sorted ignoring case, so the hidden inputs come out in the same
        // alphabetical order that was used for hashing.
        return BuildAutoSubmitHtml(istek.Kimlik.GatewayUrl3D, formParams);
    }

    /// <summary>
    /// Nestpay 3D_PAY (MPI) akışı için otomatik-submit form üretir — kart bilgisi forma eklenir.
    /// </summary>
    public string Build3dPayForm(NestPay3dPayIstek istek)
    {
        var rnd = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
        var tutarStr = istek.Tutar.ToString("F2", CultureInfo.InvariantCulture);
        var taksitStr = istek.Taksit > 1 ? istek.Taksit.ToString(CultureInfo.InvariantCulture) : string.Empty;
        // Expiry must have at least two characters. The first two are the month and the rest is
        // the year, so "0527" gives "05" and "27".
        var expiryMonth = istek.Expiry.Substring(0, 2);
        var expiryYear = istek.Expiry.Substring(2);

        // Same fields as the hosted form plus pan, cv2 and the two expiry parts, so the card data
        // is also covered by the hash.
        var formParams = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["clientid"] = istek.Kimlik.ClientId,
            ["amount"] = tutarStr,
            ["oid"] = istek.OrderId,
            ["okUrl"] = istek.OkUrl,
            ["failUrl"] = istek.FailUrl,
            ["TranType"] = "Auth",
            ["Instalment"] = taksitStr,
            ["rnd"] = rnd,
            ["currency"] = CurrencyTry,
            ["storetype"] = StoreType3DPay,
            ["lang"] = Lang3D,
            ["hashAlgorithm"] = HashAlgorithm3D,
            ["encoding"] = "utf-8",
            ["pan"] = istek.Pan,
            ["cv2"] = istek.Cvv,
            ["Ecom_Payment_Card_ExpDate_Month"] = expiryMonth,
            ["Ecom_Payment_Card_ExpDate_Year"] = expiryYear,
            ["BillToCompany"] = istek.CariUnvan ?? string.Empty,
            ["clientIp"] = BankaIstemciIp.Alan(istek.IstemciIp)
        };

        // The hash is inserted after it is computed. As a sorted key, it then appears among the
        // other inputs in alphabetical position.
        formParams["hash"] = ComputeHashVer3(formParams, istek.Kimlik.StoreKey);

        return BuildAutoSubmitHtml(istek.Kimlik.GatewayUrl3D, formParams);
    }

    /// <summary>
    /// 3D callback ödeme sağlayıcı (Nestpay) hash doğrulaması.
    /// Birden fazla aday formül denenir, ilk eşleşen kabul edilir:
    /// 1) hashparams/hashparamsval alanları tutarlıysa hashparamsval + storeKey;
    /// 2) hashparams listesindeki alanların değerleri (kaçışlı "|" ile veya düz birleşik);
    /// 3) formdaki TÜM alanlar (hash, encoding, hashparams, hashparamsval hariç) alfabetik sıralı.
    /// </summary>
    public bool Verify3dCallbackHash(IReadOnlyDictionary<string, string> formData, string storeKey)
    {
        // A missing or empty hash is rejected before any candidate is computed.
        if (!formData.TryGetValue("hash", out var receivedHash) || string.IsNullOrEmpty(receivedHash))
            return false;

        // Candidates are produced lazily by an iterator, so a later formula runs only when the
        // earlier ones did not match.
        foreach (var aday in AdayCevapHashleri(formData, storeKey))
        {
            // Ordinal comparison, so the Base64 strings must match exactly, including case.
            if (string.Equals(aday, receivedHash, StringComparison.Ordinal))
                return true;
        }

        // Reached only after every candidate, including the always-present path 3 one, has failed.
        return false;
    }

    /// <summary>
    /// Nestpay'in olası dönüt hash formülleri — ilk eşleşen kabul edilir.
    /// </summary>
    private static IEnumerable<string> AdayCevapHashleri(
        IReadOnlyDictionary<string, string> form, string storeKey)
    {
        // 1) hashparams / hashparamsval — Nestpay'in kendi imzaladığı liste
        var hashparamsval = form.GetValueOrDefault("hashparamsval");
        // Path 1 needs both hashparams and hashparamsval to be non-empty.
        var hashparams = form.GetValueOrDefault("hashparams");
        if (!string.IsNullOrEmpty(hashparamsval) && !string.IsNullOrEmpty(hashparams))
        {
            // hashparams is a colon-separated list of field names. RemoveEmptyEntries drops the
            // empty names left by doubled or trailing colons, so "a::b:" gives a and b.
            var alanlar = hashparams.Split(':', StringSplitOptions.RemoveEmptyEntries);
            // Two reconstructions of hashparamsval are built: a plain concatenation, and escaped
            // values joined by a pipe. Fields named in the list but absent from the form count as
            // empty strings.
            var harfDegerleri = string.Concat(alanlar.Select(a => form.GetValueOrDefault(a) ?? string.Empty));
            var kacisliDegerleri = string.Join("|", alanlar.Select(a => EscapeForHash(form.GetValueOrDefault(a) ?? string.Empty)));

            // The posted hashparamsval is used as hash input only when it equals one of these
            // reconstructions from the form's own values. A mismatched one produces no candidate.
            if (string.Equals(harfDegerleri, hashparamsval, StringComparison.Ordinal)
                || string.Equals(kacisliDegerleri, hashparamsval, StringComparison.Ordinal))
            {
                // The store key is appended directly to hashparamsval, with no separator and no
                // escaping.
                yield return Sha512Base64(hashparamsval + storeKey);
            }
        }

        // 2) hashparams listesindeki alanlar — sırası korunarak kaçışlı "|" ile veya düz birleştirilir
        var hashparamsIncele = form.GetValueOrDefault("hashparams");
        // Path 2 runs whenever hashparams is present, whether path 1 was skipped, matched or
        // rejected.
        if (!string.IsNullOrEmpty(hashparamsIncele))
        {
            var alanlar = hashparamsIncele.Split(':', StringSplitOptions.RemoveEmptyEntries);
            // Escaped variant: values are joined by pipes, then a pipe and the escaped store key
            // are added, following the same pattern as ComputeHashVer3.
            yield return Sha512Base64(string.Join("|", alanlar.Select(a => EscapeForHash(form.GetValueOrDefault(a) ?? string.Empty))) + "|" + EscapeForHash(storeKey));
            // Plain variant: raw values and the store key are concatenated with no separators and
            // no escaping.
            yield return Sha512Base64(string.Concat(alanlar.Select(a => form.GetValueOrDefault(a) ?? string.Empty)) + storeKey);
        }

        // 3) Tüm alanlar — alfabetik sıralı, kaçışlı "|" ile birleştirilir
        var haric = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hash", "encoding", "hashparams", "hashparamsval"
        };
        // Path 3 repeats ComputeHashVer3's rule over the whole posted form, leaving out the same
        // four keys. Field order comes from the keys, not from hashparams.
        var siraliDegerler = form
            .Where(kv => !haric.Contains(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => EscapeForHash(kv.Value));
        // This candidate is always yielded, so every callback is checked against at least one
        // hash.
        yield return Sha512Base64(string.Join("|", siraliDegerler) + "|" + EscapeForHash(storeKey));
    }

    /// <summary>
    /// SHA-512 over the UTF-8 bytes, returned as Base64. The 64-byte digest always gives 88
    /// characters.
    /// </summary>
    private static string Sha512Base64(string s)
        => Convert.ToBase64String(SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Signs outgoing forms. It takes all values except hash, hashparams, hashparamsval and
    /// encoding, orders them by key ignoring case, escapes them, joins them with pipes, then
    /// appends a pipe and the escaped store key. The result is hashed with SHA-512 and returned as
    /// Base64.
    /// </summary>
    private static string ComputeHashVer3(IDictionary<string, string> formParams, string storeKey)
    {
        // SortedDictionary zaten alfabetik sıralı; hash alanlarını hariç tut
        var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hash", "hashparams", "hashparamsval", "encoding"
        };

        // OrderBy sorts again even when a SortedDictionary is passed in, so any IDictionary gives
        // the same order.
        var orderedValues = formParams
            .Where(kv => !exclude.Contains(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => EscapeForHash(kv.Value));

        // For example, two fields holding x|y and z with store key k give x\|y|z|k. An escaped
        // pipe inside a value cannot be read as a field boundary.
        var toHash = string.Join("|", orderedValues) + "|" + EscapeForHash(storeKey);
        var hashBytes = SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(toHash));
        return Convert.ToBase64String(hashBytes);
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before pipes are not doubled again.
    /// Null becomes an empty string.
    /// </summary>
    private static string EscapeForHash(string s)
        => (s ?? string.Empty).Replace("\\", "\\\\").Replace("|", "\\|");

    /// <summary>
    /// Nestpay 3D formları için otomatik submit yapan HTML formu üretici.
    /// </summary>
    private static string BuildAutoSubmitHtml(string actionUrl, IDictionary<string, string> formParams)
    {
        // Initial capacity only; the builder grows as needed if there are many or long fields.
        var sb = new StringBuilder(2048);
        sb.Append("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/>");
        sb.Append("<title>3D Güvenli Ödemeye Yönlendiriliyor</title>");
        sb.Append("<style>body{font-family:sans-serif;text-align:center;padding:40px;}</style>");
        // onload submits the first form straight away, so the browser posts the fields to the
        // gateway without any user action.
        sb.Append("</head><body onload=\"document.forms[0].submit()\">");
        sb.Append("<p>Güvenli ödeme sayfasına yönlendiriliyorsunuz...</p>");
        sb.Append("<form method=\"POST\" action=\"");
        // The action URL, and every field name and value below, are HTML-encoded so that quotes or
        // angle brackets stay inside their attributes.
        sb.Append(WebUtility.HtmlEncode(actionUrl));
        sb.Append("\" accept-charset=\"UTF-8\">");
        // The dictionary's enumeration order sets the input order. The sorted dictionaries from
        // the build methods give alphabetical order.
        foreach (var kv in formParams)
        {
            sb.Append("<input type=\"hidden\" name=\"");
            sb.Append(WebUtility.HtmlEncode(kv.Key));
            sb.Append("\" value=\"");
            sb.Append(WebUtility.HtmlEncode(kv.Value));
            sb.Append("\"/>");
        }
        // Manual submit button for browsers with scripting turned off.
        sb.Append("<noscript><button type=\"submit\">Devam</button></noscript>");
        sb.Append("</form></body></html>");
        return sb.ToString();
    }

    // ─────────────────────────────────────────────────────────────────────
    // AUTH — ham kart bilgisiyle tahsilat (geriye dönük uyumluluk)
    // ─────────────────────────────────────────────────────────────────────

    public Task<NestPayCevap> AuthAsync(NestPayAuthIstek istek, CancellationToken ct = default)
    {
        // Direct XML charge carrying the API credentials and the raw card data. Expires is sent
        // exactly as given, unlike Build3dPayForm, which splits expiry into month and year.
        var xml = new XElement("CC5Request",
            new XElement("Name", istek.Kimlik.ApiUser),
            new XElement("Password", istek.Kimlik.ApiPassword),
            new XElement("ClientId", istek.Kimlik.ClientId),
            new XElement("Type", "Auth"),
            new XElement("OrderId", istek.OrderId),
            new XElement("Total", istek.Tutar.ToString("F2", CultureInfo.InvariantCulture)),
            new XElement("Currency", CurrencyTry),
            new XElement("Number", istek.KartNo),
            new XElement("Expires", istek.Expires),
            new XElement("Cvv2Val", istek.Cvv),
            new XElement("Taksit", istek.Taksit > 1 ? istek.Taksit.ToString(CultureInfo.InvariantCulture) : string.Empty),
            new XElement("BillTo", new XElement("Name", istek.KartSahibi ?? string.Empty)),
            new XElement("IPAddress", BankaIstemciIp.Alan(istek.IstemciIp)),
            new XElement("Mode", ProductionMode));

        // Sent to GatewayUrl, not the 3D URL used by the form builders.
        return SendAsync(istek.Kimlik.GatewayUrl, xml, ct);
    }

    // ─────────────────────────────────────────────────────────────────────
    // VOID
    // ─────────────────────────────────────────────────────────────────────

    public Task<NestPayCevap> VoidAsync(NestPayVoidIstek istek, CancellationToken ct = default)
    {
        // Void names the transaction only by order id and sends no amount.
        var xml = new XElement("CC5Request",
            new XElement("Name", istek.Kimlik.ApiUser),
            new XElement("Password", istek.Kimlik.ApiPassword),
            new XElement("ClientId", istek.Kimlik.ClientId),
            new XElement("Type", "Void"),
            new XElement("OrderId", istek.OrderId));

        return SendAsync(istek.Kimlik.GatewayUrl, xml, ct);
    }

    // ─────────────────────────────────────────────────────────────────────
    // REFUND
    // ─────────────────────────────────────────────────────────────────────

    public Task<NestPayCevap> RefundAsync(NestPayRefundIstek istek, CancellationToken ct = default)
    {
        // Credit sends the amount formatted the same way as the auth total.
        var xml = new XElement("CC5Request",
            new XElement("Name", istek.Kimlik.ApiUser),
            new XElement("Password", istek.Kimlik.ApiPassword),
            new XElement("ClientId", istek.Kimlik.ClientId),
            new XElement("Type", "Credit"),
            new XElement("OrderId", istek.OrderId),
            new XElement("Total", istek.Tutar.ToString("F2", CultureInfo.InvariantCulture)),
            new XElement("Currency", CurrencyTry));

        return SendAsync(istek.Kimlik.GatewayUrl, xml, ct);
    }

    // ─────────────────────────────────────────────────────────────────────
    // ORDER STATUS (durum sorgu) — Faz 6.3
    // ─────────────────────────────────────────────────────────────────────

    public async Task<NestPayDurumCevap> OrderStatusAsync(
        NestPayDurumIstek istek,
        CancellationToken ct = default)
    {
        // The status query has no Type element. Instead it carries ORDERSTATUS set to QUERY inside
        // Extra.
        var xml = new XElement("CC5Request",
            new XElement("Name", istek.Kimlik.ApiUser),
            new XElement("Password", istek.Kimlik.ApiPassword),
            new XElement("ClientId", istek.Kimlik.ClientId),
            new XElement("OrderId", istek.OrderId),
            new XElement("Extra",
                new XElement("ORDERSTATUS", "QUERY")));

        // Uses the shared transport but not SendAsync's parsing, because status fields can sit
        // under Extra.
        var http = await PostXmlAsync(istek.Kimlik.GatewayUrl, xml, ct);
        // Gateway unreachable or HTTP status not 2xx: all four flags are false, and the error text
        // and any body are kept.
        if (!http.UlasildiMi)
            return new NestPayDurumCevap(
                false, false, false, false,
                null, null, null, null, null, http.HataMesaji, http.Govde);

        try
        {
            var doc = XDocument.Parse(http.Govde);
            // Invalid XML makes Parse throw, and a missing root throws here. Both end in the catch
            // below.
            var root = doc.Root ?? throw new InvalidOperationException("XML root yok");

            // Nestpay ORDERSTATUS cevabı hem <Extra> alt düğümleri hem kök düzeyi altında gelebiliyor.
            var extra = root.Element("Extra");
            // Local helper that tries each given name under Extra in turn and returns the first
            // value that is not blank, trimmed. It returns null when Extra is absent.
            string? Eleman(params string[] adlar) =>
                adlar.Select(a => extra?.Element(a)?.Value)
                     .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

            // Each field prefers the Extra spelling and falls back to the root element. Blank root
            // values become null so the result stays null when neither place has data.
            var procCode = Eleman("PROC_RET_CD")
                ?? NullIfBlank(root.Element("ProcReturnCode")?.Value);
            var authCode = Eleman("AUTH_CODE")
                ?? NullIfBlank(root.Element("AuthCode")?.Value);
            var transId = Eleman("TRANS_ID", "TRANSID")
                ?? NullIfBlank(root.Element("TransId")?.Value);
            var hostRef = Eleman("HOST_REF_NUM", "HOSTREFNUM")
                ?? NullIfBlank(root.Element("HostRefNum")?.Value);
            var errMsg = Eleman("ERRMSG")
                ?? NullIfBlank(root.Element("ErrMsg")?.Value);
            var orderId = Eleman("ORD_ID", "ORDER_ID")
                ?? NullIfBlank(root.Element("OrderId")?.Value);

            // Nestpay genel: ORDERSTATUS — normal satış sonrası "APPROVED" gelir.
            // İade varsa TRANS_STAT "R" veya CHARGE_TYPE_CD "R" olur.
            // İptal (void) varsa TRANS_STAT "V" olur.
            var orderStatus = Eleman("ORDERSTATUS", "ORDER_STATUS");
            var transStat = Eleman("TRANS_STAT");
            var chargeTypeCd = Eleman("CHARGE_TYPE_CD", "CHARGE_TYPE");
            // Parsed with ParseTutar, which accepts either a comma or a dot as the decimal
            // separator.
            var captureAmt = ParseTutar(Eleman("CAPTURE_AMT", "CAPTURE_AMOUNT"));

            // Approval is read only from the root Response element, ignoring case.
            var onayli = string.Equals(root.Element("Response")?.Value, "Approved", StringComparison.OrdinalIgnoreCase);
            // A record counts as found when any one of order id, order status, transaction status
            // or auth code came back.
            var sorguGecerli = orderId is not null || orderStatus is not null || transStat is not null || authCode is not null;
            // A reversal is flagged when TRANS_STAT is V or R, or CHARGE_TYPE_CD is C or R. These
            // are exact, case-sensitive matches.
            var iptalVar = transStat is "V" or "R" || chargeTypeCd is "C" or "R";
            // Paid needs a found record, an Approved response, no reversal, a non-blank auth code
            // and a process code of exactly "00". An approved sale later voided with TRANS_STAT V
            // is reported as not paid but reversed.
            var odemeVar = sorguGecerli && onayli && !iptalVar && !string.IsNullOrWhiteSpace(authCode) && procCode == "00";

            // The message prefers the error text and otherwise falls back to the order status
            // value.
            return new NestPayDurumCevap(
                IletisimBasarili: true,
                KayitVarMi: sorguGecerli,
                OnaylandiMi: odemeVar,
                GeriAlinmisMi: sorguGecerli && iptalVar,
                AuthCode: authCode,
                TransId: transId,
                HostRefNum: hostRef,
                ProcReturnCode: procCode,
                CaptureTutarHam: captureAmt,
                Mesaj: errMsg ?? orderStatus,
                RawResponse: http.Govde);
        }
        catch (Exception ex)
        {
            // The order id is logged so a failed parse can be traced to its order.
            _logger.LogError(ex, "NestPay durum sorgusu XML parse hatası — order: {OrderId}", istek.OrderId);
            // A parse failure is reported as a communication failure, with the exception type name
            // as the message and the raw body kept.
            return new NestPayDurumCevap(
                false, false, false, false,
                null, null, null, null, null,
                "Durum sorgusu cevabı parse edilemedi: " + ex.GetType().Name,
                http.Govde);
        }
    }

    /// <summary>
    /// Nestpay CAPTURE_AMT için kültür karışıklığını önler. Tutar "449,75" virgüllü veya
    /// "449.75" noktalı formatta dönebilir.
    /// Son ayraçtan sonraki hane sayısına bakarak kesirli kısmı ayırt eder; "1,234.56" ve "1.234,56" ikisi de doğru okunur.
    /// </summary>
    private static decimal? ParseTutar(string? s)
    {
        // Null, empty or whitespace input gives null, not zero.
        if (string.IsNullOrWhiteSpace(s)) return null;

        // Removes every dot and comma.
        string Ayraclari(string x) => x.Replace(".", string.Empty).Replace(",", string.Empty);
        string YorumlaninanTutar(string raw)
        {
            // Index of whichever separator comes last, or -1 if there is none.
            var sonAyrac = Math.Max(raw.LastIndexOf('.'), raw.LastIndexOf(','));
            // Number of characters after the last separator, or 0 when there is no separator.
            var kesirli = sonAyrac < 0 ? 0 : raw.Length - sonAyrac - 1;

            // Son ayraçtan sonra 1 veya 2 hane yoksa kesirli değil, binlik ayraç say.
            if (sonAyrac < 0 || kesirli is not (1 or 2))
                return Ayraclari(raw);

            // For "1.234,56" the last separator is the comma, with two digits after it, so this
            // gives "1234.56". For "1,234" there are three digits after it, so every separator is
            // stripped and the result is 1234.
            return Ayraclari(raw[..sonAyrac]) + "." + raw[(sonAyrac + 1)..];
        }

        // The input is trimmed before its separators are measured.
        var temiz = YorumlaninanTutar(s.Trim());
        // Only a leading sign and a decimal point are allowed, so any other leftover character
        // makes the result null rather than an exception.
        return decimal.TryParse(
            temiz,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var v) ? v : null;
    }

    // ─────────────────────────────────────────────────────────────────────
    // ORTAK HTTP — XML POST ve cevap parse
    // ─────────────────────────────────────────────────────────────────────

    private async Task<NestPayCevap> SendAsync(string gatewayUrl, XElement requestXml, CancellationToken ct)
    {
        var http = await PostXmlAsync(gatewayUrl, requestXml, ct);
        // Transport failure: success is false, every field is null, and the error text and any
        // body are kept.
        if (!http.UlasildiMi)
            return new NestPayCevap(false, null, null, null, null, http.HataMesaji, http.Govde);

        var rawResponse = http.Govde;
        try
        {
            var responseXml = XDocument.Parse(rawResponse);
            var root = responseXml.Root ?? throw new InvalidOperationException("XML root yok");

            var response = root.Element("Response")?.Value;
            var procReturnCode = root.Element("ProcReturnCode")?.Value;
            var authCode = root.Element("AuthCode")?.Value;
            var transId = root.Element("TransId")?.Value;
            var hostRefNum = root.Element("HostRefNum")?.Value;
            var errMsg = root.Element("ErrMsg")?.Value;

            // Success needs both Approved, in any case, and ProcReturnCode of exactly "00".
            // Approved with any other code counts as a failure.
            var success = string.Equals(response, "Approved", StringComparison.OrdinalIgnoreCase)
                          && procReturnCode == "00";

            // Blank fields become null, and the raw body is always returned for logging or later
            // checks.
            return new NestPayCevap(
                success,
                NullIfBlank(authCode),
                NullIfBlank(transId),
                NullIfBlank(hostRefNum),
                NullIfBlank(procReturnCode),
                NullIfBlank(errMsg),
                rawResponse);
        }
        catch (Exception ex)
        {
            // Logged with the gateway URL, and the failure is returned with the exception type
            // name.
            _logger.LogError(ex, "NestPay cevap XML parse hatası — gateway: {Url}", gatewayUrl);
            return new NestPayCevap(
                false, null, null, null, null,
                "Banka cevabı parse edilemedi: " + ex.GetType().Name,
                rawResponse);
        }
    }

    private async Task<HamCevap> PostXmlAsync(string gatewayUrl, XElement requestXml, CancellationToken ct)
    {
        // The XML declaration is added by hand because XElement.ToString leaves it out.
        // DisableFormatting keeps the body on a single line.
        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + requestXml.ToString(SaveOptions.DisableFormatting);
        // The content is disposed when the method returns, after the POST has finished.
        using var content = new StringContent(body, Encoding.UTF8, "text/xml");

        HttpResponseMessage httpResponse;
        try
        {
            httpResponse = await _http.PostAsync(gatewayUrl, content, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, which means the HttpClient
            // timeout fired. Cancellation by the caller propagates unchanged.
            _logger.LogWarning("NestPay timeout — gateway: {Url}", gatewayUrl);
            return new HamCevap(false, string.Empty, "Banka cevap vermedi (timeout).");
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "NestPay HTTP hatası — gateway: {Url}", gatewayUrl);
            // Network-level failures become a result that was not reached, with the exception type
            // name and an empty body.
            return new HamCevap(false, string.Empty, "Banka erişim hatası: " + httpEx.GetType().Name);
        }

        // Banka cevapları farklı karakter kodlamasıyla gelebilir; ham byte dizisi okunup
        // yanıttaki charset bilgisiyle birlikte BankaMetinKodlama.Coz ile çözülür.
        var rawBytes = await httpResponse.Content.ReadAsByteArrayAsync(ct);
        // The body is read as bytes and decoded together with the Content-Type charset. That
        // charset may be null when the header gives none.
        var rawResponse = BankaMetinKodlama.Coz(
            rawBytes,
            httpResponse.Content.Headers.ContentType?.CharSet);

        // A non-2xx status keeps the decoded body but is marked as not reached, so callers skip
        // XML parsing.
        if (!httpResponse.IsSuccessStatusCode)
        {
            _logger.LogWarning("NestPay HTTP {Code} — gateway: {Url}", (int)httpResponse.StatusCode, gatewayUrl);
            return new HamCevap(false, rawResponse, $"HTTP {(int)httpResponse.StatusCode}");
        }

        // Reached means only that an HTTP 2xx arrived. The body may still hold a gateway error,
        // which the parsing layer judges.
        return new HamCevap(true, rawResponse, null);
    }

    /// <summary>
    /// HTTP istek sonucu. UlasildiMi=true olsa bile Govde XML hatası iceriyor olabilir (parse katmanında kontrol edilir).
    /// </summary>
    private sealed record HamCevap(bool UlasildiMi, string Govde, string? HataMesaji);

    /// <summary>
    /// Turns whitespace-only values into null, so later checks and ?? fallbacks treat them as
    /// absent.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
