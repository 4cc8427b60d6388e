/*
 * Runs a members-only card payment site. A login form sets a session cookie protected with ASP.NET
 * Core data protection. The card page posts an amount to a start handler, which records the order
 * and returns a form that auto-posts to the bank's 3D Secure page. The bank's return lands on a
 * callback that verifies the signature before it updates that record. The record store is the
 * shared state: start adds a BASLATILDI entry, the callback moves it to BASARILI or BASARISIZ, and
 * the records page offers a button that moves a successful entry to IPTAL or IADE. Every page and
 * action except the callback first checks the session cookie.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// /odeme/* · Web sitesi kredi kartı tahsilatı (API + tarayıcı).
/// Güvenlik: kart bilgisi SUNUCUYA GİRMEZ — Akbank 3D Secure POST ile bankanın kendi
/// güvenli sayfasında girilir. Sunucu tutarı ve imzayı doğrular, defteri günceller.
/// </summary>
public static class WebOdemeEndpoints
{
    /// <summary>
    /// Session lifetime, used both as the cookie MaxAge and as the server-side age limit on the
    /// timestamp inside the token. A replayed cookie older than this still fails GirisVarMi.
    /// Example: a token issued at 10:00 passes at 11:59 and fails at 12:01.
    /// </summary>
    private static readonly TimeSpan OturumSuresi = TimeSpan.FromHours(2);
    /// <summary>
    /// The callback counts a payment as successful only when responseCode equals this value
    /// (ignoring case) and the hash has also verified.
    /// </summary>
    private const string BasariliKod = "VPS-0000";
    private const string CookieAd = "odeme_oturum";
    /// <summary>
    /// Purpose string that isolates this protector: payloads protected under any other purpose fail
    /// to unprotect here. Changing the string makes every live session cookie invalid.
    /// </summary>
    private const string ProtectorPurpose = "LorrelinWebOdeme.UyeGiris.v1";

    /// <summary>
    /// Every redirect, form action and cookie path in this class carries an /odeme prefix that
    /// these route templates lack, so the templates and that prefix must stay in step with whatever
    /// prefix the caller's builder applies.
    /// </summary>
    public static IEndpointRouteBuilder MapWebOdemeEndpoints(this IEndpointRouteBuilder app)
    {
        // Web sitesinde ödeme almak isteyen üye için panel girişi (korumalı alan)
        app.MapGet("/giris", GirisSayfasi);
        // Target of the login form. On success it sets the session cookie and sends the member on
        // to the card page.
        app.MapPost("/api/giris", GirisYapAsync);
        app.MapGet("/api/cikis", Cikis);
        app.MapGet("/kart", KartSayfasi);
        app.MapGet("/kayitlar", KayitlarSayfasi);

        // Target of the card form. It returns the bank-bound 3D form instead of redirecting.
        app.MapPost("/api/baslat", BaslatAsync);
        // The bank return is mapped for POST and GET because DonusAsync reads either a form body
        // or the query string. It has no session check; the signature check decides whether the
        // ledger changes.
        app.MapPost("/api/donus", DonusAsync);
        app.MapGet("/api/donus", DonusAsync);
        // Target of the per-row buttons on the records page.
        app.MapPost("/api/iptal-iade", IptalIadeAsync);

        return app;
    }

    // ============================================================
    // Panel girişi — üye sadece buradan geçerek ödeme ekranına ulaşır
    // ============================================================

    private static IResult GirisSayfasi(HttpContext ctx, IDataProtectionProvider dp,
        IOptions<WebOdemeOptions> opt, IConfiguration cfg, IOptions<SaticiOptions> satici)
    {
        // A member who already has a valid cookie skips the login form.
        if (GirisVarMi(ctx, dp, opt.Value)) return Results.Redirect("/odeme/kart");
        // Only the presence of the key matters, so both ?hata=1 and ?hata show the error box.
        var hata = ctx.Request.Query.ContainsKey("hata");
        return Html(Layout("Üye Girişi", GirisBody(hata), Kimlik(cfg, satici)));
    }

    private static async Task<IResult> GirisYapAsync(HttpContext ctx, IDataProtectionProvider dp,
        IOptions<WebOdemeOptions> opt, ILogger<Program> logger)
    {
        var o = opt.Value;

        // FAIL-CLOSED: kullanıcı/şifre yapılandırılmadan kimse giremez (varsayılan parola YOK).
        if (!o.GirisYapilandirilmisMi())
        {
            logger.LogWarning("Web ödeme girişi denendi ama WebOdeme:KullaniciAdi/Sifre yapılandırılmamış — giriş REDDEDİLDİ (fail-closed).");
            // Missing configuration gives the same generic error redirect as wrong credentials,
            // and the body is never read.
            return Results.Redirect("/odeme/giris?hata=1");
        }

        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
        // The username is trimmed but the password is not, so leading or trailing spaces in the
        // password are part of what is compared.
        var kullanici = (form["kullanici"].ToString() ?? string.Empty).Trim();
        var sifre = form["sifre"].ToString() ?? string.Empty;

        // Kullanıcı adı: büyük/küçük harfe duyarsız. Şifre: SABİT SÜRE (zamanlama sızıntısını önler).
        bool sifreUyusuyor = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(sifre), System.Text.Encoding.UTF8.GetBytes(o.Sifre));
        // The password comparison is computed before the username check, so both are evaluated on
        // every attempt. Either mismatch leads to the same redirect.
        bool dogru = string.Equals(kullanici, o.KullaniciAdi, StringComparison.OrdinalIgnoreCase) && sifreUyusuyor;

        if (!dogru) return Results.Redirect("/odeme/giris?hata=1");

        var p = Protector(dp);
        // Payload is "ok|" followed by the current UTC ticks. GirisVarMi expects exactly these two
        // pipe-separated parts, with "ok" first.
        var token = p.Protect("ok|" + DateTime.UtcNow.Ticks);
        // Secure follows the effective scheme, so plain-HTTP hosts still get a usable cookie. Path
        // limits the cookie to /odeme URLs. Lax still sends it on top-level navigation into the
        // site.
        ctx.Response.Cookies.Append(CookieAd, token, new CookieOptions
        {
            HttpOnly = true,
            Secure = EfektifHttps(ctx),
            SameSite = SameSiteMode.Lax,
            Path = "/odeme",
            MaxAge = OturumSuresi
        });
        return Results.Redirect("/odeme/kart");
    }

    private static IResult Cikis(HttpContext ctx)
    {
        // The delete must carry the same Path as the Append, otherwise the browser keeps the
        // original cookie and the member stays logged in.
        ctx.Response.Cookies.Delete(CookieAd, new CookieOptions { Path = "/odeme" });
        return Results.Redirect("/odeme/");
    }

    // ============================================================
    // Online Ödeme (Kart) sayfası
    // ============================================================

    private static IResult KartSayfasi(HttpContext ctx, IDataProtectionProvider dp,
        IOptions<WebOdemeOptions> opt, IConfiguration cfg, IOptions<SaticiOptions> satici)
    {
        if (!GirisVarMi(ctx, dp, opt.Value)) return Results.Redirect("/odeme/giris");
        var kimlik = Kimlik(cfg, satici);
        // girisYapildi switches the navigation to the records and logout links.
        return Html(Layout("Online Ödeme", KartBody(opt.Value, kimlik), kimlik, girisYapildi: true));
    }

    private static IResult KayitlarSayfasi(HttpContext ctx, IDataProtectionProvider dp,
        WebOdemeKayitStore store, IOptions<WebOdemeOptions> opt, IConfiguration cfg, IOptions<SaticiOptions> satici)
    {
        if (!GirisVarMi(ctx, dp, opt.Value)) return Results.Redirect("/odeme/giris");
        // bilgi and detay come from the redirects that IptalIadeAsync issues. Banner maps bilgi to
        // fixed text; only detay passes through, HTML-encoded.
        var bilgi = ctx.Request.Query["bilgi"].ToString();
        var detay = ctx.Request.Query["detay"].ToString();
        var kimlik = Kimlik(cfg, satici);
        return Html(Layout("Ödeme Kayıtları", KayitlarBody(store.Hepsi(), bilgi, detay), kimlik, girisYapildi: true));
    }

    // ============================================================
    // İptal / İade — ödeme kaydının üzerindeki tuş. Aynı gün → IPTAL,
    // önceki gün → IADE. Gün, ödemenin tamamlandığı saate göre hesaplanır (İstanbul).
    // ============================================================

    private static async Task<IResult> IptalIadeAsync(HttpContext ctx, IAkbankPosClient akbank,
        IDataProtectionProvider dp, IOptions<WebOdemeOptions> opt, WebOdemeKayitStore store, ILogger<Program> logger)
    {
        // The session is checked before the form is read, so an anonymous post never reaches the
        // store or the bank.
        if (!GirisVarMi(ctx, dp, opt.Value)) return Results.Redirect("/odeme/giris");
        var o = opt.Value;

        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);
        var orderId = (form["orderId"].ToString() ?? string.Empty).Trim();

        // An empty or missing order ID skips the lookup and is reported as not found.
        var kayit = string.IsNullOrEmpty(orderId) ? null : store.Bul(orderId);
        if (kayit == null) return Results.Redirect("/odeme/kayitlar?bilgi=bulunamadi");
        // Only BASARILI records can be reversed. An order already IPTAL or IADE stops here, so a
        // second click never reaches the bank.
        if (kayit.Durum != "BASARILI") return Results.Redirect("/odeme/kayitlar?bilgi=uygunsuz");
        // The configuration check comes after the record checks, so unknown or ineligible orders
        // get their own message even when the gateway is unconfigured.
        if (!o.YapilandirilmisMi()) return Results.Redirect("/odeme/kayitlar?bilgi=yapilandirma");

        var kimlik = new AkbankPosKimlik(o.Gateway3D, o.MerchantSafeId, o.TerminalSafeId, o.SecretKey);

        // The day comes from the completion time, or the start time when the order never
        // completed, and compares calendar dates in Istanbul time. Example: completed at 23:50 and
        // clicked at 00:05 → different days → refund is tried first.
        var tamamIst = ToIstanbul(kayit.TamamUtc ?? kayit.BaslatUtc).Date;
        var bugunIst = ToIstanbul(DateTime.UtcNow).Date;
        var sameDay = tamamIst == bugunIst;

        AkbankPosIslemSonuc sonuc;
        string tur;
        // The day picks the primary operation, and the other one is tried only if the first is not
        // successful. If both fail, sonuc still holds the primary attempt, so the logged code and
        // the shown message come from that first call.
        if (sameDay)
        {
            sonuc = await akbank.IptalAsync(kimlik, o.ApiUrl, orderId, ctx.RequestAborted);
            tur = "IPTAL";
            if (!sonuc.BasariliMi)
            {
                // The refund sends the recorded amount as a full refund, while the cancel sends
                // only the order ID.
                var iad = await akbank.IadeAsync(kimlik, o.ApiUrl, orderId, kayit.Tutar, ctx.RequestAborted);
                if (iad.BasariliMi) { sonuc = iad; tur = "IADE"; }
            }
        }
        else
        {
            sonuc = await akbank.IadeAsync(kimlik, o.ApiUrl, orderId, kayit.Tutar, ctx.RequestAborted);
            tur = "IADE";
            if (!sonuc.BasariliMi)
            {
                var iptal = await akbank.IptalAsync(kimlik, o.ApiUrl, orderId, ctx.RequestAborted);
                if (iptal.BasariliMi) { sonuc = iptal; tur = "IPTAL"; }
            }
        }

        if (sonuc.BasariliMi)
        {
            // Only Durum and ResponseMesaj change; the response code, card mask and auth code
            // written by the callback stay as they were.
            store.Guncelle(orderId, k => { k.Durum = tur; k.ResponseMesaj = sonuc.Mesaj; });
            logger.LogInformation("Web ödeme {Tur} başarılı — orderId={OrderId}", tur, orderId);
            return Results.Redirect("/odeme/kayitlar?bilgi=" + (tur == "IPTAL" ? "iptal-ok" : "iade-ok"));
        }

        logger.LogWarning("Web ödeme iptal/iade başarısız — orderId={OrderId}, kod={Kod}, mesaj={Mesaj}",
            orderId, sonuc.ResponseCode, sonuc.Mesaj);
        // The message falls back to the response code, then to fixed text. It is escaped so it
        // survives as one query value, and Banner HTML-encodes it when the page renders.
        return Results.Redirect("/odeme/kayitlar?bilgi=hata&detay=" + Uri.EscapeDataString(sonuc.Mesaj ?? sonuc.ResponseCode ?? "Bilinmeyen hata"));
    }

    // ============================================================
    // Ödeme Başlat (kart sayfasındaki form). Yanıt: bankaya 3D POST eden form.
    // ============================================================

    private static async Task<IResult> BaslatAsync(HttpContext ctx, IAkbankPosClient akbank,
        IDataProtectionProvider dp, IOptions<WebOdemeOptions> opt, WebOdemeKayitStore store, ILogger<Program> logger)
    {
        // The session check comes before both the configuration check and the form read.
        if (!GirisVarMi(ctx, dp, opt.Value)) return Results.Redirect("/odeme/giris");

        var o = opt.Value;

        // KAPALI KAPI (fail-closed): 3D parametreleri yapılandırılmadan ödeme başlatılamaz.
        if (!o.YapilandirilmisMi())
            return BilgiSayfasi(
                "Ödeme altyapısı aktivasyon aşamasında",
                "Online kredi kartı tahsilatı şu anda etkinleştirme aşamasındadır. Lütfen kısa süre sonra tekrar deneyin veya bizimle iletişime geçin.");

        // The form is read only after the gateway configuration is confirmed, so an unconfigured
        // site shows the info page without parsing the body.
        var form = await ctx.Request.ReadFormAsync(ctx.RequestAborted);

        // Tutar tek değer olarak gelmelidir; yorum ve aralık denetimi TutarMetniCozumleyici'dedir.
        if (form.TryGetValue("tutar", out var tutarDegerleri) && tutarDegerleri.Count > 1)
            return BilgiSayfasi("Geçersiz tutar", "Ödeme tutarı yalnızca bir kez gönderilmelidir.");

        // When the field is absent, tutarDegerleri is empty and its ToString gives an empty
        // string, leaving the verdict to the parser. Both the format and the min/max bounds are
        // enforced there, not here.
        var tutarCozum = TutarMetniCozumleyici.Coz(tutarDegerleri.ToString(), o.MinTutar, o.MaxTutar);
        if (!tutarCozum.BasariliMi)
        {
            logger.LogInformation("Web ödeme tutarı reddedildi — neden={Neden}", tutarCozum.Neden);
            // Only the out-of-range reason gets its own title. Every other reason shares the
            // generic title, and the parser's message becomes the page body.
            var aralikDisi = tutarCozum.Neden == TutarMetniCozumleyici.Hata.AralikDisi;
            return BilgiSayfasi(aralikDisi ? "Tutar aralık dışında" : "Geçersiz tutar", tutarCozum.Mesaj);
        }
        var tutar = tutarCozum.Tutar;

        // Blank name, email and note are stored as null in the record below rather than as empty
        // strings.
        var musteriEmail = (form["email"].ToString() ?? string.Empty).Trim();
        var musteriAd = (form["ad"].ToString() ?? string.Empty).Trim();
        var notlar = (form["aciklama"].ToString() ?? string.Empty).Trim();

        // The client IP comes from the shared resolver and is stored with the record.
        var musteriIp = Security.IstemciIpCozumleyici.Coz(ctx);
        // The return URL is built from the request Host header and the effective scheme, so the
        // bank sends the browser back to the same public host the member used.
        var baseUrl = PublicBaseUrl(ctx);

        // OrderId: "WEB" + UTC zaman damgası + 4 haneli rastgele sayı.
        var orderId = "WEB" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture)
                      + Random.Shared.Next(1000, 9999).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The order ID built above is "WEB", 17 timestamp digits down to milliseconds, and
        // Random.Shared.Next(1000, 9999), which gives 1000 to 9998. That makes it always 24
        // characters. The record is stored before the bank form is returned so the callback can
        // find it by ID; it stays BASLATILDI until a callback arrives.
        store.Ekle(new WebOdemeKayit
        {
            OrderId = orderId,
            Tutar = tutar,
            Ad = musteriAd.Length > 0 ? musteriAd : null,
            Email = musteriEmail.Length > 0 ? musteriEmail : null,
            Aciklama = notlar.Length > 0 ? notlar : null,
            Ip = musteriIp,
            Durum = "BASLATILDI",
            BaslatUtc = DateTime.UtcNow
        });

        // One URL serves as both the success and the failure return; DonusAsync reads the outcome
        // from responseCode.
        var returnUrl = baseUrl + "/odeme/api/donus";
        var kimlik3d = new AkbankPosKimlik(o.Gateway3D, o.MerchantSafeId, o.TerminalSafeId, o.SecretKey);
        // Positional arguments: email or null, a single instalment, "TR", and the payment model
        // taken from options.
        var istek = new AkbankPos3dIstek(kimlik3d, orderId, tutar, returnUrl, returnUrl,
            musteriEmail.Length > 0 ? musteriEmail : null,
            // Tek taksit.
            1,
            "TR",
            o.PaymentModel);

        // The client builds the HTML form that posts to the bank. The card details are entered on
        // the bank's page, not in this response.
        var html = akbank.Build3dHostingForm(istek);

        logger.LogInformation("Web ödeme başlatıldı (Akbank V2) — orderId={OrderId}, tutar={Tutar}",
            orderId, tutar);

        // no-store keeps the browser from caching the page that carries the signed request for
        // this order.
        ctx.Response.Headers.CacheControl = "no-store";
        return Results.Content(html, "text/html; charset=utf-8");
    }

    // ============================================================
    // Banka → sunucu dönüşü. Form POST + GET'in ikisini de kabul eder.
    // ============================================================

    private static async Task<IResult> DonusAsync(HttpContext ctx, IAkbankPosClient akbank,
        IOptions<WebOdemeOptions> opt, WebOdemeKayitStore store, ILogger<Program> logger)
    {
        var o = opt.Value;
        var baseUrl = PublicBaseUrl(ctx);

        // Form gövdesi varsa oradan, yoksa query'den okunur.
        IReadOnlyDictionary<string, string> data;
        // HasFormContentType is true for urlencoded and multipart bodies. Otherwise the query is
        // copied into a dictionary with case-insensitive keys, so "orderid" and "orderId" both
        // match the lookups below.
        if (ctx.Request.HasFormContentType)
        {
            data = await BankaCallbackFormu.OkuAsync(ctx.Request, ctx.RequestAborted);
        }
        else
        {
            data = ctx.Request.Query
                .ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        // Missing fields become empty strings. An empty orderId still reaches the store update and
        // the redirect.
        var orderId  = data.GetValueOrDefault("orderId") ?? string.Empty;
        var amount   = data.GetValueOrDefault("amount")  ?? string.Empty;
        var respKod  = data.GetValueOrDefault("responseCode") ?? string.Empty;

        // A blank secret short-circuits before the hash check, making imzaOk false and sending the
        // request down the no-change branch.
        var imzaOk = !string.IsNullOrWhiteSpace(o.SecretKey) && akbank.Verify3dCallbackHash(data, o.SecretKey);
        var basarili = imzaOk && string.Equals(respKod, BasariliKod, StringComparison.OrdinalIgnoreCase);

        logger.LogInformation(
            "Web ödeme dönüşü (Akbank V2) — orderId={OrderId}, basarili={Basarili}, responseCode={Kod}",
            orderId, basarili, respKod);

        // FAIL-CLOSED: imza doğrulanmazsa defter DEĞİŞTİRİLMEZ
        if (!imzaOk)
        {
            logger.LogWarning("Web ödeme callback hash DOĞRULANAMADI — orderId={OrderId}. Defter DEĞİŞTİRİLMEDİ (fail-closed).", orderId);
            // The redirect carries the bank-reported amount string, not the stored amount.
            var hataUrl = $"{baseUrl}/odeme/sonuc.html?durum=hata" +
                          $"&oid={Uri.EscapeDataString(orderId)}&tutar={Uri.EscapeDataString(amount)}";
            return Results.Redirect(hataUrl);
        }

        // The store is touched only after the signature has passed.
        store.Guncelle(orderId, k =>
        {
            // Reversal states are final: a repeated or late callback for a cancelled or refunded
            // order cannot turn it back into BASARILI or BASARISIZ.
            if (k.Durum == "IPTAL" || k.Durum == "IADE") return;
            k.Durum = basarili ? "BASARILI" : "BASARISIZ";
            k.ResponseCode = respKod;
            k.ResponseMesaj = data.GetValueOrDefault("responseMessage");
            // The masked card field is preferred, with cardNumber as the fallback.
            k.KartMaske = data.GetValueOrDefault("maskedCardNumber") ?? data.GetValueOrDefault("cardNumber");
            k.OnayKodu = data.GetValueOrDefault("authCode");
            k.TamamUtc = DateTime.UtcNow;
            // The stored amount is replaced only when it is zero. The bank amount is parsed with
            // invariant culture, so "1500.50" reads as 1500.50.
            if (k.Tutar == 0 && decimal.TryParse(amount, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var banka))
                k.Tutar = banka;
        });

        // The status page receives only "basarili" or "hata", together with the order ID and
        // amount.
        var durum = basarili ? "basarili" : "hata";
        var ret = $"{baseUrl}/odeme/sonuc.html?durum={durum}" +
                  $"&oid={Uri.EscapeDataString(orderId)}&tutar={Uri.EscapeDataString(amount)}";
        return Results.Redirect(ret);
    }

    // ============================================================
    // Yardımcılar
    // ============================================================

    private static IDataProtector Protector(IDataProtectionProvider dp) =>
        dp.CreateProtector(ProtectorPurpose);

    /// <summary>
    /// Returns false whenever login is not configured, so removing the credentials also ends every
    /// existing session. Otherwise it unprotects the cookie, checks the "ok|ticks" shape and
    /// compares the token's age with OturumSuresi.
    /// </summary>
    private static bool GirisVarMi(HttpContext ctx, IDataProtectionProvider dp, WebOdemeOptions o)
    {
        if (!o.GirisYapilandirilmisMi()) return false; // fail-closed
        if (!ctx.Request.Cookies.TryGetValue(CookieAd, out var token) || string.IsNullOrEmpty(token))
            return false;
        try
        {
            // Unprotect throws when the payload was altered or protected under another key or
            // purpose; the catch below turns that into false.
            var icerik = Protector(dp).Unprotect(token);
            var parca = icerik.Split('|');
            if (parca.Length != 2 || parca[0] != "ok") return false;
            if (!long.TryParse(parca[1], out var ticks)) return false;
            // The age is now minus issue time. Example: a token issued two hours and one minute
            // ago exceeds OturumSuresi and is rejected.
            return DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) <= OturumSuresi;
        }
        catch
        {
            return false; // tahrif / süresi geçmiş token
        }
    }

    private static string PublicBaseUrl(HttpContext ctx)
    {
        // The scheme follows EfektifHttps, so links sent to the bank say https when a TLS proxy
        // forwards plain HTTP.
        var scheme = EfektifHttps(ctx) ? "https" : "http";
        var host = ctx.Request.Host.ToString();
        return $"{scheme}://{host}";
    }

    // Efektif şema X-Forwarded-Proto'ya bakar: TLS reverse proxy arkasında Kestrel düz HTTP görür.
    private static bool EfektifHttps(HttpContext ctx)
    {
        // The first X-Forwarded-Proto value wins when the header is present; otherwise the
        // request's own scheme is used. Example: a proxy sends "https" while Kestrel sees http, so
        // the result is true.
        var scheme = ctx.Request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? ctx.Request.Scheme;
        return string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase);
    }

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");

    // ============================================================
    // Sunum katmanı · "Online Ödeme" web sitesi görsel çerçevesi
    // Kurumsal değerler Marka ayarlarından okunur.      Stil: /odeme/style.css
    // ============================================================

    private static OdemeSiteKimligi Kimlik(IConfiguration cfg, IOptions<SaticiOptions> satici)
        => OdemeSiteKimligi.Coz(MarkaOptions.Oku(cfg), satici.Value);

    /// <summary>
    /// Only the title is HTML-encoded here. The title suffix, logo, contact and footer markup from
    /// OdemeSiteKimligi are inserted as returned.
    /// </summary>
    internal static string Layout(string title, string body, OdemeSiteKimligi kimlik, bool girisYapildi = false)
    {
        // A logged-in page shows the records and logout links; otherwise the call-to-action points
        // to the card page, which redirects to login when needed.
        var navEk = girisYapildi
            ? "<a href=\"/odeme/kayitlar\">Ödeme Kayıtları</a><a class=\"cta\" href=\"/odeme/api/cikis\">Çıkış</a>"
            : "<a class=\"cta\" href=\"/odeme/kart\">Online Ödeme</a>";
        return $@"<!DOCTYPE html><html lang=""tr""><head><meta charset=""utf-8""/><meta name=""viewport"" content=""width=device-width, initial-scale=1""/><title>{System.Net.WebUtility.HtmlEncode(title)}{kimlik.BaslikSoneki()}</title><link rel=""stylesheet"" href=""/odeme/style.css?v=6"" /><script src=""/odeme/site.js""></script></head><body><header class=""site""><div class=""wrap bar"">
  <a class=""logo"" href=""/odeme/"">
    {kimlik.LogoHtml()}
  </a>
  <nav class=""main"">
    <a href=""/odeme/"">Ana Sayfa</a>
    <a href=""/odeme/hakkimizda.html"">Hakkımızda</a>
    <a href=""/odeme/iletisim.html"">İletişim</a>{navEk}</nav></div></header>{body}<footer class=""site""><div class=""wrap"">
  <div class=""bottom"" style=""border-top:0;justify-content:center;"">
    <span>{kimlik.AltBilgi()}</span>
  </div>
</div></footer>
</body></html>";
    }

    private static string GirisBody(bool hata)
    {
        // One fixed message covers every failed login, whatever the cause.
        var hataKutu = hata
            ? "<p style=\"background:#fdecea;color:#c0392b;border:1px solid #f5c6cb;padding:10px 12px;border-radius:8px;font-size:14px;margin:0 0 16px;\">Kullanıcı adı veya şifre hatalı.</p>"
            : string.Empty;
        // The form posts the fields kullanici and sifre, the names GirisYapAsync reads.
        return $@"<section class=""pad""><div class=""wrap"" style=""max-width:440px;"">
  <div class=""card"">
    <h2 class=""section"" style=""text-align:center;margin-bottom:4px;"">Üye Girişi</h2>
    <p class=""lead"" style=""text-align:center;margin:0 auto 20px;"">Ödeme yapabilmek için lütfen üye bilgilerinizle giriş yapın.</p>{hataKutu}    <form method=""POST"" action=""/odeme/api/giris"" autocomplete=""off"">
      <div class=""field""><label for=""kullanici"">Kullanıcı Adı</label>
        <input id=""kullanici"" name=""kullanici"" required autofocus /></div>
      <div class=""field""><label for=""sifre"">Şifre</label>
        <input id=""sifre"" name=""sifre"" type=""password"" required /></div>
      <button type=""submit"" class=""btn btn-block btn-lg"" style=""background:var(--brand);color:#fff;"">Giriş Yap</button>
    </form>
  </div>
</div></section>";
    }

    /// <summary>
    /// Renders the payment form, whose field names tutar, ad, aciklama and email match what
    /// BaslatAsync reads, plus a client-side preview of the amount.
    /// </summary>
    internal static string KartBody(WebOdemeOptions o, OdemeSiteKimligi kimlik)
    {
        // Invariant strings go into the data attributes so the script's parseFloat reads a dot
        // decimal: 1500.5 becomes "1500.5". The Bicimle strings are for display only.
        var minS = o.MinTutar.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var maxS = o.MaxTutar.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var minGosterim = TutarMetniCozumleyici.Bicimle(o.MinTutar);
        var maxGosterim = TutarMetniCozumleyici.Bicimle(o.MaxTutar);
        // This is an interpolated verbatim string, so every literal brace in the script is doubled
        // and every quote is doubled. The script's parser reads "1.500" as 1500, "1.500,50" as
        // 1500.50 and "1.234.567" as 1234567, and rejects "1.5000". Submit is blocked while the
        // preview is invalid, but BaslatAsync parses again on its own.
        return $@"<section class=""pad""><div class=""wrap"">
  <h2 class=""section"">Kredi Kartı ile Ödeme</h2>
  <p class=""lead"">Ödeme tutarını girin ve ""Güvenli Öde"" butonuna tıklayın. Kart bilgileriniz,
     bankanın 3D Secure korumalı güvenli sayfasında girilir; bu sitede kart bilgisi saklanmaz.</p>

  <div class=""pay-grid"">
    <div class=""card"">
      <form id=""odemeForm"" method=""POST"" action=""/odeme/api/baslat"" autocomplete=""off"">
        <div class=""field"">
          <label for=""tutar"">Ödeme Tutarı (TL) *</label>
          <div class=""amount-wrap"">
            <input type=""text"" id=""tutar"" name=""tutar"" inputmode=""decimal"" placeholder=""1.500,50""
                   data-min=""{minS}"" data-max=""{maxS}"" required />
            <span class=""cur"">₺</span>
          </div>
          <div class=""hint"">Kuruş için <strong>virgül</strong> kullanın; binlik ayracı <strong>noktadır</strong>.
             Örnek: <strong>1.500,50</strong> = bin beş yüz lira elli kuruş. Kabul edilen aralık:
             {minGosterim} ₺ – {maxGosterim} ₺.</div>
          <div class=""hint"" id=""tutarOnizleme"" aria-live=""polite"" style=""font-weight:700;""></div>
        </div>
        <div class=""field"">
          <label for=""ad"">Ad Soyad / Firma Ünvanı *</label>
          <input type=""text"" id=""ad"" name=""ad"" maxlength=""120"" placeholder=""Ödemeyi yapan kişi veya firma"" required />
        </div>
        <div class=""field"">
          <label for=""aciklama"">Açıklama / Fatura No (opsiyonel)</label>
          <input type=""text"" id=""aciklama"" name=""aciklama"" maxlength=""120"" placeholder=""Sipariş / fatura numarası"" />
        </div>
        <div class=""field"">
          <label for=""email"">E-posta (opsiyonel)</label>
          <input type=""email"" id=""email"" name=""email"" maxlength=""120"" placeholder=""ornek@firma.com"" />
        </div>
        <label class=""check"">
          <input type=""checkbox"" id=""onay"" required />
          <span><a href=""/odeme/mesafeli-satis.html"" target=""_blank"">Mesafeli Satış Sözleşmesi</a> ve
          <a href=""/odeme/gizlilik.html"" target=""_blank"">Gizlilik / KVKK Aydınlatma Metni</a>'ni okudum, onaylıyorum.</span>
        </label>
        <button type=""submit"" class=""btn btn-block btn-lg"" style=""background:var(--brand);color:#fff;"">🔒 Güvenli Öde</button>
      </form>
      <div class=""schemes"">
        <span class=""scheme visa""><img src=""/odeme/logos/visa.svg"" alt=""Visa"" /></span>
        <span class=""scheme mc""><img src=""/odeme/logos/mastercard.svg"" alt=""Mastercard"" /></span>
        <span class=""scheme""><img src=""/odeme/logos/troy.svg"" alt=""Troy"" /></span>
        <span class=""chip secure"">3D&nbsp;SECURE</span>
      </div>
    </div>

    <aside class=""secure-box"">
      <h4>🔒 Ödemeniz güvende</h4>
      <ul>
        <li>Kart bilgileriniz yalnızca <strong>bankanın güvenli sayfasında</strong> girilir.</li>
        <li>İşlem <strong>3D Secure</strong> ile bankanızdan gelen tek kullanımlık şifreyle doğrulanır.</li>
        <li>Tüm trafik <strong>256-bit SSL</strong> ile şifrelenir.</li>
        <li>Kart numaranız sunucularımızda <strong>saklanmaz</strong>.</li>
      </ul>
      {kimlik.IletisimHtml()}
    </aside>
  </div>
</div></section>
<script>
  /* Tutar yorumu — SUNUCUDAKİ TutarMetniCozumleyici İLE AYNI KURAL.
     Amaç: kullanıcı, bankanın 3D sayfasına gitmeden ÖNCE ""1.500"" yazınca ne ödeyeceğini
     görsün. Bu yalnız önizlemedir; kabul/ret kararını her zaman sunucu yeniden verir. */
  (function () {{
    var girdi = document.getElementById('tutar');
    var onizleme = document.getElementById('tutarOnizleme');
    var form = document.getElementById('odemeForm');
    if (!girdi || !onizleme || !form) return;
    var MIN = parseFloat(girdi.getAttribute('data-min'));
    var MAX = parseFloat(girdi.getAttribute('data-max'));
    var BICIM_HATASI = 'Tutar biçimi anlaşılamadı. Örnek: 1.500,50';

    function hata(m) {{ return {{ ok: false, mesaj: m }}; }}

    function coz(ham) {{
      var s = (ham || '').trim();
      if (!s) return hata('');
      if (!/^[0-9.,]+$/.test(s)) return hata('Yalnızca rakam, nokta ve virgül kullanılabilir.');

      var son = Math.max(s.lastIndexOf('.'), s.lastIndexOf(','));
      var tam = s, kurus = '', binlik = null;
      if (son >= 0) {{
        var sonAyrac = s.charAt(son);
        var diger = sonAyrac === '.' ? ',' : '.';
        var digerVar = s.indexOf(diger) >= 0;
        var tekMi = s.indexOf(sonAyrac) === son;
        var sag = s.length - son - 1;
        var ondalikMi;
        if (digerVar) {{
          if (!tekMi || sag < 1 || sag > 2) return hata(BICIM_HATASI);
          ondalikMi = true;                       /* son ayraç ondalık, diğeri binlik */
        }} else if (!tekMi) {{
          ondalikMi = false;                      /* ""1.234.567"" → tamamı binlik */
        }} else if (sag === 1 || sag === 2) {{
          ondalikMi = true;                       /* ""1500,50"" / ""1500.50"" */
        }} else if (sag === 3) {{
          ondalikMi = false;                      /* ""1.500"" → binlik (kuruş 2 hanedir) */
        }} else {{
          return hata(BICIM_HATASI);              /* ""1."" veya ""1.5000"" */
        }}
        if (ondalikMi) {{
          tam = s.slice(0, son); kurus = s.slice(son + 1); binlik = digerVar ? diger : null;
        }} else {{
          tam = s; kurus = ''; binlik = sonAyrac;
        }}
      }}

      var rakam;
      if (binlik === null) {{
        if (!/^[0-9]+$/.test(tam)) return hata(BICIM_HATASI);
        rakam = tam;
      }} else {{
        var g = tam.split(binlik);
        if (g.length < 2 || !/^[0-9]{{1,3}}$/.test(g[0])) return hata(BICIM_HATASI);
        for (var i = 1; i < g.length; i++) if (!/^[0-9]{{3}}$/.test(g[i])) return hata(BICIM_HATASI);
        rakam = g.join('');
      }}
      if (rakam.length > 12) return hata('Girilen tutar çok büyük.');

      var deger = parseFloat(kurus ? rakam + '.' + kurus : rakam);
      if (!(deger > 0)) return hata('Ödeme tutarı sıfırdan büyük olmalıdır.');
      return {{ ok: true, deger: deger }};
    }}

    function bicimle(n) {{
      try {{ return n.toLocaleString('tr-TR', {{ minimumFractionDigits: 2, maximumFractionDigits: 2 }}); }}
      catch (e) {{ return n.toFixed(2).replace('.', ','); }}
    }}

    function yaz(metin, hataMi) {{
      onizleme.textContent = metin;
      onizleme.style.color = hataMi ? '#c0392b' : 'var(--brand)';
    }}

    /* Geçerliyse tutarı, değilse null döner ve nedeni ekrana yazar. */
    function guncelle() {{
      if (!girdi.value.trim()) {{ yaz('', false); return null; }}
      var r = coz(girdi.value);
      if (!r.ok) {{ yaz(r.mesaj || BICIM_HATASI, true); return null; }}
      if (r.deger < MIN || r.deger > MAX) {{
        yaz('Tutar ' + bicimle(MIN) + ' ₺ ile ' + bicimle(MAX) + ' ₺ arasında olmalıdır.', true);
        return null;
      }}
      yaz('Ödenecek tutar: ' + bicimle(r.deger) + ' ₺', false);
      return r.deger;
    }}

    girdi.addEventListener('input', function (e) {{
      e.target.value = e.target.value.replace(/[^0-9.,]/g, '');
      guncelle();
    }});

    form.addEventListener('submit', function (e) {{
      if (guncelle() === null) {{ e.preventDefault(); girdi.focus(); }}
    }});

    guncelle();
  }})();
</script>";
    }

    /// <summary>
    /// bugunIst is computed once and passed to every button cell, so all rows on one page use the
    /// same "today".
    /// </summary>
    private static string KayitlarBody(IReadOnlyList<WebOdemeKayit> kayitlar, string bilgi = "", string detay = "")
    {
        // Amounts use tr-TR N2, so 1500.5 renders as "1.500,50".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var bugunIst = ToIstanbul(DateTime.UtcNow).Date;

        var sb = new System.Text.StringBuilder();
        sb.Append("<section class=\"pad\"><div class=\"wrap\">");
        sb.Append("<h2 class=\"section\">Ödeme Kayıtları</h2>");
        sb.Append("<p class=\"lead\">Web sitesi üzerinden alınan kart ödemeleri (en yeni üstte).</p>");
        sb.Append(Banner(bilgi, detay));

        if (kayitlar.Count == 0)
        {
            sb.Append("<div class=\"card\"><p class=\"hint\" style=\"margin:0;\">Henüz ödeme kaydı yok.</p></div>");
        }
        else
        {
            sb.Append("<div style=\"overflow-x:auto;\"><table class=\"kayit-tablo\"><thead><tr>");
            sb.Append("<th>Tarih</th><th>Ad / Ünvan</th><th>Tutar</th><th>Durum</th><th>İşlem No</th><th>Açıklama</th><th>İşlem</th>");
            sb.Append("</tr></thead><tbody>");
            foreach (var k in kayitlar)
            {
                // The date column shows completion time when present, otherwise start time, in
                // Istanbul time. This is the same timestamp the cancel/refund rule uses.
                var tarih = ToIstanbul(k.TamamUtc ?? k.BaslatUtc).ToString("dd.MM.yyyy HH:mm");
                sb.Append("<tr>");
                sb.Append("<td>").Append(System.Net.WebUtility.HtmlEncode(tarih)).Append("</td>");
                // Free-text fields are HTML-encoded, and an empty name shows as a dash.
                sb.Append("<td>").Append(System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(k.Ad) ? "-" : k.Ad)).Append("</td>");
                sb.Append("<td>").Append(System.Net.WebUtility.HtmlEncode(k.Tutar.ToString("N2", tr))).Append(" ₺</td>");
                sb.Append("<td>").Append(DurumRozet(k.Durum)).Append("</td>");
                sb.Append("<td><small>").Append(System.Net.WebUtility.HtmlEncode(k.OrderId)).Append("</small></td>");
                sb.Append("<td>").Append(System.Net.WebUtility.HtmlEncode(k.Aciklama ?? string.Empty)).Append("</td>");
                // The action cell depends on both status and date, so it is built by IslemHucresi.
                sb.Append("<td>").Append(IslemHucresi(k, bugunIst)).Append("</td>");
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table></div>");
        }

        sb.Append("<div style=\"margin-top:18px;\"><a class=\"btn btn-lg\" style=\"background:var(--brand);color:#fff;\" href=\"/odeme/kart\">+ Yeni Ödeme</a></div>");
        sb.Append("</div></section>");
        return sb.ToString();
    }

    // Solda Durum sütunu var; buraya yalnız eylem gelir. Aynı gün ödemelerde iptal; önceki gün ödemelerde iade.
    private static string IslemHucresi(WebOdemeKayit k, DateTime bugunIst)
    {
        // Applies the same day rule as IptalIadeAsync, but at render time. The server recomputes
        // the day on click, so a page loaded before midnight can show "İptal Et" while the server
        // tries a refund first.
        if (k.Durum != "BASARILI") return "<span class=\"hint\">—</span>";
        var sameDay = ToIstanbul(k.TamamUtc ?? k.BaslatUtc).Date == bugunIst;
        var etiket = sameDay ? "İptal Et" : "İade Et";
        var onay = sameDay ? "Bu ödeme iptal edilecek (tutar karta geri döner). Onaylıyor musunuz?"
                           : "Bu ödeme iade edilecek (tutar karta geri döner). Onaylıyor musunuz?";
        // The confirm text is one of two fixed strings placed inside single quotes. The order ID
        // is HTML-encoded into the hidden input that IptalIadeAsync reads.
        return "<form method=\"POST\" action=\"/odeme/api/iptal-iade\" style=\"margin:0;\" onsubmit=\"return confirm('" + onay + "');\"><input type=\"hidden\" name=\"orderId\" value=\"" + System.Net.WebUtility.HtmlEncode(k.OrderId) + "\" /><button type=\"submit\" class=\"mini-btn\">" + etiket + "</button></form>";
    }

    private static string Banner(string bilgi, string detay)
    {
        if (string.IsNullOrEmpty(bilgi)) return string.Empty;
        // Any bilgi value not listed maps to an empty message, and the check below then renders
        // nothing.
        var (tip, mesaj) = bilgi switch
        {
            "iptal-ok" => ("ok", "İşlem başarıyla iptal edildi; tutar karta iade edilecektir."),
            "iade-ok" => ("ok", "İade işlemi başarıyla tamamlandı; tutar karta iade edilecektir."),
            "uygunsuz" => ("err", "Yalnızca başarılı ödemeler iptal/iade edilebilir."),
            "bulunamadi" => ("err", "Kayıt bulunamadı."),
            "yapilandirma" => ("err", "Ödeme altyapısı henüz yapılandırılmamış."),
            "hata" => ("err", "İşlem tamamlanamadı: " + (string.IsNullOrEmpty(detay) ? "Bilinmeyen hata" : detay)),
            _ => (string.Empty, string.Empty)
        };
        if (mesaj.Length == 0) return string.Empty;
        var stil = tip == "ok"
            ? "background:#e3f6ec;color:#1e8e5a;border:1px solid #bce6cf;"
            : "background:#fdecea;color:#c0392b;border:1px solid #f5c6cb;";
        // The whole message, including any detay text, is HTML-encoded, so query input shows only
        // as text.
        return "<p style=\"" + stil + "padding:11px 14px;border-radius:10px;font-size:14px;margin:0 0 16px;\">" + System.Net.WebUtility.HtmlEncode(mesaj) + "</p>";
    }

    /// <summary>
    /// Every status not listed, including BASLATILDI, shows as not completed.
    /// </summary>
    private static string DurumRozet(string durum) => durum switch
    {
        "BASARILI" => "<span class=\"durum ok\">Başarılı</span>",
        "BASARISIZ" => "<span class=\"durum err\">Başarısız</span>",
        "IPTAL" => "<span class=\"durum iptal\">İptal Edildi</span>",
        "IADE" => "<span class=\"durum iade\">İade Edildi</span>",
        _ => "<span class=\"durum bek\">Tamamlanmadı</span>"
    };

    private static DateTime ToIstanbul(DateTime dt)
    {
        // The input is treated as UTC whatever its Kind, since the stamps passed in come from
        // UtcNow.
        var utc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        // The zone is looked up on every call. Only TimeZoneNotFoundException falls back to a
        // fixed UTC+3; other exceptions propagate.
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
        }
        catch (TimeZoneNotFoundException) { return utc.AddHours(3); }
    }

    /// <summary>
    /// A standalone page with inline CSS (its braces doubled in the interpolated string) instead of
    /// Layout. Both title and message are HTML-encoded, and Results.Content answers with status 200
    /// even for error notices.
    /// </summary>
    private static IResult BilgiSayfasi(string baslik, string mesaj)
    {
        var html = $@"<!DOCTYPE html><html lang=""tr""><head><meta charset=""utf-8""/><meta name=""viewport"" content=""width=device-width, initial-scale=1""/><title>{System.Net.WebUtility.HtmlEncode(baslik)}</title><style>body{{font-family:system-ui,Segoe UI,Roboto,sans-serif;background:#f6f9f8;color:#1a2b2a;display:flex;min-height:100vh;align-items:center;justify-content:center;margin:0;padding:24px;}}.kart{{background:#fff;max-width:480px;padding:32px;border-radius:16px;box-shadow:0 8px 30px rgba(0,0,0,.08);text-align:center;}}h1{{font-size:20px;margin:0 0 12px;color:#0a6b5b;}}p{{color:#5c6b6a;line-height:1.6;}}a{{display:inline-block;margin-top:20px;color:#0a6b5b;font-weight:600;text-decoration:none;}}</style></head><body><div class=""kart""><h1>{System.Net.WebUtility.HtmlEncode(baslik)}</h1><p>{System.Net.WebUtility.HtmlEncode(mesaj)}</p><a href=""/odeme/kart"">← Ödeme sayfasına dön</a></div></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }
}
