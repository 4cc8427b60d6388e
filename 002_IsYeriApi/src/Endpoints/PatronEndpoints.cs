/*
 * Registers the read-only patron dashboard routes under the /patron group and sends each one
 * through a shared wrapper. Every handler binds its route and query values, turns the optional
 * flags into plain bools, and passes a cancellable delegate over IPatronService to Calistir.
 * Calistir checks scope and session, runs the delegate with the request's abort token, and turns
 * the outcome into JSON: the DTO on success, 404 on null, 400 on PatronIstekHatasi, 499 on client
 * abort and 500 otherwise. The report and chart routes are added afterwards by two other mappers.
 */
using System.Security.Claims;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using IsYeriApi.Endpoints;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Endpoints;

/// <summary>Patron panosu uç noktaları.</summary>
/// <remarks>
/// <p>İş fonksiyonu bir panelin tanımlı olmamasını <c>null</c> olarak
/// dönebilir; bu durumda 404 döner.</p>
/// <p>Yalnız <code>GET</code>.</p>
/// </remarks>
public static class PatronEndpoints
{
    /// <summary>
    /// Both scopes are handed to RequireScope in Calistir, and that method decides which
    /// combination a caller must hold.
    /// </summary>
    private const string YoneticiDuzeyi = "sales:yonetici";
    private const string Mudur = "sales:mudur";
    /// <summary>
    /// Body of the 401 that Calistir returns when the scope check passed but the context carries no
    /// auth identity.
    /// </summary>
    private const string OturumGerekli = "Bu işlem için kullanıcı oturumu gerekiyor.";
    /// <summary>
    /// Used as the 404 text by both hesap routes, replacing the generic failure message when the
    /// service returns null.
    /// </summary>
    private const string PanelYok = "Bu kurulumda böyle bir panel tanımlı değil.";
    /// <summary>
    /// Used only by the taksit route, for a null result from KrediTaksitleriAsync.
    /// </summary>
    private const string SozlesmeYok = "Bu firmada böyle bir kredi sözleşmesi yok.";

    public static IEndpointRouteBuilder MapPatronEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group is served under /patron.
        var patron = app.MapGroup("/patron");

        // yenile == true maps both a missing flag and false to false, so a refresh happens only
        // when the flag is explicitly true. No bulunamadi is passed here, so a null result gives a
        // 404 whose text is the failure message.
        patron.MapGet("/pano",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string paneller,
                    [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Patron panosu alınamadı.",
                        ct => s.PanoAsync(firma, paneller, yenile == true, ct)))
            .Produces<PatronPanoDto>();

        // anahtar comes from the path segment, and a null panel yields 404 with PanelYok.
        patron.MapGet("/hesap/{anahtar}",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    string anahtar, [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Hesap paneli alınamadı.",
                        ct => s.HesapPaneliAsync(anahtar, firma, yenile == true, ct),
                        bulunamadi: PanelYok))
            .Produces<PatronHesapPaneliDto>();

        // A missing hesap query is sent to the service as an empty string. The date and tur values
        // stay raw strings, so the service does any parsing. This route takes no yenile flag.
        patron.MapGet("/hesap/{anahtar}/hareketler",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    string anahtar, [FromQuery] string firma, [FromQuery] string? hesap,
                    [FromQuery] string? baslangic, [FromQuery] string? bitis, [FromQuery] string? tur) =>
                    Calistir(ctx, l, e, "Hesap hareketleri alınamadı.",
                        ct => s.HesapHareketleriAsync(anahtar, firma, hesap ?? "", baslangic, bitis, tur, ct),
                        bulunamadi: PanelYok))
            .Produces<PatronHesapHareketleriDto>();

        // A null result gives a 404 carrying "Çek/senet durumu alınamadı.", because no bulunamadi
        // text is supplied.
        patron.MapGet("/cek-senet",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Çek/senet durumu alınamadı.",
                        ct => s.CekSenetAsync(firma, yenile == true, ct)))
            .Produces<PatronCekSenetDto>();

        patron.MapGet("/kredi-sozlesmeleri",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Kredi sözleşmeleri alınamadı.",
                        ct => s.KrediSozlesmeleriAsync(firma, yenile == true, ct)))
            .Produces<PatronKrediSozlesmeleriDto>();

        // The kod path segment goes through RotaKodHelper.Coz before it reaches the service. A
        // null table then gives a 404 with SozlesmeYok.
        patron.MapGet("/kredi-sozlesmeleri/{kod}/taksitler",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    string kod, [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Kredi taksit tablosu alınamadı.",
                        ct => s.KrediTaksitleriAsync(RotaKodHelper.Coz(kod), firma, yenile == true, ct),
                        bulunamadi: SozlesmeYok))
            .Produces<PatronKrediTaksitTablosuDto>();

        patron.MapGet("/cari",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Cari durumu alınamadı.",
                        ct => s.CariAsync(firma, yenile == true, ct)))
            .Produces<PatronCariDto>();

        // tumu follows the same rule as yenile, so only an explicit true is passed on as true.
        patron.MapGet("/masraf",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string? baslangic, [FromQuery] string? bitis,
                    [FromQuery] string? kirilim, [FromQuery] string? merkez, [FromQuery] string? grup,
                    [FromQuery] bool? tumu, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Masraf raporu alınamadı.",
                        ct => s.MasrafAsync(firma, baslangic, bitis, kirilim, merkez, grup,
                            tumu == true, yenile == true, ct)))
            .Produces<PatronMasrafDto>();

        // This takes the same filters as /masraf, plus kod, and passes them in the order
        // MasrafHareketleriAsync expects.
        patron.MapGet("/masraf/hareketler",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string? baslangic, [FromQuery] string? bitis,
                    [FromQuery] string? kirilim, [FromQuery] string? kod, [FromQuery] string? merkez,
                    [FromQuery] string? grup, [FromQuery] bool? tumu, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Masraf hareketleri alınamadı.",
                        ct => s.MasrafHareketleriAsync(firma, baslangic, bitis, kirilim, kod, merkez, grup,
                            tumu == true, yenile == true, ct)))
            .Produces<PatronMasrafHareketleriDto>();

        patron.MapGet("/proje",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string? baslangic, [FromQuery] string? bitis,
                    [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Proje raporu alınamadı.",
                        ct => s.ProjeAsync(firma, baslangic, bitis, yenile == true, ct)))
            .Produces<PatronProjeDto>();

        patron.MapGet("/stok",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string? baslangic, [FromQuery] string? bitis,
                    [FromQuery] string? kirilim, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Stok raporu alınamadı.",
                        ct => s.StokAsync(firma, baslangic, bitis, kirilim, yenile == true, ct)))
            .Produces<PatronStokDto>();

        // kirilim, proje and merkez are optional and reach the service as null when they are
        // absent.
        patron.MapGet("/nakit-akis",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] string? kirilim, [FromQuery] string? proje,
                    [FromQuery] string? merkez, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Nakit akışı alınamadı.",
                        ct => s.NakitAkisAsync(firma, kirilim, proje, merkez, yenile == true, ct)))
            .Produces<PatronNakitAkisDto>();

        patron.MapGet("/veri-durumu",
                (HttpContext ctx, IPatronService s, ILogger<Program> l, IHostEnvironment e,
                    [FromQuery] string firma, [FromQuery] bool? yenile) =>
                    Calistir(ctx, l, e, "Veri durumu alınamadı.",
                        ct => s.VeriDurumuAsync(firma, yenile == true, ct)))
            .Produces<PatronVeriDurumuDto>();

        // These two mappers receive app, not the patron group, so they do not inherit the /patron
        // prefix. Each one sets its own routes.
        PatronRaporEndpoints.MapPatronRaporEndpoints(app);
        PatronGrafikEndpoints.MapPatronGrafikEndpoints(app);

        // app is returned so that calls in startup can be chained.
        return app;
    }

    /// <summary>
    /// Yetki kapısı + oturum kontrolü + hata zarfı. Her patron uç noktası buradan
    /// geçirilir.
    /// </summary>
    internal static async Task<IResult> Calistir<T>(
        HttpContext ctx, ILogger logger, IHostEnvironment env,
        string hataMesaji, Func<CancellationToken, Task<T?>> is_,
        string? bulunamadi = null)
        where T : class
    {
        // A non-null result from RequireScope is a ready-made rejection and is returned untouched.
        // The service is never called in that case.
        var yetki = ctx.RequireScope(YoneticiDuzeyi, Mudur);
        if (yetki is not null)
        {
            return yetki;
        }

        // The identity check runs only after the scope check has passed.
        if (ctx.GetAuthIdentity() is null)
        {
            return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
        }

        try
        {
            // Passing RequestAborted lets the service stop its work when the client disconnects.
            var sonuc = await is_(ctx.RequestAborted);
            // A null result becomes a 404 whose text is bulunamadi, or hataMesaji when bulunamadi
            // is null. For example, /hesap/x returning null yields PanelYok, while /cari returning
            // null yields "Cari durumu alınamadı.".
            return sonuc is null
                ? Results.Json(ErrorResponse.Of(bulunamadi ?? hataMesaji), statusCode: 404)
                : Results.Json(sonuc);
        }
        catch (PatronIstekHatasi ex)
        {
            // The exception's own message goes back to the client as a 400 and is not logged.
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            // The filter catches only cancellations that occur while the request itself is
            // aborted. Any other OperationCanceledException falls through to the generic 500
            // branch. 499 is a non-standard code for a client that closed the connection.
            return Results.StatusCode(499);
        }
        catch (Exception ex)
        {
            // hataMesaji fills the structured {Mesaj} placeholder, and the exception is attached
            // to the log entry.
            logger.LogError(ex, "{Mesaj}", hataMesaji);
            // The 500 body is built from the fixed message, the exception and the host environment
            // together.
            return Results.Json(ErrorResponse.From(hataMesaji, ex, env), statusCode: 500);
        }
    }
}
