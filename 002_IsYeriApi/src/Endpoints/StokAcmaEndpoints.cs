/*
 * Maps three endpoints for opening a new stock card, all gated by the same four sales scopes. One
 * returns the opening options together with whether the caller may see them. Another checks
 * whether a stock code is free, and the third creates the card. Every handler hands the work to
 * IStokAcmaService with the request's abort token and turns failures into logged JSON error
 * responses. The create endpoint runs its checks in a fixed order: scope, session, feature switch,
 * then the caller's user-number mapping. After calling the service, it maps each known service
 * exception to its own status code.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Yeni stok (ürün kartı) açma uçları: açma seçenekleri, stok kodunun müsaitliği ve kartın
/// oluşturulması. Kayıtlar kullanıcının Mikro kullanıcı numarasıyla açılır.
/// </summary>
public static class StokAcmaEndpoints
{
    /// <summary>
    /// This is the allowed set handed to RequireScope by every endpoint in this class.
    /// </summary>
    private static readonly string[] StokAcmaScope = new[]
    {
        "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu",
    };

    // Özellik kapalıyken 503 ile dönen kod ve mesaj.
    private const string KapaliKod = "ozellik_kapali";
    private const string KapaliMesaj =
        "Stok açma henüz kullanıma açılmadı. Yeni ürün kartı için ofisle görüşün.";

    public static IEndpointRouteBuilder MapStokAcmaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/stoklar/acma-secenekleri", async (
            HttpContext httpContext, IStokAcmaService service,
            IOptions<StokOptions> stokOptions, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var gate = httpContext.RequireScope(StokAcmaScope);
            if (gate != null) return gate;

            try
            {
                // The options endpoint stays open when the feature is off; the switch result is
                // passed to the service as a flag instead. A missing identity passes a null scope
                // to AcikMi.
                var secenekleriGorebilir = stokOptions.Value.AcikMi(
                    httpContext.GetAuthIdentity()?.Scope);
                var sonuc = await service.SecenekleriGetirAsync(
                    secenekleriGorebilir, httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Stok açma seçenekleri alınamadı");
                return Results.Json(ErrorResponse.From(
                    "Stok açma seçenekleri alınamadı.", e, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }).Produces<StokAcmaSecenekleriSonucu>();

        app.MapGet("/stoklar/kod-musait", async (
            string kod, HttpContext httpContext, IStokAcmaService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var gate = httpContext.RequireScope(StokAcmaScope);
            if (gate != null) return gate;

            try
            {
                // The service signals an empty code by returning null, which becomes 400; any
                // other answer is returned as is.
                var sonuc = await service.KodMusaitMiAsync(kod, httpContext.RequestAborted);
                return sonuc is null
                    ? Results.BadRequest(ErrorResponse.Of("Stok kodu boş olamaz."))
                    : Results.Json(sonuc);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Stok kodu kontrol edilemedi — kod: {Kod}", kod);
                return Results.Json(ErrorResponse.From("Stok kodu kontrol edilemedi.", e, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }).Produces<StokKodMusaitDto>();

        // The feature switch comes through IOptions, which keeps the value bound on first read.
        // The mapping rule comes through IOptionsMonitor and so follows configuration changes on
        // the next request.
        app.MapPost("/stoklar", async (
            StokAcmaIstek istek, HttpContext httpContext, IStokAcmaService service,
            IOptions<StokOptions> stokOptions, IOptionsMonitor<MikroDamgaKurali> damga,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            var gate = httpContext.RequireScope(StokAcmaScope);
            if (gate != null) return gate;
            // The identity is checked for null even after the scope gate, since its scope and user
            // numbers feed every step below.
            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return ApiResults.Unauthorized("Oturum gerekli — lütfen yeniden giriş yapın.");

            // Özellik kapalıyken doğrudan POST ile de stok açılamaz.
            if (!stokOptions.Value.AcikMi(identity.Scope))
                return Results.Json(new { hata = true, kod = KapaliKod, mesaj = KapaliMesaj },
                    statusCode: StatusCodes.Status503ServiceUnavailable);

            // Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır;
            // eşleşmesi olmayan kullanıcı yazmadan durdurulur.
            if (damga.CurrentValue.UrundeEslemesiz(identity.MikroKullaniciNo))
                return ApiResults.Forbidden(
                    "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt " +
                    "yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz " +
                    "Kullanıcılar ekranından Mikro numaranızı girmeli.");

            try
            {
                // The caller's id, name and mapped user number go to the service for stamping the
                // new card. A client disconnect cancels the call through the abort token and lands
                // in the general catch as a 500.
                var sonuc = await service.StokAcAsync(
                    istek, identity.KullaniciId, identity.KullaniciAdi,
                    identity.MikroKullaniciNo, httpContext.RequestAborted);

                // The Location path escapes the stock code, so a code such as A/1 becomes
                // /stoklar/A%2F1 and stays a single path segment.
                return Results.Created(
                    $"/stoklar/{Uri.EscapeDataString(sonuc.StokKod)}", sonuc);
            }
            catch (GecersizStokAcmaIstegiException e)
            {
                // Validation failures from the service come back as 400 with the exception message
                // and are not logged.
                return Results.BadRequest(ErrorResponse.Of(e.Message));
            }
            // Stok kodu zaten kullanımda — 409, 500 değil.
            catch (StokKoduKullanimdaException e)
            {
                // Logged as a warning without the exception object; only the clashing code is
                // recorded.
                logger.LogWarning("Stok kodu kullanımda — kod: {Kod}", e.Kod);
                return Results.Json(ErrorResponse.Of(e.Message),
                    statusCode: StatusCodes.Status409Conflict);
            }
            catch (StokAcmaIstegiIsleniyorException e)
            {
                // This is also a 409: the service reports that a request with this id is still
                // being processed.
                logger.LogWarning("Stok açma isteği hâlâ işleniyor — istek: {Istek}", e.IstekKimligi);
                return Results.Json(ErrorResponse.Of(e.Message),
                    statusCode: StatusCodes.Status409Conflict);
            }
            catch (Exception e)
            {
                // Any other failure is logged with the caller's id and answered with 500;
                // ErrorResponse.From also receives the host environment.
                logger.LogError(e, "Stok açılamadı — kullanici: {Kullanici}", identity.KullaniciId);
                return Results.Json(ErrorResponse.From("Stok açılamadı.", e, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }).Produces<StokAcmaSonucu>(StatusCodes.Status201Created);

        return app;
    }
}
