/*
 * Registers the offer (teklif) HTTP routes on the route builder: listing, incremental sync,
 * line-item detail, create, edit, note update, edit-log reading and PDF export. Each handler first
 * calls RequireScope with an allowed scope list and returns that result when it is non-null, then
 * reads the caller's identity from the HttpContext. Identities with full access or the
 * sales:depocu scope are unrestricted. Other callers are narrowed to the representative codes that
 * IAuthScopeService returns, or are checked against an offer's plasiyer or a customer code. The
 * work itself goes to ITeklifService and TeklifPdfService, and failures become JSON error bodies
 * with status 400, 403, 404 or 500.
 */
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class TeklifEndpoints
{
    /// <summary>
    /// Extension method called while the app is set up. It only adds routes and returns the same
    /// builder, so it can be chained with other Map calls.
    /// </summary>
    public static IEndpointRouteBuilder MapTeklifEndpoints(this IEndpointRouteBuilder app)
    {
        // Liste: izinli roller görür. Tam erişim ve depocu tüm teklifleri; diğerleri kendi temsilci kodu ile
        // eşleşenleri (temsilciKodu token'dan türetilir).
        app.MapGet("/teklifler", async (
            string? temsilciKodu,
            DateTime? baslangic,
            HttpContext httpContext,
            ITeklifService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // A non-null result is an already built rejection response. Returning it right away
            // keeps unauthorized callers from reaching the service at all.
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            // Token'dan kimlik al — temsilci kodu query'den gelmez
            var identity = httpContext.GetAuthIdentity();
            // The query value is overwritten whenever an identity exists. Unrestricted callers get
            // null, which means no filter. Everyone else gets the codes looked up from their user
            // id, so a plasiyer who passes another representative's code in the query still sees
            // only its own codes.
            if (identity is not null)
                temsilciKodu = identity.HasFullAccess() || identity.Scope == "sales:depocu"
                    ? null
                    : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
            // With no start date, the window starts three calendar months before today.
            // DateTime.Today uses the server's local date with no time part, so the window begins
            // at midnight.
            var effectiveBaslangic = baslangic ?? DateTime.Today.AddMonths(-3);

            try
            {
                IReadOnlyList<TeklifDto> data = await service.GetTekliflerAsync(temsilciKodu, effectiveBaslangic);
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                // The log uses the resolved filter values, not the raw query ones, so it shows
                // exactly what was sent to the service.
                logger.LogError(ex,
                    "Teklif listesi alınamadı — temsilci: {Temsilci}, baslangic: {Baslangic}",
                    temsilciKodu, effectiveBaslangic);
                // ErrorResponse.From is given the hosting environment, so the body it builds may
                // depend on it. This handler only fixes the message and the 500 status.
                return Results.Json(
                    ErrorResponse.From("Teklif listesi alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<List<TeklifDto>>();

        // Artımlı eşitleme: bilinen zaman verilirse ondan itibaren.
        app.MapGet("/teklifler/senkron", async (
            string? temsilciKodu,
            DateTime? baslangic,
            string? bilinenZaman,
            HttpContext httpContext,
            ITeklifService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Uses the same scope list and the same identity narrowing as the list endpoint, so
            // both views filter offers the same way.
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
                temsilciKodu = identity.HasFullAccess() || identity.Scope == "sales:depocu"
                    ? null
                    : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
            var effectiveBaslangic = baslangic ?? DateTime.Today.AddMonths(-3);
            DateTime? bilinen = null;
            // bilinenZaman arrives as a string. It is parsed with the invariant culture: a value
            // without a zone is taken as UTC, and a value with a zone is converted to UTC. An
            // empty or unparseable value does not fail the request; bilinen stays null and the
            // service gets no known point.
            if (!string.IsNullOrWhiteSpace(bilinenZaman)
                && DateTime.TryParse(
                    bilinenZaman,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var parsed))
            {
                bilinen = parsed;
            }

            try
            {
                // The optional known time goes to the service together with the start date. How
                // the two are combined is decided inside SenkronizeAsync.
                TeklifSenkronResponse data =
                    await service.SenkronizeAsync(temsilciKodu, effectiveBaslangic, bilinen);
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Teklif senkronizasyonu alınamadı — temsilci: {Temsilci}, baslangic: {Baslangic}, bilinen: {Bilinen}",
                    temsilciKodu, effectiveBaslangic, bilinen);
                return Results.Json(
                    ErrorResponse.From("Teklif listesi senkronize edilemedi.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<TeklifSenkronResponse>();

        // Detay (kalemler).
        app.MapGet("/teklifler/{seri}/{sira:int}/kalemler", async (
            string seri,
            int sira,
            HttpContext httpContext,
            ITeklifService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            try
            {
                // The offer is loaded before the scope check because the plasiyer to compare
                // against is read from its header.
                TeklifKalemlerResponseDto? data =
                    await service.GetTeklifKalemleriAsync(seri, sira);
                // A missing offer gets 404 before any scope check, for every caller that passed
                // RequireScope.
                if (data is null)
                    return Results.NotFound(ErrorResponse.Of("Teklif bulunamadı."));
                // Liste ile aynı kapsam: tam erişim ve depocu her teklifi, diğerleri yalnız kendi temsilci kodlarınınkini görür.
                var identity = httpContext.GetAuthIdentity();
                // Unrestricted callers skip this check. Otherwise the header plasiyer goes to
                // CanAccessPlasiyerAsync, as an empty string when the header or its plasiyer is
                // null. A refusal returns the ScopeDenied result instead of the data.
                if (identity is not null && !(identity.HasFullAccess() || identity.Scope == "sales:depocu")
                    && !await scope.CanAccessPlasiyerAsync(data.Baslik?.Plasiyer ?? "", identity))
                    return ApiResults.ScopeDenied("Bu teklif sizin kapsamınızda değil.");
                return Results.Json(data);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Teklif kalemleri alınamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(
                    ErrorResponse.From("Teklif kalemleri alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<TeklifKalemlerResponseDto>();

        // Creates an offer from the request body on behalf of the caller's linked Mikro user.
        app.MapPost("/teklifler", async (TeklifOlusturRequest request,
                                          HttpContext httpContext,
                                          ITeklifService service,
                                          IAuthScopeService scope,
                                          IOptions<TeklifOptions> teklifOptions,
                                          ILogger<Program> logger,
                                          IHostEnvironment env) =>
        {
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            // Kimlik token'dan alınır.
            var identity = httpContext.GetAuthIdentity();
            // Creation needs the linked Mikro user number. A missing identity and a missing number
            // both end here with 403, so identity is non-null from this point on.
            if (identity?.MikroKullaniciNo is null)
            {
                return Results.Json(
                    new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; teklif oluşturamazsınız." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // Same unrestricted test as the read endpoints: full access or the warehouse scope.
            var tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";

            // Cari kapsam doğrulaması: plasiyer/müdür yalnızca kendi temsilcisine ait cariye teklif oluşturabilir
            if (!tamErisim)
            {
                // Restricted callers may only create offers for customer codes that
                // CanAccessCariAsync accepts for their identity.
                var canAccess = await scope.CanAccessCariAsync(request.CariKod, identity);
                if (!canAccess)
                    return ApiResults.ScopeDenied("Bu cari sizin kapsamınızda değil.");
            }

            // An absent user name becomes an empty string, so the configuration list lookups below
            // always get a non-null key.
            var kullaniciAdi = identity.KullaniciAdi ?? string.Empty;

            // Seri: boş seri kullanıcılarında boş; diğerlerinde config'teki seri zorunlu, yoksa 400 döner.
            string? seri;
            try
            {
                // Users listed in BosSeriKullanicilari get an empty series. Everyone else gets the
                // configured series from SeriGerekli, which throws TeklifAyarEksikException when
                // the setting is absent. Names are matched with DbCollation.Comparer, not with
                // plain ordinal equality.
                seri = teklifOptions.Value.BosSeriKullanicilari.Contains(
                    kullaniciAdi, DbCollation.Comparer)
                    ? string.Empty
                    : teklifOptions.Value.SeriGerekli(); // config'te yoksa → TeklifAyarEksikException
            }
            catch (TeklifAyarEksikException ex)
            {
                // Missing configuration is logged through AyarEksikligi and reported to the client
                // as 400 with the exception message.
                AyarEksikligi.Logla(logger, ex);
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status400BadRequest);
            }

            // Users in SaticiBosKullanicilari create offers with no seller code. Others use their
            // Mikro user name, falling back to the application user name.
            string? saticiKod = teklifOptions.Value.SaticiBosKullanicilari.Contains(
                kullaniciAdi, DbCollation.Comparer)
                ? null
                : identity.MikroKullaniciAdi ?? identity.KullaniciAdi;

            try
            {
                // Both null-forgiving operators hold here: MikroKullaniciNo was checked above, and
                // every path that reaches this line has assigned seri.
                var response = await service.OlusturAsync(request, identity.MikroKullaniciNo!.Value,
                    saticiKod, seri!);
                return Results.Json(response);
            }
            catch (GecersizTeklifException ex)
            {
                // A validation failure from the service is a client error, so it gets 400 with
                // only the message and no environment-dependent detail.
                return Results.Json(
                    ErrorResponse.Of(ex.Message),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                // Aşım hatası satır sayısını açıkça söylesin.
                var satirSayisi = request.Satirlar?.Count ?? 0;
                // SqlHatalari.Numara extracts a SQL error number from the exception when it has
                // one, otherwise null.
                var sqlNo = SqlHatalari.Numara(ex);
                // The message takes one of three forms. A parameter-limit error names the row
                // count and the SQL number, for example 900 rows and number n gives "(900 satır,
                // SQL n)". Any other SQL error gives only the number. A non-SQL error gives the
                // plain text.
                var mesaj = SqlHatalari.ParametreSiniri(sqlNo)
                    ? $"Teklif tek yazma adımına sığmayacak kadar çok satır içeriyor ({satirSayisi} satır, SQL {sqlNo})."
                    : sqlNo is { } no ? $"Teklif oluşturulamadı. (SQL {no})" : "Teklif oluşturulamadı.";
                // The customer code and row count are logged so failures can be tied to the size
                // of the request.
                logger.LogError(ex,
                    "Teklif oluşturulamadı — cari: {Cari}, satır: {Satir}, SQL hata: {SqlNo}",
                    request.CariKod, satirSayisi, sqlNo);
                return Results.Json(
                    ErrorResponse.From(mesaj, ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<TeklifOlusturResponse>();

        // Replaces the content of an existing offer identified by series and number, using the
        // same request shape as creation.
        app.MapPut("/teklifler/{seri}/{sira:int}", async (string seri, int sira,
                                                           TeklifOlusturRequest request,
                                                           HttpContext httpContext,
                                                           ITeklifService service,
                                                           IAuthScopeService scope,
                                                           ILogger<Program> logger,
                                                           IHostEnvironment env) =>
        {
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            var identity = httpContext.GetAuthIdentity();
            // The same Mikro-link requirement as creation. A missing identity or number returns
            // 403 before any lookup.
            if (identity?.MikroKullaniciNo is null)
            {
                return Results.Json(
                    new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; düzenleyemezsiniz." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            var tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";

            // Temsilci kodu kapsamı: tam erişimsiz kullanıcı yalnız kendi kodlarıyla eşleşen
            // teklifi düzenleyebilir; tam erişimde null.
            string? kullaniciTemsilciKodlari = null;
            // For restricted callers, the representative codes are resolved here and handed to the
            // service. The service makes the ownership decision and signals a refusal with
            // YetkiYokException.
            if (!tamErisim)
            {
                kullaniciTemsilciKodlari = await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
            }

            try
            {
                // The editor's Mikro number, name and application user id are passed along with
                // the access flag. Unlike creation, SaticiBosKullanicilari and the series
                // configuration are not consulted.
                var response = await service.DuzenleAsync(
                    seri,
                    sira,
                    request,
                    identity.MikroKullaniciNo.Value,
                    identity.MikroKullaniciAdi ?? identity.KullaniciAdi,
                    identity.KullaniciId,
                    tamErisim,
                    kullaniciTemsilciKodlari);
                return Results.Json(response);
            }
            catch (YetkiYokException ex)
            {
                // A refusal from the service becomes 403 with an anonymous error object rather
                // than an ErrorResponse.
                return Results.Json(new { error = true, message = ex.Message },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (GecersizTeklifException ex)
            {
                return Results.Json(
                    ErrorResponse.Of(ex.Message),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Teklif düzenlenemedi — {Seri}-{Sira}", seri, sira);
                // Any other failure is logged with the offer key and returned as 500.
                return Results.Json(
                    ErrorResponse.From("Teklif düzenlenemedi.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<TeklifOlusturResponse>();

        // Teklif evrak notu güncelleme.
        app.MapPut("/teklifler/{seri}/{sira:int}/evrak-notu", async (string seri, int sira,
                                                                      TeklifEvrakNotuRequest request,
                                                                      HttpContext httpContext,
                                                                      ITeklifService service,
                                                                      IAuthScopeService scope,
                                                                      ILogger<Program> logger,
                                                                      IHostEnvironment env) =>
        {
            // Note updates accept the same scopes as full edits.
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            var identity = httpContext.GetAuthIdentity();
            if (identity?.MikroKullaniciNo is null)
            {
                return Results.Json(
                    new { error = true, message = "Mikro kullanıcı eşleşmeniz yok; düzenleyemezsiniz." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // Computes the same access flag and representative codes as the edit endpoint, so note
            // changes follow the same ownership rule.
            var tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";

            // Temsilci kodu kapsamı: tam erişimsiz kullanıcı yalnız kendi kodlarıyla eşleşen
            // teklifi düzenleyebilir; tam erişimde null.
            string? kullaniciTemsilciKodlari = null;
            if (!tamErisim)
            {
                kullaniciTemsilciKodlari = await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
            }

            try
            {
                // Only the note text is taken from the request body. Ownership is checked in the
                // service using the flag and codes passed in.
                await service.EvrakNotuGuncelleAsync(
                    seri, sira, request.EvrakNotu,
                    identity.MikroKullaniciNo.Value, tamErisim, kullaniciTemsilciKodlari);
                // Success returns only an error flag set to false, not the updated offer.
                return Results.Json(new { error = false });
            }
            catch (YetkiYokException ex)
            {
                return Results.Json(new { error = true, message = ex.Message },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (GecersizTeklifException ex)
            {
                return Results.Json(
                    ErrorResponse.Of(ex.Message),
                    statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Teklif evrak notu yazılamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(
                    ErrorResponse.From("Açıklama kaydedilemedi.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Düzenleme izi — yalnızca geliştirici kapsamı okuyabilir.
        app.MapGet("/teklifler/duzenleme-log", async (
            string? seri,
            int? sira,
            int? limit,
            HttpContext httpContext,
            ITeklifService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Only sales:gelistirici is allowed here. The sales roles accepted by the other
            // endpoints are rejected.
            var authResult = httpContext.RequireScope(new[] { "sales:gelistirici" });
            if (authResult is not null)
                return authResult;

            try
            {
                // seri, sira and limit are all optional and passed through unchanged. Defaults and
                // filtering are left to the service.
                IReadOnlyList<TeklifDuzenleLogDto> kayitlar =
                    await service.GetDuzenlemeLogAsync(seri, sira, limit);
                return Results.Json(kayitlar);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Teklif düzenleme log alınamadı");
                return Results.Json(
                    ErrorResponse.From("Düzenleme kaydı alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<List<TeklifDuzenleLogDto>>();

        // Teklif PDF — opsiyonel açıklama ve ödeme şekli başlık alanlarına, resimli ise
        // stok resimleri sütununa konur.
        app.MapGet("/teklifler/{seri}/{sira:int}/pdf", async (
            string seri,
            int sira,
            HttpContext httpContext,
            ITeklifService service,
            IAuthScopeService scope,
            TeklifPdfService pdfService,
            ILogger<Program> logger,
            IHostEnvironment env,
            string? aciklama = null,
            string? odemeSekli = null,
            bool resimli = false) =>
        {
            var authResult = httpContext.RequireScope(new[] { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" });
            if (authResult is not null)
                return authResult;

            try
            {
                // Loads the same detail as the kalemler endpoint and applies the same plasiyer
                // scope check before any PDF work starts.
                TeklifKalemlerResponseDto? teklif = await service.GetTeklifKalemleriAsync(seri, sira);
                if (teklif is null)
                    return Results.NotFound(ErrorResponse.Of("Teklif bulunamadı."));
                var identity = httpContext.GetAuthIdentity();
                if (identity is not null && !(identity.HasFullAccess() || identity.Scope == "sales:depocu")
                    && !await scope.CanAccessPlasiyerAsync(teklif.Baslik?.Plasiyer ?? "", identity))
                    return ApiResults.ScopeDenied("Bu teklif sizin kapsamınızda değil.");

                // Resimli baskı isteniyorsa benzersiz stok kodlarının resimleri toplu çekilir.
                System.Collections.Generic.IReadOnlyDictionary<string, byte[]>? resimler = null;
                // Images are fetched only for an image print. Otherwise resimler stays null.
                if (resimli)
                {
                    // Stock codes are trimmed, blanks are dropped, and duplicates are removed
                    // ignoring case. For example "AB1", " ab1 " and "AB1" become a single lookup
                    // key, so each image is requested once.
                    var stokKodlari = teklif.Satirlar
                        .Select(s => s.StokKodu)
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Select(k => k!.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // With no usable stock code, the image call is skipped and resimler stays
                    // null, the same as a print without images.
                    if (stokKodlari.Count > 0)
                        resimler = await service.GetStokResimleriAsync(stokKodlari);
                }

                // The whole PDF is built in memory as a byte array from the offer, the optional
                // header texts and the image map.
                byte[] pdf = pdfService.Generate(teklif, aciklama, odemeSekli, resimler);
                // The file name uses the header's BelgeNo. Without it, the series and number are
                // joined, so series "A" and number 12 gives teklif_A12.pdf.
                var dosyaAdi = $"teklif_{teklif.Baslik?.BelgeNo ?? $"{seri}{sira}"}.pdf";
                // Served with the PDF content type, and the file name is sent as a download name.
                return Results.File(pdf, "application/pdf", dosyaAdi);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Teklif PDF oluşturulamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(
                    ErrorResponse.From("PDF oluşturulamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Returns the same builder it was given so that registration calls can be chained.
        return app;
    }
}
