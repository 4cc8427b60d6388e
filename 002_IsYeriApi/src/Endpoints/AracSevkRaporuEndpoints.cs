/*
 * Registers five GET routes under /arac-sevk-raporu: a plate list, a per-plate report, a per-plate
 * dispatch-note list, the line items of one note, and a fleet-wide report. Each handler follows
 * the same path: check the caller's scope, validate query values, call IAracSevkRaporService (or
 * IFaturaService for line items), and return the result as JSON. Three routes (arac, irsaliyeler,
 * filo) await MaliyetSyncKoordinator.TalepUzerineSyncAsync before querying. Those same three also
 * pass KarGorebilir's result to the service. Any exception thrown inside a handler's try block is
 * logged and turned into a 500 response built by ErrorResponse.From.
 */
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.AracSevkRaporu;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

public static class AracSevkRaporuEndpoints
{
   /// <summary>
   /// Returns true only when an identity is present and either HasFullAccess reports true or the
   /// scope is exactly "sales:mudur". A missing identity gives false instead of throwing, so report
   /// calls still run with the flag off.
   /// </summary>
   private static bool KarGorebilir(HttpContext ctx)
   {
      var identity = ctx.GetAuthIdentity();
      return identity is not null &&
             (identity.HasFullAccess() || identity.Scope == "sales:mudur");
   }

   public static IEndpointRouteBuilder MapAracSevkRaporuEndpoints(this IEndpointRouteBuilder app)
   {
      app.MapGet("/arac-sevk-raporu/plakalar", async (
         HttpContext httpContext,
         IAracSevkRaporService service,
         ILogger<Program> logger,
         IHostEnvironment env) =>
      {
         // A non-null result from RequireScope ends the handler at once and is returned unchanged.
         // The query code below runs only when it yields null.
         if (httpContext.RequireScope("sales:yonetici", "sales:mudur", "sales:depocu") is { } ipucu)
         {
            return ipucu;
         }

         try
         {
            // The window starts at local midnight exactly one year before today. For example, on
            // the 10th of a month it starts on the 10th of the same month a year earlier.
            var baslangic = DateTime.Today.AddYears(-1);
            var sonuc = await service.GetPlakalarAsync(baslangic);
            return Results.Json(sonuc);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "Araç plakaları listelenemedi.");
            return Results.Json(
               ErrorResponse.From("Plaka listesi alınamadı.", ex, env),
               statusCode: StatusCodes.Status500InternalServerError);
         }
      });

      app.MapGet("/arac-sevk-raporu/arac", async (
         string plaka,
         DateTime baslangic,
         DateTime bitis,
         string? granularite,
         HttpContext httpContext,
         IAracSevkRaporService service,
         MaliyetSyncKoordinator maliyetSync,
         ILogger<Program> logger,
         IHostEnvironment env,
         CancellationToken ct) =>
      {
         if (httpContext.RequireScope("sales:yonetici", "sales:mudur", "sales:depocu") is { } ipucu)
         {
            return ipucu;
         }

         if (string.IsNullOrWhiteSpace(plaka))
         {
            return Results.Json(
               ErrorResponse.Of("Plaka boş olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         // An equal start and end pass this check; only a reversed range gets a 400.
         if (bitis < baslangic)
         {
            return Results.Json(
               ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         // A missing granularity defaults to "ay", and matching ignores case, so "GUN" becomes
         // "gun". Any other value is rejected here, before any sync or database work starts.
         string gran = (granularite ?? "ay").ToLowerInvariant();
         if (gran != "ay" && gran != "gun")
         {
            return Results.Json(
               ErrorResponse.Of("granularite 'ay' veya 'gun' olmalıdır."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         try
         {
            // The sync is awaited before the report query, so the report reads data after the sync
            // has finished. If the sync fails or ct is cancelled, the exception lands in the catch
            // below and a 500 is returned without running the query.
            await maliyetSync.TalepUzerineSyncAsync(ct);
            // gran is passed in its normalized lowercase form, so the service only ever sees "ay"
            // or "gun".
            var sonuc = await service.GetAracRaporAsync(plaka, baslangic, bitis, gran, KarGorebilir(httpContext));
            return Results.Json(sonuc);
         }
         catch (Exception ex)
         {
            // The plate is logged as a structured property, so failed requests can be filtered by
            // vehicle.
            logger.LogError(ex, "Araç raporu alınamadı — plaka: {Plaka}", plaka);
            return Results.Json(
               ErrorResponse.From("Araç raporu alınamadı.", ex, env),
               statusCode: StatusCodes.Status500InternalServerError);
         }
      });

      app.MapGet("/arac-sevk-raporu/irsaliyeler", async (
         string plaka,
         DateTime baslangic,
         DateTime bitis,
         HttpContext httpContext,
         IAracSevkRaporService service,
         MaliyetSyncKoordinator maliyetSync,
         ILogger<Program> logger,
         IHostEnvironment env,
         CancellationToken ct) =>
      {
         if (httpContext.RequireScope("sales:yonetici", "sales:mudur", "sales:depocu") is { } ipucu)
         {
            return ipucu;
         }

         if (string.IsNullOrWhiteSpace(plaka))
         {
            return Results.Json(
               ErrorResponse.Of("Plaka boş olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         if (bitis < baslangic)
         {
            return Results.Json(
               ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         try
         {
            await maliyetSync.TalepUzerineSyncAsync(ct);
            var sonuc = await service.GetIrsaliyelerAsync(plaka, baslangic, bitis, KarGorebilir(httpContext));
            return Results.Json(sonuc);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "Araç irsaliye listesi alınamadı — plaka: {Plaka}", plaka);
            return Results.Json(
               ErrorResponse.From("İrsaliye listesi alınamadı.", ex, env),
               statusCode: StatusCodes.Status500InternalServerError);
         }
      });

      app.MapGet("/arac-sevk-raporu/irsaliye-kalemleri", async (
         string plaka,
         string seri,
         int sira,
         HttpContext httpContext,
         IAracSevkRaporService service,
         IFaturaService faturaService,
         ILogger<Program> logger,
         IHostEnvironment env,
         CancellationToken ct) =>
      {
         if (httpContext.RequireScope("sales:yonetici", "sales:mudur", "sales:depocu") is { } ipucu)
         {
            return ipucu;
         }

         if (string.IsNullOrWhiteSpace(plaka))
         {
            return Results.Json(
               ErrorResponse.Of("Plaka boş olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         if (string.IsNullOrWhiteSpace(seri))
         {
            return Results.Json(
               ErrorResponse.Of("Seri boş olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         // Zero and negative numbers are rejected; any positive sira is accepted here and checked
         // against the plate below.
         if (sira <= 0)
         {
            return Results.Json(
               ErrorResponse.Of("Sıra geçerli bir evrak numarası olmalıdır."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         try
         {
            // The ownership check runs first. If the note is not linked to this plate, a 404 is
            // returned and the line items are never fetched, so the plate acts as a gate on the
            // seri/sira lookup.
            var plakayaAitMi = await service.IrsaliyePlakayaAitMiAsync(plaka, seri, sira, ct);
            if (!plakayaAitMi)
            {
               return Results.NotFound(
                  ErrorResponse.Of("İrsaliye bu araçta bulunamadı."));
            }

            // The first argument is null, so the lookup goes by seri and sira alone. This route
            // does not run the cost sync.
            FaturaSatirResponseDto sonuc = await faturaService.GetFaturaSatirlariAsync(null, seri, sira);
            return Results.Json(sonuc);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "Araç irsaliye kalemleri alınamadı — plaka: {Plaka}, {Seri}-{Sira}", plaka, seri, sira);
            return Results.Json(
               ErrorResponse.From("İrsaliye kalemleri alınamadı.", ex, env),
               statusCode: StatusCodes.Status500InternalServerError);
         }
      });

      // The fleet report takes no plate. Otherwise it applies the same range check and
      // sync-then-query order as the per-vehicle report.
      app.MapGet("/arac-sevk-raporu/filo", async (
         DateTime baslangic,
         DateTime bitis,
         HttpContext httpContext,
         IAracSevkRaporService service,
         MaliyetSyncKoordinator maliyetSync,
         ILogger<Program> logger,
         IHostEnvironment env,
         CancellationToken ct) =>
      {
         if (httpContext.RequireScope("sales:yonetici", "sales:mudur", "sales:depocu") is { } ipucu)
         {
            return ipucu;
         }

         if (bitis < baslangic)
         {
            return Results.Json(
               ErrorResponse.Of("Bitiş tarihi başlangıç tarihinden önce olamaz."),
               statusCode: StatusCodes.Status400BadRequest);
         }

         try
         {
            await maliyetSync.TalepUzerineSyncAsync(ct);
            var sonuc = await service.GetFiloRaporAsync(baslangic, bitis, KarGorebilir(httpContext));
            return Results.Json(sonuc);
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "Filo raporu alınamadı.");
            return Results.Json(
               ErrorResponse.From("Filo raporu alınamadı.", ex, env),
               statusCode: StatusCodes.Status500InternalServerError);
         }
      });

      // Returns the same builder so further route mappings can be chained.
      return app;
   }
}
