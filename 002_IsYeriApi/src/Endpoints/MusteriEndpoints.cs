/*
 * Registers the customer self-service HTTP endpoints under /musteri, covering company and address
 * details, account lists, incoming draft invoices and their PDFs, pending orders and line
 * cancellation, offers, products and prices, stock movements, receipt PDFs and the company logo.
 * Each handler starts with the same three-step guard: RequireScope must return null, an identity
 * must be present, and that identity's scope must be CustomerSelf. After the guard, the identity's
 * KullaniciId is what every repository or service call is scoped by. Exceptions inside a handler
 * are logged with that id and turned into a JSON 500 body built by ErrorResponse.From from a
 * message, the exception and the environment. Order creation shares state across requests through
 * SiparisTekrarKorumasi, an in-process dictionary that answers a repeated client request id with
 * the first order's response instead of writing a second order.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.SiparisAksiyon;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using BrarodexAuthScope = IsYeriApi.Security.AuthScope;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Static holder of the customer routes; the only public member is the MapMusteriEndpoints
/// extension, and every other member is a private route group or a helper those groups use.
/// </summary>
public static class MusteriEndpoints
{
    /// <summary>
    /// Default and ceiling for the stock movement limit. A missing query value becomes this
    /// default, and any given value is clamped into 1..StokHareketAzamiLimit before the query runs.
    /// </summary>
    private const int StokHareketVarsayilanLimit = 200;
    private const int StokHareketAzamiLimit = 1000;
    /// <summary>
    /// Upper bounds checked before any database work. An order with more than 200 lines is rejected
    /// with 400, and so is a cancellation request with more than 50 lines.
    /// </summary>
    private const int SiparisAzamiSatirSayisi = 200;
    private const int SiparisIptalAzamiSatirSayisi = 50;
    /// <summary>
    /// Message sent in the 503 body while the cancellation feature flag in PortalDavetOptions is
    /// off.
    /// </summary>
    private const string SiparisIptalKapaliMesaj =
        "Sipariş iptali henüz kullanıma açılmadı. Kalemi iptal etmek için satış temsilcinizle görüşün.";

    /// <summary>
    /// Longest client request id accepted after trimming. A longer id gets 400 before any
    /// reservation is made, so keys in the duplicate-guard dictionary stay bounded in length.
    /// </summary>
    private const int IstekKimligiAzamiUzunluk = 64;

    private static void MapCarilerim(IEndpointRouteBuilder app)
    {
        app.MapGet("/musteri/carilerim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // RequireScope returns a ready result when the caller lacks the scope, and null means
            // continue. The identity checks after it repeat the scope test on the identity itself.
            // A request that reaches the try block therefore has a non-null CustomerSelf identity,
            // whose KullaniciId the catch block can log without a null check.
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var kimlik = httpContext.GetAuthIdentity();
            if (kimlik == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (kimlik.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                // RequestAborted is passed so the query can stop when the client disconnects. In
                // this handler such a cancellation is not filtered, so it reaches the general
                // catch and produces a logged 500.
                var carilerim = await repository.GetCarilerimAsync(kimlik.KullaniciId, httpContext.RequestAborted);
                return Results.Json(carilerim);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Müşteri cari listesi alınamadı — kullaniciId: {KullaniciId}",
                    kimlik.KullaniciId);
                return Results.Json(ErrorResponse.From("Cari listeniz alınamadı.", ex, env), statusCode: 500);
            }
        });
    }

    /// <summary>
    /// Registers every route group on the given builder and returns the same builder so the call
    /// can be chained. Each group maps distinct paths, so the call order only changes the order of
    /// registration.
    /// </summary>
    public static IEndpointRouteBuilder MapMusteriEndpoints(this IEndpointRouteBuilder app)
    {
        MapCarilerim(app);
        MapGelenBelge(app);
        MapGrVeSiparis(app);
        MapFirma(app);
        MapUrun(app);
        MapSiparis(app);
        MapTeklif(app);
        MapMakbuz(app);
        MapLogo(app);
        return app;
    }

    // Gelen fatura / taslak fatura PDF'i — dosya adına konmadan önce temizlenir.
    private static string? DosyaAdiParcasi(string? belgeNo)
    {
        // Null or whitespace gives null, so the caller falls back to the document UUID for the
        // file name.
        if (string.IsNullOrWhiteSpace(belgeNo)) return null;
        // Keeps only letters, digits, hyphen and underscore. For example "AB/12 34" becomes
        // "AB1234", so slashes, spaces and quotes never reach the download file name.
        string temiz = new(belgeNo.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        // A number made only of removed characters, such as "///", also yields null rather than an
        // empty name part.
        return temiz.Length > 0 ? temiz : null;
    }
    
    /// <summary>
    /// Rolling lower date bound used by the offer list and stock movements: the server's local date
    /// minus three months. When the target month is shorter, AddMonths clamps the day to that
    /// month's last day.
    /// </summary>
    private static DateTime SonUcAyTabani()
    {
        return DateTime.Today.AddMonths(-3);
    }

    /// <summary>
    /// Read and update handlers for the caller's own company and address details; the PUT handler
    /// reuses the GET query to build its response.
    /// </summary>
    private static void MapFirma(IEndpointRouteBuilder app)
    {
        app.MapGet("/musteri/firma-bilgilerim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var dto = await repository.GetFirmaBilgilerimAsync(
                    identity.KullaniciId,
                    httpContext.RequestAborted);
                // A null DTO means no company record was found for this user, which returns 404
                // rather than 500.
                return dto is null
                    ? Results.NotFound(ErrorResponse.Of("Firma bilgileriniz bulunamadı."))
                    : Results.Json(dto);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri firma bilgisi alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Firma bilgileriniz alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // Body is bound from JSON as MusteriFirmaBilgisiGuncelleDto. The repository decides
        // validity, and this handler only maps its outcome to an HTTP status.
        app.MapPut("/musteri/firma-bilgilerim", async (
            MusteriFirmaBilgisiGuncelleDto istek,
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var sonuc = await repository.GuncelleFirmaBilgilerimAsync(
                    identity.KullaniciId,
                    istek,
                    httpContext.RequestAborted);

                // Outcome mapping: Gecersiz gives 400 with the repository's message or a default,
                // AdresSatiriYok gives 409, and GrHesabi gives 403 with a body carrying grHesabi
                // and kod so a client can tell it apart from a scope denial. Any other Durum value
                // falls to default and is treated as success.
                switch (sonuc.Durum)
                {
                    case MusteriFirmaGuncelleDurum.Gecersiz:
                        return Results.BadRequest(
                            ErrorResponse.Of(sonuc.Mesaj ?? "Girdiğiniz bilgiler geçersiz."));
                    case MusteriFirmaGuncelleDurum.AdresSatiriYok:
                        return Results.Json(
                            ErrorResponse.Of(
                                "Kayıtlarınızda güncellenebilir bir fatura adresi bulunamadı. Lütfen satış temsilcinizle görüşün."),
                            statusCode: StatusCodes.Status409Conflict);
                    case MusteriFirmaGuncelleDurum.GrHesabi:
                        return Results.Json(
                            new { grHesabi = true, kod = "gr_hesabi_duzenleyemez",
                                  mesaj = "Fatura bilgileriniz bu ekrandan düzenlenemiyor. Değişiklik için satış temsilcinizle görüşün." },
                            statusCode: StatusCodes.Status403Forbidden);
                    default:
                        // EtkilenenCari is logged as the number of accounts the update touched.
                        logger.LogInformation(
                            "Müşteri adres bilgisi güncellendi — kullaniciId: {KullaniciId}, cari sayısı: {Adet}",
                            identity.KullaniciId,
                            sonuc.EtkilenenCari);
                        // After a successful update the record is read again, so the response
                        // shows the stored values rather than an echo of the request.
                        var guncel = await repository.GetFirmaBilgilerimAsync(
                            identity.KullaniciId,
                            httpContext.RequestAborted);
                        return Results.Json(guncel);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri firma bilgisi güncellenemedi — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Bilgileriniz güncellenemedi.", ex, env),
                    statusCode: 500);
            }
        });
    }

    private static void MapGelenBelge(IEndpointRouteBuilder app)
    {
        // Collects the draft invoices from every account linked to the caller into one flat list,
        // tagging each row with the account code it came from.
        app.MapGet("/musteri/gelen-taslak-faturalarim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            IGelenBelgeService gelenBelgeService,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // ct is captured once so the cancellation filter below tests the same token. Only a
            // cancellation caused by the client leaving returns an empty result. Any other
            // OperationCanceledException, such as one raised by a timeout inside a service,
            // reaches the general catch and becomes a 500.
            var ct = httpContext.RequestAborted;
            try
            {
                var carilerim = await repository.GetCarilerimAsync(identity.KullaniciId, ct);
                var sonuc = new List<MusteriTaslakFaturaDto>();
                // Accounts are queried one after another, so latency grows with the number of
                // accounts. A list with Basarili false is skipped, so a failing account produces a
                // partial list rather than an error.
                foreach (var cari in carilerim)
                {
                    var liste = await gelenBelgeService.CariTaslakFaturalarAsync(cari.Kod, ct);
                    if (!liste.Basarili) continue;
                    // The ! relies on a successful result always carrying Yanit. Only the listed
                    // fields are copied into the customer DTO.
                    foreach (var belge in liste.Yanit!.Belgeler)
                        sonuc.Add(new MusteriTaslakFaturaDto
                        {
                            Uuid = belge.Uuid,
                            CariKod = cari.Kod,
                            BelgeNo = belge.BelgeNo,
                            BelgeTarihi = belge.BelgeTarihi,
                            FaturaTuru = belge.FaturaTuru,
                            Tutar = belge.Tutar,
                            DovizKodu = belge.DovizKodu
                        });
                }
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Müşteri sayfadan çıktı; yarım kalan isteğe uydmak gereksiz.
                return Results.Empty;
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri taslak faturaları alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Bekleyen faturalarınız alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // Streams one draft invoice PDF, but only after the UUID has been found among the caller's
        // own drafts.
        app.MapGet("/musteri/gelen-taslak-faturalarim/{uuid}/pdf", async (
            string uuid,
            HttpContext httpContext,
            IMusteriRepository repository,
            IGelenBelgeService gelenBelgeService,
            IMikroApiClient mikro,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // Only GUID-shaped route values continue. Anything else returns 400 before any
            // repository or remote call is made.
            if (!Guid.TryParse(uuid, out _))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz belge kimliği."));

            var ct = httpContext.RequestAborted;
            try
            {
                // UUID'yi bu müşterinin carilerine ait taslaklarda ara; bulunmazsa reddet.
                // Böylece bir müşteri başkasının belgesini çekemez.
                var carilerim = await repository.GetCarilerimAsync(identity.KullaniciId, ct);
                // sahiciUuid holds the Uuid taken from the matched list entry, so the remote PDF
                // call always receives a value from this customer's own list rather than the raw
                // route value.
                string? sahiciUuid = null;
                string? belgeNo = null;
                foreach (var cari in carilerim)
                {
                    var liste = await gelenBelgeService.CariTaslakFaturalarAsync(cari.Kod, ct);
                    if (!liste.Basarili) continue;
                    // Matching ignores case, so an upper-case route value finds a lower-case
                    // stored UUID. The first match across accounts wins and ends the loop.
                    var eslesen = liste.Yanit!.Belgeler.FirstOrDefault(b =>
                        b.Uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase));
                    if (eslesen != null)
                    {
                        sahiciUuid = eslesen.Uuid;
                        belgeNo = eslesen.BelgeNo;
                        break;
                    }
                }

                // A UUID not present in any of the caller's lists gets the same 404 as a missing
                // document, so another customer's document produces no different answer.
                if (sahiciUuid == null) return Results.NotFound(ErrorResponse.Of("Belge bulunamadı."));

                var pdf = await mikro.GelenFaturaPdfAsync(sahiciUuid, ct);
                // Remote status mapping: Tamam returns the PDF named bekleyen_fatura_ plus the
                // cleaned number, or the UUID when cleaning leaves nothing. Yapilandirilmamis
                // returns 503 and Bulunamadi returns 404. Any other status returns 502 with the
                // remote message or a default.
                return pdf.Durum switch
                {
                    MikroBelgeDurum.Tamam =>
                        Results.File(pdf.Pdf!, "application/pdf",
                            $"bekleyen_fatura_{DosyaAdiParcasi(belgeNo) ?? sahiciUuid}.pdf"),
                    MikroBelgeDurum.Yapilandirilmamis =>
                        Results.Json(ErrorResponse.Of("Belge servisi şu an kapalı."), statusCode: 503),
                    MikroBelgeDurum.Bulunamadi =>
                        Results.NotFound(ErrorResponse.Of("Belge bulunamadı.")),
                    _ => Results.Json(ErrorResponse.Of(pdf.HataMesaji ?? "Belge alınamadı."), statusCode: 502)
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Same client-abort case as the list handler: the response is left empty and
                // nothing is logged.
                return Results.Empty;
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri bekleyen fatura PDF'i alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(ErrorResponse.From("Belge alınamadı.", ex, env), statusCode: 500);
            }
        });
    }

    private static void MapGrVeSiparis(IEndpointRouteBuilder app)
    {
        // Lists the GR accounts linked to the caller; the result is returned as the repository
        // produces it.
        app.MapGet("/musteri/gr-hesaplarim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var liste = await repository.GetGrHesaplarimAsync(
                    identity.KullaniciId,
                    httpContext.RequestAborted);
                return Results.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri GR hesap listesi alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("GR hesaplarınız alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // Lists the caller's pending orders.
        app.MapGet("/musteri/bekleyen-siparislerim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                // Uses the fixed BekleyenSiparisTabani as the lower date bound, unlike the rolling
                // three-month base used by offers and stock movements.
                var siparisler = await repository.GetBekleyenSiparislerimAsync(
                    identity.KullaniciId,
                    BekleyenSiparisTabani,
                    httpContext.RequestAborted);
                return Results.Json(siparisler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri bekleyen sipariş listesi alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Bekleyen sipariş listeniz alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // Cancels selected pending order lines. The body is nullable, so a missing body reaches
        // the validation below instead of failing during binding.
        app.MapPost("/musteri/bekleyen-siparislerim/iptal", async (
            MusteriSiparisIptalIstekDto? istek,
            HttpContext httpContext,
            IMusteriSiparisIptalService iptalService,
            IOptions<PortalDavetOptions> portalOptions,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // The feature flag is checked before the body is looked at. While the flag is off,
            // every request, even one with an empty body, gets 503 with ozellik_kapali and kod
            // fields.
            if (!portalOptions.Value.SiparisIptalAcik)
            {
                return Results.Json(
                    new { ozellik_kapali = true, kod = "ozellik_kapali", mesaj = SiparisIptalKapaliMesaj },
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // Validation order: a missing or empty line list gives 400, and more than
            // SiparisIptalAzamiSatirSayisi lines gives a second 400.
            if (istek?.Satirlar == null || istek.Satirlar.Count == 0)
                return Results.BadRequest(ErrorResponse.Of("İptal edilecek kalem seçilmedi."));
            if (istek.Satirlar.Count > SiparisIptalAzamiSatirSayisi)
                return Results.BadRequest(ErrorResponse.Of(
                    $"Tek seferde en fazla {SiparisIptalAzamiSatirSayisi} kalem iptal edebilirsiniz."));

            // Sira must be positive, and SatirNo must be non-null and zero or more. The pattern
            // "is not >= 0" also matches null, so SatirNo null or -1 is rejected while 0 is
            // accepted.
            if (istek.Satirlar.Any(s => s.Sira <= 0 || s.SatirNo is not >= 0))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz kalem referansı."));

            // Request lines become SiparisSatirReferans values. Seri is trimmed, with null kept as
            // null, and an all-zero Uid is turned into null so it counts as absent.
            var satirlar = istek.Satirlar.Select(s => new SiparisSatirReferans
            {
                Seri = s.Seri?.Trim(),
                Sira = s.Sira,
                SatirNo = s.SatirNo,
                Uid = s.Uid is { } uid && uid != Guid.Empty ? uid : null
            }).ToList();

            try
            {
                // The service receives both the user id and user name and does the actual
                // cancellation. Its result is returned as JSON unchanged, and this route has no
                // duplicate-request guard.
                var sonuc = await iptalService.IptalEtAsync(
                    satirlar,
                    identity.KullaniciId,
                    identity.KullaniciAdi,
                    httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Portal sipariş iptali başarısız — kullaniciId: {KullaniciId}, satırSayisi: {Adet}",
                    identity.KullaniciId, satirlar.Count);
                return Results.Json(
                    ErrorResponse.From("Kalem iptal edilemedi.", ex, env),
                    statusCode: 500);
            }
        });
    }

    private static void MapLogo(IEndpointRouteBuilder app)
    {
        // Returns the caller's logo file as SVG. The handler is synchronous because it uses only
        // blocking file calls.
        app.MapGet("/musteri/logom", (
            HttpContext httpContext,
            IWebHostEnvironment env,
            ILogger<Program> logger) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                // The path is derived from the web root, the content root and the caller's own
                // KullaniciId, with no part taken from request input.
                var webKoku = MusteriLogoDosyasi.WebKoku(env.WebRootPath, env.ContentRootPath);
                var yol = MusteriLogoDosyasi.Yol(webKoku, identity.KullaniciId);
                // A missing file is a normal 404, not an error.
                if (!File.Exists(yol))
                    return Results.NotFound(ErrorResponse.Of("Firmanıza tanımlı logo yok."));

                // The whole file is read into memory before the response is written.
                var bytes = File.ReadAllBytes(yol);
                // nosniff stops the browser from guessing another content type. "default-src
                // 'none'" blocks scripts and external loads when the SVG is opened directly.
                httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
                httpContext.Response.Headers["Content-Security-Policy"] = "default-src 'none'";
                return Results.File(bytes, "image/svg+xml");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Müşteri logosu okunamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Logo okunamadı.", ex, env),
                    statusCode: 500);
            }
        });
    }

    private static void MapMakbuz(IEndpointRouteBuilder app)
    {
        // seri is a non-nullable string query parameter, so minimal API binding answers a request
        // without it with 400 before the handler runs. evrakTip and sira are optional.
        app.MapGet("/musteri/makbuz-pdf", async (
            int? evrakTip,
            string seri,
            int? sira,
            HttpContext httpContext,
            IMusteriRepository repository,
            ICariService cariService,
            IAuthScopeService scope,
            MakbuzPdfService pdfService,
            IOptions<TahsilatMakbuzOptions> makbuzAyar,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // A missing type or number becomes 0 and is judged by Reddedilsin, which returns
            // either a ready rejection or null to continue. This check happens before any database
            // call.
            int tip = evrakTip ?? 0;
            int no = sira ?? 0;
            var red = PortalMakbuzKurallari.Reddedilsin(tip, seri, no, makbuzAyar.Value);
            if (red != null)
                return red;

            try
            {
                // The account codes in the caller's scope; only these are searched for the
                // receipt.
                var kapsamKodlari = await repository.GetKapsamCariKodlariAsync(
                    identity.KullaniciId,
                    httpContext.RequestAborted);

                // Müşterinin bağlı olduğu her cari hesap için ayrı ayrı denenir.
                string? srmrk = null;
                // Accounts are tried in order, and the first one with any movement rows for this
                // type, series and number produces the PDF. srmrk is looked up for each account
                // and passed into that account's movement query.
                foreach (var cariKod in kapsamKodlari)
                {
                    srmrk = await scope.GetMusteriSrmrkAsync(
                        identity.KullaniciId,
                        cariKod,
                        httpContext.RequestAborted);
                    var satirlar = await cariService.GetHareketDetayAsync(cariKod, tip, no, seri, srmrk);
                    if (satirlar.Count == 0)
                        continue;

                    // When the rows include a hidden series, the response is the same not-found
                    // result as for an absent receipt.
                    if (PortalMakbuzKurallari.SatirlardaGizliSeriVar(satirlar, makbuzAyar.Value))
                        return PortalMakbuzKurallari.Bulunamadi();

                    // A missing account record also gives not-found, so the PDF is built only with
                    // an account object present.
                    var cari = await cariService.GetCariByKodAsync(cariKod);
                    if (cari == null)
                        return PortalMakbuzKurallari.Bulunamadi();

                    var pdf = pdfService.Generate(cari, tip, seri, no, satirlar);
                    // File name: the type name from EvrakDosyaAdi, a space, the trimmed series, a
                    // hyphen and the number. For example, seri " A " with sira 15 ends in
                    // "A-15.pdf".
                    var dosyaAdi = MakbuzPdfService.EvrakDosyaAdi(tip);
                    return Results.File(pdf, "application/pdf", $"{dosyaAdi} {seri.Trim()}-{no}.pdf");
                }

                // Reached when no account in scope had rows for the requested document, including
                // when the scope list is empty.
                return PortalMakbuzKurallari.Bulunamadi();
            }
            catch (Exception ex)
            {
                // The raw evrakTip and sira are logged, so a missing value appears as null rather
                // than the 0 that was used.
                logger.LogError(ex,
                    "Müşteri makbuz PDF'i oluşturulamadı — kullaniciId: {KullaniciId}, {EvrakTip}/{Seri}-{Sira}",
                    identity.KullaniciId, evrakTip, seri, sira);
                return Results.Json(
                    ErrorResponse.From("Makbuz PDF'i oluşturulamadı.", ex, env),
                    statusCode: 500);
            }
        });
    }

    /// <summary>
    /// Creates an order from the customer's cart, guarded by an optional request id against
    /// duplicate submissions.
    /// </summary>
    private static void MapSiparis(IEndpointRouteBuilder app)
    {
        app.MapPost("/musteri/siparislerim", async (
            MusteriSiparisOlusturIstekDto istek, string? merkez,
            HttpContext httpContext,
            IMusteriRepository repository,
            ITeklifRepository teklifRepository,
            IAuthScopeService scope,
            IPortalSiparisBildirimi siparisBildirimi,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // The body is fully validated before any reservation is taken, so an invalid request
            // never holds a request id.
            if (istek?.Satirlar == null || istek.Satirlar.Count == 0)
                return Results.BadRequest(ErrorResponse.Of("Siparişinize en az bir ürün ekleyin."));
            if (istek.Satirlar.Count > SiparisAzamiSatirSayisi)
                return Results.BadRequest(
                    ErrorResponse.Of($"Tek siparişte en fazla {SiparisAzamiSatirSayisi} satır gönderebilirsiniz."));

            // Lines are copied into tuples with the code trimmed. The first bad line rejects the
            // whole order: for example, code " X1 " with quantity 2 becomes ("X1", 2), while
            // quantity 0 returns a 400 naming X1. Repeated codes are passed on as separate lines.
            var satirlar = new List<(string StokKod, decimal Miktar)>(istek.Satirlar.Count);
            foreach (var satir in istek.Satirlar)
            {
                // The ?. operators also catch a null element in the list, which is reported the
                // same way as a blank code.
                var stokKod = satir?.StokKod?.Trim();
                if (string.IsNullOrEmpty(stokKod))
                    return Results.BadRequest(ErrorResponse.Of("Ürün kodu boş olan satır var."));
                if (satir!.Miktar <= 0)
                    return Results.BadRequest(
                        ErrorResponse.Of($"{stokKod} için miktar 0'dan büyük olmalı."));

                satirlar.Add((stokKod, satir.Miktar));
            }

            // The request id is optional and trimmed. An id longer than 64 characters gives 400,
            // and an empty or whitespace-only id is treated as absent, so no reservation is made
            // for it.
            var kimlik = istek.IstekKimligi?.Trim();
            if (kimlik != null && kimlik.Length > IstekKimligiAzamiUzunluk)
                return Results.BadRequest(ErrorResponse.Of("İstek kimliği geçersiz."));

            SiparisTekrarKorumasi.Kayit? yer = null;
            if (!string.IsNullOrEmpty(kimlik))
            {
                // When another request with the same user and id holds an unexpired entry, its
                // stored response is returned if the order finished, or 409 if it is still in
                // progress. Otherwise this request owns the entry through yer.
                var (acilDiMi, kayit) = SiparisTekrarKorumasi.YerAyirt(identity.KullaniciId, kimlik);
                if (!acilDiMi)
                {
                    var onceki = kayit.Yanit;
                    if (onceki != null)
                        return Results.Json(onceki);
                    return Results.Json(
                        ErrorResponse.Of("Siparişiniz işleniyor, lütfen birkaç saniye sonra kontrol edin."),
                        statusCode: StatusCodes.Status409Conflict);
                }
                yer = kayit;
            }

            try
            {
                // From this point on, every path that ends without success calls Birak so the
                // client can retry with the same id. Birak does nothing when no reservation was
                // made.
                var cariKod = await repository.GetSiparisCarisiAsync(
                    identity.KullaniciId,
                    httpContext.RequestAborted);
                // A blank account code gives 409, and the reservation is released first.
                if (string.IsNullOrWhiteSpace(cariKod))
                {
                    SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                    return Results.Json(
                        ErrorResponse.Of("Sipariş yazılacak cari hesabınız belirlenemedi, lütfen bizimle iletişime geçin."),
                        statusCode: StatusCodes.Status409Conflict);
                }

                // MerkezCozAsync checks the optional merkez query value against the account.
                // SecimGecersiz gives 400, and SecimGerekli gives the MerkezGerekli result asking
                // the client to choose. In every other case Srmrk, possibly null, is written on
                // the order.
                var merkezi = await scope.MerkezCozAsync(
                    identity.KullaniciId, cariKod, merkez, httpContext.RequestAborted);

                if (merkezi.SecimGecersiz)
                {
                    SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                    logger.LogWarning(
                        "Müşteri siparişi reddedildi — seçilen merkez hesabın izinli çiftlerinde yok (kullaniciId: {KullaniciId}, cari: {Cari})",
                        identity.KullaniciId, cariKod);
                    return Results.Json(
                        ErrorResponse.Of("Seçtiğiniz müşteri kullanılamıyor. Lütfen yeniden seçin."),
                        statusCode: 400);
                }

                if (merkezi.SecimGerekli)
                {
                    SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                    logger.LogWarning(
                        "Müşteri siparişi merkez seçimi bekliyor — istemci merkez göndermedi (kullaniciId: {KullaniciId}, cari: {Cari})",
                        identity.KullaniciId, cariKod);
                    return ApiResults.MerkezGerekli(
                        "Bu hesaba birden fazla müşteri bağlı. Lütfen siparişin hangi müşteriye yazılacağını seçin.");
                }

                var siparisSrmrk = merkezi.Srmrk;

                // The order is written through the offer repository using the trimmed lines, the
                // account code and the resolved Srmrk.
                var sonuc = await teklifRepository.MusteriSiparisiOlusturAsync(
                    cariKod,
                    istek.Aciklama,
                    satirlar,
                    siparisSrmrk,
                    httpContext.RequestAborted);

                var yanit = new MusteriSiparisOlusturYanitDto(sonuc.Seri, sonuc.Sira,
                    sonuc.SatirSayisi, sonuc.GenelToplam);
                // The response is stored on the reservation before logging and notification, so a
                // duplicate arriving from now on gets this same response instead of 409.
                SiparisTekrarKorumasi.Tamamla(yer, yanit);

                logger.LogInformation(
                    "Müşteri siparişi oluşturuldu — kullaniciId: {KullaniciId}, cari: {Cari}, merkez: {Merkez}, evrak: {Seri}-{Sira}, satır: {Satir}, toplam: {Toplam}",
                    identity.KullaniciId, cariKod, siparisSrmrk ?? "<yok>", yanit.Seri, yanit.Sira,
                    yanit.SatirSayisi, yanit.GenelToplam);

                // The notification is awaited inside the try, so an exception it throws is handled
                // by the general catch below.
                await siparisBildirimi.BildirAsync(
                    yanit.Seri, yanit.Sira, yanit.GenelToplam, httpContext.RequestAborted);

                return Results.Json(yanit);
            }
            catch (TeklifAyarEksikException)
            {
                // A TeklifAyarEksikException gives 400 with a generic message, and the reservation
                // is released.
                SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                return Results.Json(
                    ErrorResponse.Of("Sipariş şu anda alınamıyor, lütfen bizimle iletişime geçin."),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (GecersizTeklifException gecersiz)
            {
                // The GecersizTeklifException message is shown to the customer as a 400.
                SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                return Results.Json(
                    ErrorResponse.Of(gecersiz.Message),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                // Any other failure releases the reservation, logs the line count and returns 500.
                SiparisTekrarKorumasi.Birak(identity.KullaniciId, kimlik, yer);
                logger.LogError(ex,
                    "Müşteri siparişi oluşturulamadı — kullaniciId: {KullaniciId}, satır: {Satir}",
                    identity.KullaniciId, satirlar.Count);
                return Results.Json(
                    ErrorResponse.From("Siparişiniz oluşturulamadı.", ex, env),
                    statusCode: 500);
            }
        });
    }

    private static void MapTeklif(IEndpointRouteBuilder app)
    {
        // Lists the caller's offers from the rolling three-month window.
        app.MapGet("/musteri/tekliflerim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var teklifler = await repository.GetTekliflerimAsync(
                    identity.KullaniciId,
                    SonUcAyTabani(),
                    httpContext.RequestAborted);
                return Results.Json(teklifler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri teklif listesi alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Teklif listeniz alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // The :int constraint means a non-integer sira segment never matches this route.
        app.MapGet("/musteri/tekliflerim/{seri}/{sira:int}/kalemler", async (
            string seri,
            int sira,
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var detay = await repository.GetTeklifKalemlerimAsync(
                    identity.KullaniciId,
                    seri,
                    sira,
                    httpContext.RequestAborted);
                // A null detail means the offer was not found for this user. It is answered by
                // KapsamDisiCari, which receives the identity and the message.
                return detay is null
                    ? ApiResults.KapsamDisiCari(identity, "Teklif bulunamadı.")
                    : Results.Json(detay);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri teklif kalemleri alınamadı — kullaniciId: {KullaniciId}, {Seri}-{Sira}",
                    identity.KullaniciId, seri, sira);
                return Results.Json(
                    ErrorResponse.From("Teklif detayı alınamadı.", ex, env),
                    statusCode: 500);
            }
        });
    }

    private static void MapUrun(IEndpointRouteBuilder app)
    {
        app.MapGet("/musteri/stok-hareketlerim", async (
            string stokKod,
            int? limit,
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // Clamp examples: a missing limit becomes 200, 0 or a negative becomes 1, and 5000
            // becomes 1000.
            var azaltilmisLimit = Math.Clamp(limit ?? StokHareketVarsayilanLimit, 1, StokHareketAzamiLimit);
            try
            {
                var hareketler = await repository.GetStokHareketlerimAsync(
                    identity.KullaniciId,
                    SonUcAyTabani(),
                    stokKod,
                    azaltilmisLimit,
                    httpContext.RequestAborted);
                return Results.Json(hareketler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri stok hareketleri alınamadı — kullaniciId: {KullaniciId}, stokKod: {StokKod}",
                    identity.KullaniciId, stokKod);
                return Results.Json(
                    ErrorResponse.From("Ürün hareketleriniz alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // The repository call gets only the cancellation token, so the list does not depend on the
        // caller. The identity is used only for the guard and for logging.
        app.MapGet("/musteri/urunlerim", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var urunler = await repository.GetUrunlerimAsync(httpContext.RequestAborted);
                return Results.Json(urunler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri ürün listesi alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Ürün listesi alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // Returns the catalogue version wrapped in MusteriUrunSurumDto. Like the product list, it
        // is not filtered by user.
        app.MapGet("/musteri/urunlerim/surum", async (
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            try
            {
                var surum = await repository.GetUrunlerimSurumAsync(httpContext.RequestAborted);
                return Results.Json(new MusteriUrunSurumDto(surum));
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri ürün kataloğu sürümü alınamadı — kullaniciId: {KullaniciId}",
                    identity.KullaniciId);
                return Results.Json(
                    ErrorResponse.From("Ürün listesi sürümü alınamadı.", ex, env),
                    statusCode: 500);
            }
        });

        app.MapGet("/musteri/urun-fiyatim", async (
            string stokKod,
            HttpContext httpContext,
            IMusteriRepository repository,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var kapsam = httpContext.RequireScope(BrarodexAuthScope.CustomerSelf);
            if (kapsam != null)
                return kapsam;

            var identity = httpContext.GetAuthIdentity();
            if (identity == null)
                return ApiResults.Unauthorized("Bu işlem için müşteri oturumu gerekiyor.");
            if (identity.Scope != BrarodexAuthScope.CustomerSelf)
                return ApiResults.ScopeDenied();

            // A blank stokKod gives 400. Otherwise the trimmed code is queried, and a null price
            // result gives 404.
            if (string.IsNullOrWhiteSpace(stokKod))
                return Results.BadRequest(ErrorResponse.Of("stokKod zorunlu."));

            try
            {
                var dto = await repository.GetUrunFiyatimAsync(
                    identity.KullaniciId,
                    stokKod.Trim(),
                    httpContext.RequestAborted);
                return dto is null
                    ? Results.NotFound(ErrorResponse.Of("Bu ürün için fiyat bulunamadı."))
                    : Results.Json(dto);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Müşteri ürün fiyatı alınamadı — kullaniciId: {KullaniciId}, stokKod: {StokKod}",
                    identity.KullaniciId, stokKod);
                return Results.Json(
                    ErrorResponse.From("Ürün fiyatı alınamadı.", ex, env),
                    statusCode: 500);
            }
        });
    }

    /// <summary>
    /// Fixed lower date bound passed to the pending-orders query.
    /// </summary>
    private static readonly DateTime BekleyenSiparisTabani = new(2020, 1, 1);

    /// <summary>
    /// Process-local memory of recent order request ids. YerAyirt reserves a key, Tamamla attaches
    /// the finished response, and Birak removes a reservation after a failure. The entries live
    /// only in this process's memory.
    /// </summary>
    private static class SiparisTekrarKorumasi
    {
        /// <summary>
        /// Each reservation is valid for ten minutes from its creation. After that, the same id is
        /// treated as new.
        /// </summary>
        private static readonly TimeSpan Pencere = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Sweeping only starts once the dictionary holds at least 2,000 entries.
        /// </summary>
        private const int SupurmeEsigi = 2_000;

        /// <summary>
        /// Keyed by Anahtar. An ordinal comparer is enough because the id part is upper-cased
        /// before it is stored.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Kayit> Kayitlar
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Reservation record. Its expiry is fixed at creation. Yanit stays null while the order is
        /// running and is set by Tamamla, and it is volatile so a concurrent duplicate request
        /// reads the latest write.
        /// </summary>
        internal sealed class Kayit
        {
            public Kayit(DateTime sonKullanmaUtc) => SonKullanmaUtc = sonKullanmaUtc;
            public volatile MusteriSiparisOlusturYanitDto? Yanit;
            public DateTime SonKullanmaUtc { get; }
        }

        /// <summary>
        /// Returns true together with a new record when this caller won the key. Returns false
        /// together with the existing record when that record has not expired. An expired record is
        /// removed and the attempt repeats until one of the first two cases holds.
        /// </summary>
        public static (bool AcilDiMi, Kayit Kayit) YerAyirt(int kullaniciId, string kimlik)
        {
            Supur();
            var anahtar = Anahtar(kullaniciId, kimlik);
            while (true)
            {
                // A fresh candidate is made on each pass, and ReferenceEquals shows whether
                // GetOrAdd stored this candidate or returned another request's record.
                var adayMi = new Kayit(DateTime.UtcNow.Add(Pencere));
                var mevcut = Kayitlar.GetOrAdd(anahtar, adayMi);
                if (ReferenceEquals(mevcut, adayMi))
                    return (true, adayMi);
                if (mevcut.SonKullanmaUtc > DateTime.UtcNow)
                    return (false, mevcut);
                // The key-value-pair TryRemove deletes the entry only if it is still that expired
                // instance. When another thread has already replaced it, nothing is removed and
                // the next GetOrAdd sees the new record.
                Kayitlar.TryRemove(new KeyValuePair<string, Kayit>(anahtar, mevcut));
            }
        }

        /// <summary>
        /// A null record, meaning no request id was sent, makes this a no-op.
        /// </summary>
        public static void Tamamla(Kayit? kayit, MusteriSiparisOlusturYanitDto yanit)
        {
            if (kayit != null)
                kayit.Yanit = yanit;
        }

        // Başarılı olmayan her istekten sonra anahtarı bırak — kullanıcı "yeniden dene"
        // diyebilsin. Yarışı önlemek için yalnız bizim koyduğumuz örneği kaldırıyoruz.
        public static void Birak(int kullaniciId, string? kimlik, Kayit? kayit)
        {
            // With no id or no reservation there is nothing to release.
            if (kayit == null || string.IsNullOrEmpty(kimlik))
                return;
            // Removes the key only while it still maps to this exact record, so an entry
            // re-created by a later request stays in place.
            Kayitlar.TryRemove(new KeyValuePair<string, Kayit>(Anahtar(kullaniciId, kimlik), kayit));
        }

        /// <summary>
        /// Combines the user id with the trimmed, upper-cased request id. For example, user 42 with
        /// " ab-1 " gives "42:AB-1", so ids differing only in case count as the same request.
        /// </summary>
        private static string Anahtar(int kullaniciId, string kimlik)
            => $"{kullaniciId}:{kimlik.Trim().ToUpperInvariant()}";

        /// <summary>
        /// Runs at the start of every reservation. Below the threshold it returns at once.
        /// Otherwise it removes expired entries, and if 2,000 or more still remain it clears the
        /// whole dictionary, including unexpired reservations and stored responses, so those ids
        /// count as new afterwards.
        /// </summary>
        private static void Supur()
        {
            if (Kayitlar.Count < SupurmeEsigi)
                return;
            var simdi = DateTime.UtcNow;
            // A ConcurrentDictionary can be enumerated while entries are removed without throwing,
            // and the pair-based TryRemove skips any entry replaced in the meantime.
            foreach (var (anahtar, kayit) in Kayitlar)
                if (kayit.SonKullanmaUtc <= simdi)
                    Kayitlar.TryRemove(new KeyValuePair<string, Kayit>(anahtar, kayit));
            if (Kayitlar.Count >= SupurmeEsigi)
                Kayitlar.Clear();
        }
    }
}
