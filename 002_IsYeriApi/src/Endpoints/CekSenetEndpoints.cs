/*
 * Maps the cheque and promissory-note HTTP routes. Four read routes pass straight through to
 * ICekSenetService, and the image routes (list, fetch, upload, delete) work against the
 * CekGorselDeposu store. Every handler first calls RequireScope with the shared Roller array and
 * returns early when that yields a result. Service-backed handlers share one error shape: a client
 * abort becomes 499, and any other exception is logged and returned as 500 through
 * ErrorResponse.From. Image handlers validate the route values through the store's static helpers
 * before the store is touched, and only the upload also asks the service whether the cheque
 * exists.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Portföydeki çekler ve senetler. Liste, "şu an içeride" portföyü; çıkış listesi, banka/müşteriye
/// verilenler. Görsel yönetimi çek fotoğrafları içindir. Tüm çağrılar sales:yonetici gerektirir.
/// </summary>
public static class CekSenetEndpoints
{
    /// <summary>
    /// Every handler in this class passes this one array to RequireScope, so editing it changes
    /// access for all routes at once.
    /// </summary>
    private static readonly string[] Roller = ["sales:yonetici"];

    /// <summary>
    /// Returns the same builder it received, so the call can be chained in startup code.
    /// </summary>
    public static IEndpointRouteBuilder MapCekSenetEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/cek-senet/portfoy", async (
                bool? vadesiGecenler, HttpContext httpContext, ICekSenetService service,
                ILogger<Program> logger, IHostEnvironment env) =>
        {
            // RequireScope yields a result only when access is refused; the `is { }` pattern binds
            // that non-null result and returns it, so the service is never called for an
            // unauthorised request.
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            try
            {
                // The query value is nullable, so a missing parameter and an explicit false both
                // become false; only `?vadesiGecenler=true` passes true.
                var sonuc = await service.GetPortfoyAsync(vadesiGecenler == true, httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                // The filter limits this branch to cancellations caused by the client aborting; a
                // cancellation from any other source falls through to the general catch and
                // becomes a 500.
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                // The same text is logged and sent back; the response also receives the exception
                // and host environment through ErrorResponse.From.
                logger.LogError(ex, "Portföydeki çek/senet listesi alınamadı.");
                return Results.Json(ErrorResponse.From("Portföydeki çek/senet listesi alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<IReadOnlyList<IsYeriApi.Contracts.CekSenet.CekSenetDto>>(StatusCodes.Status200OK);

        // Same shape as the portfolio route, with no query parameters.
        app.MapGet("/cek-senet/cikislar", async (
                HttpContext httpContext, ICekSenetService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            try
            {
                var sonuc = await service.GetCikislarAsync(httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Çek/senet çıkış listesi alınamadı.");
                return Results.Json(ErrorResponse.From("Çek/senet çıkış listesi alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<IReadOnlyList<IsYeriApi.Contracts.CekSenet.CekSenetDto>>(StatusCodes.Status200OK);

        // Same pattern as the other list routes, backed by GetFirmaCekleriAsync.
        app.MapGet("/cek-senet/firma-cekleri", async (
                HttpContext httpContext, ICekSenetService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            try
            {
                var sonuc = await service.GetFirmaCekleriAsync(httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Firma çekleri listesi alınamadı.");
                return Results.Json(ErrorResponse.From("Firma çekleri listesi alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<IReadOnlyList<IsYeriApi.Contracts.CekSenet.CekSenetDto>>(StatusCodes.Status200OK);

        // Image routes are registered here, between the list routes and the summary route.
        MapGorseller(app);

        // Returns a single summary object rather than a list.
        app.MapGet("/cek-senet/ozet", async (
                HttpContext httpContext, ICekSenetService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            try
            {
                var sonuc = await service.GetOzetAsync(httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Çek/senet özeti alınamadı.");
                return Results.Json(ErrorResponse.From("Çek/senet özeti alınamadı.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<IsYeriApi.Contracts.CekSenet.CekSenetOzetDto>(StatusCodes.Status200OK);

        // Returning the builder keeps the extension chainable.
        return app;
    }

    /// <summary>
    /// Çek görselleri (fotoğraflar). `{guid}` = çekin guid'i; GET /cek-senet/portfoy'dan/çıkışlardan
    /// + /cek-senet/firma-cekleri'nden alınır.
    /// </summary>
    private static void MapGorseller(IEndpointRouteBuilder app)
    {
        // Listing reads only the store; no service call checks that the cheque exists.
        app.MapGet("/cek-senet/{guid}/gorseller", (
                string guid, HttpContext httpContext, CekGorselDeposu depo) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            // CekAnahtari both validates the route guid and produces the key the store uses; a
            // failure returns 400 before the store is touched.
            if (!CekGorselDeposu.CekAnahtari(guid, out var anahtar))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz çek kimliği."));

            return Results.Json(depo.Liste(anahtar));
        })
        .Produces<IReadOnlyList<IsYeriApi.Contracts.CekSenet.CekGorselDto>>(StatusCodes.Status200OK);

        app.MapGet("/cek-senet/{guid}/gorseller/{id}", (
                string guid, string id, HttpContext httpContext, CekGorselDeposu depo) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            // Both values must pass validation before a path is requested, and either failure gets
            // the same 400 message.
            if (!CekGorselDeposu.CekAnahtari(guid, out var anahtar) || !CekGorselDeposu.IdGecerli(id))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz görsel kimliği."));

            // Yol returns null when the store has no such image, which becomes a 404.
            var yol = depo.Yol(anahtar, id);
            if (yol is null) return Results.NotFound(ErrorResponse.Of("Görsel bulunamadı."));

            // nosniff stops browsers from guessing a content type other than the one sent, and
            // max-age 86400 caches the image privately for 24 hours.
            httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
            httpContext.Response.Headers["Cache-Control"] = "private, max-age=86400";
            // The content type comes from the id's extension via MimeUzantidan.
            return Results.File(yol, CekGorselDeposu.MimeUzantidan(id));
        });

        app.MapPost("/cek-senet/{guid}/gorseller", async (
                string guid, HttpContext httpContext, ICekSenetService service, CekGorselDeposu depo,
                ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            if (!CekGorselDeposu.CekAnahtari(guid, out var anahtar))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz çek kimliği."));
            // Checked before ReadFormAsync, which throws on a non-form body; without this guard a
            // wrong content type would surface as a 500 instead of a 400.
            if (!httpContext.Request.HasFormContentType)
                return Results.BadRequest(ErrorResponse.Of("multipart/form-data bekleniyor."));

            try
            {
                var ct = httpContext.RequestAborted;
                var form = await httpContext.Request.ReadFormAsync(ct);
                // A field named "file" is preferred; otherwise the first uploaded file is used,
                // and an upload with no files yields null.
                var dosya = form.Files["file"] ?? (form.Files.Count > 0 ? form.Files[0] : null);
                if (dosya is null || dosya.Length == 0) return Results.BadRequest(ErrorResponse.Of("Dosya boş."));
                // The message uses integer division, so the limit is shown rounded down to whole
                // megabytes; a limit of 5,242,880 bytes shows as 5 MB.
                if (dosya.Length > CekGorselDeposu.MaxBoyutBayt)
                    return Results.BadRequest(ErrorResponse.Of($"Maksimum {CekGorselDeposu.MaxBoyutBayt / 1024 / 1024} MB."));

                // Bilinmeyen bir çeke görsel bağlanamaz.
                if (!await service.CekVarMiAsync(Guid.Parse(anahtar), ct))
                    return Results.NotFound(ErrorResponse.Of("Çek bulunamadı."));

                // The cheque's existence is confirmed before the upload is buffered, so an unknown
                // cheque costs no copy.
                byte[] veri;
                // The stream is presized to the upload length, and the int cast cannot overflow
                // because the length has already been capped at MaxBoyutBayt.
                await using (var ms = new MemoryStream((int)dosya.Length))
                {
                    // The whole file is copied into memory because EkleAsync takes the bytes
                    // rather than a stream.
                    await dosya.CopyToAsync(ms, ct);
                    veri = ms.ToArray();
                }

                // EkleAsync reports rejection through a message instead of an exception; a
                // non-null message becomes a 400, and otherwise the returned image record is used.
                var (gorsel, hata) = await depo.EkleAsync(anahtar, veri, ct);
                if (hata is not null) return Results.BadRequest(ErrorResponse.Of(hata));

                // The user id is read with a null-conditional, so the log entry is still written
                // when no auth identity is present.
                logger.LogInformation("Çek görseli eklendi: {Cek} {Id} ({Boyut} bayt, kullanıcı {Kullanici}).",
                    anahtar, gorsel.Id, gorsel.Boyut, httpContext.GetAuthIdentity()?.KullaniciId);
                // Answers 201 with the stored image's DTO, whose Id is what the GET and DELETE
                // routes take as `{id}`.
                return Results.Json(gorsel, statusCode: StatusCodes.Status201Created);
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
            }
            catch (Exception ex)
            {
                // anahtar is assigned before the try, so it is available here for the log entry.
                logger.LogError(ex, "Çek görseli eklenemedi: {Cek}.", anahtar);
                return Results.Json(ErrorResponse.From("Görsel kaydedilemedi.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        })
        .Produces<IsYeriApi.Contracts.CekSenet.CekGorselDto>(StatusCodes.Status201Created);

        // Deletion works on the store alone, with no service call.
        app.MapDelete("/cek-senet/{guid}/gorseller/{id}", (
                string guid, string id, HttpContext httpContext, CekGorselDeposu depo,
                ILogger<Program> logger) =>
        {
            if (httpContext.RequireScope(Roller) is { } reddedilen) return reddedilen;
            if (!CekGorselDeposu.CekAnahtari(guid, out var anahtar) || !CekGorselDeposu.IdGecerli(id))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz görsel kimliği."));

            // Sil returns false when nothing matched, which becomes a 404.
            if (!depo.Sil(anahtar, id)) return Results.NotFound(ErrorResponse.Of("Görsel bulunamadı."));

            logger.LogInformation("Çek görseli silindi: {Cek} {Id} (kullanıcı {Kullanici}).",
                anahtar, id, httpContext.GetAuthIdentity()?.KullaniciId);
            // A successful delete returns 204 with no body.
            return Results.NoContent();
        });
    }
}
