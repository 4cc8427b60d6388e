/*
 * Maps the stock HTTP endpoints under /stoklar and runs each request through the same pattern:
 * check the caller's scope, normalize the route code, call a stock service, then log and return a
 * JSON error with status 500 on failure. The metadata endpoint and the image endpoint use ETags,
 * so clients can skip data they already hold. PencereMaliyetiAsync is shared by the order-status
 * endpoint; it reads a single stock's cost only when the caller's role is not blocked from the
 * "stok_maliyet" operation. The PDF endpoint takes the screen's rows in the request body and
 * checks its size before doing work. It then loads images, VAT rates and costs only for the modes
 * that are switched on, and hands everything to StokListePdfService.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Stok;
using IsYeriApi.Contracts.StokMaliyet;
using IsYeriApi.Security;
using IsYeriApi.Application.Services;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Holds only an extension method and its helpers, so the endpoints are registered by calling
/// app.MapStokEndpoints() once at startup.
/// </summary>
public static class StokEndpoints
{
    /// <summary>
    /// Liste PDF'i bellek-hassas: maliyet modunda tüm maliyetler okunur, resimli modda resim sözlüğü
    /// yüklenir. Bu yüzden tek istekteki satır sayısına üst sınır konur.
    /// </summary>
    private const int AzamiPdfSatiri = 2000;

    /// <summary>
    /// Returns the cost shown in the order-status window, or null when the role is blocked, no cost
    /// exists, or the cost is not positive. The plasiyer cost is preferred and TlMaliyeti is used
    /// only when that is null. For example, plasiyer null with TlMaliyeti 12.5 gives 12.5, but
    /// plasiyer 0 gives 0 and then null, because ?? falls back on null only. Cancellation is
    /// rethrown so the caller's own cancellation handler sees it. Any other failure is logged as a
    /// warning and the window opens without a cost.
    /// </summary>
    private static async Task<decimal?> PencereMaliyetiAsync(
        HttpContext ctx, string kod, IStokMaliyetService maliyetService, IAuthService authService,
        ILogger logger, CancellationToken ct)
    {
        try
        {
            var rol = Roller.ScopedanRol(ctx.GetAuthIdentity()?.Scope);
            if (await authService.IslemEngelliMiAsync(rol, "stok_maliyet", ct)) return null;
            StokMaliyetOkuma? m = await maliyetService.GetMaliyetAsync(kod, plasiyerMi: true, ct);
            var v = m?.TlMaliyetiPlasiyer ?? m?.TlMaliyeti;
            return v is > 0 ? v : null;
        }
        catch (OperationCanceledException) { throw; } // iptal çağırana iletilir
        catch (Exception ex)
        {
            // Pencere maliyetsiz açılır.
            logger.LogWarning(ex, "Pencere maliyeti okunamadı (pencere maliyetsiz açılır) — kod: {Kod}", kod);
            return null;
        }
    }

    public static IEndpointRouteBuilder MapStokEndpoints(this IEndpointRouteBuilder app)
    {
        // The version string is the ETag, wrapped in quotes as the HTTP ETag format requires. A
        // matching If-None-Match entry, either quoted or bare, gets 304 without loading the items.
        // The ETag header is set on both the 304 and the 200 responses, so the client always holds
        // the current version.
        app.MapGet("/stoklar/metadata", async (HttpContext httpContext, IStokService service, ILogger<Program> logger, IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                try
                {
                    var version = await service.GetMetadataVersionAsync();
                    var etag = $"\"{version}\"";
                    var ifNoneMatch = httpContext.Request.Headers.IfNoneMatch;
                    // Each header value is compared as an exact string, so a version change on the
                    // server makes every cached client reload.
                    if (ifNoneMatch.Count > 0
                        && ifNoneMatch.Any(v => v == etag || v == version))
                    {
                        httpContext.Response.Headers.ETag = etag;
                        return Results.StatusCode(StatusCodes.Status304NotModified);
                    }

                    // The items are read only after the version check, so an unchanged client
                    // costs one version query.
                    var items = await service.GetMetadataItemsAsync();
                    httpContext.Response.Headers.ETag = etag;
                    return Results.Json(new StokMetadataResponseDto
                    {
                        Version = version,
                        Items = items
                    });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok metadata alınamadı");
                    return Results.Json(ErrorResponse.From("Stok metadata alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<StokMetadataResponseDto>()
            .Produces(StatusCodes.Status304NotModified);

        // Returns the quantities for all stocks at once, with no code or paging parameters.
        app.MapGet("/stoklar/miktarlar", async (HttpContext httpContext, IStokService service, ILogger<Program> logger, IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                try
                {
                    var miktarlar = await service.GetMiktarlarAsync();
                    return Results.Json(miktarlar);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok miktarları alınamadı");
                    return Results.Json(ErrorResponse.From("Stok miktarları alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<IReadOnlyList<StokMiktarDto>>();

        // limit is passed to the service unchanged, and a null limit is left for the service to
        // interpret.
        app.MapGet("/stoklar/{kod}/hareketler", async (
                string kod,
                int? limit,
                string? plasiyerKodu,
                bool? sadecePlasiyerli,
                HttpContext httpContext,
                IStokService service,
                IAuthScopeService scope,
                ILogger<Program> logger,
                IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                kod = RotaKodHelper.Coz(kod);
                // Plasiyer filtresi rol kapsamına göre sunucuda belirlenir: plasiyer/müdür yalnız kendi
                // temsilci kodlarını, depocu yalnız plasiyerli hareketleri görür.
                var identity = httpContext.GetAuthIdentity();
                // For a null identity or a scope not listed below, the plasiyerKodu and
                // sadecePlasiyerli sent in the query reach the service unchanged. Each listed
                // scope overwrites both values, whatever the client sent.
                if (identity is not null)
                {
                    switch (identity.Scope)
                    {
                        case "sales:yonetici":
                        case "sales:gelistirici":
                        case "sales:muhasebeci":
                            // Tam görünüm.
                            plasiyerKodu = null;
                            sadecePlasiyerli = false;
                            break;
                        case "sales:plasiyer":
                        case "sales:mudur":
                            // Kullanıcıya bağlı temsilci kodları.
                            plasiyerKodu = await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
                            sadecePlasiyerli = false;
                            break;
                        case "sales:depocu":
                            plasiyerKodu = null;
                            sadecePlasiyerli = true;
                            break;
                    }
                }
                try
                {
                    // A missing sadecePlasiyerli is treated as false.
                    var sonuc = await service.GetHareketlerAsync(kod, limit, plasiyerKodu, sadecePlasiyerli ?? false);
                    return Results.Json(sonuc);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok hareketleri alınamadı — kod: {Kod}", kod);
                    return Results.Json(ErrorResponse.From("Stok hareketleri alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<IReadOnlyList<StokHareketDto>>();

        // Combines the stock's order status with the window cost. Both reads use RequestAborted,
        // so a closed connection stops the work.
        app.MapGet("/stoklar/{kod}/siparis-durumu", async (
                string kod,
                HttpContext httpContext,
                IStokService service,
                IStokMaliyetService maliyetService,
                IAuthService authService,
                ILogger<Program> logger,
                IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                kod = RotaKodHelper.Coz(kod);
                try
                {
                    var sonuc = await service.GetSiparisDurumuAsync(kod, httpContext.RequestAborted);
                    // The 404 is returned before any cost lookup, so a missing stock never
                    // triggers a cost read.
                    if (sonuc is null)
                        return Results.NotFound(ErrorResponse.Of("Stok bulunamadı."));
                    // Pencere maliyeti: rol engeli kontrol edilir; maliyet verisi yoksa/kapalıysa
                    // pencere maliyetsiz açılır.
                    var maliyet = await PencereMaliyetiAsync(httpContext, kod, maliyetService, authService, logger, httpContext.RequestAborted);
                    // The service result is copied with Maliyet replaced, which leaves the
                    // service's own object untouched. A null cost is sent as is.
                    return Results.Json(sonuc with { Maliyet = maliyet });
                }
                catch (OperationCanceledException)
                {
                    // İstemci bağlantıyı kesti: 500 yerine boş yanıt dön.
                    return Results.Empty;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok sipariş durumu alınamadı — kod: {Kod}", kod);
                    return Results.Json(ErrorResponse.From("Stok sipariş durumu alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<IsYeriApi.Contracts.Stok.StokSiparisDurumuDto>();

        app.MapGet("/stoklar/{kod}/fiyat", async (
                string kod,
                string? cari,
                HttpContext httpContext,
                IStokService service,
                ILogger<Program> logger,
                IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                kod = RotaKodHelper.Coz(kod);
                try
                {
                    // A blank cari is sent as null, meaning no customer, and any other value is
                    // trimmed. For example, "  C01 " becomes "C01".
                    var sonuc = await service.GetSatisFiyatAsync(kod, string.IsNullOrWhiteSpace(cari) ? null : cari.Trim());
                    return sonuc is null
                        ? Results.NotFound(ErrorResponse.Of("Stok bulunamadı."))
                        : Results.Json(sonuc);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok fiyatı çözülemedi — kod: {Kod}, cari: {Cari}", kod, cari);
                    return Results.Json(ErrorResponse.From("Stok fiyatı alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<IsYeriApi.Contracts.Teklif.StokFiyatDto>();

        // Stokun fiyat listeleri — stok detay sekmesi için (cari verilirse ona göre süzülür).
        app.MapGet("/stoklar/{kod}/fiyat-listeleri", async (
                string kod,
                string? cari,
                HttpContext httpContext,
                IStokService service,
                ILogger<Program> logger,
                IHostEnvironment env) =>
            {
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;
                kod = RotaKodHelper.Coz(kod);
                try
                {
                    // Uses the same cari normalization as the price endpoint. An empty list is
                    // returned as 200, not 404.
                    var sonuc = await service.GetFiyatListeleriAsync(kod, string.IsNullOrWhiteSpace(cari) ? null : cari.Trim());
                    return Results.Json(sonuc);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok fiyat listeleri alınamadı — kod: {Kod}, cari: {Cari}", kod, cari);
                    return Results.Json(ErrorResponse.From("Stok fiyat listeleri alınamadı.", ex, env), statusCode: 500);
                }
            })
            .Produces<IReadOnlyList<IsYeriApi.Contracts.Teklif.StokFiyatListeDto>>();

        // Stok listesi PDF — ekrandaki satırların PDF görünümü; isteğe bağlı resim, maliyet, kâr ve KDV
        app.MapPost("/stoklar/liste/pdf", async (
                StokListePdfRequestDto body,
                HttpContext httpContext,
                IStokService service,
                IStokMaliyetService maliyetService,
                IAuthService authService,
                StokListePdfService pdfService,
                ILogger<Program> logger,
                IHostEnvironment env,
                CancellationToken ct,
                bool resimli = false,
                bool maliyet = false,
                int kar = 0,
                bool kdvDahil = false) =>
            {
                // The query flags default to plain mode: no images, no cost, 0 markup and no VAT.
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
                if (authError is not null) return authError;

                var satirlar = body?.Satirlar;
                // Both a missing body and an empty row list are rejected before any database work.
                if (satirlar is null || satirlar.Count == 0)
                    return Results.BadRequest(ErrorResponse.Of("Boş liste — PDF üretilemez."));
                // Boyut kapısı: azami satır aşılırsa 400
                if (body!.Satirlar.Count > AzamiPdfSatiri)
                    return Results.BadRequest(ErrorResponse.Of(
                        $"Liste çok uzun: {body.Satirlar.Count} satır (en çok {AzamiPdfSatiri}). " +
                        "Aramayı daraltıp yeniden deneyin."));

                // Maliyet modu rolün işlem engeline tabidir; kâr yüzdesi yalnız maliyet modunda
                // kullanılır ve 0-100 aralığına sıkıştırılır.
                if (maliyet)
                {
                    // This check runs only in cost mode. A blocked role gets a 403 with a JSON
                    // body that the client can tell apart from an auth error, and no cost data is
                    // read.
                    var rol = Roller.ScopedanRol(httpContext.GetAuthIdentity()?.Scope);
                    if (await authService.IslemEngelliMiAsync(rol, "stok_maliyet", ct))
                        return Results.Json(new { engellendi = true, ozellik = "ozellik_kapali", mesaj = "Maliyet listesi bu kullanıcı rolü için kapatılmıştır." },
                            statusCode: 403);
                }
                // The markup is used only in cost mode and is kept within 0–100. For example,
                // kar=150 becomes 100, kar=-5 becomes 0, and any kar becomes 0 when maliyet is
                // false.
                int karYuzde = maliyet ? Math.Clamp(kar, 0, 100) : 0;
                try
                {
                    // The codes are trimmed, blank ones are dropped, and duplicates that differ
                    // only in case are removed. For example, [" a1", "A1", ""] becomes ["a1"].
                    // This keeps the image and VAT queries small.
                    var kodlar = body.Satirlar
                        .Select(s => s.Kod)
                        .Where(k => !string.IsNullOrWhiteSpace(k))
                        .Select(k => k.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    IReadOnlyDictionary<string, byte[]>? resimler = null;
                    // Images are queried only when they are requested and at least one code is
                    // present. Otherwise resimler stays null.
                    if (resimli && kodlar.Count > 0)
                        resimler = await service.GetStokResimleriAsync(kodlar);

                    // KDV'li maliyet: stokların KDV oranları
                    IReadOnlyDictionary<string, decimal>? kdvOranlari = null;
                    // VAT rates are needed only for a cost list that includes VAT. With no codes,
                    // an empty dictionary is passed instead of null, so the generator can still
                    // tell that VAT mode is on.
                    if (maliyet && kdvDahil)
                        kdvOranlari = kodlar.Count > 0 ? await service.GetKdvOranlariAsync(kodlar) : new Dictionary<string, decimal>();

                    Dictionary<string, decimal>? maliyetler = null;
                    if (maliyet)
                    {
                        // Every cost is loaded and then filtered in memory, which is part of why
                        // the row count is limited.
                        var tumMaliyetler = await maliyetService.GetTumMaliyetlerAsync(plasiyerMi: true, ct);
                        // The lookup set uses DbCollation.Comparer so that codes match the way the
                        // cost rows store them. This set is built separately from kodlar, which
                        // uses OrdinalIgnoreCase.
                        var istenen = new HashSet<string>(
                            body.Satirlar
                                .Select(s => s.Kod)
                                .Where(k => !string.IsNullOrWhiteSpace(k))
                                .Select(k => k.Trim()),
                            DbCollation.Comparer);
                        maliyetler = new Dictionary<string, decimal>(DbCollation.Comparer);
                        foreach (var m in tumMaliyetler)
                            if (istenen.Contains(m.StokKodu))
                                maliyetler[m.StokKodu] = m.TlMaliyetiPlasiyer ?? m.TlMaliyeti;
                        // If no requested row has a cost, the request gets 409 instead of a PDF
                        // with empty cost columns.
                        if (maliyetler.Count == 0)
                            return Results.Json(ErrorResponse.Of("Bu listedeki ürünler için maliyet verisi bulunamadı."), statusCode: 409);
                    }
                    var pdfBytes = pdfService.Generate(body, resimler, maliyetler, karYuzde, kdvOranlari);
                    // The file name follows the mode. Cost mode with kar=20 gives
                    // stok_satis_listesi.pdf, cost mode with kar=0 gives stok_maliyet_listesi.pdf,
                    // and plain mode gives stok_listesi.pdf.
                    var dosyaAdi = karYuzde > 0 ? "stok_satis_listesi.pdf" : (maliyet ? "stok_maliyet_listesi.pdf" : "stok_listesi.pdf");
                    return Results.File(pdfBytes, "application/pdf", dosyaAdi);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok listesi PDF oluşturulamadı");
                    return Results.Json(ErrorResponse.From("PDF oluşturulamadı.", ex, env), statusCode: 500);
                }
            });

        // Stok resmi — liste satırındaki thumbnail ve önizleme bu uçtan beslenir.
        // Resim bulunamazsa 404: istemci (img onerror) bunu normal akış sayıp fotoğraf
        // placeholder'ına düşer — satır çöküşü yok.
        app.MapGet("/stoklar/{kod}/resim", async (
                string kod,
                HttpContext httpContext,
                IStokResimService service,
                ILogger<Program> logger,
                IHostEnvironment env,
                CancellationToken ct) =>
            {
                // This is the only endpoint here that also accepts "customer:self", so customer
                // tokens can load product images.
                var authError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "customer:self");
                if (authError is not null) return authError;
                kod = RotaKodHelper.Coz(kod);
                try
                {
                    // The service returns the image bytes together with its ETag, and a null
                    // result means no image is stored for the code.
                    var sonuc = await service.GetKucukResimAsync(kod, ct);
                    if (sonuc is null)
                        return Results.NotFound(ErrorResponse.Of("Stok resmi bulunamadı."));
                    // ETag stabil + resim nadiren değişiyor → client bir kez indirir, sonra 1 yıl önbellekten döner
                    httpContext.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
                    // The content type is always image/webp. Passing entityTag lets the framework
                    // answer a matching If-None-Match with 304 instead of sending the bytes.
                    return Results.File(sonuc.Icerik, "image/webp", enableRangeProcessing: false,
                        entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue(sonuc.ETag));
                }
                catch (OperationCanceledException)
                {
                    // A cancelled request gets an empty result instead of a logged 500, because
                    // the client has already gone.
                    return Results.Empty;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Stok resmi alınamadı — kod: {Kod}", kod);
                    return Results.Json(ErrorResponse.From("Stok resmi alınamadı.", ex, env), statusCode: 500);
                }
            });

        // app is returned so that more mapping calls can be chained after this one.
        return app;
    }
}
