/*
 * Charges a card without 3D Secure. It validates the request and blocks a repeat charge for the
 * same user, account and amount within a configured window. It then loads the bank POS settings,
 * records a preparation row and calls either the Akbank POS client or the NestPay client. A reply
 * with no approval and no return code triggers a status query, and SonucKarari merges both answers
 * into BASARILI, HATA or TIMEOUT. That result is written back with a masked raw response. A
 * successful charge also gets an automatic receipt, and a failure there is only logged.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Security;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>Non-3D (3D'siz) pos çekimi kuvvetleri, doğrulama, hazırlama kaydı ve banka çağrısını tek noktada.</summary>
public sealed class PosNon3dService : IPosNon3dService
{
    private IPosRepository _repository;
    private INestPayClient _nestPayClient;
    private IQnbVposClient _qnbVposClient;
    private IAkbankPosClient _akbankPosClient;
    private CardEncryptionService _encryption;
    private ILogger<PosNon3dService> _logger;
    /// <summary>
    /// Inclusive upper bound used by Dogrula: 1000000.00 passes, 1000000.01 is rejected.
    /// </summary>
    public const decimal MaxTutar = 1000000m;
    /// <summary>
    /// The first branch matches a whole known reference element so the digits inside it are kept as
    /// they are. The second matches 12 to 19 digits, each optionally followed by one space, dot,
    /// plus or hyphen, and is treated as a card number. The 200 ms timeout surfaces as
    /// RegexMatchTimeoutException in Maskele.
    /// </summary>
    private static readonly Regex GuvenliEtiketVeyaPan = new Regex("(?<guvenli><(?<etiket>HostRefNum|TransId|OrderId|GroupId|ProcReturnCode|EXTENDED_ERROR_CODE|NUMCODE|TRACEID|TRXDATE|AUTH_CODE|HOST_REF_NUM|ORD_ID)>[^<]*</\\k<etiket>>)|(?<pan>(?:\\d[ .+-]?){11,18}\\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// The backreference requires the closing tag to match the opening one, so only a complete
    /// secret element has its text replaced.
    /// </summary>
    private static readonly Regex SirEtiketDeseni = new Regex("(?i)<(Cvv2Val|Cvv2|Expires|Password|Number)>[^<]*</\\1>", RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Catches key=value and key: value forms, with an optional opening quote. The value ends at
    /// &amp;, a quote, &lt; or whitespace. Maskele rewrites both forms as key=***.
    /// </summary>
    private static readonly Regex SirAtamaDeseni = new Regex("(?i)\\b(pan|cv2|cvv2?|expires|expiry|password|userpass|storekey)\\s*[=:]\\s*\"?[^&\"<\\s]*", RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    public PosNon3dService(IPosRepository repository, INestPayClient nestPayClient, IQnbVposClient qnbVposClient, IAkbankPosClient akbankPosClient, CardEncryptionService encryption, ILogger<PosNon3dService> logger)
    {
        _repository = repository;
        _nestPayClient = nestPayClient;
        _qnbVposClient = qnbVposClient;
        _akbankPosClient = akbankPosClient;
        _encryption = encryption;
        _logger = logger;
    }
    /// <summary>
    /// Validation and configuration refusals throw Non3dRedException, and a missing bank row throws
    /// ArgumentException. Any exception from the bank call is rethrown after the row is marked
    /// TIMEOUT. Once the bank has answered, the method always returns a result, including HATA and
    /// TIMEOUT outcomes.
    /// </summary>
    public async Task<OdemeSonucDto> Non3dCekAsync(Non3dCekimIstekDto istek, int kullaniciId, string kullaniciAdi, string istemciIp, PosNon3dOptions ayar, CancellationToken ct = default(CancellationToken))
    {
        (string Kod, string? Mesaj)? hata = Dogrula(istek);
        if (hata is { } red)
        {
            _logger.LogWarning("Non-3D çekim reddedildi (doğrulama): kod={Kod} kullanici={Kullanici}({Id}) cari={Cari} tutar={Tutar:F2}", red.Kod, kullaniciAdi ?? "?", kullaniciId, LogKisalt(istek.CariKod), istek.Tutar);
            throw new Non3dRedException(red.Kod, red.Mesaj);
        }
        // Dogrula accepts spaces and hyphens in the card number, so they are stripped here before
        // any use.
        string pan = SadeceRakam(istek.Pan);
        // A window of zero or less disables the duplicate check. The check runs before the bank
        // row is even loaded.
        if (ayar.TekrarKilitSaniye > 0 && await _repository.Non3dTekrarVarMiAsync(kullaniciId, istek.CariKod, istek.Tutar, ayar.TekrarKilitSaniye, ct))
        {
            throw Red("non3d_tekrar", "Aynı cari ve tutar için son " + ayar.TekrarKilitSaniye + " saniye içinde zaten çekim yapıldı (çift çekim koruması).", kullaniciAdi, kullaniciId, istek);
        }
        BankaPosAyarRow banka = await _repository.GetBankaAyarAsync(istek.BankaPosAyarId, ct) ?? throw new ArgumentException($"Banka POS ayarı bulunamadı (id: {istek.BankaPosAyarId}).");
        if (!banka.Aktif)
        {
            throw Red("non3d_pos_pasif", banka.BankaAdi + " POS ayarı pasif.", kullaniciAdi, kullaniciId, istek);
        }
        // Normalized so that " nestpay " matches "NESTPAY". A null Altyapi stays null and is
        // refused as unsupported.
        string? altyapi = banka.Altyapi?.Trim().ToUpperInvariant();
        bool destekli = altyapi is "NESTPAY" or "AKBANK_POS";
        if (!destekli)
        {
            throw Red("non3d_altyapi", "3D'siz çekim şu an NESTPAY ve AKBANK_POS altyapılarında desteklenir (mevcut: " + banka.Altyapi + "). Lütfen 3D ile deneyin.", kullaniciAdi, kullaniciId, istek);
        }
        // The id is created before the insert so the preparation row, the bank call and any status
        // query all share one key.
        string orderId = OrderIdUret();
        string? kartTipi = TespitKartTipi(pan);
        // The row is written before the bank is contacted, so a charge whose reply is lost still
        // leaves a record. Only the last four and first six digits are stored. Validation
        // guarantees at least 13 digits, so both substrings exist.
        await _repository.InsertNon3dHazirlikAsync(new Non3dHazirlikRow(orderId, banka.Id, istek.CariKod, istek.CariUnvan, NullIfBlank(istek.PlasiyerKod), kullaniciId, istek.Tutar, pan.Substring(pan.Length - 4), (pan.Length >= 6) ? pan.Substring(0, 6) : null, kartTipi, NullIfBlank(istek.KartSahibi), NullIfBlank(istek.SrmrkKodu), istemciIp), ct);
        _logger.LogWarning("Non-3D (3D'siz) çekim BAŞLATILDI: order={OrderId} kullanici={Kullanici}({Id}) banka={Banka} testPos={Test} cari={Cari} tutar={Tutar:F2} son4={Son4}",
            orderId,
            kullaniciAdi ?? "?",
            kullaniciId,
            banka.BankaKodu,
            banka.TestModu,
            LogKisalt(istek.CariKod),
            istek.Tutar,
            pan.Substring(pan.Length - 4));
        using CancellationTokenSource bekciKaynak = new CancellationTokenSource(TimeSpan.FromSeconds(90.0));
        // This 90-second token is not linked to the caller's ct. The bank call, the status query
        // and the receipt all run on it, so client cancellation cannot interrupt them.
        CancellationToken bekci = bekciKaynak.Token;
        NestPayCevap cevap;
        NestPayDurumCevap? sorgu = null;
        try
        {
            cevap = await BankadanCekAsync(banka, altyapi!, orderId, pan, istek, istemciIp, bekci);
            // A status query runs only for an ambiguous reply. If the query throws, sorgu stays
            // null and SonucKarari ends in TIMEOUT.
            if (BelirsizMi(cevap))
            {
                _logger.LogWarning("Non-3D banka cevabı BELİRSİZ (onay/ret kodu yok) — durum sorgusu yapılıyor: order={OrderId}", orderId);
                try
                {
                    sorgu = await PosDurumSorgu.SorgulaAsync(banka, _encryption, _nestPayClient, _qnbVposClient, _akbankPosClient, orderId, bekci);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Non-3D durum sorgusu başarısız: order={OrderId}", orderId);
                }
            }
        }
        catch (Exception exception)
        {
            // This catch covers any failure of the bank call, including the 90-second watchdog.
            // The charge may have gone through, so the row is set to TIMEOUT rather than left in
            // preparation.
            _logger.LogCritical(exception, "Non-3D çekim YARIDA KESİLDİ — PARA ÇEKİLMİŞ OLABİLİR, ELLE KONTROL EDİN: order={OrderId} banka={Banka} tutar={Tutar:F2}", orderId, banka.BankaKodu, istek.Tutar);
            try
            {
                // CancellationToken.None keeps this update running even when the failure itself
                // was a cancellation.
                await _repository.UpdateOdemeSonucAsync(new OdemeSonucGuncellemeRow(orderId, "TIMEOUT", null, null, null, null, "İstek yarıda kesildi; banka sonucu bilinmiyor. PARA ÇEKİLMİŞ OLABİLİR — bankadan elle doğrulayın.", null), CancellationToken.None);
            }
            catch (Exception ex3)
            {
                _logger.LogCritical(ex3, "Non-3D yarıda kesilen satır TIMEOUT'a ÇEKİLEMEDİ — satır HAZIRLANDI'da kaldı ve otomatik toplanmayacak: order={OrderId}", orderId);
            }
            throw;
        }
        var (durum, mesaj) = SonucKarari(cevap, sorgu);
        // Bank reference fields prefer the direct reply and fall back to the status query values.
        // The write uses CancellationToken.None so a decided result is not lost to cancellation.
        await _repository.UpdateOdemeSonucAsync(new OdemeSonucGuncellemeRow(orderId, durum, cevap.AuthCode ?? sorgu?.AuthCode, cevap.TransId ?? sorgu?.TransId, cevap.HostRefNum ?? sorgu?.HostRefNum, cevap.ProcReturnCode ?? sorgu?.ProcReturnCode, mesaj, Maskele(cevap.RawResponse)), CancellationToken.None);
        if (durum == "TIMEOUT")
        {
            _logger.LogCritical("Non-3D çekim SONUCU BELİRSİZ — PARA ÇEKİLMİŞ OLABİLİR, ELLE KONTROL EDİN: order={OrderId} banka={Banka} tutar={Tutar:F2} cari={Cari}", orderId, banka.BankaKodu, istek.Tutar, LogKisalt(istek.CariKod));
        }
        else
        {
            _logger.LogWarning("Non-3D çekim sonucu: order={OrderId} durum={Durum} proc={Proc} mesaj={Mesaj}", orderId, durum, cevap.ProcReturnCode, mesaj);
        }
        if (durum == "BASARILI")
        {
            try
            {
                // The receipt uses whatever remains of the 90-second budget. A failure here leaves
                // durum as BASARILI and is only logged.
                string? makbuzNo = await _repository.CreateMikroTahsilatMakbuzuAsync(orderId, null, bekci);
                if (makbuzNo != null)
                {
                    _logger.LogInformation("Non-3D otomatik tahsilat makbuzu kesildi: order={OrderId} seri=TS no={No}", orderId, makbuzNo);
                }
                else
                {
                    _logger.LogWarning("Non-3D otomatik makbuz atlandı (zaten kesilmiş ya da banka mikro_kasa_hizkod eşlemesi yok): order={OrderId}", orderId);
                }
            }
            catch (Exception ex4)
            {
                _logger.LogError(ex4, "Non-3D makbuzu KESİLEMEDİ (tahsilat BAŞARILI, mikro_aktarildi=0 kaldı, manuel aktarım gerekir): order={OrderId}", orderId);
            }
        }
        // This flow never uses installments, so Taksit is fixed at 1, matching the count sent to
        // NestPay.
        OdemeSonucDto result = new OdemeSonucDto
        {
            OrderId = orderId,
            Durum = durum,
            Tutar = istek.Tutar,
            Taksit = 1
        };
        result.KartSon4 = pan.Substring(pan.Length - 4);
        result.KartTipi = kartTipi;
        result.BankaAuthCode = cevap.AuthCode ?? sorgu?.AuthCode;
        result.BankaTransId = cevap.TransId ?? sorgu?.TransId;
        result.BankaHostRefNum = cevap.HostRefNum ?? sorgu?.HostRefNum;
        result.BankaProcReturnCode = cevap.ProcReturnCode ?? sorgu?.ProcReturnCode;
        result.Mesaj = mesaj;
        result.Zaman = DateTime.UtcNow;
        return result;
    }
    /// <summary>
    /// Akbank needs the decrypted store key and NestPay needs the decrypted API password. The
    /// Akbank result is repacked into a NestPayCevap so the caller handles a single reply shape.
    /// ResponseCode is passed only when Ulasildi is true and is null otherwise.
    /// </summary>
    private async Task<NestPayCevap> BankadanCekAsync(BankaPosAyarRow banka, string altyapi, string orderId, string pan, Non3dCekimIstekDto istek, string istemciIp, CancellationToken ct)
    {
        if (altyapi == "AKBANK_POS")
        {
            string storeKey = _encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
            AkbankPosKimlik akbankPosKimlik = new AkbankPosKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, storeKey);
            AkbankPosIslemSonuc sonuc = await _akbankPosClient.SatisNonSecureAsync(akbankPosKimlik, PosGatewayUrl.AkbankS2s(banka.GatewayUrl), orderId, istek.Tutar, pan, istek.Expiry, istek.Cvv2, istemciIp, ct);
            return new NestPayCevap(sonuc.BasariliMi, sonuc.AuthCode, null, sonuc.Rrn, sonuc.Ulasildi ? sonuc.ResponseCode : null, sonuc.Mesaj, sonuc.RawResponse);
        }
        string apiPassword = _encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag);
        NestPayKimlik kimlik = new NestPayKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, apiPassword);
        // The installment count is 1, and the expiry is converted from MMYY to MM/YY.
        NestPayCevap nestPayCevap = await _nestPayClient.AuthAsync(new NestPayAuthIstek(kimlik, orderId, pan, istek.Cvv2, NestPayExpires(istek.Expiry), istek.Tutar, 1, NullIfBlank(istek.KartSahibi), istemciIp), ct);
        return nestPayCevap;
    }
    /// <summary>
    /// Checks run in a fixed order and the first failure is returned as (code, message). Null means
    /// the request is valid, so a request with several faults reports only the earliest one.
    /// </summary>
    public static (string Kod, string? Mesaj)? Dogrula(Non3dCekimIstekDto istek)
    {
        if (istek.BankaPosAyarId <= 0)
        {
            return ("non3d_banka", "Banka seçimi zorunlu.");
        }
        if (string.IsNullOrWhiteSpace(istek.CariKod))
        {
            return ("non3d_cari", "Cari kod zorunlu.");
        }
        if (istek.Tutar <= 0m || istek.Tutar > MaxTutar)
        {
            return ("non3d_tutar", $"Tutar 0 ile {MaxTutar:N0} arasında olmalı.");
        }
        if (decimal.Round(istek.Tutar, 2) != istek.Tutar)
        {
            return ("non3d_tutar", "Tutar en fazla 2 ondalık basamak taşıyabilir.");
        }
        string text = istek.Pan ?? string.Empty;
        string text2 = istek.Cvv2 ?? string.Empty;
        string text3 = SadeceRakam(text);
        // Comparing lengths finds any character other than a digit, space or hyphen. "4111
        // 1111-1111 1111" gives 16 on both sides and passes. A dot or a letter makes the digit
        // count shorter and is rejected.
        if (text3.Length != text.Replace(" ", string.Empty).Replace("-", string.Empty).Length)
        {
            return ("non3d_kart", "Kart numarası yalnız rakam içerebilir.");
        }
        int num;
        if ((num = text3.Length) < 13 || num > 19)
        {
            return ("non3d_kart", "Kart numarası 13-19 hane olmalı.");
        }
        if (!LuhnGecerliMi(text3))
        {
            return ("non3d_kart", "Kart numarası geçersiz (Luhn kontrolü başarısız).");
        }
        if (!GecerliSktMi(istek.Expiry ?? string.Empty))
        {
            return ("non3d_kart", "SKT AAYY biçiminde, ay 01-12 aralığında ve gelecekte olmalı.");
        }
        num = text2.Length;
        // Null CVV becomes empty and fails the length check; char.IsAsciiDigit rejects non-ASCII
        // digits.
        if (num < 3 || num > 4 || !text2.All(char.IsAsciiDigit))
        {
            return ("non3d_kart", "CVV 3-4 hane olmalı.");
        }
        return null;
    }
    /// <summary>
    /// "1227" becomes "12/27". Only shape is checked here, not the month range, which GecerliSktMi
    /// covers earlier in the flow.
    /// </summary>
    public static string NestPayExpires(string mmyy)
    {
        if (mmyy is null || mmyy.Length != 4 || !mmyy.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("SKT 4 hane (AAYY) olmalı.");
        }
        return $"{mmyy.Substring(0, 2)}/{mmyy.Substring(2)}";
    }
    public static bool GecerliSktMi(string mmyy)
    {
        if (mmyy is null || mmyy.Length != 4 || !mmyy.All(char.IsAsciiDigit))
        {
            return false;
        }
        int num = int.Parse(mmyy.Substring(0, 2), CultureInfo.InvariantCulture);
        // The two-digit year is always placed in the 2000s, so "99" means 2099.
        int year = 2000 + int.Parse(mmyy.Substring(2), CultureInfo.InvariantCulture);
        if (num < 1 || num > 12)
        {
            return false;
        }
        // Compared against the month's last day, so a card remains valid through its whole expiry
        // month. The comparison uses the UTC date, not local time.
        DateTime dateTime = new DateTime(year, num, DateTime.DaysInMonth(year, num));
        return dateTime >= DateTime.UtcNow.Date;
    }
    public static bool LuhnGecerliMi(string pan)
    {
        if (string.IsNullOrEmpty(pan) || !pan.All(char.IsAsciiDigit))
        {
            return false;
        }
        int num = 0;
        bool flag = false;
        // Walks from the rightmost digit, doubling every second one and subtracting 9 from results
        // above 9. "79927398713" sums to 70, which is divisible by 10, so it is valid.
        for (int num2 = pan.Length - 1; num2 >= 0; num2--)
        {
            // Subtracting 48, the code of '0', turns the ASCII digit into its value. The earlier
            // digit check keeps this in 0..9.
            int num3 = pan[num2] - 48;
            if (flag)
            {
                num3 *= 2;
                if (num3 > 9)
                {
                    num3 -= 9;
                }
            }
            num += num3;
            flag = !flag;
        }
        return num % 10 == 0;
    }
    /// <summary>
    /// Ambiguous means the reply is not a success and carries neither an auth code nor a return
    /// code. This usually points to the bank not being reached or the reply not being parsed.
    /// </summary>
    public static bool BelirsizMi(NestPayCevap cevap)
    {
        if (cevap.BasariliMi)
        {
            return false;
        }
        return cevap.AuthCode == null && string.IsNullOrWhiteSpace(cevap.ProcReturnCode);
    }
    /// <summary>
    /// The order decides precedence: the direct success flag first, then a non-blank return code
    /// other than "00" as a refusal. After that come a query-confirmed approval, then a query that
    /// reached the bank and found no record. Everything else, including "00" without a success flag
    /// and no usable query, falls to TIMEOUT.
    /// </summary>
    public static (string Durum, string? Mesaj) SonucKarari(NestPayCevap cevap, NestPayDurumCevap? sorgu)
    {
        if (cevap.BasariliMi)
        {
            return ("BASARILI", "Tahsilat onaylandı (3D'siz).");
        }
        if (!string.IsNullOrWhiteSpace(cevap.ProcReturnCode) && cevap.ProcReturnCode != "00")
        {
            return ("HATA", cevap.ErrMsg ?? "Tahsilat reddedildi.");
        }
        if (sorgu != null && sorgu.OnaylandiMi)
        {
            return ("BASARILI", "Tahsilat onaylandı (3D'siz, durum sorgusuyla doğrulandı).");
        }
        if (sorgu != null && sorgu.IletisimBasarili && !sorgu.KayitVarMi)
        {
            return ("HATA", cevap.ErrMsg ?? "Bankada bu işleme ait kayıt yok — para hareketi olmadı.");
        }
        return ("TIMEOUT", "Banka cevabı alınamadı ve durum sorgusu sonuç vermedi. PARA ÇEKİLMİŞ OLABİLİR — bankadan elle doğrulayın.");
    }
    /// <summary>
    /// Card numbers are masked first, while reference elements are protected, then secret elements,
    /// then key=value secrets. Output is cut to 4000 characters. On a regex timeout a fixed text
    /// replaces everything, so no partly masked response is stored.
    /// </summary>
    public static string? Maskele(string? ham)
    {
        if (string.IsNullOrEmpty(ham))
        {
            return ham;
        }
        try
        {
            // "<OrderId>123456789012</OrderId>" is kept whole, while a bare "4111111111111111"
            // becomes ***PAN***.
            string value = GuvenliEtiketVeyaPan.Replace(ham, (Match m) => m.Groups["guvenli"].Success ? m.Value : "***PAN***");
            value = SirEtiketDeseni.Replace(value, "<$1>***</$1>");
            value = SirAtamaDeseni.Replace(value, "$1=***");
            return (value.Length > 4000) ? value.Substring(0, 4000) : value;
        }
        catch (RegexMatchTimeoutException)
        {
            return "(ham cevap maskelenemedi — zaman aşımı; güvenlik gereği atlandı)";
        }
    }
    private static string OrderIdUret()
    {
        // "TSD" plus the first 17 uppercase hex characters of a GUID makes a 20-character order
        // id.
        return "TSD" + Guid.NewGuid().ToString("N").ToUpperInvariant().Substring(0, 17);
    }
    /// <summary>
    /// Logs the refusal and returns the exception without throwing it; callers write throw
    /// Red(...).
    /// </summary>
    private Non3dRedException Red(string kod, string mesaj, string? kullaniciAdi, int kullaniciId, Non3dCekimIstekDto istek)
    {
        _logger.LogWarning("Non-3D çekim reddedildi: kod={Kod} kullanici={Kullanici}({Id}) cari={Cari} tutar={Tutar:F2}", new object[5] { kod, kullaniciAdi ?? "?", kullaniciId, LogKisalt(istek.CariKod), istek.Tutar });
        return new Non3dRedException(kod, mesaj);
    }
    private static string SadeceRakam(string? s)
    {
        // Only ASCII 0-9 is kept, so other Unicode digits are dropped. This is what lets Dogrula's
        // length comparison reject them.
        return new string((s ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    }
    private static string? NullIfBlank(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
    private static string LogKisalt(string? deger)
    {
        if (string.IsNullOrEmpty(deger))
        {
            return "<bos>";
        }
        // Control characters are removed and at most 40 are kept. The ellipsis is added based on
        // the original length, so a 41-character input still gets one.
        string text = new string((from c in deger
                                  where !char.IsControl(c)
                                  select c).Take(40).ToArray());
        if (deger.Length <= 40)
        {
            return text;
        }
        return text + "…";
    }
    /// <summary>
    /// Prefixes are tested in order: 4 is VISA, 5 is MASTERCARD, 65 or 9792 is TROY, and 34 or 37
    /// is AMEX. Any other prefix returns null.
    /// </summary>
    private static string? TespitKartTipi(string kartNo)
    {
        if (string.IsNullOrEmpty(kartNo))
        {
            return null;
        }
        if (kartNo[0] == '4')
        {
            return "VISA";
        }
        if (kartNo[0] == '5')
        {
            return "MASTERCARD";
        }
        if (kartNo.StartsWith("65", StringComparison.Ordinal) || kartNo.StartsWith("9792", StringComparison.Ordinal))
        {
            return "TROY";
        }
        if (kartNo.StartsWith("34", StringComparison.Ordinal) || kartNo.StartsWith("37", StringComparison.Ordinal))
        {
            return "AMEX";
        }
        return null;
    }
}
