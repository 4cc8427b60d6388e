/*
 * Maps the read-only minimal API endpoints for incoming purchase documents from the Mikro service.
 * Every handler runs the same two gates in order: the role-scope check, then RolKapisiAsync's
 * per-role feature flag. After that, the list and totals endpoints narrow a sales-rep caller to
 * their rep codes, and the per-cari endpoint checks access to that cari. The PDF and XML endpoints
 * first check that the id parses as a GUID. Results from the service and Mikro client are turned
 * into HTTP responses by matching on a status enum, and unexpected exceptions are logged and
 * returned as 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.GelenBelge;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// SATIŞ — tedarikçiden gelen ALIŞ Fatura/İrsaliye listeleri (salt okunur), cari bazında taslak faturalar
/// ve toplamları; orijinal belgeyi görüntüle/indir: PDF ve ham XML.
/// Kapsam kullanıcı tipine koşullu: plasiyer yalnız kendi temsilci kodlarını görür, diğer roller tümünü.
/// </summary>
public static class GelenBelgeEndpoints
{
    // Gelen belgeleri okuyabilen satış rolleri. `sales:calisan` bilerek YOK.
    private static readonly string[] SatisRolleri = ["sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu"];
    /// <summary>
    /// Rate-limit bucket name and per-minute cap passed to KullaniciHizLimiti for the list endpoint
    /// only.
    /// </summary>
    private const string HizKovasi = "gelen-belgeler";
    private const int DakikalikTavan = 60;

    // Cari bazında taslak toplamları için ayrı hız kovası.
    private const string ToplamHizKovasi = "gelen-belge-cari-toplam";
    /// <summary>
    /// Cap for the totals bucket; it has its own bucket name, so it is configured apart from the
    /// list endpoint's cap.
    /// </summary>
    private const int ToplamDakikalikTavan = 60;

    public static IEndpointRouteBuilder MapGelenBelgeEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/gelen-belgeler", async (
                HttpContext httpContext,
                IGelenBelgeService service,
                IAuthScopeService scope,
                IAuthService authService,
                ILogger<Program> logger,
                IHostEnvironment env,
                CancellationToken ct,
                string tip = "fatura",
                bool yenile = false) =>
            {
                // The scope check comes before the role gate, so callers outside SatisRolleri are
                // refused before the async feature-flag lookup runs.
                if (httpContext.RequireScope(SatisRolleri) is { } hata) return hata;
                if (await RolKapisiAsync(httpContext, authService, ct) is { } rolEngeli) return rolEngeli;

                // The type is trimmed and lower-cased, so " Irsaliye " maps to Irsaliye. An
                // omitted parameter defaults to "fatura". A null or unknown value falls to the
                // null arm and gets the 400 below.
                var tur = tip?.Trim().ToLowerInvariant() switch
                {
                    "fatura" => MikroGelenBelgeTuru.Fatura,
                    "irsaliye" => MikroGelenBelgeTuru.Irsaliye,
                    _ => (MikroGelenBelgeTuru?)null,
                };
                if (tur is null)
                    return Results.BadRequest(ErrorResponse.Of("Geçersiz tip — 'fatura' veya 'irsaliye' olmalı."));

                // A null value here is what non-sales-rep callers pass to the service. Only a
                // sales-rep scope without full access gets a code list.
                string? plasiyerTemsilciKodlari = null;
                var identity = httpContext.GetAuthIdentity();
                if (identity is not null && !identity.HasFullAccess() && string.Equals(identity.Scope, "sales:plasiyer", StringComparison.Ordinal))
                {
                    plasiyerTemsilciKodlari = await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct);
                    // A sales rep with no codes is stopped with 422, so this path never reaches
                    // the service with null codes on a rep's behalf.
                    if (string.IsNullOrWhiteSpace(plasiyerTemsilciKodlari))
                        return Results.Json(ErrorResponse.Of("Kullanıcınıza temsilci kodu tanımlı değil — gelen belgeler eşleştirilemiyor."), statusCode: StatusCodes.Status422UnprocessableEntity);
                }

                // The cancellation filter returns an empty result only when the request token
                // itself was cancelled. Any other OperationCanceledException falls to the general
                // catch and becomes a 500.
                try
                {
                    // The yenile query flag is forwarded unchanged; the service decides what a
                    // refresh means.
                    var sonuc = await service.ListeleAsync(tur.Value, plasiyerTemsilciKodlari, yenile, ct);
                    return SonucToHttp(sonuc);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Results.Empty; }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Gelen belgeler listelenemedi — tip: {Tip}", tip);
                    return Results.Json(ErrorResponse.From("Gelen belgeler alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .KullaniciHizLimiti(HizKovasi, DakikalikTavan)
            .Produces<GelenBelgeListeYaniti>(StatusCodes.Status200OK);

        // Cari bazında taslak toplamları.
        app.MapGet("/gelen-belgeler/cari-toplamlari", async (
                HttpContext httpContext,
                IGelenBelgeService service,
                IAuthScopeService scope,
                IAuthService authService,
                ILogger<Program> logger,
                IHostEnvironment env,
                CancellationToken ct) =>
            {
                if (httpContext.RequireScope(SatisRolleri) is { } hata) return hata;
                if (await RolKapisiAsync(httpContext, authService, ct) is { } rolEngeli) return rolEngeli;

                string? plasiyerTemsilciKodlari = null;
                var identity = httpContext.GetAuthIdentity();
                if (identity is not null && !identity.HasFullAccess() && string.Equals(identity.Scope, "sales:plasiyer", StringComparison.Ordinal))
                {
                    plasiyerTemsilciKodlari = await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct);
                    if (string.IsNullOrWhiteSpace(plasiyerTemsilciKodlari))
                        return Results.Json(ErrorResponse.Of("Kullanıcınıza temsilci kodu tanımlı değil — gelen belgeler eşleştirilemiyor."), statusCode: StatusCodes.Status422UnprocessableEntity);
                }

                try
                {
                    var toplam = await service.CariTaslakToplamlariAsync(plasiyerTemsilciKodlari, ct);
                    // The totals object is serialized as it comes back, with no status mapping
                    // like SonucToHttp.
                    return Results.Json(toplam);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Results.Empty; }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari taslak toplamları alınamadı.");
                    return Results.Json(ErrorResponse.From("Taslak toplamları alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .KullaniciHizLimiti(ToplamHizKovasi, ToplamDakikalikTavan)
            .Produces<CariTaslakToplamlariYaniti>(StatusCodes.Status200OK);

        // Bir carinin taslak olarak duran gelen alış faturaları.
        app.MapGet("/cariler/{kod}/gelen-taslak-faturalar", async (
                string kod,
                HttpContext httpContext,
                IGelenBelgeService service,
                IAuthScopeService scope,
                IAuthService authService,
                ILogger<Program> logger,
                IHostEnvironment env,
                CancellationToken ct) =>
            {
                if (httpContext.RequireScope(SatisRolleri) is { } hata) return hata;
                if (await RolKapisiAsync(httpContext, authService, ct) is { } rolEngeli) return rolEngeli;

                // The route value is passed through RotaKodHelper.Coz first, so the access check,
                // the service call and the log all use the same converted code.
                kod = RotaKodHelper.Coz(kod);

                // Kişi kapsamı: cari ekranına erişimi olmayan kullanıcı reddedilir.
                var identity = httpContext.GetAuthIdentity();
                // For an identified caller, access is checked per cari instead of by rep codes. A
                // refusal goes through ApiResults.KapsamDisiCari with the caller's identity.
                if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity, ct))
                    return ApiResults.KapsamDisiCari(identity, "Cari bulunamadı.");

                try
                {
                    var sonuc = await service.CariTaslakFaturalarAsync(kod, ct);
                    return SonucToHttp(sonuc);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Results.Empty; }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari taslak faturaları alınamadı — cari: {Kod}", kod);
                    return Results.Json(ErrorResponse.From("Taslak faturalar alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<GelenBelgeListeYaniti>(StatusCodes.Status200OK);

        // Orijinal belge (PDF) — Mikro'nun resmi çıktısı.
        app.MapGet("/gelen-belgeler/fatura/{uuid}/pdf", (string uuid, HttpContext httpContext, IMikroApiClient mikro, IAuthService authService, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct, string? belgeNo) =>
            GelenPdfAsync(uuid, belgeNo, "fatura", httpContext, authService, u => mikro.GelenFaturaPdfAsync(u, ct), logger, env, ct));
        // Both PDF routes share GelenPdfAsync and differ only in the type label and the fetch
        // delegate. The optional belgeNo query value affects only the download file name.
        app.MapGet("/gelen-belgeler/irsaliye/{uuid}/pdf", (string uuid, HttpContext httpContext, IMikroApiClient mikro, IAuthService authService, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct, string? belgeNo) =>
            GelenPdfAsync(uuid, belgeNo, "irsaliye", httpContext, authService, u => mikro.GelenIrsaliyePdfAsync(u, ct), logger, env, ct));

        // Orijinal belge (XML) — Mikro'nun resmi e-Belge çıktısı.
        app.MapGet("/gelen-belgeler/fatura/{uuid}/xml", (string uuid, HttpContext httpContext, IMikroApiClient mikro, IAuthService authService, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct, string? belgeNo) =>
            GelenXmlAsync(uuid, belgeNo, "fatura", MikroGelenBelgeTuru.Fatura, httpContext, authService, mikro, logger, env, ct));
        // The XML routes call one client method and pass the incoming direction plus the document
        // type as an enum.
        app.MapGet("/gelen-belgeler/irsaliye/{uuid}/xml", (string uuid, HttpContext httpContext, IMikroApiClient mikro, IAuthService authService, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct, string? belgeNo) =>
            GelenXmlAsync(uuid, belgeNo, "irsaliye", MikroGelenBelgeTuru.Irsaliye, httpContext, authService, mikro, logger, env, ct));

        // Returns the builder so the caller can chain further mappings.
        return app;
    }

    /// <summary>
    /// The uuid is checked only for GUID format; the original string, not the parsed Guid, is sent
    /// to Mikro. Status mapping: Tamam gives a file, Yapilandirilmamis gives 503, Bulunamadi gives
    /// 404, and any other status gives 502 with Mikro's message or a default.
    /// </summary>
    private static async Task<IResult> GelenXmlAsync(string uuid, string? belgeNo, string turAdi, MikroGelenBelgeTuru tur,
        HttpContext httpContext, IAuthService authService, IMikroApiClient mikro, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct)
    {
        if (httpContext.RequireScope(SatisRolleri) is { } hata) return hata;
        if (await RolKapisiAsync(httpContext, authService, ct) is { } rolEngeli) return rolEngeli;
        if (!Guid.TryParse(uuid, out _)) return Results.BadRequest(ErrorResponse.Of("Geçersiz belge kimliği."));

        try
        {
            var sonuc = await mikro.BelgeXmlAsync(uuid, MikroBelgeYonu.Gelen, tur, ct);
            // On success the bytes come from Bayt, while the PDF path reads Pdf. For example,
            // belgeNo "AB/12 x" becomes the file name gelen_fatura_AB12x.xml, and with no usable
            // belgeNo the uuid is used instead.
            return sonuc.Durum switch
            {
                MikroBelgeDurum.Tamam => Results.File(sonuc.Bayt!, "application/xml", $"gelen_{turAdi}_{DosyaAdiParcasi(belgeNo) ?? uuid}.xml"),
                MikroBelgeDurum.Yapilandirilmamis => Results.Json(ErrorResponse.Of("Orijinal belge servisi şu an kapalı."), statusCode: StatusCodes.Status503ServiceUnavailable),
                MikroBelgeDurum.Bulunamadi => Results.NotFound(ErrorResponse.Of("Belge Mikro'da bulunamadı.")),
                _ => Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Belge alınamadı."), statusCode: StatusCodes.Status502BadGateway),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Results.Empty; }
        catch (Exception ex)
        {
            logger.LogError(ex, "Gelen {Tur} XML alınamadı — uuid: {Uuid}", turAdi, uuid);
            return Results.Json(ErrorResponse.From("Belge alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// The fetch delegate is built at the route with the request token already captured, so only
    /// the uuid is passed in here. The gates, checks and error mapping match GelenXmlAsync.
    /// </summary>
    private static async Task<IResult> GelenPdfAsync(string uuid, string? belgeNo, string turAdi,
        HttpContext httpContext, IAuthService authService, Func<string, Task<MikroBelgeSonuc>> cek, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct)
    {
        if (httpContext.RequireScope(SatisRolleri) is { } hata) return hata;
        if (await RolKapisiAsync(httpContext, authService, ct) is { } rolEngeli) return rolEngeli;
        if (!Guid.TryParse(uuid, out _)) return Results.BadRequest(ErrorResponse.Of("Geçersiz belge kimliği."));

        try
        {
            // The delegate is invoked only after the GUID check passes, so malformed ids never
            // reach Mikro.
            var sonuc = await cek(uuid);
            return sonuc.Durum switch
            {
                MikroBelgeDurum.Tamam => Results.File(sonuc.Pdf!, "application/pdf", $"gelen_{turAdi}_{DosyaAdiParcasi(belgeNo) ?? uuid}.pdf"),
                MikroBelgeDurum.Yapilandirilmamis => Results.Json(ErrorResponse.Of("Orijinal belge servisi şu an kapalı."), statusCode: StatusCodes.Status503ServiceUnavailable),
                MikroBelgeDurum.Bulunamadi => Results.NotFound(ErrorResponse.Of("Belge Mikro'da bulunamadı.")),
                _ => Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Belge alınamadı."), statusCode: StatusCodes.Status502BadGateway),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Results.Empty; }
        catch (Exception ex)
        {
            logger.LogError(ex, "Gelen {Tur} PDF alınamadı — uuid: {Uuid}", turAdi, uuid);
            return Results.Json(ErrorResponse.From("Belge alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    // Merkezi rol/işlem-bayrağı kapısı.
    private static async Task<IResult?> RolKapisiAsync(HttpContext httpContext, IAuthService authService, CancellationToken ct)
    {
        // The role is derived from the identity's scope; a missing identity passes a null scope to
        // ScopedanRol.
        var rol = Roller.ScopedanRol(httpContext.GetAuthIdentity()?.Scope);
        // If the "gelen_belgeler" operation is blocked for the role, the caller gets 403 with a
        // body holding engellendi, neden and mesaj. Returning null tells callers to continue,
        // which the `is { }` pattern at each call site relies on.
        if (await authService.IslemEngelliMiAsync(rol, "gelen_belgeler", ct))
            return Results.Json(new { engellendi = true, neden = "ozellik_kapali", mesaj = "Gelen belgeler bu kullanıcı rolü için kapatılmıştır." }, statusCode: StatusCodes.Status403Forbidden);
        return null;
    }

    // Dışarı verdiğimiz dosya adı için (Content-Disposition) sadeleştirme — yalnız harf, rakam,
    // '-' ve '_' kalır; tırnak/yol karakterleri atılır.
    private static string? DosyaAdiParcasi(string? belgeNo)
    {
        // Null, empty or whitespace input yields null, so callers fall back to the uuid.
        if (string.IsNullOrWhiteSpace(belgeNo)) return null;
        // char.IsLetterOrDigit accepts Unicode letters, so characters such as 'ç' or 'ş' are kept
        // while spaces, slashes and quotes are dropped.
        var temiz = new string(belgeNo.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        // Input made only of removed characters, such as "//", also yields null instead of an
        // empty name part.
        return temiz.Length > 0 ? temiz : null;
    }

    /// <summary>
    /// Used by the list and per-cari draft endpoints. Only Tamam and Yapilandirilmamis have their
    /// own arms, so any other status, including Bulunamadi, becomes 502 here rather than 404.
    /// </summary>
    private static IResult SonucToHttp(GelenBelgeListeSonucu sonuc) => sonuc.Durum switch
    {
        MikroBelgeDurum.Tamam => Results.Json(sonuc.Yanit!),
        MikroBelgeDurum.Yapilandirilmamis => Results.Json(ErrorResponse.Of("Gelen belge servisi şu an kapalı."), statusCode: StatusCodes.Status503ServiceUnavailable),
        _ => Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Gelen belgeler alınamadı."), statusCode: StatusCodes.Status502BadGateway),
    };
}
