/*
 * Maps the /portal-hesap route group onto static handlers that read and change portal accounts
 * through IPortalHesapService. Most handlers run the same gate in the same order: the HesapScope
 * check, a present identity, rejection of the customer:self scope, the feature switch from
 * PortalDavetOptions, then loading the account by id and checking the caller's access to its
 * CariKod. The gr-merkezleri and vergi-nolari handlers share this gate through GrMerkezKapiAsync,
 * while the other account handlers repeat it inline. Typed service exceptions are turned into 400,
 * 404 or 409 JSON bodies, and any other exception is logged and returned as a 500 built by
 * ErrorResponse.From.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.PortalHesap;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Holds no instance or mutable state; each handler receives its services, options and HttpContext
/// as parameters bound per request, so handlers share only the constants below.
/// </summary>
public static class PortalHesapEndpoints
{
    /// <summary>
    /// Machine-readable code in the 403 body that OzellikKapisi sends while the feature is off.
    /// </summary>
    private const string KapaliKod = "ozellik_kapali";
    /// <summary>
    /// Shared by two responses: the 403 body from OzellikKapisi and the third field of the durum
    /// response when HesapAcmaAcik is false.
    /// </summary>
    private const string KapaliMesaj = "Tekno Portal henüz kullanıma açılmadı. TeknoPortal uygulaması yayınlandığında bu bölüm otomatik olarak aktifleşecek.";

    /// <summary>
    /// Scopes passed to RequireScope at the top of the handlers; when RequireScope returns a
    /// result, that result is sent as is and nothing else runs. sales:gelistirici, which
    /// OzellikAcikMi treats specially, is not part of this array.
    /// </summary>
    private static readonly string[] HesapScope =
        ["sales:yonetici", "sales:mudur", "sales:plasiyer"];

    /// <summary>
    /// Registers the routes of the group and returns the original builder so further mappings can
    /// be chained. The {id:int} constraint means a non-integer id segment does not match any of
    /// these routes.
    /// </summary>
    public static IEndpointRouteBuilder MapPortalHesapEndpoints(this IEndpointRouteBuilder app)
    {
        // Paths below are relative to this group, so "/" in MapPost is POST /portal-hesap itself.
        var g = app.MapGroup("/portal-hesap");
        g.MapGet("/durum", DurumAsync).Produces<PortalHesapDurumDto>();
        g.MapGet("/oneri", OneriAsync).Produces<PortalHesapOneriDto>();
        // The listing route takes no id and does no per-account access check in its handler.
        g.MapGet("/liste", ListeAsync).Produces<IReadOnlyList<PortalHesapListeSatiri>>();
        // Routes with an id load the account first and check access to its CariKod before calling
        // the service.
        g.MapGet("/{id:int}/cariler", CarilerAsync).Produces<IReadOnlyList<PortalHesapCariDto>>();
        g.MapPost("/", OlusturAsync).Produces<PortalHesapYanit>();
        g.MapPost("/{id:int}/sifre-yenile", SifreYenileAsync).Produces<PortalHesapYanit>();
        // pasiflestir and aktiflestir share AktiflikDegistirAsync; the lambdas spell out every
        // parameter so minimal API binding can resolve them, and only the aktif flag differs.
        // These two routes declare no Produces type.
        g.MapPost("/{id:int}/pasiflestir", (int id, HttpContext c, IPortalHesapService s, IAuthScopeService sc, ILogger<Program> l, IHostEnvironment e, IOptions<PortalDavetOptions> p)
            => AktiflikDegistirAsync(id, aktif: false, c, s, sc, l, e, p));
        g.MapPost("/{id:int}/aktiflestir", (int id, HttpContext c, IPortalHesapService s, IAuthScopeService sc, ILogger<Program> l, IHostEnvironment e, IOptions<PortalDavetOptions> p)
            => AktiflikDegistirAsync(id, aktif: true, c, s, sc, l, e, p));
        // GET and POST share this path; only the POST adds the pasif-account refusal and the loop
        // over all of the account's cari records.
        g.MapGet("/{id:int}/taksit-tavani", TaksitTavaniGetirAsync).Produces<PortalTaksitTavaniDto>();
        g.MapPost("/{id:int}/taksit-tavani", TaksitTavaniYazAsync).Produces<PortalTaksitTavaniDto>();
        g.MapPost("/{id:int}/sorumluluk-merkezi", SrmrkAtaAsync).Produces<PortalHesapSrmrkYanit>();

        // The GR routes expose list, add and remove on one path; the DELETE takes its keys from
        // the query string rather than from the route or a body.
        g.MapGet("/{id:int}/gr-merkezleri", GrMerkezleriAsync).Produces<IReadOnlyList<PortalHesapGrMerkezDto>>();
        g.MapPost("/{id:int}/gr-merkezleri", GrMerkezEkleAsync).Produces<IReadOnlyList<PortalHesapGrMerkezDto>>();
        g.MapDelete("/{id:int}/gr-merkezleri", GrMerkezKaldirAsync).Produces<IReadOnlyList<PortalHesapGrMerkezDto>>();

        // The vergi-no routes follow the same list, add and remove pattern as the GR routes and
        // use the same gate.
        g.MapGet("/{id:int}/vergi-nolari", VergiNolariAsync).Produces<IReadOnlyList<PortalHesapVergiNoDto>>();
        g.MapPost("/{id:int}/vergi-nolari", VergiNoEkleAsync).Produces<IReadOnlyList<PortalHesapVergiNoDto>>();
        g.MapDelete("/{id:int}/vergi-nolari", VergiNoKaldirAsync).Produces<IReadOnlyList<PortalHesapVergiNoDto>>();
        return app;
    }

    /// <summary>GET /portal-hesap/{id}/vergi-nolari — hesabın vergi numarası listesi.
    /// Ortak kapı: GrMerkezKapiAsync.</summary>
    private static async Task<IResult> VergiNolariAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // GrMerkezKapiAsync returns exactly one non-null member: a ready error result to send
        // back, or the loaded account. The hedef! dereferences below depend on that pairing.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;

        try
        {
            // Lists by hedef.Id, the account found by the gate's lookup.
            var liste = await service.VergiNolariListeleAsync(hedef!.Id, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex)
        {
            // Any failure in the service call becomes a 500; the environment is handed to
            // ErrorResponse.From, so how much of ex the client sees depends on that helper.
            logger.LogError(ex, "Vergi numaraları alınamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Vergi numaraları alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>POST /portal-hesap/{id}/vergi-nolari — hesaba bir vergi numarası ekler.</summary>
    /// <remarks>Vergi numarasının açacağı tüm carilere çağıranın erişimi olmalıdır.</remarks>
    private static async Task<IResult> VergiNoEkleAsync(
        int id, PortalHesapVergiNoEkleIstek istek, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // The gate runs before the body is looked at, so an unauthorized caller gets the auth
        // error rather than a validation error.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;
        // The gate already returned 401 for a missing identity, which is what the null-forgiving
        // operator relies on.
        var login = ctx.GetAuthIdentity()!;

        try
        {
            // Resolves, before anything is written, which cari records the requested number would
            // bring into the account; a null istek reaches the service as a null VergiNo.
            var hedefler = await service.VergiNoDogrulaAsync(hedef!, istek?.VergiNo, ctx.RequestAborted);
            // Each resolved cari must be in the caller's scope. Example: the number resolves to
            // cari codes C1 and C2 and the caller can access only C1; the loop logs C2 and returns
            // ScopeDenied, and VergiNoEkleAsync is never called.
            foreach (var cari in hedefler)
            {
                // The account's own cari was checked by the gate; this check covers the cari
                // records reached through the tax number.
                if (!await scope.CanAccessCariAsync(cari.CariKod, login, ctx.RequestAborted))
                {
                    logger.LogWarning(
                        "Vergi no ekleme reddedildi — kapsam dışı cari açardı (hesap: {Hesap}, vkn carisi: {Cari}, isteyen: {Yapan})",
                        id, cari.CariKod, login.KullaniciId);
                    // Nothing has been written at this point, so the refusal leaves the account
                    // unchanged.
                    return ApiResults.ScopeDenied(null);
                }
            }

            // Runs only after validation and the full scope loop; the caller's id and name go to
            // the service, and the list it returns is the response body.
            var liste = await service.VergiNoEkleAsync(hedef!, istek, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (PortalHesapSrmrkGecersizException ex)
        {
            // Validation failures here are always 400 with madeni, kod and message; unlike
            // GrMerkezRedYaniti, no code is mapped to 409.
            return Results.Json(new { madeni = true, kod = ex.Kod, message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (PortalHesapBulunamadiException)
        {
            // A not-found exception from the service gets the same 404 body the gate uses for an
            // unknown id.
            return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            // Logs the route id, since hedef is out of reach in this catch block.
            logger.LogError(ex, "Vergi numarası eklenemedi — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Vergi numarası eklenemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>DELETE /portal-hesap/{id}/vergi-nolari?vergiNo=... — hesabın o vergi numarası bağını kaldırır.</summary>
    private static async Task<IResult> VergiNoKaldirAsync(
        int id, string vergiNo, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same gate as the list and add handlers; on success hedef holds the loaded account.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;
        // Non-null because the gate rejected a missing identity.
        var login = ctx.GetAuthIdentity()!;

        try
        {
            // vergiNo is bound from the query string. A null result from the service means the
            // account had no such link and becomes 404; otherwise the returned list is sent.
            var liste = await service.VergiNoKaldirAsync(hedef!, vergiNo, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return liste == null
                ? Results.Json(ErrorResponse.Of("Bu hesapta böyle bir vergi numarası yok."), statusCode: StatusCodes.Status404NotFound)
                : Results.Json(liste);
        }
        catch (PortalHesapSrmrkGecersizException ex)
        {
            // Same 400 mapping as the add handler; there is no separate 409 case on removal.
            return Results.Json(new { madeni = true, kod = ex.Kod, message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Vergi numarası kaldırılamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Vergi numarası kaldırılamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>Ortak kapı — scope + özellik açık + hesap bulunmalı + hedef carisine erişim hakkı olmalı.</summary>
    private static async Task<(PortalHesapHedef? Hedef, IResult? Hata)> GrMerkezKapiAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope, IOptions<PortalDavetOptions> portalOptions)
    {
        // The scope check, identity, customer:self refusal and feature switch all run before any
        // service call, so a rejected caller causes no account lookup.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        // A non-null result from RequireScope is handed back as the error half of the pair.
        if (yetkiKodu != null) return (null, yetkiKodu);
        var login = ctx.GetAuthIdentity();
        // The error is returned in the tuple rather than sent directly, so each caller decides
        // whether to return it.
        if (login == null) return (null, ApiResults.Unauthorized("Bu işlem için oturum gerekiyor."));
        // Tokens with the customer:self scope are refused here regardless of what RequireScope
        // accepted.
        if (login.Scope == "customer:self") return (null, ApiResults.ScopeDenied(null));
        // Runs after the identity is known because OzellikAcikMi lets sales:gelistirici through
        // while HesapAcmaAcik is false.
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return (null, ozellikRed);

        // An unknown id yields 404 before any access check, so the lookup happens before the
        // caller's scope on that account is known.
        var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
        // This lookup is outside any try block, so an exception from HesapGetirAsync propagates to
        // the caller, where it is outside the caller's try as well.
        if (hedef == null) return (null, Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound));

        // Access is decided only by the account's own CariKod; extra cari records named in a
        // request are checked separately in the add handlers.
        var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
        if (!erisim) return (null, ApiResults.ScopeDenied(null));
        // Success case: the loaded account with a null error.
        return (hedef, null);
    }

    /// <summary>GR doğrulama hatasını {madeni, kod, message} yanıtına çevirir.</summary>
    private static IResult GrMerkezRedYaniti(PortalHesapSrmrkGecersizException ex) =>
        Results.Json(new { madeni = true, kod = ex.Kod, message = ex.Message },
            // tek_merkez → 409, diğer doğrulama hataları → 400.
            statusCode: ex.Kod == "tek_merkez"
                ? StatusCodes.Status409Conflict
                : StatusCodes.Status400BadRequest);

    /// <summary>GET /portal-hesap/{id}/gr-merkezleri — hesabın GR merkezleri.
    /// Ortak kapı: GrMerkezKapiAsync.</summary>
    private static async Task<IResult> GrMerkezleriAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Shares the gate with the vergi-no handlers; a non-null kapi is returned unchanged.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;

        try
        {
            // Lists by the id of the account the gate loaded.
            var liste = await service.GrMerkezleriListeleAsync(hedef!.Id, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex)
        {
            // Any service failure is logged with the route id and returned as 500.
            logger.LogError(ex, "GR merkezleri alınamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("GR merkezleri alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>POST /portal-hesap/{id}/gr-merkezleri — hesaba bir carinin GR merkezini ekler.</summary>
    private static async Task<IResult> GrMerkezEkleAsync(
        int id, PortalHesapGrMerkezEkleIstek istek, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Gate first, then body validation, so auth and scope errors take precedence over a
        // missing body.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;
        // A null body or a blank CariKod is a 400 before any access check on the GR cari.
        if (istek == null || string.IsNullOrWhiteSpace(istek.CariKod))
            return Results.Json(ErrorResponse.Of("GR cari kodu gerekli."), statusCode: StatusCodes.Status400BadRequest);
        // Non-null because the gate already required an identity.
        var login = ctx.GetAuthIdentity()!;

        // The GR cari is a second cari besides the account's own and needs its own scope check;
        // the code is trimmed for this check, while istek reaches the service with the value as
        // sent.
        var erisim = await scope.CanAccessCariAsync(istek.CariKod.Trim(), login, ctx.RequestAborted);
        if (!erisim)
        {
            logger.LogWarning("GR merkezi ekleme reddedildi — kapsam dışı GR carisi (hesap: {Hesap}, istenen cari: {Cari}, isteyen: {Yapan})",
                id, istek.CariKod, login.KullaniciId);
            // Refused before the try block, so nothing is written and no error is logged besides
            // the warning above.
            return ApiResults.ScopeDenied(null);
        }

        try
        {
            // The service returns the account's GR list after the addition, which becomes the
            // response body.
            var liste = await service.GrMerkezEkleAsync(hedef!, istek, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (PortalHesapSrmrkGecersizException ex)
        {
            // A tek_merkez code becomes 409, any other validation code 400.
            return GrMerkezRedYaniti(ex);
        }
        catch (PortalHesapBulunamadiException)
        {
            // Same 404 body as the gate returns for an unknown id.
            return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GR merkezi eklenemedi — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("GR merkezi eklenemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>DELETE /portal-hesap/{id}/gr-merkezleri?cariKod=...&amp;srmrkKodu=... — hesaptan bir GR bağını kaldırır.</summary>
    private static async Task<IResult> GrMerkezKaldirAsync(
        int id, string cariKod, string srmrkKodu, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same gate as the other GR handlers; cariKod and srmrkKodu come from the query string and
        // are not checked for blank here.
        var (hedef, kapi) = await GrMerkezKapiAsync(id, ctx, service, scope, portalOptions);
        if (kapi != null) return kapi;
        var login = ctx.GetAuthIdentity()!;

        try
        {
            // A null result means the account has no GR link with these keys and becomes 404;
            // otherwise the returned list is sent.
            var liste = await service.GrMerkezKaldirAsync(hedef!, cariKod, srmrkKodu, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return liste == null
                ? Results.Json(ErrorResponse.Of("Bu hesapta böyle bir GR bağı yok."), statusCode: StatusCodes.Status404NotFound)
                : Results.Json(liste);
        }
        catch (PortalHesapSrmrkGecersizException ex)
        {
            // Same 409/400 split as for adding a GR merkez.
            return GrMerkezRedYaniti(ex);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "GR merkezi kaldırılamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("GR merkezi kaldırılamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>GET /portal-hesap/durum — istemci bu özelliği kullanabiliyor mu + hesap açma açık mı.</summary>
    private static IResult DurumAsync(HttpContext ctx, IOptions<PortalDavetOptions> portalOptions)
    {
        // Runs the scope, identity and customer:self checks but not OzellikKapisi, so a caller can
        // learn the feature is off instead of receiving the 403.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        // Customer-self tokens get no status information.
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        // The global switch is read once and used for both the second field and the choice of
        // message.
        var acik = portalOptions.Value.HesapAcmaAcik;
        // First field is per caller, second is the global switch, and the message is set only when
        // the switch is off. Example: HesapAcmaAcik false with scope sales:gelistirici gives
        // (true, false, KapaliMesaj); with sales:plasiyer it gives (false, false, KapaliMesaj).
        return Results.Json(new PortalHesapDurumDto(OzellikAcikMi(login, portalOptions), acik, acik ? null : KapaliMesaj));
    }

    /// <summary>
    /// Portal hesabı özelliğinin bu istek için açık olup olmadığı. sales:gelistirici
    /// HesapAcmaAcik kapalıyken de kullanabilir.
    /// </summary>
    private static bool OzellikAcikMi(TokenValidationResult login, IOptions<PortalDavetOptions> portalOptions) =>
        portalOptions.Value.HesapAcmaAcik || login.Scope == "sales:gelistirici";

    /// <summary>Özellik kapalıyken istekleri 403 ile reddeder.</summary>
    private static IResult? OzellikKapisi(TokenValidationResult login, IOptions<PortalDavetOptions> portalOptions)
    {
        // Null tells the caller to continue; otherwise the caller returns the 403 below.
        if (OzellikAcikMi(login, portalOptions)) return null;
        // The 403 body carries madeni, the ozellik_kapali code and KapaliMesaj, matching the shape
        // of the other business errors.
        return Results.Json(new { madeni = true, kod = KapaliKod, message = KapaliMesaj }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>POST /portal-hesap/{id}/pasiflestir ve /aktiflestir — hesabın aktifliğini değiştirir.</summary>
    private static async Task<IResult> AktiflikDegistirAsync(
        int id, bool aktif, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate as GrMerkezKapiAsync, repeated in this handler rather than shared.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        // Customer-self tokens cannot change account activity.
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        // With the feature off, only sales:gelistirici passes this point.
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // Unlike the gate, the lookup and access check are inside the try, so an exception
            // from either is logged and returned as 500.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            // Access is checked on the account's own CariKod, as in the gate.
            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            if (!erisim) return ApiResults.ScopeDenied(null);

            // There is no Aktif check here, because this route is also the one that makes a pasif
            // account active again; the aktif value chosen by the route is passed straight to the
            // service.
            await service.AktiflikDegistirAsync(hedef, aktif, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            // The response echoes the requested aktif value together with the id and username read
            // before the change.
            return Results.Json(new { id = hedef.Id, kullaniciAdi = hedef.KullaniciAdi, aktif });
        }
        catch (PortalHesapBulunamadiException)
        {
            // A not-found exception from the service maps to the same 404 as a missing account.
            return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the route id and returned as 500.
            logger.LogError(ex, "Portal hesabı aktiflik değişimi başarısız — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Hesap durumu değiştirilemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>GET /portal-hesap/{id}/cariler — hesabın portalda kullandığı cariler.</summary>
    private static async Task<IResult> CarilerAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Inline gate identical to the other per-account handlers.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        // A closed feature stops the request before the account lookup.
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // Lookup and access check sit inside the try, so their exceptions become a logged 500.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            if (!erisim) return ApiResults.ScopeDenied(null);

            // Lists by the route id after access to the account's own CariKod is confirmed; this
            // handler does not filter the returned list by scope.
            var liste = await service.CarileriListeleAsync(id, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex)
        {
            // Failure of the lookup, access check or listing all arrive here as 500.
            logger.LogError(ex, "Portal hesabının carileri alınamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Hesabın carileri alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>GET /portal-hesap/{id}/taksit-tavani — hesabın taksit tavanı.</summary>
    private static async Task<IResult> TaksitTavaniGetirAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate; reading the ceiling has no pasif-account refusal, unlike writing it.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // An unknown id returns 404 from inside the try.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            if (!erisim) return ApiResults.ScopeDenied(null);

            // Reads by the route id; the DTO is returned as the service built it.
            var dto = await service.TaksitTavaniGetirAsync(id, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Portal taksit tavanı okunamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Taksit tavanı alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>POST /portal-hesap/{id}/taksit-tavani — hesabın taksit tavanını kaydeder.
    /// Hesabın tüm carilerine çağıranın erişimi olmalıdır.</summary>
    private static async Task<IResult> TaksitTavaniYazAsync(
        int id, PortalTaksitTavaniYazIstek istek, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate; the steps that follow are account lookup, access to its own cari, the
        // pasif refusal, then access to all of its cari records.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // Loaded first because both the Aktif flag and CariKod checks need the account.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            // The account's own cari is checked here, which lets the loop below skip it.
            if (!erisim) return ApiResults.ScopeDenied(null);

            // Pasif hesaba tavan yazılmaz.
            if (!hedef.Aktif)
                return Results.Json(new
                {
                    madeni = true,
                    kod = "hesap_pasif",
                    message = "Bu hesap pasif durumda; taksit tavanı değiştirilemez. Önce hesabın yeniden aktifleştirilmesi gerekir."
                }, statusCode: StatusCodes.Status409Conflict);

            // Hesabın tüm carileri çağıranın erişim kümesinde olmalı.
            var carilerEk = await service.CarileriListeleAsync(id, ctx.RequestAborted);
            // Without this check an empty list would pass the loop with nothing checked and the
            // write would go ahead.
            if (carilerEk.Count == 0)
            {
                // Boş liste kapsamı doğrulayamaz; reddedilir.
                logger.LogWarning(
                    "Portal taksit tavanı reddedildi — hesap {Id} için erişim kümesi BOŞ döndü, kapsam doğrulanamadı (isteyen: {Yapan})",
                    id, login.KullaniciId);
                // The refusal is logged as a warning and returned as ScopeDenied, not as 404.
                return ApiResults.ScopeDenied(null);
            }
            // Every listed cari except the account's own must be accessible; the first one that is
            // not stops the write.
            foreach (var cari in carilerEk)
            {
                // Skips the cari already checked above, compared without case. Example: list [A1,
                // b2] with hedef.CariKod "a1" skips A1 and checks only b2.
                if (string.Equals(cari.CariKod, hedef.CariKod, StringComparison.OrdinalIgnoreCase)) continue;
                // Each check awaits a separate scope call, so the cost grows with the number of
                // cari records on the account.
                if (!await scope.CanAccessCariAsync(cari.CariKod, login, ctx.RequestAborted))
                {
                    logger.LogWarning(
                        "Portal taksit tavanı reddedildi — hesap {Id} kapsam dışı cari içeriyor (cari: {Cari}, isteyen: {Yapan})",
                        id, cari.CariKod, login.KullaniciId);
                    return ApiResults.ScopeDenied(null);
                }
            }

            // Reached only after every check passed; istek is passed with the null-forgiving
            // operator, and the service's validation errors arrive as
            // PortalTaksitTavaniGecersizException.
            var dto = await service.TaksitTavaniYazAsync(hedef, istek!, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (PortalTaksitTavaniGecersizException ex)
        {
            // This 400 body has kod and message but no madeni flag, unlike the other handlers'
            // business errors.
            return Results.Json(new { kod = ex.Kod, message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            // Any other failure, including from the scope calls in the loop, is logged and
            // returned as 500.
            logger.LogError(ex, "Portal taksit tavanı yazılamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Taksit tavanı kaydedilemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>GET /portal-hesap/liste — portal hesap listesi; kapsama göre filtreleme servis katmanında.</summary>
    private static async Task<IResult> ListeAsync(
        HttpContext ctx, IPortalHesapService service, ILogger<Program> logger, IHostEnvironment env,
        IOptions<PortalDavetOptions> portalOptions)
    {
        // Takes no IAuthScopeService; access for the list rests on the flags passed to the
        // service.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;

        // Computed outside the try; the full-access flag and the caller's KullaniciId are the only
        // scope inputs given to ListeleAsync.
        var tamErisim = ApiKeyMiddlewareExtensions.HasFullAccess(login);
        try
        {
            // The list the service returns is sent without further filtering in this handler.
            var liste = await service.ListeleAsync(tamErisim, login.KullaniciId, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex)
        {
            // Logs the caller's id, since this route has no account id.
            logger.LogError(ex, "Portal hesap listesi alınamadı — kullanici: {Id}", login.KullaniciId);
            return Results.Json(ErrorResponse.From("Portal hesapları listelenemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>GET /portal-hesap/oneri?cariKod=...&amp;srmrkKodu=... — cari için önerilen kullanıcı adı.</summary>
    private static async Task<IResult> OneriAsync(
        string? cariKod, string? srmrkKodu,
        HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate as the per-account handlers, but no account is loaded because the
        // suggestion is keyed by cari code.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;
        // Only cariKod is required; srmrkKodu is optional and reaches the service possibly null.
        if (string.IsNullOrWhiteSpace(cariKod)) return Results.Json(ErrorResponse.Of("Cari kodu gerekli."), statusCode: StatusCodes.Status400BadRequest);

        // Access is checked on cariKod as received, outside the try block.
        var erisim = await scope.CanAccessCariAsync(cariKod, login, ctx.RequestAborted);
        if (!erisim) return ApiResults.ScopeDenied(null);

        try
        {
            // The service is asked for a username suggestion for this cari and optional srmrkKodu,
            // and its DTO is returned unchanged.
            var dto = await service.OneriAsync(cariKod, srmrkKodu, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the service becomes 400 with the exception's own message.
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Portal hesap önerisi alınamadı — cari: {Cari}", cariKod);
            return Results.Json(ErrorResponse.From("Kullanıcı adı önerisi alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>POST /portal-hesap — yeni portal hesabı açar; çağıranın cariye erişimi olmalıdır.</summary>
    private static async Task<IResult> OlusturAsync(
        PortalHesapOlusturIstek body, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate; creation has no account id, so access is checked on the cari named in
        // the body.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;
        // A null body or blank CariKod is rejected with 400 before any scope call.
        if (body == null || string.IsNullOrWhiteSpace(body.CariKod))
            return Results.Json(ErrorResponse.Of("Cari kodu gerekli."), statusCode: StatusCodes.Status400BadRequest);

        // Access is checked on body.CariKod as sent; it is not trimmed first.
        var erisim = await scope.CanAccessCariAsync(body.CariKod, login, ctx.RequestAborted);
        if (!erisim) return ApiResults.ScopeDenied(null);

        // The full-access flag is passed to OlusturAsync along with the caller's id and name.
        var tamErisim = ApiKeyMiddlewareExtensions.HasFullAccess(login);
        try
        {
            // Business rule violations come back as the typed exceptions caught below, each with
            // its own kod.
            var dto = await service.OlusturAsync(body, login.KullaniciId, login.KullaniciAdi, tamErisim, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status400BadRequest);
        }
        catch (PortalHesapAdUyumsuzException ex)
        {
            // 400 when the requested name does not fit the account's title; oneri carries the
            // service's alternative name.
            return Results.Json(new { madeni = true, kod = "ad_unvanla_uyumsuz", message = ex.Message, oneri = ex.Oneri }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (PortalHesapAdiCakismaException ex)
        {
            // 409 when the name is already taken; kopya is set to true and oneri carries an
            // alternative.
            return Results.Json(new { madeni = true, kod = "ad_cakismasi", message = ex.Message, kopya = true, oneri = ex.Oneri }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (PortalHesapVarException ex)
        {
            // 409 when accounts already exist; mevcutHesaplar lists them for the client.
            return Results.Json(new { madeni = true, kod = "hesap_mevcut", message = ex.Message, mevcutHesaplar = ex.MevcutHesaplar }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (PortalHesapAdiUretilemediException ex)
        {
            // 409 when the service could not produce a username.
            return Results.Json(new { madeni = true, kod = "ad_bulunamadi", message = ex.Message }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (Exception ex)
        {
            // body is non-null here because a null body returned 400 before the try.
            logger.LogError(ex, "Portal hesabı açılamadı — cari: {Cari}", body.CariKod);
            return Results.Json(ErrorResponse.From("Portal hesabı açılamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>Şifre Yenile — mevcut hesabın şifresini yeniler, kullanıcı adı değişmez.</summary>
    private static async Task<IResult> SifreYenileAsync(
        int id, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        // Same inline gate; the renewal is refused further down for pasif accounts.
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // An unknown id gives 404 before any access check.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            if (!erisim) return ApiResults.ScopeDenied(null);

            // Pasif hesabın şifresi yenilenmez.
            if (!hedef.Aktif)
                return Results.Json(new { madeni = true, kod = "hesap_pasif", message = "Bu hesap pasif durumda; şifresi yenilenemez. Önce hesabın yeniden aktifleştirilmesi gerekir." }, statusCode: StatusCodes.Status409Conflict);

            // Called only for an active account the caller may access; the service result is
            // returned as is.
            var dto = await service.SifreYenileAsync(hedef, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (PortalHesapBulunamadiException)
        {
            // A not-found exception from the service gets the same 404 body as the lookup above.
            return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the service becomes 400 with its message.
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Portal şifresi yenilenemedi — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Şifre yenilenemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>POST /portal-hesap/{id}/sorumluluk-merkezi — portal hesabına sorumluluk merkezi atar/değiştirir.</summary>
    private static async Task<IResult> SrmrkAtaAsync(
        int id, PortalHesapSrmrkYazIstek istek, HttpContext ctx, IPortalHesapService service, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, IOptions<PortalDavetOptions> portalOptions)
    {
        var yetkiKodu = ApiKeyMiddlewareExtensions.RequireScope(ctx, HesapScope);
        if (yetkiKodu != null) return yetkiKodu;
        var login = ctx.GetAuthIdentity();
        if (login == null) return ApiResults.Unauthorized("Bu işlem için oturum gerekiyor.");
        if (login.Scope == "customer:self") return ApiResults.ScopeDenied(null);
        var ozellikRed = OzellikKapisi(login, portalOptions);
        if (ozellikRed != null) return ozellikRed;

        try
        {
            // The account is loaded and its own CariKod checked before the request body is used.
            var hedef = await service.HesapGetirAsync(id, ctx.RequestAborted);
            if (hedef == null) return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);

            var erisim = await scope.CanAccessCariAsync(hedef.CariKod, login, ctx.RequestAborted);
            if (!erisim) return ApiResults.ScopeDenied(null);

            // istek is passed without checks in this handler; an invalid merkez surfaces as
            // PortalHesapSrmrkGecersizException and a clash with existing accounts as
            // PortalHesapVarException.
            var dto = await service.SrmrkAtaAsync(hedef, istek, login.KullaniciId, login.KullaniciAdi, ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (PortalHesapSrmrkGecersizException ex)
        {
            // Validation failures here are always 400, never the 409 that GrMerkezRedYaniti uses
            // for tek_merkez.
            return Results.Json(new { madeni = true, kod = ex.Kod, message = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (PortalHesapVarException ex)
        {
            // 409 with the clashing accounts in mevcutHesaplar, the same shape OlusturAsync uses.
            return Results.Json(new { madeni = true, kod = "hesap_mevcut", message = ex.Message, mevcutHesaplar = ex.MevcutHesaplar }, statusCode: StatusCodes.Status409Conflict);
        }
        catch (PortalHesapBulunamadiException)
        {
            // A not-found exception from the service maps to 404.
            return Results.Json(ErrorResponse.Of("Portal hesabı bulunamadı."), statusCode: StatusCodes.Status404NotFound);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the route id and returned as 500.
            logger.LogError(ex, "Portal hesabına sorumluluk merkezi atanamadı — hesapId: {Id}", id);
            return Results.Json(ErrorResponse.From("Sorumluluk merkezi atanamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
