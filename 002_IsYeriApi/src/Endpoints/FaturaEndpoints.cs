/*
 * Registers the invoice (fatura) and dispatch note (irsaliye) HTTP endpoints on a route builder,
 * each as a minimal-API lambda. Most handlers gate in the same order: RequireScope for the allowed
 * roles, then, when an identity is present, a per-cari check through IAuthScopeService, and only
 * then the IFaturaService or Mikro client call. Data endpoints return JSON. Document endpoints
 * return files, either rendered locally by FaturaPdfService or IrsaliyePdfService or fetched from
 * Mikro by ETTN, with Mikro's status mapped to 200, 404, 502 or 503. Private helpers at the bottom
 * share the DALREZA direction test, the srmrk branch gate, the original-document role list and
 * file-name cleaning, and unexpected exceptions are logged and returned as 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Security;
using IsYeriApi.Application.Services;
namespace IsYeriApi.Endpoints;

/// <summary>
/// Static holder for the route registrations; the handlers share no mutable state, only a constant,
/// a read-only array, a read-only date and the helper methods at the bottom.
/// </summary>
public static class FaturaEndpoints
{
    /// <summary>
    /// Returns the same builder it received, so the call can be chained with other Map
    /// registrations.
    /// </summary>
    public static IEndpointRouteBuilder MapFaturaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/cariler/{kod}/faturalar", async (
            string kod,
            int? evrakTip,
            int? limit,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Listing a cari's invoices is open to the three sales roles only; depocu and
            // customer:self get the RequireScope error result and never reach the cari check.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur");
            if (accessError is not null) return accessError;
            // The route value goes through RotaKodHelper.Coz before the scope check, so the check
            // and the query below both use the same code.
            kod = RotaKodHelper.Coz(kod);

            var identity = httpContext.GetAuthIdentity();
            // When GetAuthIdentity returns null, the per-cari check is skipped and only
            // RequireScope gates the request; the same pattern recurs in most handlers below.
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.ScopeDenied();

            try
            {
                // evrakTip and limit are forwarded untouched, including null, so any default or
                // bound is left to the service.
                var result = await service.GetFaturalarAsync(kod, evrakTip, limit);
                return Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura listesi alınamadı — kod: {Kod}", kod);
                // Any service failure becomes a 500 after the cari code is logged; the body is
                // built by ErrorResponse.From with the host environment.
                return Results.Json(ErrorResponse.From("Fatura listesi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<List<FaturaSummaryDto>>();

        app.MapGet("/faturalar/satirlar", async (
            string? guid,
            string? seri,
            int? sira,
            string? srmrk,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Either a guid or a seri and sira pair must identify the invoice. These parameter
            // checks run before RequireScope, so a caller without the role but with bad parameters
            // gets 400 rather than the scope error. With a guid, seri and sira are ignored by
            // every lookup below except the final service call, which receives all three.
            if (string.IsNullOrWhiteSpace(guid) && sira is null)
                return Results.BadRequest(ErrorResponse.Of("guid veya sira parametresi gerekli."));

            // After these two checks a blank guid guarantees both seri and sira are set, which the
            // null-forgiving seri! and sira!.Value below rely on. Example: sira=5 with no guid and
            // no seri passes the first check and gets this 400.
            if (string.IsNullOrWhiteSpace(guid) && seri is null)
                return Results.BadRequest(ErrorResponse.Of("sira ile aramada seri parametresi de gerekli."));

            var accessError = httpContext.RequireScope(
                "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "customer:self");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            // Depocu callers skip every cari, plasiyer and branch check below and go straight to
            // the query; so does a request with no identity.
            if (identity is not null
                && identity.Scope != AuthScope.SalesDepocu)
            {
                // Müşteri portalı yalnız guid ile arayabilir.
                if (identity.Scope == AuthScope.CustomerSelf && string.IsNullOrWhiteSpace(guid))
                    return ApiResults.KapsamDisiCari(identity, "Fatura bulunamadı.");

                // The invoice's cari is looked up by guid when one is given, otherwise by seri and
                // sira; a null result ends the request with 404 before any access decision.
                string? cariKod;
                if (!string.IsNullOrWhiteSpace(guid))
                    cariKod = await service.GetCariKodByFaturaGuidAsync(guid);
                else
                    cariKod = await service.GetCariKodBySeriSiraAsync(seri!, sira!.Value);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));

                // Cari ekranı yetkisi yoksa faturanın plasiyeri üzerinden erişim denenir.
                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                {
                    // Portal customers have no plasiyer fallback; failing the cari check gives
                    // KapsamDisiCari with the same not-found text as an unknown invoice.
                    if (identity.Scope == AuthScope.CustomerSelf)
                        return ApiResults.KapsamDisiCari(identity, "Fatura bulunamadı.");
                    string? plasiyerKod;
                    if (!string.IsNullOrWhiteSpace(guid))
                        plasiyerKod = await service.GetPlasiyerKoduByFaturaGuidAsync(guid);
                    else
                        plasiyerKod = await service.GetPlasiyerKoduBySeriSiraAsync(seri!, sira!.Value);
                    // Access is granted only when the invoice has a plasiyer code and the caller
                    // may see that plasiyer; a missing code is denied, not allowed.
                    if (plasiyerKod is null || !await scope.CanAccessPlasiyerAsync(plasiyerKod, identity))
                        return ApiResults.ScopeDenied();
                }

                // GUID ile aramada şube kapısı.
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    // Runs only on the guid path, so a seri/sira lookup by a sales role is not
                    // compared with the srmrk branch selection.
                    var grRed = await GrSrmrkKapisiAsync(
                        guid, cariKod, srmrk, identity, service, scope,
                        httpContext.RequestAborted);
                    if (grRed is not null) return grRed;
                }
            }

            try
            {
                // The result passes through OrijinalYetkisiniUygula, which clears OrijinalVar for
                // roles outside OrijinalRolleri. A depocu caller, allowed here but absent from
                // that list, therefore sees OrijinalVar false.
                return Results.Json(OrijinalYetkisiniUygula(httpContext,
                    await service.GetFaturaSatirlariAsync(guid, seri, sira)));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura satırları alınamadı — guid: {Guid}, {Seri}-{Sira}", guid, seri, sira);
                return Results.Json(ErrorResponse.From("Fatura satırları alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<FaturaSatirResponseDto>();

        app.MapGet("/cariler/{kod}/fatura-kalemleri", async (
            string kod,
            DateTime? baslangic,
            DateTime? bitis,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Pencere [baslangic, bitis + 1 gün); başlangıç verilmezse yıl başı, bitiş verilmezse bugün.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
            if (accessError is not null) return accessError;
            kod = RotaKodHelper.Coz(kod);

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.ScopeDenied();

            // Time parts are dropped with .Date. Example: with no baslangic, bas is 1 January of
            // the current year at midnight.
            var bas = (baslangic ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
            // The end becomes exclusive by adding one day: bitis given as day D at 15:30 becomes
            // D+1 at 00:00, so every record on D is still inside the window.
            var bitEx = (bitis ?? DateTime.Today).Date.AddDays(1);

            try
            {
                // The bulk query receives the half-open window [bas, bitEx) and its result is
                // returned as the JSON body.
                return Results.Json(
                    await service.GetFaturaKalemleriBulkAsync(kod, bas, bitEx));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Detaylı ekstre kalemleri alınamadı — kod: {Kod}", kod);
                return Results.Json(
                    ErrorResponse.From("Detaylı ekstre kalemleri alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariFaturaKalemleriResponseDto>();

        app.MapGet("/faturalar/{guid}/detay", async (
            string guid,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Detail is limited to the three sales roles; the cari is resolved from the guid
            // first, so an unknown guid answers 404 before access is judged.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                var cariKod = await service.GetCariKodByFaturaGuidAsync(guid);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));

                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                    return ApiResults.ScopeDenied();
            }

            try
            {
                var result = await service.GetFaturaDetayAsync(guid);
                // A null from GetFaturaDetayAsync also maps to 404; without an identity this is
                // the only existence check, since the earlier lookup is skipped.
                return result is null
                    ? Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."))
                    : Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura detayı alınamadı — guid: {Guid}", guid);
                return Results.Json(ErrorResponse.From("Fatura detayı alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<FaturaDetayDto>();

        // e-Belge listesi: tarih aralığı varsayılanı son 30 gün, yon SATIS/DALREZA dışında HEPSI.
        app.MapGet("/faturalar/e-belgeler", async (
            DateTime? baslangic,
            DateTime? bitis,
            string? yon,
            int? limit,
            HttpContext httpContext,
            IFaturaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Only yonetici and mudur may list e-documents, and no per-cari check is made in this
            // handler.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:mudur");
            if (accessError is not null) return accessError;

            // Both bounds lose their time part; the end then gets one extra day to become
            // exclusive.
            var bas = (baslangic ?? DateTime.Today.AddDays(-30)).Date;
            var bitEx = (bitis ?? DateTime.Today).Date.AddDays(1);
            // Because bitEx already includes the extra day, bitis equal to baslangic passes as a
            // one-day window; only a bitis before baslangic is rejected.
            if (bitEx <= bas)
                return Results.BadRequest(ErrorResponse.Of("Bitiş tarihi başlangıçtan önce olamaz."));

            // Any value other than SATIS or DALREZA, including null, falls through to HEPSI. The
            // service therefore only ever receives one of three normalised values.
            var yonF = string.Equals(yon, "SATIS", StringComparison.OrdinalIgnoreCase) ? "SATIS"
                : string.Equals(yon, "DALREZA", StringComparison.OrdinalIgnoreCase) ? "DALREZA"
                : "HEPSI";
            // Clamp bounds the page size: no limit gives 2000, zero or a negative value becomes 1,
            // and 9000 becomes 5000.
            var sinir = Math.Clamp(limit ?? 2000, 1, 5000);

            try
            {
                // One extra row is requested to detect truncation: for sinir 2000 the service is
                // asked for 2001 rows, and receiving 2001 sets SinirAsildi and trims the list back
                // to 2000.
                var belgeler = await service.GetEBelgelerAsync(bas, bitEx, yonF, sinir + 1);
                var sinirAsildi = belgeler.Count > sinir;
                // Bitis is reported as the inclusive last day by undoing the extra day in bitEx,
                // while Baslangic is the normalised start.
                return Results.Json(new EBelgeListeDto
                {
                    Belgeler = sinirAsildi ? belgeler.Take(sinir).ToList() : belgeler,
                    Baslangic = bas,
                    Bitis = bitEx.AddDays(-1),
                    SinirAsildi = sinirAsildi,
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "e-Belge listesi alınamadı — {Bas:d}/{Bit:d}", bas, bitEx);
                return Results.Json(ErrorResponse.From("e-Belge listesi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<EBelgeListeDto>();

        // Orijinal e-Belge XML'i; uuid belgenin ETTN'idir.
        app.MapGet("/faturalar/e-belgeler/{uuid}/xml", async (
            string uuid,
            string? yon,
            string? belgeNo,
            HttpContext httpContext,
            IMikroApiClient mikro,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // Raw XML by ETTN is limited to yonetici and mudur, with no cari check, since only the
            // uuid is known here.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:mudur");
            if (accessError is not null) return accessError;

            // The uuid must parse as a GUID before it is sent to Mikro; the parsed value is
            // discarded and the original string is forwarded.
            if (!Guid.TryParse(uuid, out _))
                return Results.BadRequest(ErrorResponse.Of("Geçersiz belge kimliği."));

            // Only an explicit DALREZA selects the incoming direction. Every other value, or none, is
            // treated as a sales document.
            var dalreza = string.Equals(yon, "DALREZA", StringComparison.OrdinalIgnoreCase);

            try
            {
                // The document type is always Fatura here; only the direction taken from yon
                // varies.
                var sonuc = await mikro.BelgeXmlAsync(uuid, dalreza
                    ? MikroBelgeYonu.Dalreza : MikroBelgeYonu.Satis, MikroGelenBelgeTuru.Fatura, ct);
                // Mikro's status maps to HTTP: Tamam returns the bytes as an XML file,
                // Yapilandirilmamis gives 503, Bulunamadi gives 404, and any other status gives
                // 502 with Mikro's own message when it sent one. The file name is the cleaned
                // belgeNo, else the cleaned uuid, else belge.
                return sonuc.Durum switch
                {
                    MikroBelgeDurum.Tamam => Results.File(sonuc.Bayt!, "application/xml",
                        $"{XmlDosyaAdi(belgeNo) ?? XmlDosyaAdi(uuid) ?? "belge"}.xml"),
                    MikroBelgeDurum.Yapilandirilmamis =>
                        Results.Json(ErrorResponse.Of("Orijinal belge servisi şu an kapalı."), statusCode: 503),
                    MikroBelgeDurum.Bulunamadi =>
                        Results.NotFound(ErrorResponse.Of("Belgenin orijinali Mikro'da bulunamadı.")),
                    _ => Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Orijinal XML alınamadı."),
                        statusCode: 502),
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The filter matches only cancellation of this request's token, so a client
                // disconnect ends with an empty result and no error log; an
                // OperationCanceledException from another source falls to the general handler as a
                // 500.
                return Results.Empty;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "e-Belge XML'i alınamadı — uuid: {Uuid}", uuid);
                return Results.Json(ErrorResponse.From("Orijinal XML alınamadı.", ex, env), statusCode: 500);
            }
        });

        // Tedarikçi (alış) faturasının orijinal PDF'i, faturanın ETTN'i ile Mikro'dan indirilir.
        app.MapGet("/faturalar/{guid}/orijinal", async (
            string guid,
            string? srmrk,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            IMikroApiClient mikro,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // Uses the shared OrijinalRolleri list that OrijinalYetkisiniUygula also checks, so
            // access here and the OrijinalVar flag on invoice lines stay in step; depocu is not in
            // it.
            var accessError = httpContext.RequireScope(OrijinalRolleri);
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                var cariKod = await service.GetCariKodByFaturaGuidAsync(guid);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                // Portal customers are checked with CanAccessCariAsync and then the srmrk branch
                // gate; other roles use the cari-screen check and no branch gate.
                if (identity.Scope == AuthScope.CustomerSelf)
                {
                    if (!await scope.CanAccessCariAsync(cariKod, identity, ct))
                        return ApiResults.KapsamDisiCari(identity, "Fatura bulunamadı.");
                    var grRed = await GrSrmrkKapisiAsync(guid, cariKod, srmrk, identity, service, scope, ct);
                    if (grRed is not null) return grRed;
                }
                else if (!await scope.CanAccessCariEkraniAsync(cariKod, identity, ct))
                {
                    return ApiResults.ScopeDenied();
                }
            }

            try
            {
                var fatura = await service.GetFaturaDetayAsync(guid);
                if (fatura is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                // Only DALREZA-direction invoices are served; any other direction, including null,
                // gets 422 before Mikro is contacted.
                if (!DalrezaFaturasiMi(fatura))
                    return Results.Json(
                        ErrorResponse.Of("Bu uç yalnız tedarikçi (alış) faturaları içindir."),
                        statusCode: 422);
                // Without an ETTN there is no key to ask Mikro with, so the request ends with 404.
                if (string.IsNullOrWhiteSpace(fatura.Ettn))
                    return Results.NotFound(
                        ErrorResponse.Of("Bu belgenin ETTN'i yok — e-fatura olarak gelmemiş olabilir."));

                var sonuc = await mikro.GelenFaturaPdfAsync(fatura.Ettn, ct);
                // Same status mapping as the XML endpoints, but the file is a PDF named fatura_
                // plus FaturaNo, or plus the guid when FaturaNo is null.
                return sonuc.Durum switch
                {
                    MikroBelgeDurum.Tamam => Results.File(sonuc.Pdf!, "application/pdf",
                        fileDownloadName: $"fatura_{fatura.FaturaNo ?? guid}.pdf"),
                    MikroBelgeDurum.Yapilandirilmamis =>
                        Results.Json(ErrorResponse.Of("Orijinal belge servisi şu an kapalı."),
                            statusCode: 503),
                    MikroBelgeDurum.Bulunamadi =>
                        Results.NotFound(ErrorResponse.Of("Belgenin orijinali Mikro'da bulunamadı.")),
                    _ => Results.Json(
                        ErrorResponse.Of(sonuc.HataMesaji ?? "Orijinal belge alınamadı."),
                        statusCode: 502),
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Orijinal fatura alınamadı — guid: {Guid}", guid);
                return Results.Json(
                    ErrorResponse.From("Orijinal belge alınamadı.", ex, env), statusCode: 500);
            }
        });

        // Satışta Mikro'nun ürettiği UBL, alışta tedarikçinin düzenlediği UBL-TR belgesi.
        app.MapGet("/faturalar/{guid}/xml", async (
            string guid,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            IMikroApiClient mikro,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // Plasiyer is allowed on this XML route as well, and access is then judged by the
            // invoice's cari.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                var cariKod = await service.GetCariKodByFaturaGuidAsync(guid);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity, ct))
                    return ApiResults.ScopeDenied();
            }

            try
            {
                var fatura = await service.GetFaturaDetayAsync(guid);
                if (fatura is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                if (string.IsNullOrWhiteSpace(fatura.Ettn))
                    return Results.NotFound(ErrorResponse.Of(
                        "Bu belgenin ETTN'i yok — e-fatura/e-arşiv olarak düzenlenmemiş."));

                // The direction comes from the stored invoice rather than from a query parameter
                // as in the e-Belge XML route.
                var dalreza = DalrezaFaturasiMi(fatura);
                var sonuc = await mikro.BelgeXmlAsync(fatura.Ettn,
                    dalreza ? MikroBelgeYonu.Dalreza : MikroBelgeYonu.Satis,
                    MikroGelenBelgeTuru.Fatura, ct);
                // For a sales invoice, Bulunamadi returns a message that the XML appears only
                // after sending to GİB; for DALREZA it returns the generic not-found text. The
                // file name is the cleaned FaturaNo, else the cleaned guid, else belge.
                return sonuc.Durum switch
                {
                    MikroBelgeDurum.Tamam => Results.File(sonuc.Bayt!, "application/xml",
                        $"{XmlDosyaAdi(fatura.FaturaNo) ?? XmlDosyaAdi(guid) ?? "belge"}.xml"),
                    MikroBelgeDurum.Yapilandirilmamis =>
                        Results.Json(ErrorResponse.Of("Orijinal belge servisi şu an kapalı."), statusCode: 503),
                    // Satışta bulunamaması belgenin henüz GİB'e gönderilmediği anlamına gelir.
                    MikroBelgeDurum.Bulunamadi => Results.NotFound(ErrorResponse.Of(dalreza
                        ? "Belgenin orijinali Mikro'da bulunamadı."
                        : "Bu faturanın orijinal XML'i henüz yok — belge GİB'e gönderildikten sonra oluşur.")),
                    _ => Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Orijinal XML alınamadı."),
                        statusCode: 502),
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Same cancellation handling as the e-Belge XML route: only this request's token
                // ends quietly.
                return Results.Empty;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura XML'i alınamadı — guid: {Guid}", guid);
                return Results.Json(ErrorResponse.From("Orijinal XML alınamadı.", ex, env), statusCode: 500);
            }
        });

        // The literal gib segment outranks the {seri} parameter in route matching, so
        // /faturalar/gib/X/pdf reaches this handler and not the seri/sira PDF route.
        app.MapGet("/faturalar/gib/{gibNo}/pdf", async (
            string gibNo,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            FaturaPdfService pdfService,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                // The GIB number is the only key: it resolves the cari for the access check and
                // later the full invoice for rendering.
                var cariKod = await service.GetCariKodByGibNoAsync(gibNo);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));

                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                    return ApiResults.ScopeDenied();
            }

            try
            {
                var fatura = await service.GetFaturaDetayByGibNoAsync(gibNo);
                if (fatura is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                // Locally rendered PDFs are refused for DALREZA invoices with 422; the /orijinal
                // route fetches those from Mikro instead.
                if (DalrezaFaturasiMi(fatura))
                    return Results.Json(ErrorResponse.Of(DalrezaFaturaPdfMesaji), statusCode: 422);

                // Generate is called synchronously on the loaded invoice and its result is
                // returned as the file body.
                var pdfBytes = pdfService.Generate(fatura);
                // The file name falls back to the GIB number when FaturaNo is null.
                var fileName = $"fatura_{fatura.FaturaNo ?? gibNo}.pdf";
                return Results.File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura PDF oluşturulamadı — gibNo: {GibNo}", gibNo);
                return Results.Json(ErrorResponse.From("PDF oluşturulamadı.", ex, env), statusCode: 500);
            }
        });

        app.MapGet("/faturalar/{seri}/{sira:int}/pdf", async (
            string seri,
            int sira,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            FaturaPdfService pdfService,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                // The {sira:int} constraint means a non-numeric sira never reaches this handler;
                // seri and sira resolve the cari first for the access check.
                var cariKod = await service.GetCariKodBySeriSiraAsync(seri, sira);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));

                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                    return ApiResults.ScopeDenied();
            }

            try
            {
                var fatura = await service.GetFaturaDetayBySeriSiraAsync(seri, sira);
                if (fatura is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                if (DalrezaFaturasiMi(fatura))
                    return Results.Json(ErrorResponse.Of(DalrezaFaturaPdfMesaji), statusCode: 422);

                var pdfBytes = pdfService.Generate(fatura);
                // The fallback name joins seri and sira with no separator: seri A and sira 12 give
                // fatura_A12.pdf.
                var fileName = $"fatura_{fatura.FaturaNo ?? $"{seri}{sira}"}.pdf";
                return Results.File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura PDF oluşturulamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("PDF oluşturulamadı.", ex, env), statusCode: 500);
            }
        });

        // İrsaliye PDF — tam erişimli roller ve depocu cari kapısına takılmaz.
        app.MapGet("/irsaliyeler/{seri}/{sira:int}/pdf", async (
            string seri,
            int sira,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            IrsaliyePdfService pdfService,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Depocu is allowed on the dispatch note PDF, unlike the invoice PDF by seri and sira.
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            // Full-access roles and depocu skip the cari lookup entirely; the remaining sales
            // roles are checked against the cari resolved with the same GetCariKodBySeriSiraAsync
            // used for invoices.
            if (identity is not null && !identity.HasFullAccess()
                && identity.Scope != AuthScope.SalesDepocu)
            {
                var cariKod = await service.GetCariKodBySeriSiraAsync(seri, sira);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("İrsaliye bulunamadı."));

                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                    return ApiResults.ScopeDenied();
            }

            try
            {
                var irsaliye = await service.GetIrsaliyeDetayBySeriSiraAsync(seri, sira);
                if (irsaliye is null)
                    return Results.NotFound(ErrorResponse.Of("İrsaliye bulunamadı."));
                // A dispatch note not yet Kesinlesti answers 409 so the client can retry later;
                // the PDF is generated only once the flag is set.
                if (!irsaliye.Kesinlesti)
                    return Results.Json(
                        ErrorResponse.Of("İrsaliye henüz hazır değil (e-İrsaliye oluşturuluyor). Lütfen birkaç saniye sonra tekrar deneyin."),
                        statusCode: 409);

                var pdfBytes = pdfService.Generate(irsaliye);
                // The name is irsaliye_ plus IrsaliyeNo, or seri and sira run together when it is
                // null, as in the invoice route.
                var fileName = $"irsaliye_{irsaliye.IrsaliyeNo ?? $"{seri}{sira}"}.pdf";
                return Results.File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İrsaliye PDF oluşturulamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("PDF oluşturulamadı.", ex, env), statusCode: 500);
            }
        });

        app.MapPost("/faturalar/{seri}/{sira:int}/sube-degistir", async (
            string seri,
            int sira,
            SubeDegistirRequest request,
            HttpContext httpContext,
            IFaturaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Changing an invoice's branch is restricted to the developer scope, with no per-cari
            // check after it.
            var accessError = httpContext.RequireScope("sales:gelistirici");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();

            try
            {
                // Without an identity the user id becomes 0, and the user name prefers
                // MikroKullaniciAdi, then KullaniciAdi, else null.
                var result = await service.FaturaSubeDegistirAsync(
                    seri,
                    sira,
                    request.YeniSubeNo,
                    identity?.KullaniciId ?? 0,
                    identity?.MikroKullaniciAdi ?? identity?.KullaniciAdi);

                // Success is logged at warning level with the old and new branch and the row
                // counts per area from the result, leaving a record of each change in the log.
                logger.LogWarning(
                    "Fatura şubesi değiştirildi — {Seri}-{Sira}: {Eski}→{Yeni} (kullanıcı: {Kullanici}; cari:{C} stok:{S} muh:{M})",
                    seri, sira, result.EskiSube, result.YeniSube,
                    identity?.KullaniciAdi ?? "?", result.CariSatir, result.StokSatir, result.MuhasebeSatir);

                return Results.Json(result);
            }
            catch (SubeDegistirmeException ex)
            {
                // Known reasons map to status codes: Bulunamadi gives 404, DetayUygulanamadi and
                // IrsaliyeIliskisi give 409, any other reason 400. The exception message goes to
                // the caller as is, and this path logs nothing.
                var statusCode = ex.Neden switch
                {
                    SubeDegistirmeNeden.Bulunamadi => 404,
                    SubeDegistirmeNeden.DetayUygulanamadi or SubeDegistirmeNeden.IrsaliyeIliskisi => 409,
                    _ => 400
                };
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: statusCode);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura şubesi değiştirilemedi — {Seri}-{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fatura şubesi değiştirilemedi.", ex, env), statusCode: 500);
            }
        })
        .Produces<SubeDegistirResponse>();

        // Fatura şube durumu — yalnız geliştirici.
        app.MapGet("/faturalar/{seri}/{sira:int}/sube", async (
            string seri, int sira,
            HttpContext httpContext,
            IFaturaService service,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Read-only counterpart of sube-degistir, behind the same developer scope; a null
            // result gives 404.
            var accessError = httpContext.RequireScope("sales:gelistirici");
            if (accessError is not null) return accessError;

            try
            {
                var result = await service.GetFaturaSubeDurumAsync(seri, sira);
                return result is null
                    ? Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."))
                    : Results.Json(result);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura şube durumu alınamadı — {Seri}-{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fatura şube durumu alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<FaturaSubeDurumDto>();

        // Bekleyen İrsaliyeler — kesilip henüz faturalaşmamış irsaliyeler.
        app.MapGet("/irsaliyeler/bekleyen", async (
            string? temsilciKodu,
            DateTime? baslangic,
            string? tur,
            HttpContext httpContext, IFaturaService service, IAuthScopeService scope,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            var accessError = httpContext.RequireScope("sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            // When an identity exists the temsilciKodu query value is always replaced, either by
            // null for full access and depocu or by the caller's own codes, so the query value is
            // used only when there is no identity.
            if (identity is not null)
            {
                // Tam erişim ve depocu tüm temsilcileri görür; diğerleri kendi temsilci kodlarıyla sınırlanır.
                temsilciKodu = identity.HasFullAccess() || identity.Scope == AuthScope.SalesDepocu
                    ? null
                    : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
            }

            // BekleyenIrsaliyeTuruCozucu turns the tur text into a bucket, and the bucket picks
            // the default start: the Iade bucket reaches back to IadeKovasiTabanTarih, any other
            // bucket to three months before today. An explicit baslangic overrides both.
            var kova = BekleyenIrsaliyeTuruCozucu.Coz(tur);
            var effectiveBaslangic = baslangic ?? (kova == BekleyenIrsaliyeTuru.Iade
                ? IadeKovasiTabanTarih
                : DateTime.Today.AddMonths(-3));
            try
            {
                return Results.Json(
                    await service.GetBekleyenIrsaliyelerAsync(temsilciKodu, effectiveBaslangic, kova));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bekleyen irsaliyeler alınamadı — temsilci: {Temsilci}, baslangic: {Baslangic}, tur: {Tur}",
                    temsilciKodu, effectiveBaslangic, kova);
                return Results.Json(
                    ErrorResponse.From("Bekleyen irsaliyeler alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<List<BekleyenIrsaliyeDto>>();

        app.MapGet("/faturalar/{guid}/pdf", async (
            string guid,
            string? srmrk,
            HttpContext httpContext,
            IFaturaService service,
            IAuthScopeService scope,
            FaturaPdfService pdfService,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // This invoice PDF route also admits depocu and customer:self, and every identity,
            // depocu included, passes the cari and branch checks below.
            var accessError = httpContext.RequireScope(
                "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "customer:self");
            if (accessError is not null) return accessError;

            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                var cariKod = await service.GetCariKodByFaturaGuidAsync(guid);
                if (cariKod is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));

                // A failed cari check answers through KapsamDisiCari with the not-found text
                // rather than ScopeDenied, for every role.
                if (!await scope.CanAccessCariEkraniAsync(cariKod, identity))
                    return ApiResults.KapsamDisiCari(identity, "Fatura bulunamadı.");

                // The branch gate runs for all identities on this route, with the request-aborted
                // token for cancellation.
                var grRed = await GrSrmrkKapisiAsync(
                    guid, cariKod, srmrk, identity, service, scope, httpContext.RequestAborted);
                if (grRed is not null) return grRed;
            }

            try
            {
                var fatura = await service.GetFaturaDetayAsync(guid);
                if (fatura is null)
                    return Results.NotFound(ErrorResponse.Of("Fatura bulunamadı."));
                if (DalrezaFaturasiMi(fatura))
                    return Results.Json(ErrorResponse.Of(DalrezaFaturaPdfMesaji), statusCode: 422);

                var pdfBytes = pdfService.Generate(fatura);
                var fileName = $"fatura_{fatura.FaturaNo ?? guid}.pdf";
                return Results.File(pdfBytes, "application/pdf", fileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura PDF oluşturulamadı — guid: {Guid}", guid);
                return Results.Json(ErrorResponse.From("PDF oluşturulamadı.", ex, env), statusCode: 500);
            }
        });

        return app;
    }

    /// <summary>
    /// Shared 422 message for the three locally rendered invoice PDF routes.
    /// </summary>
    private const string DalrezaFaturaPdfMesaji =
        "Alış faturası için PDF oluşturulamaz. Bu özellik yalnızca satış faturaları içindir.";

    /// <summary>
    /// Roles that may fetch original documents; used both as the /orijinal route's RequireScope
    /// list and by OrijinalYetkisiniUygula, so editing it changes both.
    /// </summary>
    internal static readonly string[] OrijinalRolleri =
    [
        "sales:yonetici", "sales:plasiyer", "sales:mudur", "customer:self",
    ];

    /// <summary>
    /// The comparison ignores case, so "dalreza" and "DALREZA" both count as purchase. A null direction
    /// counts as sales.
    /// </summary>
    private static bool DalrezaFaturasiMi(FaturaDetayDto fatura) =>
        string.Equals(fatura.FaturaYonu, "DALREZA", StringComparison.OrdinalIgnoreCase);

    // İade kovasında başlangıç verilmezse kullanılan taban tarih.
    private static readonly DateTime IadeKovasiTabanTarih = new(2000, 1, 1);

    /// <summary>
    /// Belgenin şube (srmrk) eşleşmesini denetler; eşleşmezse kapsam dışı cevabı döner.
    /// </summary>
    private static async Task<IResult?> GrSrmrkKapisiAsync(
        string guid, string cariKod, string? istemciSecimi,
        TokenValidationResult identity, IFaturaService service,
        IAuthScopeService scope, CancellationToken ct)
    {
        // MerkezCozVeyaRedAsync yields either a rejection result or the branch the document must
        // match; a rejection is returned unchanged.
        var (belgeGr, hata) = await CariEndpoints.MerkezCozVeyaRedAsync(
            identity, cariKod, istemciSecimi, scope, ct);
        if (hata is not null) return hata;
        // A null branch with no rejection makes the gate pass without querying the invoice.
        if (belgeGr is null) return null;
        // Otherwise the service compares the invoice's srmrk with the branch; a mismatch returns
        // KapsamDisiCari with the same not-found text as a missing invoice.
        return await service.FaturaSrmrkEslesiyorMuAsync(guid, belgeGr)
            ? null
            : ApiResults.KapsamDisiCari(identity, "Fatura bulunamadı.");
    }

    /// <summary>
    /// Orijinal belge rollerinden birine sahip olmayan çağırana OrijinalVar bayrağı kapalı döner.
    /// </summary>
    internal static FaturaSatirResponseDto OrijinalYetkisiniUygula(
        HttpContext httpContext, FaturaSatirResponseDto dto)
    {
        if (!dto.OrijinalVar) return dto;
        // RequireScope returns null on success. A non-null result is not sent to the client here;
        // it only causes the flag to be cleared in a copy made by the with expression, leaving the
        // service's object unchanged.
        return httpContext.RequireScope(OrijinalRolleri) is null
            ? dto
            : dto with { OrijinalVar = false };
    }

    /// <summary>
    /// Content-Disposition dosya adı için yalnız harf, rakam, '-' ve '_' bırakılır; boş kalırsa null döner.
    /// </summary>
    private static string? XmlDosyaAdi(string? deger)
    {
        if (string.IsNullOrWhiteSpace(deger))
            return null;
        // char.IsLetterOrDigit is Unicode-aware, so Turkish letters such as Ş stay. Example: FT
        // 0001/A becomes FT0001A, while a value of only slashes and spaces becomes empty and null
        // is returned.
        var temiz = new string(deger.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return temiz.Length > 0 ? temiz : null;
    }
}
