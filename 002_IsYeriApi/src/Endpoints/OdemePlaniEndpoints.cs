/*
 * Maps the payment-plan HTTP routes under /patron/odemeler and sends every route except /erisim
 * through Calistir, which checks access against the configured user list before running the
 * route's work. Kapi is the gate: it answers 401 when the request has no identity, answers 403
 * when that identity is not allowed, and returns null to let the work run. Calistir turns service
 * exceptions into responses: argument errors become 400, a missing payment table becomes 503,
 * client aborts become 499, and anything else is logged and becomes 500. The write routes pass the
 * caller's id and name to the service through Kullanici.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

public static class OdemePlaniEndpoints
{
    /// <summary>
    /// These message constants are sent to the client as ErrorResponse bodies. YetkiYok is
    /// internal, while the others are private to this class.
    /// </summary>
    private const string OturumGerekli = "Bu işlem için kullanıcı oturumu gerekiyor.";
    internal const string YetkiYok = "Ödemeler ekranı için yetkiniz yok.";

    /// <summary>
    /// Sent with 503 whenever the service throws OdemeTablosuYokException, whichever route was
    /// called.
    /// </summary>
    private const string TabloYokMesaji = "Ödeme tablosu henüz kurulmadı; bu işlem şu an yapılamıyor.";
    private const string SatirYok = "Ödeme satırı bulunamadı ya da zaten plandan çıkarılmış.";
    private const string MikroKalemiYok = "Bu kalem artık Mikro'da açık değil.";
    private const string GeriAlinacakYok = "Geri alınacak satır bulunamadı ya da zaten planda.";

    public static IEndpointRouteBuilder MapOdemePlaniEndpoints(this IEndpointRouteBuilder app)
    {
        var grup = app.MapGroup("/patron/odemeler");

        // This route does not use Calistir, so a signed-in user without access never gets a 403
        // here. Options are read through CurrentValue on every request, so reloaded user lists
        // take effect without a restart.
        grup.MapGet("/erisim", (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar) =>
            {
                var kimlik = ctx.GetAuthIdentity();
                if (kimlik is null)
                {
                    return Results.Json(ErrorResponse.Of(OturumGerekli),
                        statusCode: StatusCodes.Status401Unauthorized);
                }

                // Yetki yoksa da 200 döner; ekran kartı göstermek için Erisim alanına bakar.
                return Results.Json(new PatronOdemeErisimDto
                {
                    Erisim = OdemePlaniErisimi.Var(kimlik, ayar.CurrentValue.Kullanicilar)
                });
            })
            .Produces<PatronOdemeErisimDto>()
            .Produces<ErrorResponse>(401);

        grup.MapGet("", async (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
                IOdemePlaniService servis, ILogger<Program> logger, IHostEnvironment env,
                bool? yenile) =>
            await Calistir(ctx, ayar, logger, env, "Ödeme planı alınamadı.",
                async (_, ct) =>
                {
                    // When the query value is absent, the service receives false.
                    var liste = await servis.ListeAsync(yenile ?? false, ct);
                    return Results.Json(liste);
                }))
            .Produces<PatronOdemelerDto>()
            .Produces<ErrorResponse>(403);

        grup.MapPost("", async (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
                IOdemePlaniService servis, ILogger<Program> logger, IHostEnvironment env,
                PatronOdemeEkleIstegi istek) =>
            await Calistir(ctx, ayar, logger, env, "Ödeme satırı eklenemedi.",
                async (kimlik, ct) =>
                {
                    // On success this returns 201 with whatever item the service returns. Invalid
                    // input is expected to surface as an ArgumentException, which Calistir turns
                    // into a 400.
                    var donen = await servis.EkleAsync(istek, Kullanici(kimlik), ct);
                    return Results.Json(donen, statusCode: StatusCodes.Status201Created);
                }))
            .Produces<PatronOdemeKalemiDto>(201)
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(403).Produces<ErrorResponse>(503);

        grup.MapPost("/cikar", async (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
                IOdemePlaniService servis, ILogger<Program> logger, IHostEnvironment env,
                PatronOdemeCikarIstegi istek) =>
            await Calistir(ctx, ayar, logger, env, "Ödeme kalemi çıkarılamadı.",
                async (kimlik, ct) => await servis.CikarAsync(istek, Kullanici(kimlik), ct) switch
                {
                    OdemeCikarSonuc.Cikarildi => Results.NoContent(),
                    OdemeCikarSonuc.MikroKalemiYok => Results.Json(ErrorResponse.Of(MikroKalemiYok),
                        statusCode: StatusCodes.Status404NotFound),
                    _ => Results.Json(ErrorResponse.Of(SatirYok), statusCode: StatusCodes.Status404NotFound)
                }))
            .Produces(204)
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(403).Produces<ErrorResponse>(404).Produces<ErrorResponse>(503);

        grup.MapPost("/geri-al", async (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
                IOdemePlaniService servis, ILogger<Program> logger, IHostEnvironment env,
                PatronOdemeGeriAlIstegi istek) =>
            await Calistir(ctx, ayar, logger, env, "Ödeme satırı geri alınamadı.",
                async (kimlik, ct) =>
                {
                    var geriAlindi = await servis.GeriAlAsync(istek, Kullanici(kimlik), ct);
                    // A false result from the service, meaning nothing was restored, is reported
                    // as 404 rather than as an error.
                    return geriAlindi
                        ? Results.NoContent()
                        : Results.Json(ErrorResponse.Of(GeriAlinacakYok),
                            statusCode: StatusCodes.Status404NotFound);
                }))
            .Produces(204)
            .Produces<ErrorResponse>(400)
            .Produces<ErrorResponse>(403).Produces<ErrorResponse>(404).Produces<ErrorResponse>(503);

        grup.MapGet("/cikarilanlar", async (HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
                IOdemePlaniService servis, ILogger<Program> logger, IHostEnvironment env,
                int? gun) =>
            await Calistir(ctx, ayar, logger, env, "Çıkarılan ödemeler alınamadı.",
                async (_, ct) => Results.Json(await servis.CikarilanlarAsync(gun, ct))))
            .Produces<PatronOdemeCikarilanlarDto>()
            .Produces<ErrorResponse>(403);

        return app;
    }

    // Erişim reddinde döner; null ise devam edilir.
    internal static IResult? Kapi(HttpContext ctx, OdemePlaniOptions ayar)
    {
        var kimlik = ctx.GetAuthIdentity();
        if (kimlik is null)
        {
            return Results.Json(ErrorResponse.Of(OturumGerekli),
                statusCode: StatusCodes.Status401Unauthorized);
        }

        return OdemePlaniErisimi.Var(kimlik, ayar.Kullanicilar)
            ? null
            : ApiResults.Forbidden(YetkiYok);
    }

    // Erişim geçildiyse (kimlik null değil) işi yapar; tablo yoksa 503 döner.
    private static async Task<IResult> Calistir(HttpContext ctx, IOptionsMonitor<OdemePlaniOptions> ayar,
        ILogger logger, IHostEnvironment env, string hataMesaji,
        Func<TokenValidationResult, CancellationToken, Task<IResult>> is_)
    {
        // The gate runs before the try block, so a 401 or 403 is never logged or converted into a
        // 500.
        if (Kapi(ctx, ayar.CurrentValue) is { } hata) return hata;
        // Kapi returns null only after it has found an identity, so the null-forgiving operator
        // holds here.
        var kimlik = ctx.GetAuthIdentity()!;

        try
        {
            // The request's abort token is handed to the work, so a client disconnect can cancel
            // service calls.
            return await is_(kimlik, ctx.RequestAborted);
        }
        catch (ArgumentException ex)
        {
            // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException,
            // so they also become a 400 carrying their own message. This catch must stay above the
            // general Exception catch.
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: StatusCodes.Status400BadRequest);
        }
        catch (OdemeTablosuYokException ex)
        {
            logger.LogError(ex, "Ödemeler: {Mesaj}", hataMesaji);
            return Results.Json(ErrorResponse.Of(TabloYokMesaji), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            // The filter matches only when the client aborted the request. Cancellations from any
            // other source fall through to the 500 branch below.
            return Results.StatusCode(499);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Mesaj}", hataMesaji);
            // The route-specific hataMesaji is both logged and returned. ErrorResponse.From also
            // receives the environment.
            return Results.Json(ErrorResponse.From(hataMesaji, ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    /// <summary>
    /// Carries only the id and name from the validated token into the service calls.
    /// </summary>
    private static OdemePlaniKullanici Kullanici(TokenValidationResult kimlik) =>
        new(kimlik.KullaniciId, kimlik.KullaniciAdi);
}
