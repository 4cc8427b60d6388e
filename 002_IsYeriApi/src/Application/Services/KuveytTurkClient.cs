/*
 * Builds XML and SOAP messages for a bank's virtual POS, posts them over the injected HttpClient,
 * and turns the replies into result records for 3D Secure card payments, cancels and refunds. A
 * payment takes three calls in order: Initiate3dAsync returns the bank's 3D page, AuthCevabiOku
 * and AuthHashDogru read and check the form the bank posts back, and ProvizyonAsync uses that
 * form's MD value to complete the sale. IptalIadeAsync later reverses a sale by the bank order id
 * it returned. All outgoing values pass through the same escaping helpers, and all replies are
 * read with the same prefix-tolerant regex tag readers instead of an XML parser.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IsYeriApi.Application.Services
{
    /// <summary>
    /// Holds no mutable state beyond the injected HttpClient and logger, so one instance can serve
    /// concurrent requests; every helper below is static.
    /// </summary>
    public sealed class KuveytTurkClient : IKuveytTurkClient
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<KuveytTurkClient> _logger;

        /// <summary>
        /// Sent as APIVersion in the 3D, provision and SOAP messages alike.
        /// </summary>
        private const string ApiVersion = "TDV2.0.0";
        private const string CurrencyTry = "0949";
        private const string Guvenlik3d = "3";
        private const string DeviceKanal = "02";
        private const string UlkeTr = "792";
        private const string Basari = "00";

        /// <summary>
        /// Used both as the xmlns:ser namespace of the SOAP envelope and, through SoapActionOn, as
        /// the prefix of the SOAPAction header.
        /// </summary>
        private const string SoapNs = "http://boa.net/BOA.Integration.VirtualPos/Service";
        private const string SoapActionOn = SoapNs + "/IVirtualPosService/";

        /// <summary>
        /// Optional namespace prefix such as "a:" or "s:", so tag readers match both
        /// &lt;ResponseCode&gt; and &lt;a:ResponseCode&gt;.
        /// </summary>
        private const string Onek = @"(?:[A-Za-z_][\w.-]*:)?";

        public KuveytTurkClient(HttpClient httpClient, ILogger<KuveytTurkClient> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Starts the 3D Secure step: success means the bank answered with an HTML page, carried
        /// back as the second field for the caller to show the cardholder.
        /// </summary>
        public async Task<KuveytTurk3dBaslatSonuc> Initiate3dAsync(
            KuveytTurk3dIstek istek, CancellationToken ct = default)
        {
            var k = istek.Kimlik;
            // Amount goes out as an integer count of hundredths, e.g. 10.50 becomes "1050".
            var amount = Kurus(istek.Tutar);
            // Zero or one installment is sent as "0"; only counts above one are sent as numbers,
            // e.g. 3 becomes "3".
            var taksit = istek.Taksit > 1 ? istek.Taksit.ToString(CultureInfo.InvariantCulture) : "0";
            var expiry = istek.Expiry ?? string.Empty;
            // Expiry is read as MMYY: "0527" gives month "05" and year "27"; a value shorter than
            // four characters leaves the year empty, and one shorter than two leaves both empty.
            var ay = expiry.Length >= 2 ? expiry[..2] : string.Empty;
            var yil = expiry.Length >= 4 ? expiry.Substring(2, 2) : string.Empty;

            // The order of the parts is part of the hash: merchant id, order id, amount, ok URL,
            // fail URL, user name and the hashed password are concatenated before hashing, so
            // reordering the arguments changes the digest.
            var hash = HashData(k.MerchantId, istek.OrderId, amount,
                istek.OkUrl, istek.FailUrl, k.UserName, HashliParola(k.Password));

            // If BankaIstemciIp.Alan yields an empty string, a loopback address is sent so the
            // ClientIP element is never empty.
            var istemciIp = BankaIstemciIp.Alan(istek.IstemciIp);
            if (istemciIp.Length == 0)
            {
                istemciIp = "127.0.0.1";
            }

            // Each value goes through Etiket, which strips disallowed control characters and
            // escapes markup, so card holder names or URLs cannot break the document structure.
            var xml = new StringBuilder(1024)
                .Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>")
                .Append(@"<KuveytTurkVPosMessage xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">")
                .Append(Etiket("APIVersion", ApiVersion))
                .Append(Etiket("OkUrl", istek.OkUrl))
                .Append(Etiket("FailUrl", istek.FailUrl))
                .Append(Etiket("HashData", hash))
                .Append(Etiket("MerchantId", k.MerchantId))
                .Append(Etiket("CustomerId", k.CustomerId))
                .Append(Etiket("UserName", k.UserName))
                .Append(Etiket("CardNumber", istek.Pan))
                .Append(Etiket("CardExpireDateYear", yil))
                .Append(Etiket("CardExpireDateMonth", ay))
                .Append(Etiket("CardCVV2", istek.Cvv2))
                .Append(Etiket("CardHolderName", KartSahibiTemizle(istek.KartSahibi)))
                .Append(Etiket("CardType", KartTipi(istek.Pan)))
                .Append(Etiket("BatchID", "0"))
                .Append(Etiket("TransactionType", "Sale"))
                .Append(Etiket("InstallmentCount", taksit))
                .Append(Etiket("Amount", amount))
                .Append(Etiket("DisplayAmount", amount))
                .Append(Etiket("CurrencyCode", CurrencyTry))
                .Append(Etiket("MerchantOrderId", istek.OrderId))
                .Append(Etiket("TransactionSecurity", Guvenlik3d))
                .Append("<DeviceData>")
                .Append(Etiket("DeviceChannel", DeviceKanal))
                .Append(Etiket("ClientIP", istemciIp))
                .Append("</DeviceData>")
                .Append("<CardHolderData>")
                .Append(Etiket("BillAddrCountry", UlkeTr))
                .Append("</CardHolderData>")
                .Append("</KuveytTurkVPosMessage>")
                .ToString();

            (int Http, string Govde) http;
            try
            {
                http = await PostAsync(PosGatewayUrl.KuveytPay(k.GatewayUrl), xml, null, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                _logger.LogWarning("Kuveyt Türk PayGate timeout — order={OrderId}", istek.OrderId);
                return new KuveytTurk3dBaslatSonuc(false, null, "Banka cevap vermedi (timeout).", null);
            }
            catch (HttpRequestException ex)
            {
                // Logs only the exception type name, keeping card data and the exception message
                // out of the log.
                _logger.LogError("Kuveyt Türk PayGate HTTP hatası: order={OrderId} tip={Tip}",
                    istek.OrderId, ex.GetType().Name);
                return new KuveytTurk3dBaslatSonuc(false, null,
                    "Banka erişim hatası: " + ex.GetType().Name, null);
            }

            // Any html, form, body or script tag marks the reply as the 3D page; everything else
            // is treated as a rejection.
            if (HtmlGibiMi(http.Govde))
            {
                return new KuveytTurk3dBaslatSonuc(true, http.Govde, null, null);
            }

            var kod = EtiketOku(http.Govde, "ResponseCode");
            var mesaj = EtiketOku(http.Govde, "ResponseMessage");
            _logger.LogWarning(
                "Kuveyt Türk PayGate reddetti: order={OrderId} http={Http} kod={Kod} mesaj={Mesaj} govde={Govde}",
                istek.OrderId, http.Http, kod, mesaj, kod == null ? Maskele(http.Govde) : null);

            var talep = !string.IsNullOrWhiteSpace(mesaj)
                ? mesaj!
                : "Kart doğrulama başlatılamadı (banka beklenmeyen bir cevap döndü).";
            return new KuveytTurk3dBaslatSonuc(false, null,
                kod == null ? talep : talep + " (" + kod + ")", kod);
        }

        /// <summary>
        /// Reads the bank's post-back form; returns null when AuthenticationResponse is missing or
        /// blank, so callers must handle a missing field apart from a failed response.
        /// </summary>
        public KuveytTurkAuthCevap? AuthCevabiOku(IReadOnlyDictionary<string, string> formData)
        {
            if (!formData.TryGetValue("AuthenticationResponse", out var ham) ||
                string.IsNullOrWhiteSpace(ham))
            {
                return null;
            }

            // The field can arrive URL-encoded once or twice; AuthCevabiCoz unwraps it to XML
            // before the tags are read.
            var xml = AuthCevabiCoz(ham);

            return new KuveytTurkAuthCevap(
                EtiketOku(xml, "ResponseCode"),
                EtiketOku(xml, "ResponseMessage"),
                EtiketOku(xml, "MerchantOrderId"),
                EtiketOku(xml, "OrderId"),
                EtiketOku(xml, "MD"),
                EtiketOku(xml, "HashData"));
        }

        /// <summary>
        /// Checks the post-back signature: the expected digest is merchant order id, response code,
        /// bank order id and hashed password concatenated in that order, and a missing digest
        /// always fails.
        /// </summary>
        public bool AuthHashDogru(KuveytTurkAuthCevap cevap, KuveytTurkKimlik kimlik)
        {
            if (string.IsNullOrEmpty(cevap.HashData))
            {
                return false;
            }

            var beklenen = HashData(
                cevap.MerchantOrderId ?? string.Empty,
                cevap.ResponseCode ?? string.Empty,
                cevap.BankaOrderId ?? string.Empty,
                HashliParola(kimlik.Password));

            // Compares the ASCII bytes in constant time, so the check takes the same time however
            // many leading characters match.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(beklenen),
                Encoding.ASCII.GetBytes(cevap.HashData));
        }

        /// <summary>
        /// Completes the sale after 3D authentication, sending the MD value from the post-back as
        /// additional data. The second constructor argument of the result marks an uncertain
        /// outcome that needs manual checking against the bank panel.
        /// </summary>
        public async Task<KuveytTurkProvizyonSonuc> ProvizyonAsync(
            KuveytTurkProvizyonIstek istek, CancellationToken ct = default)
        {
            var k = istek.Kimlik;
            var amount = Kurus(istek.Tutar);
            var taksit = istek.Taksit > 1 ? istek.Taksit.ToString(CultureInfo.InvariantCulture) : "0";

            // This digest omits the URLs used in the 3D step: merchant id, order id, amount, user
            // name and hashed password only.
            var hash = HashData(k.MerchantId, istek.OrderId, amount, k.UserName, HashliParola(k.Password));

            var xml = new StringBuilder(768)
                .Append(@"<?xml version=""1.0"" encoding=""UTF-8""?>")
                .Append(@"<KuveytTurkVPosMessage xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">")
                .Append(Etiket("APIVersion", ApiVersion))
                .Append(Etiket("HashData", hash))
                .Append(Etiket("MerchantId", k.MerchantId))
                .Append(Etiket("CustomerId", k.CustomerId))
                .Append(Etiket("UserName", k.UserName))
                .Append(Etiket("TransactionType", "Sale"))
                .Append(Etiket("InstallmentCount", taksit))
                .Append(Etiket("CurrencyCode", CurrencyTry))
                .Append(Etiket("Amount", amount))
                .Append(Etiket("MerchantOrderId", istek.OrderId))
                .Append(Etiket("TransactionSecurity", Guvenlik3d))
                .Append("<KuveytTurkVPosAdditionalData><AdditionalData>")
                .Append(Etiket("Key", "MD"))
                .Append(Etiket("Data", istek.Md))
                .Append("</AdditionalData></KuveytTurkVPosAdditionalData>")
                .Append("</KuveytTurkVPosMessage>")
                .ToString();

            (int Http, string Govde) http;
            try
            {
                http = await PostAsync(PosGatewayUrl.KuveytProvizyon(k.GatewayUrl), xml, null, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogError(
                    "Kuveyt Türk provizyon TAŞIMA hatası — banka çekmiş olabilir, elle doğrulama gerekir: " +
                    "order={OrderId} tip={Tip}", istek.OrderId, ex.GetType().Name);
                return new KuveytTurkProvizyonSonuc(false, true, null,
                    "Banka cevabı alınamadı; tahsilatın gerçekleşip gerçekleşmediğini banka panelinden doğrulayın.",
                    null, null, null, null, null, null);
            }

            var kod = EtiketOku(http.Govde, "ResponseCode");
            var mesaj = EtiketOku(http.Govde, "ResponseMessage");

            // A reply without a readable ResponseCode is also flagged uncertain instead of
            // declined, since nothing proves the charge did not happen.
            if (kod == null)
            {
                _logger.LogError(
                    "Kuveyt Türk provizyon cevabı YORUMLANAMADI — banka çekmiş olabilir: order={OrderId} http={Http} govde={Govde}",
                    istek.OrderId, http.Http, Maskele(http.Govde));
                return new KuveytTurkProvizyonSonuc(false, true, null,
                    "Banka cevabı anlaşılamadı; tahsilatın gerçekleşip gerçekleşmediğini banka panelinden doğrulayın.",
                    null, null, null, null, null, null);
            }

            // Any code other than "00" is a definite decline: the uncertain flag is false and the
            // bank's message, or a generic one, is returned.
            if (kod != Basari)
            {
                _logger.LogWarning(
                    "Kuveyt Türk provizyon reddedildi: order={OrderId} http={Http} kod={Kod} mesaj={Mesaj}",
                    istek.OrderId, http.Http, kod, mesaj);
                return new KuveytTurkProvizyonSonuc(false, false, kod,
                    string.IsNullOrWhiteSpace(mesaj) ? "Ödeme onaylanmadı." : mesaj!,
                    null, null, null, null, null, null);
            }

            var bankaOrderId = EtiketOku(http.Govde, "OrderId") ?? string.Empty;
            var rrn = EtiketOku(http.Govde, "RRN") ?? string.Empty;

            var donenHash = EtiketOku(http.Govde, "HashData");
            // The reply digest covers merchant order id, RRN, response code, bank order id and
            // hashed password; a mismatch is logged and the approved result is still returned.
            if (!string.IsNullOrEmpty(donenHash))
            {
                var beklenen = HashData(
                    EtiketOku(http.Govde, "MerchantOrderId") ?? string.Empty,
                    rrn,
                    kod,
                    bankaOrderId,
                    HashliParola(k.Password));
                if (!string.Equals(beklenen, donenHash, StringComparison.Ordinal))
                {
                    _logger.LogError(
                        "Kuveyt Türk provizyon: yanıt HashData UYUŞMUYOR: order={OrderId} bankaOrder={Banka}",
                        istek.OrderId, bankaOrderId);
                }
            }

            decimal? tutar = null;
            // The reply amount is read as integer hundredths, e.g. "1050" gives 10.50; a missing
            // or non-integer value leaves the amount null.
            if (decimal.TryParse(EtiketOku(http.Govde, "Amount"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var kurus))
            {
                tutar = kurus / 100m;
            }

            return new KuveytTurkProvizyonSonuc(
                true, false, kod, mesaj,
                bankaOrderId,
                EtiketOku(http.Govde, "ProvisionNumber"),
                rrn,
                EtiketOku(http.Govde, "Stan"),
                EtiketOku(http.Govde, "CardNumber"),
                tutar);
        }

        /// <summary>
        /// Sends a cancel or refund as a SOAP call; the enum name of istek.Tip becomes the SOAP
        /// operation, the SOAPAction suffix and the result tag name that SoapCevabiCoz looks for.
        /// </summary>
        public async Task<NestPayCevap> IptalIadeAsync(
            KuveytTurkIptalIadeIstek istek, CancellationToken ct = default)
        {
            var k = istek.Kimlik;
            var bankaOrderId = istek.BankaOrderId;
            // Without the bank's own order id the request is not sent at all, and the REFERANS_YOK
            // code tells the caller to use the bank panel.
            if (string.IsNullOrWhiteSpace(bankaOrderId))
            {
                return new NestPayCevap(false, null, null, null, "REFERANS_YOK",
                    "Banka işlem numarası (OrderId) kayıtlı değil — işlem bankanın kendi panelinden yapılmalı.",
                    string.Empty);
            }

            var amount = Kurus(istek.Tutar);
            // Signed like the provision request: merchant id, merchant order id, amount, user name
            // and hashed password.
            var hash = HashData(k.MerchantId, istek.OrderId, amount, k.UserName, HashliParola(k.Password));
            var op = istek.Tip.ToString();
            var zarf = SoapZarfi(k, istek, op, amount, hash);

            (int Http, string Govde) http;
            try
            {
                http = await PostAsync(PosGatewayUrl.KuveytSoap(k.GatewayUrl), zarf, SoapActionOn + op, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogError("Kuveyt Türk {Op} isteği başarısız: order={OrderId} tip={Tip}",
                    op, istek.OrderId, ex.GetType().Name);
                // Transport failures return ULASILAMADI with an empty body, and the message tells
                // the user to confirm the outcome on the bank panel.
                return new NestPayCevap(false, null, null, null, "ULASILAMADI",
                    "Bankaya ulaşılamadı. İşlemin gerçekleşip gerçekleşmediğini banka panelinden doğrulayın.",
                    string.Empty);
            }

            var sonuc = SoapCevabiCoz(http.Govde, op);
            if (!sonuc.BasariliMi)
            {
                _logger.LogWarning(
                    "Kuveyt Türk {Op} reddedildi: order={OrderId} http={Http} kod={Kod} mesaj={Mesaj} govde={Govde}",
                    op, istek.OrderId, http.Http, sonuc.ProcReturnCode, sonuc.ErrMsg,
                    sonuc.ProcReturnCode == null ? Maskele(http.Govde) : null);
            }

            return sonuc;
        }

        /// <summary>
        /// Builds the SOAP envelope: reference fields (bank order id, RRN, Stan, provision number)
        /// sit directly in ser:request, followed by the VPosMessage block with merchant identity,
        /// hash and amounts; nulls among the references become empty elements.
        /// </summary>
        private static string SoapZarfi(KuveytTurkKimlik k, KuveytTurkIptalIadeIstek istek,
            string op, string amount, string hash)
        {
            // DisplayAmount carries the amount only for Cancel; every other operation sends "0".
            var displayAmount = istek.Tip == KuveytTurkIslemTipi.Cancel ? amount : "0";

            var alanlar = new StringBuilder(1024)
                .Append("<ser:VPosMessage>")
                .Append(Ser("MerchantId", k.MerchantId))
                .Append(Ser("CustomerId", k.CustomerId))
                .Append(Ser("UserName", k.UserName))
                .Append(Ser("APIVersion", ApiVersion))
                .Append(Ser("InstallmentMaturityCommisionFlag", "0"))
                .Append(Ser("HashData", hash))
                .Append(Ser("SubMerchantId", "0"))
                .Append(Ser("CardType", KartTipiMaskeli(istek.MaskeliKart)))
                .Append(Ser("BatchID", "0"))
                .Append(Ser("TransactionType", op))
                .Append(Ser("InstallmentCount", "0"))
                .Append(Ser("Amount", amount))
                .Append(Ser("DisplayAmount", displayAmount))
                .Append(Ser("CancelAmount", amount))
                .Append(Ser("MerchantOrderId", istek.OrderId))
                .Append(Ser("FECAmount", "0"))
                .Append(Ser("CurrencyCode", CurrencyTry))
                .Append(Ser("QeryId", "0"))
                .Append(Ser("DebtId", "0"))
                .Append(Ser("SurchargeAmount", "0"))
                .Append(Ser("SGKDebtAmount", "0"))
                .Append(Ser("TransactionSecurity", "1"))
                .Append("</ser:VPosMessage>")
                .ToString();

            return new StringBuilder(2048)
                .Append(@"<?xml version=""1.0"" encoding=""utf-8""?>")
                .Append(@"<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" ")
                .Append(@"xmlns:ser=""").Append(SoapNs).Append(@""">")
                .Append(@"<soapenv:Body>")
                .Append("<ser:").Append(op).Append("><ser:request>")
                .Append(Ser("IsFromExternalNetwork", "true"))
                .Append(Ser("BusinessKey", "0"))
                .Append(Ser("ResourceId", "0"))
                .Append(Ser("ActionId", "0"))
                .Append(Ser("LanguageId", "0"))
                .Append(Ser("CustomerId", k.CustomerId))
                .Append(Ser("MailOrTelephoneOrder", "true"))
                .Append(Ser("Amount", amount))
                .Append(Ser("MerchantId", k.MerchantId))
                .Append(Ser("OrderId", istek.BankaOrderId))
                .Append(Ser("RRN", istek.Rrn ?? string.Empty))
                .Append(Ser("Stan", istek.Stan ?? string.Empty))
                .Append(Ser("ProvisionNumber", istek.ProvisionNumber ?? string.Empty))
                .Append(alanlar)
                .Append("</ser:request></ser:").Append(op).Append('>')
                .Append("</soapenv:Body></soapenv:Envelope>")
                .ToString();
        }

        /// <summary>
        /// Reads a SOAP reply: a faultstring wins first; then the op+"Result" block, else any
        /// element ending in Result, else the whole body is searched. Success needs ResponseCode
        /// "00" inside Value and no Success flag equal to "false".
        /// </summary>
        internal static NestPayCevap SoapCevabiCoz(string govde, string op)
        {
            var fault = EtiketOku(govde, "faultstring");
            if (fault != null)
            {
                return new NestPayCevap(false, null, null, null, "SOAP_FAULT", fault, Kisalt(govde));
            }

            var sonuc = EtiketBlok(govde, op + "Result") ?? GenelSonucBlok(govde) ?? govde;

            var value = EtiketBlok(sonuc, "Value") ?? sonuc;
            var kod = EtiketOku(value, "ResponseCode");
            var mesaj = EtiketOku(value, "ResponseMessage");

            var bayrak = EtiketOku(sonuc, "Success");
            if (kod != Basari ||
                string.Equals(bayrak, "false", StringComparison.OrdinalIgnoreCase))
            {
                // Error details from a Results block take precedence over the top-level code and
                // message.
                var results = EtiketBlok(sonuc, "Results");
                var hata = (results == null ? null : EtiketOku(results, "ErrorCode")) ?? kod;
                var hataMesaji = (results == null ? null : EtiketOku(results, "ErrorMessage")) ?? mesaj;

                // Example: Success is "true" but there is neither a ResponseCode nor any Results
                // error, so kod is null and the reply fails the "00" test; this is reported as
                // ISLEM_BULUNAMADI, meaning the bank found no matching transaction.
                if (hata == null && hataMesaji == null &&
                    string.Equals(bayrak, "true", StringComparison.OrdinalIgnoreCase))
                {
                    return new NestPayCevap(false, null, null, null, "ISLEM_BULUNAMADI",
                        "Banka bu referans için işlem bulamadı (yanıt boş döndü). Sipariş ve banka numaralarını kontrol edin — para hareket etmedi.",
                        Kisalt(govde));
                }

                return new NestPayCevap(false, null, null, null, hata,
                    string.IsNullOrWhiteSpace(hataMesaji)
                        ? "Banka işlemi reddetti. Gerekçe için banka panelini kontrol edin."
                        : hataMesaji!, Kisalt(govde));
            }

            // The approved result carries the provision number, order id and RRN read from inside
            // Value, plus the shortened, PAN-masked body.
            return new NestPayCevap(true,
                EtiketOku(value, "ProvisionNumber"),
                EtiketOku(value, "OrderId"),
                EtiketOku(value, "RRN"),
                kod, mesaj, Kisalt(govde));
        }

        /// <summary>
        /// Posts the body and returns the HTTP status with the decoded text; a non-success status
        /// is not thrown, callers read the body and use the status only in logs.
        /// </summary>
        private async Task<(int Http, string Govde)> PostAsync(
            string url, string xml, string? soapAction, CancellationToken ct)
        {
            // A null soapAction selects the plain XML content type; a SOAP call gets text/xml and
            // the SOAPAction header below.
            using var content = new StringContent(xml, Encoding.UTF8,
                soapAction == null ? "application/xml" : "text/xml");

            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            if (soapAction != null)
            {
                req.Headers.TryAddWithoutValidation("SOAPAction", soapAction);
            }

            using var resp = await _httpClient.SendAsync(req, ct);

            // Reads raw bytes and decodes them with the charset from the response headers, if any,
            // via BankaMetinKodlama.Coz.
            var bayt = await resp.Content.ReadAsByteArrayAsync(ct);
            return ((int)resp.StatusCode, BankaMetinKodlama.Coz(bayt, resp.Content.Headers.ContentType?.CharSet));
        }

        /// <summary>
        /// Rounds half away from zero before truncating to long: 12.345 becomes 1234.5 and then
        /// "1235", while -0.005 becomes "-1".
        /// </summary>
        internal static string Kurus(decimal tutar)
            => ((long)Math.Round(tutar * 100m, 0, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Password digest as used in every signature: SHA-1 over the UTF-8 bytes, Base64-encoded.
        /// </summary>
        internal static string HashliParola(string parola)
            => Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(parola)));

        /// <summary>
        /// Concatenates the parts without separators, encodes them with Latin5Bayt and returns the
        /// Base64 SHA-1 digest.
        /// </summary>
        internal static string HashData(params string[] parcalar)
            => Convert.ToBase64String(SHA1.HashData(Latin5Bayt(string.Concat(parcalar))));

        private static readonly Regex HtmlIsareti = new(
            @"<\s*(html|form|body|script)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Produces one byte per UTF-16 char, following ISO-8859-9: chars below U+0100 keep their
        /// code, the six Turkish letters take their Latin-5 positions, and the six Latin-1 letters
        /// whose positions Latin-5 reuses, like every other char, get the same fallback byte, so
        /// they cannot collide with the Turkish letters in a hash.
        /// </summary>
        internal static byte[] Latin5Bayt(string s)
        {
            var b = new byte[s.Length];
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                b[i] = c switch
                {
                    'Ð' or 'Ý' or 'Þ' or 'ð' or 'ý' or 'þ' => 0x3F,
                    < '\u0100' => (byte)c,
                    'Ğ' => 0xD0, 'ğ' => 0xF0, 'İ' => 0xDD, 'ı' => 0xFD, 'Ş' => 0xDE, 'ş' => 0xFE,
                    _ => 0x3F,
                };
            }
            return b;
        }

        private static bool HtmlGibiMi(string govde) => HtmlIsareti.IsMatch(govde);

        private static readonly Regex TroyDeseni = new(
            @"^(9792\d{12}|65\d{14}|2205\d{12})$", RegexOptions.CultureInvariant);

        private static string KartTipi(string pan)
        {
            // Non-digits are stripped first, so spaced or dashed card numbers are classified the
            // same way.
            var rakamlar = new string(pan.Where(char.IsDigit).ToArray());

            // Troy is checked before the MasterCard prefixes because a 2205 number would also
            // match the 2[2-7] range; the Troy patterns need exactly 16 digits.
            if (TroyDeseni.IsMatch(rakamlar)) return "Troy";
            if (Regex.IsMatch(rakamlar, "^5[1-5]") || Regex.IsMatch(rakamlar, "^2[2-7]")) return "MasterCard";
            return "VISA";
        }

        /// <summary>
        /// Trims the name; fewer than two characters yields an empty string, and longer names are
        /// cut to 45 characters with trailing spaces removed.
        /// </summary>
        internal static string KartSahibiTemizle(string? ad)
        {
            var temiz = (ad ?? string.Empty).Trim();
            if (temiz.Length < 2)
            {
                return string.Empty;
            }
            return temiz.Length <= 45 ? temiz : temiz[..45].TrimEnd();
        }

        /// <summary>
        /// Uses at most the first four digits of a masked card; an input with no digits defaults to
        /// VISA, and 65, 9792 or 2205 counts as Troy at any length.
        /// </summary>
        private static string KartTipiMaskeli(string maskeli)
        {
            var ilk = new string((maskeli ?? string.Empty).Where(char.IsDigit).Take(4).ToArray());
            if (ilk.Length == 0)
            {
                return "VISA";
            }

            if (ilk.StartsWith("9792", StringComparison.Ordinal) ||
                ilk.StartsWith("2205", StringComparison.Ordinal) ||
                ilk.StartsWith("65", StringComparison.Ordinal))
            {
                return "Troy";
            }

            if (Regex.IsMatch(ilk, "^5[1-5]") || Regex.IsMatch(ilk, "^2[2-7]"))
            {
                return "MasterCard";
            }

            return "VISA";
        }

        /// <summary>
        /// Decodes at most twice and stops as soon as a '&lt;' appears, e.g. "%253C" becomes "%3C"
        /// and then "&lt;". A '+' is treated as a space, as in form encoding, and malformed escapes
        /// leave the last decoded value.
        /// </summary>
        internal static string AuthCevabiCoz(string ham)
        {
            var cozulmus = ham;
            for (var i = 0; i < 2 && !cozulmus.Contains('<'); i++)
            {
                try
                {
                    cozulmus = Uri.UnescapeDataString(cozulmus.Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                    break;
                }
            }
            return cozulmus;
        }

        /// <summary>
        /// Removes control characters that XML 1.0 forbids, keeping tab, LF and CR, then escapes
        /// the five markup characters, with '&amp;' first so the entities added afterwards are not
        /// escaped again.
        /// </summary>
        private static string XmlMetin(string deger)
            => XmlYasakKontrol.Replace(deger, string.Empty)
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");

        private static readonly Regex XmlYasakKontrol = new(
            @"[\u0000-\u0008\u000B\u000C\u000E-\u001F]", RegexOptions.CultureInvariant);

        private static string Etiket(string ad, string deger)
            => $"<{ad}>{XmlMetin(deger)}</{ad}>";

        private static string Ser(string ad, string deger)
            => $"<ser:{ad}>{XmlMetin(deger)}</ser:{ad}>";

        /// <summary>
        /// Matches an element with an optional prefix and attributes and captures its inner text
        /// lazily up to the first closing tag of that name.
        /// </summary>
        private static Regex EtiketDeseni(string ad)
            => new(@"<" + Onek + ad + @"(?:\s[^>]*)?>([\s\S]*?)</" + Onek + ad + ">",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the last non-empty match, HTML-decoded and trimmed, so an empty element earlier
        /// in the body cannot hide a later filled one; returns null when none has content.
        /// </summary>
        internal static string? EtiketOku(string xml, string ad)
        {
            string? kazanan = null;
            foreach (Match eslesme in EtiketDeseni(ad).Matches(xml))
            {
                var deger = WebUtility.HtmlDecode(eslesme.Groups[1].Value).Trim();
                if (deger.Length > 0)
                {
                    kazanan = deger;
                }
            }
            return kazanan;
        }

        /// <summary>
        /// Returns the first match's raw inner text, undecoded, for further tag searches inside it.
        /// </summary>
        private static string? EtiketBlok(string xml, string ad)
        {
            var mac = EtiketDeseni(ad).Match(xml);
            return mac.Success ? mac.Groups[1].Value : null;
        }

        /// <summary>
        /// Fallback for replies whose result element is named differently from op+"Result": the
        /// first element whose name ends in Result.
        /// </summary>
        private static string? GenelSonucBlok(string govde)
        {
            var mac = Regex.Match(govde,
                @"<" + Onek + @"\w*Result(?:\s[^>]*)?>([\s\S]*?)</" + Onek + @"\w*Result>",
                RegexOptions.CultureInvariant);
            return mac.Success ? mac.Groups[1].Value : null;
        }

        /// <summary>
        /// Any run of 13 to 19 digits is treated as a card number when masking.
        /// </summary>
        private static readonly Regex PanDeseni = new(@"\d{13,19}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Logging form of a body: at most 300 characters, with card-like digit runs replaced by
        /// [PAN].
        /// </summary>
        private static string Maskele(string govde)
            => PanDeseni.Replace(Kisalt(govde, 300), "[PAN]");

        /// <summary>
        /// Caps stored bodies at 4000 characters by default and masks card-like digit runs in what
        /// remains.
        /// </summary>
        private static string Kisalt(string govde, int en = 4000)
            => govde.Length <= en
                ? PanDeseni.Replace(govde, "[PAN]")
                : PanDeseni.Replace(govde[..en], "[PAN]");
    }
}
