/*
 * Serves, replaces and removes a company logo kept on disk under the web root, in two variants,
 * normal and dark theme, through six routes that share three handlers switched by a koyu flag.
 * Reads need no identity and return the stored bytes with protective and caching headers. Uploads
 * and deletes first pass the developer gate. An upload buffers the body up to a byte cap, checks
 * it against its Content-Type through FirmaLogosu, writes it into the variant folder and returns a
 * version and address. A delete clears the local file and reports which logo, if any, still
 * resolves in that folder.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Firma;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Hosting;

namespace IsYeriApi.Endpoints;

// ═══════════════════════════════════════════════════════════════════════════════
// FİRMA LOGOSU
//
// OKUMADA İZİN YOK. Logo herkese gösterilen, gizli olmayan bir varlık.
// YAZMADA ve silmede GELİŞTİRİCİ ŞART.
// ═══════════════════════════════════════════════════════════════════════════════

public static class FirmaLogoEndpoints
{
    /// <summary>
    /// Upper bound in bytes on the buffered upload body; the read loop rejects any chunk that would
    /// push the total above it.
    /// </summary>
    private const int OkumaTavani = 525312;

    /// <summary>
    /// Each path is mapped twice, plain and /koyu, to the same handler with only the koyu argument
    /// changed, so editing a handler changes both variants.
    /// </summary>
    public static IEndpointRouteBuilder MapFirmaLogoEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/firma/logo", (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            Oku(httpContext, env, logger, koyu: false))
            .Produces<byte[]>(StatusCodes.Status200OK, "image/svg+xml", "image/png", "image/jpeg", "image/webp")
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapPut("/firma/logo", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            await YukleAsync(httpContext, env, logger, koyu: false))
            .Produces<FirmaLogoYuklemeDto>();

        app.MapDelete("/firma/logo", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            await SilAsync(httpContext, env, logger, koyu: false))
            .Produces<FirmaLogoSilmeDto>();

        app.MapGet("/firma/logo/koyu", (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            Oku(httpContext, env, logger, koyu: true))
            .Produces<byte[]>(StatusCodes.Status200OK, "image/svg+xml", "image/png", "image/jpeg", "image/webp")
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapPut("/firma/logo/koyu", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            await YukleAsync(httpContext, env, logger, koyu: true))
            .Produces<FirmaLogoYuklemeDto>();

        app.MapDelete("/firma/logo/koyu", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger) =>
            await SilAsync(httpContext, env, logger, koyu: true))
            .Produces<FirmaLogoSilmeDto>();

        return app;
    }

    /// <summary>
    /// Label used only in log messages; SilAsync lowercases it.
    /// </summary>
    private static string Ad(bool koyu) => koyu ? "Koyu tema logosu" : "Firma logosu";

    // ---------------------------------------------------------------
    // OKUMA
    // ---------------------------------------------------------------
    private static IResult Oku(HttpContext httpContext, IWebHostEnvironment env, ILogger logger, bool koyu)
    {
        // Resolves the variant folder and asks FirmaLogosu.Coz which file serves from it; null
        // means no logo and becomes a 404 whose text depends on the variant.
        var dosya = FirmaLogosu.Coz(FirmaLogosu.VaryantKlasoru(KlasorYolu(env), koyu));
        if (dosya is null)
        {
            return Results.NotFound(ErrorResponse.Of(koyu
                ? "Bu kuruluma tanımlı koyu tema logosu yok."
                : "Bu kuruluma tanımlı logo yok."));
        }

        try
        {
            // The whole file is read into memory; a read failure, such as the file vanishing after
            // resolution, falls to the catch and becomes a 500.
            var veri = File.ReadAllBytes(dosya.TamYol);
            // nosniff keeps browsers to the type set by IcerikTuru instead of guessing one from
            // the bytes.
            httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // Dosyanın kendisinin betik çalıştırmasına izin verilmiyor.
            httpContext.Response.Headers["Content-Security-Policy"] = "default-src 'none'";
            // Cached privately for 86400 seconds, one day, and marked immutable, so a client may
            // keep the old bytes that long without revalidating.
            httpContext.Response.Headers.CacheControl = "private, max-age=86400, immutable";
            return Results.File(veri, FirmaLogosu.IcerikTuru(dosya.Uzanti));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Ad} okunamadı — {Yol}", Ad(koyu), dosya.TamYol);
            return Results.Json(ErrorResponse.From("Logo okunamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    // ---------------------------------------------------------------
    // GÖNDERİM
    // ---------------------------------------------------------------
    private static async Task<IResult> YukleAsync(HttpContext httpContext, IWebHostEnvironment env, ILogger logger, bool koyu)
    {
        // The gate runs before the body is touched, so a rejected request never has its body read.
        var red = GelistiriciKapisi(httpContext);
        if (red is not null) return red;

        // The extension comes only from the Content-Type header; a missing or unknown type gives
        // 400 before any body is read.
        var uzanti = FirmaLogosu.UzantiCoz(httpContext.Request.ContentType);
        if (uzanti is null)
        {
            return Results.BadRequest(ErrorResponse.Of(
                "Content-Type tanınmadı. Kabul edilenler: image/svg+xml, image/png, image/jpeg, image/webp."));
        }

        // Tavan aşımında DUR — diskin ve belleğin altına girilmiyor.
        byte[] veri;
        // Cancellation is left out of the catch so an aborted request propagates instead of
        // turning into a 400; any other read failure becomes a 400.
        try
        {
            using var bellek = new MemoryStream(64 * 1024);
            var tampon = new byte[16 * 1024];
            int okunan;
            // Reads 16 KB chunks into a stream that starts at 64 KB capacity, stopping early if
            // the request is aborted.
            while ((okunan = await httpContext.Request.Body.ReadAsync(tampon, httpContext.RequestAborted)) > 0)
            {
                // Checked before writing, so the stream never passes the cap: with 520000 bytes
                // held and a 16384-byte chunk, 536384 > 525312 and the request ends with 400
                // without reading further.
                if (bellek.Length + okunan > OkumaTavani)
                    return Results.BadRequest(ErrorResponse.Of("Logo en fazla 512 KB olabilir."));
                bellek.Write(tampon, 0, okunan);
            }
            veri = bellek.ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "{Ad} gövdesi okunamadı", Ad(koyu));
            return Results.BadRequest(ErrorResponse.Of("Gövde okunamadı."));
        }

        // Dogrula checks the bytes against the extension; a null reason falls back to a generic
        // message.
        if (!FirmaLogosu.Dogrula(veri, uzanti, out var sebep))
            return Results.BadRequest(ErrorResponse.Of(sebep ?? "Logo kabul edilmedi."));

        try
        {
            var klasor = FirmaLogosu.VaryantKlasoru(KlasorYolu(env), koyu);
            // The variant folder may not exist on a first upload.
            Directory.CreateDirectory(klasor);
            // Stored under the "yerel" key as yerel.<extension>, for example yerel.png.
            await FirmaLogosu.YazAsync(klasor, "yerel", "yerel." + uzanti, veri, httpContext.RequestAborted);

            // The version is derived from the uploaded bytes and feeds both the log and the
            // returned address.
            var surum = FirmaLogosu.Surum(veri);
            logger.LogInformation("{Ad} yüklendi — {Uzanti}, {Kb} KB, sürüm {Surum}", Ad(koyu), uzanti, veri.Length / 1024, surum);

            // Warnings are computed only for the normal logo, matching BelgelerdeGorunur, so a
            // dark-theme upload always returns Uyari as null.
            var uyari = koyu ? null : FirmaLogosu.Uyari(veri, uzanti);
            if (uyari is not null) logger.LogWarning("Firma logosu uyarısı — {Uyari}", uyari);
            return Results.Json(new FirmaLogoYuklemeDto
            {
                Kaynak = "yerel",
                Uzanti = uzanti,
                Boyut = veri.Length,
                Surum = surum,
                Adres = FirmaLogosu.Adres(surum, koyu),
                // Yalnız normal logo belgelere çizilir.
                BelgelerdeGorunur = !koyu,
                Uyari = uyari,
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Ad} yazılamadı", Ad(koyu));
            return Results.Json(ErrorResponse.From("Logo yazılamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    // ---------------------------------------------------------------
    // SİLME
    // ---------------------------------------------------------------
    private static async Task<IResult> SilAsync(HttpContext httpContext, IWebHostEnvironment env, ILogger logger, bool koyu)
    {
        var red = GelistiriciKapisi(httpContext);
        if (red is not null) return red;

        try
        {
            var klasor = FirmaLogosu.VaryantKlasoru(KlasorYolu(env), koyu);
            // Returns how many files were removed; Silindi is true only above zero, so deleting
            // when nothing exists still succeeds with Silindi false.
            var silinen = await FirmaLogosu.TemizleKilitliAsync(klasor, "yerel", httpContext.RequestAborted);

            // Koyu temada "yok" kötü sonuç DEĞİL: o durumda normal logo çizilir.
            var devralan = FirmaLogosu.Coz(klasor);
            // The folder is resolved again after clearing; a file that still resolves is the one
            // now served.
            logger.LogInformation("Yerel {Ad} silindi ({Silinen} dosya) — devralan: {Kaynak}",
                Ad(koyu).ToLowerInvariant(), silinen,
                devralan is not null ? "panel" : (koyu ? "yok (koyu temada normal logo çizilir)" : "yok"));

            // With a remaining file, its Yerel flag picks the source and its version builds the
            // address; with none, both are null.
            return Results.Json(new FirmaLogoSilmeDto
            {
                Silindi = silinen > 0,
                Kaynak = devralan is null ? null : (devralan.Yerel ? "yerel" : "lisans"),
                Adres = devralan is null ? null : FirmaLogosu.Adres(devralan.Surum, koyu),
            });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Ad} silinemedi", Ad(koyu));
            return Results.Json(ErrorResponse.From("Logo silinemedi.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static IResult? GelistiriciKapisi(HttpContext ctx)
    {
        // A non-null result from RequireScope is returned as is; otherwise an identity must still
        // be present, and its absence gives 401.
        if (ctx.RequireScope("sales:gelistirici") is { } f) return f;
        if (ctx.GetAuthIdentity() is not null) return null;
        return ApiResults.Unauthorized("Kimlik yok — logo işlemleri için gelistirici oturumu gerekli.");
    }

    /// <summary>
    /// wwwroot/logo_firma — logoların tutulduğu klasör.
    /// </summary>
    public static string KlasorYolu(IWebHostEnvironment env) =>
        Path.Combine(env.WebRootPath ?? Path.Combine(env.ContentRootPath, "wwwroot"), "logo_firma");
}
