/*
 * Registers the HTTP routes under /kasa for the cash book: ledger entries, cash counts, people
 * with their accounts, and per-person entries, plus reports and Excel exports. Every handler
 * checks in the same fixed order, scope first and then session, before calling IKasaService, and
 * turns the service outcome into a status code. A null, false or unmatched outcome becomes 404, an
 * ArgumentException becomes 400 where the handler catches it, and every other exception is logged
 * and becomes 500. Write handlers also pass the signed-in user, built by Kullanici, to the
 * service. The two export routes first gather all matching data and then hand it to a dedicated
 * Excel service, which produces the .xlsx download.
 */
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

// Kasa defteri uçları (/kasa/*). Tüm uçlar Satışlar modülünün yönetici yetkisini
// ve kullanıcı oturumunu ister; her çağrı istek iptal belirteciyle sınırlı.
public static class KasaEndpoints
{
    /// <summary>
    /// The only scope string any handler in this group demands, so changing it changes access to
    /// every /kasa route at once.
    /// </summary>
    private const string YoneticiDuzeyi = "sales:yonetici";
    /// <summary>
    /// Body of the 401 answer sent when the scope check passes but no authenticated identity is
    /// found; every handler shares it, so clients always see the same text.
    /// </summary>
    private const string OturumGerekli = "Bu işlem için kullanıcı oturumu gerekiyor.";

    /// <summary>
    /// Called on the route builder to declare the routes; it registers handlers and returns. Simple
    /// handler parameters that are not in the route template bind from the query string by name,
    /// DTO bodies bind from JSON, and IKasaService, the Excel services, the logger and the
    /// environment come from dependency injection.
    /// </summary>
    public static IEndpointRouteBuilder MapKasaEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this group, so "/tanimlar" is served at /kasa/tanimlar.
        var kasa = app.MapGroup("/kasa");

        // GET tanımlar — kasa tanımlarını döner.
        kasa.MapGet("/tanimlar", async (
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // A null result lets the request through. Any non-null value is an already built
            // rejection, which is returned unchanged so the service is never reached.
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            // Runs only after the scope check, so a caller without the scope gets that rejection
            // rather than this 401. Read routes only test that an identity exists and never pass
            // it on.
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The request's cancellation token flows into the service so an aborted request
                // can stop the query. Any OperationCanceledException that results is not
                // special-cased and ends in the general catch below.
                var tanimlar = await service.GetTanimlarAsync(ct);
                return Results.Json(tanimlar);
            }
            catch (Exception ex)
            {
                // This handler has no ArgumentException branch, so every failure, whatever its
                // type, is logged with the exception and answered with 500.
                logger.LogError(ex, "Kasa tanımları alınamadı");
                // The user-facing text, the exception and the host environment all go to
                // ErrorResponse.From, which builds the 500 body.
                return Results.Json(
                    ErrorResponse.From("Kasa tanımları alınamadı.", ex, env), statusCode: 500);
            }
        });

        // GET kategoriler — kasa kategorilerini listeler.
        kasa.MapGet("/kategoriler", async (
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The service result is serialized as it is, with no special case for an empty
                // result, so an empty result still returns 200.
                var kategoriler = await service.GetKategorilerAsync(ct);
                return Results.Json(kategoriler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kategorileri alınamadı");
                return Results.Json(
                    ErrorResponse.From("Kasa kategorileri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // GET hareketleri filtreli ve sayfalı listeler — arama, kategori, belirsiz ve kişi/şüpheli filtreleri.
        kasa.MapGet("/hareketler", async (
            string? baslangic,
            string? bitis,
            int? kategoriId,
            bool? belirsiz,
            int? personelId,
            string? arama,
            bool? supheli,
            int? sayfa,
            int? limit,
            bool? sonSayfa,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // All ten filter and paging values are forwarded untouched, nulls included.
                // Defaults, limits and parsing of the date strings belong to the service, and this
                // handler treats any ArgumentException from it as bad input.
                var sayfa_ = await service.GetHareketlerAsync(
                    baslangic, bitis, kategoriId, belirsiz, personelId, arama, supheli,
                    sayfa, limit, sonSayfa, ct);
                // The page object is returned whole, so its JSON shape is whatever the service's
                // return type defines.
                return Results.Json(sayfa_);
            }
            catch (ArgumentException ex)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they also end here. The message is sent to the client word
                // for word and is not logged.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa hareketleri listelenemedi");
                return Results.Json(
                    ErrorResponse.From("Kasa hareketleri listelenemedi.", ex, env), statusCode: 500);
            }
        });

        // GET hareketler/excel — filtreye uyan tüm kayıtları okuyup defteri Excel olarak döner.
        kasa.MapGet("/hareketler/excel", async (
            string? baslangic,
            string? bitis,
            int? kategoriId,
            bool? belirsiz,
            int? personelId,
            string? arama,
            bool? supheli,
            string? donem,
            HttpContext ctx,
            IKasaService service,
            KasaDefteriExcelService excelService,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Uses the unpaged service variant with the same seven filters as the list route,
                // so the workbook holds every matching row rather than one page. Only its Satirlar
                // collection is used, and all rows are loaded into memory before the file is
                // built.
                var sayfa_ = await service.GetHareketlerTumuAsync(
                    baslangic, bitis, kategoriId, belirsiz, personelId, arama, supheli, ct);
                // donem only labels the file and never filters rows. For example, "  March  "
                // becomes "March" and the download is named "Kasa Defteri - March.xlsx", while
                // null, empty or all-space input falls back to "Tüm defter". The ! only silences
                // the nullable warning, since IsNullOrWhiteSpace has already ruled out null.
                var etiket = string.IsNullOrWhiteSpace(donem) ? "Tüm defter" : donem!.Trim();
                // The Excel service gets the label and the rows and returns the finished workbook
                // as a byte array, which is sent whole.
                var bytes = excelService.Generate(etiket, sayfa_.Satirlar);
                // Passing a download name makes Results.File send the bytes as an attachment with
                // the OpenXML spreadsheet content type.
                return Results.File(
                    bytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Kasa Defteri - {etiket}.xlsx");
            }
            catch (ArgumentException ex)
            {
                // Filter values that the unpaged query rejects give the same 400 as they do on the
                // list route.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                // A failure inside Generate ends here too, so a workbook error and a query error
                // look the same to the client apart from the logged exception.
                logger.LogError(ex, "Kasa defteri Excel üretilemedi");
                return Results.Json(
                    ErrorResponse.From("Kasa defteri Excel'i oluşturulamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // GET özet — verilen aralık için kasa özeti.
        kasa.MapGet("/ozet", async (
            string? baslangic,
            string? bitis,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Only the date range is taken. The service decides how null bounds are treated,
                // and any ArgumentException it throws becomes 400 below.
                var ozet = await service.GetOzetAsync(baslangic, bitis, ct);
                return Results.Json(ozet);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa özeti alınamadı");
                return Results.Json(
                    ErrorResponse.From("Kasa özeti alınamadı.", ex, env), statusCode: 500);
            }
        });

        // POST hareketler — kayıt ekleme (Yönetici).
        kasa.MapPost("/hareketler", async (
            KasaHareketIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            // Write routes keep the identity because it is handed to the service as the acting
            // user through Kullanici.
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Because istek is nullable, an empty body binds as null and still reaches the
                // service. Both a null body and invalid field values are left to the service,
                // whose ArgumentException becomes 400.
                var olusan = await service.HareketEkleAsync(istek, Kullanici(login), ct);
                // A created entry comes back as 201 with the new record in the body. Results.Json
                // sets no Location header.
                return Results.Json(olusan, statusCode: 201);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa hareketi eklenemedi");
                return Results.Json(
                    ErrorResponse.From("Kasa hareketi eklenemedi.", ex, env), statusCode: 500);
            }
        });

        // PUT hareketler/{id} — kaydı düzelt (Yönetici). Güncelleme sonrası kayıt döner;
        // bulunamazsa 404.
        kasa.MapPut("/hareketler/{id:long}", async (
            long id,
            KasaHareketIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The long route constraint means a non-numeric id never matches this route, so
                // this handler is not called for it. A null result means no entry with that id and
                // is mapped to 404 rather than to an error.
                var guncel = await service.HareketDuzeltAsync(id, istek, Kullanici(login), ct);
                if (guncel is null)
                    return Results.NotFound(ErrorResponse.Of("Kasa hareketi bulunamadı."));
                return Results.Json(guncel);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                // The id is logged as a structured property named Id, so log records can be
                // filtered by the record involved.
                logger.LogError(ex, "Kasa hareketi düzeltilemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa hareketi düzeltilemedi.", ex, env), statusCode: 500);
            }
        });

        // DELETE hareketler/{id} — kaydı siler (Yönetici); geri-al ucuyla geri alınabilir.
        // Bulunamazsa 404.
        kasa.MapDelete("/hareketler/{id:long}", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // True gives 204 with no body, and false means the service found nothing to
                // remove, which gives 404. There is no ArgumentException branch, so any exception
                // here becomes a logged 500.
                var silindi = await service.HareketSilAsync(id, Kullanici(login), ct);
                return silindi
                    ? Results.NoContent()
                    : Results.NotFound(ErrorResponse.Of("Kasa hareketi bulunamadı."));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa hareketi silinemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa hareketi silinemedi.", ex, env), statusCode: 500);
            }
        });

        // POST hareketler/{id}/geri-al — silinmiş bir hareketi geri alır; zaten aktifse 400,
        // yoksa 404.
        kasa.MapPost("/hareketler/{id:long}/geri-al", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                var sonuc = await service.HareketGeriAlAsync(id, Kullanici(login), ct);
                // The switch has three arms: GeriAlindi gives 204, ZatenAktif gives 400, and the
                // discard arm gives 404 for every other value of the enum.
                return sonuc switch
                {
                    KasaGeriAlSonuc.GeriAlindi => Results.NoContent(),
                    KasaGeriAlSonuc.ZatenAktif => Results.Json(
                        ErrorResponse.Of("Kayıt zaten aktif."), statusCode: 400),
                    _ => Results.NotFound(ErrorResponse.Of("Kasa hareketi bulunamadı.")),
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa hareketi geri alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa hareketi geri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // GET hareketler/{id}/log — salt okunur değişiklik geçmişi.
        kasa.MapGet("/hareketler/{id:long}/log", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // This route has no 404 branch, so an unknown id gets whatever the service returns
                // for it, serialized with 200. A null result would be written as JSON null.
                var log = await service.GetHareketLogAsync(id, ct);
                return Results.Json(log);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa hareket log'u alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa hareket log'u alınamadı.", ex, env), statusCode: 500);
            }
        });

        // ---------------- KASA SAYIMI -------------------------------------------------------

        // GET sayim — bir dönem aralığındaki sayım geçmişi (sayfalı).
        kasa.MapGet("/sayim", async (
            string? baslangic,
            string? bitis,
            int? sayfa,
            int? limit,
            bool? sonSayfa,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Paging works as on the ledger list: all values pass through to the service, and
                // invalid ones come back as 400 through ArgumentException.
                var liste = await service.GetSayimlarAsync(baslangic, bitis, sayfa, limit, sonSayfa, ct);
                return Results.Json(liste);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa sayımları listelenemedi");
                return Results.Json(
                    ErrorResponse.From("Kasa sayımları listelenemedi.", ex, env), statusCode: 500);
            }
        });

        // POST sayim — yeni sayım kaydı (Yönetici).
        kasa.MapPost("/sayim", async (
            KasaSayimIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Follows the same contract as adding a ledger entry: a nullable body, the acting
                // user taken from the session, and 201 with the created record.
                var olusan = await service.SayimEkleAsync(istek, Kullanici(login), ct);
                return Results.Json(olusan, statusCode: 201);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa sayımı eklenemedi");
                return Results.Json(
                    ErrorResponse.From("Kasa sayımı eklenemedi.", ex, env), statusCode: 500);
            }
        });

        // PUT sayim/{id} — sayım kaydını düzelt (Yönetici); bulunamazsa 404.
        kasa.MapPut("/sayim/{id:long}", async (
            long id,
            KasaSayimIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // A null result means no count with this id exists and is mapped to 404.
                // Validation failures reach the client as 400.
                var guncel = await service.SayimDuzeltAsync(id, istek, Kullanici(login), ct);
                if (guncel is null)
                    return Results.NotFound(ErrorResponse.Of("Kasa sayımı bulunamadı."));
                return Results.Json(guncel);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa sayımı düzeltilemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa sayımı düzeltilemedi.", ex, env), statusCode: 500);
            }
        });

        // POST sayim/{id}/geri-al — silinmiş sayımı geri alır; zaten aktifse 400, yoksa 404.
        kasa.MapPost("/sayim/{id:long}/geri-al", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Unlike the personel restore, this route does not catch ArgumentException, so a
                // service-side rejection with that type ends as a logged 500.
                var sonuc = await service.SayimGeriAlAsync(id, Kullanici(login), ct);
                return sonuc switch
                {
                    KasaGeriAlSonuc.GeriAlindi => Results.NoContent(),
                    KasaGeriAlSonuc.ZatenAktif => Results.Json(
                        ErrorResponse.Of("Kayıt zaten aktif."), statusCode: 400),
                    _ => Results.NotFound(ErrorResponse.Of("Kasa sayımı bulunamadı.")),
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa sayımı geri alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa sayımı geri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // DELETE sayim/{id} — sayımı siler (Yönetici); bulunamazsa 404.
        kasa.MapDelete("/sayim/{id:long}", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Gives 204 when the count was removed and 404 when the service reports nothing
                // removed. Every exception is a 500 because no 400 branch exists here.
                var silindi = await service.SayimSilAsync(id, Kullanici(login), ct);
                return silindi
                    ? Results.NoContent()
                    : Results.NotFound(ErrorResponse.Of("Kasa sayımı bulunamadı."));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa sayımı silinemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kasa sayımı silinemedi.", ex, env), statusCode: 500);
            }
        });

        // ---------------- KİŞİLER / HESAPLARI -----------------------------------------------

        // GET personel — liste, arama + tip/aktiflik filtreli.
        kasa.MapGet("/personel", async (
            string? tip,
            bool? aktif,
            string? arama,
            bool? silinmis,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // All four filters, silinmis included, pass straight to the service, which decides
                // which records each value selects.
                var liste = await service.GetPersonellerAsync(tip, aktif, arama, silinmis, ct);
                return Results.Json(liste);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kişi listesi alınamadı");
                return Results.Json(
                    ErrorResponse.From("Kişi listesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        // GET personel/excel — filtreye uyan kişilerin dönem ekstrelerini tek Excel'e döker.
        kasa.MapGet("/personel/excel", async (
            string? tip,
            bool? aktif,
            string? arama,
            bool? silinmis,
            string? baslangic,
            string? bitis,
            string? donem,
            HttpContext ctx,
            IKasaService service,
            KasaPersonelExcelService excelService,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Loads the people with exactly the same four filters as GET /kasa/personel, so
                // the workbook covers the people that list would show. baslangic and bitis are not
                // used in this query and only bound each person's ekstre.
                var kisiler = await service.GetPersonellerAsync(tip, aktif, arama, silinmis, ct);
                // Kişi başına dönem ekstresi.
                var veri = new List<(KasaPersonelDto Kisi, KasaEkstreDto Ekstre)>(kisiler.Count);
                foreach (var kisi in kisiler)
                {
                    // Checked before each per-person call, so a cancelled export stops between
                    // people instead of running every query. The OperationCanceledException it
                    // throws is not an ArgumentException, so it ends in the general catch as a
                    // logged 500.
                    ct.ThrowIfCancellationRequested();
                    // One awaited call per person, run one after another: ten people mean ten
                    // ekstre queries after the list query. The unpaged variant is used so that
                    // each person's ekstre holds every entry in the range.
                    var ekstre = await service.GetPersonelEkstresiTumuAsync(
                        kisi.Id, baslangic, bitis, ct);
                    // Each person is paired with their own ekstre in list order, so the Excel
                    // service receives people in the order the list query returned them.
                    veri.Add((kisi, ekstre));
                }
                // Uses the same label rule as the ledger export but falls back to "Tüm
                // hareketler". For example, donem "Q2" gives "Kasa Kisi Hesaplari - Q2.xlsx". When
                // no person matches, veri is empty and Generate still runs.
                var etiket = string.IsNullOrWhiteSpace(donem) ? "Tüm hareketler" : donem!.Trim();
                var bytes = excelService.Generate(etiket, veri);
                return Results.File(
                    bytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Kasa Kisi Hesaplari - {etiket}.xlsx");
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi hesapları Excel üretilemedi");
                return Results.Json(
                    ErrorResponse.From("Kişi hesapları Excel'i oluşturulamadı.", ex, env),
                    statusCode: 500);
            }
        });

        // POST personel — kişi ekler (Yönetici).
        kasa.MapPost("/personel", async (
            KasaPersonelIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The new person record comes back with 201. A null or invalid body is rejected
                // through the service's ArgumentException.
                var olusan = await service.PersonelEkleAsync(istek, Kullanici(login), ct);
                return Results.Json(olusan, statusCode: 201);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kişi kaydı eklenemedi");
                return Results.Json(
                    ErrorResponse.From("Kişi kaydı eklenemedi.", ex, env), statusCode: 500);
            }
        });

        // PUT personel/{id} — kişi kaydını düzelt (Yönetici); bulunamazsa 404.
        kasa.MapPut("/personel/{id:int}", async (
            int id,
            KasaPersonelIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The int route constraint applies here, unlike the long ids used for entries and
                // counts. A null result means no such person and gives 404.
                var guncel = await service.PersonelDuzeltAsync(id, istek, Kullanici(login), ct);
                if (guncel is null)
                    return Results.NotFound(ErrorResponse.Of("Kişi bulunamadı."));
                return Results.Json(guncel);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kişi kaydı düzeltilemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi kaydı düzeltilemedi.", ex, env), statusCode: 500);
            }
        });

        // DELETE personel/{id} — kişiyi siler (Yönetici). Hareketi olan kişi silinemez (400);
        // kayıt yoksa 404.
        kasa.MapDelete("/personel/{id:int}", async (
            int id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Silindi gives 204. HareketiVar gives 400 and tells the client that a person with
                // entries must be set passive instead of deleted. Any other value falls to 404.
                var sonuc = await service.PersonelSilAsync(id, Kullanici(login), ct);
                return sonuc switch
                {
                    KasaPersonelSilSonuc.Silindi => Results.NoContent(),
                    KasaPersonelSilSonuc.HareketiVar => Results.Json(
                        ErrorResponse.Of("Hareketi olan kişi silinemez; pasife alın."),
                        statusCode: 400),
                    _ => Results.NotFound(ErrorResponse.Of("Kişi bulunamadı.")),
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kişi kaydı silinemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi kaydı silinemedi.", ex, env), statusCode: 500);
            }
        });

        // POST personel/{id}/geri-al — kaldırılan kaydı aktife döndürür; 400 zaten aktifse,
        // 404 yoksa.
        kasa.MapPost("/personel/{id:int}/geri-al", async (
            int id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // Of the four restore routes, only this one also catches ArgumentException and
                // answers 400, so the service can reject a person restore with a message the
                // client sees.
                var sonuc = await service.PersonelGeriAlAsync(id, Kullanici(login), ct);
                return sonuc switch
                {
                    KasaGeriAlSonuc.GeriAlindi => Results.NoContent(),
                    KasaGeriAlSonuc.ZatenAktif => Results.Json(
                        ErrorResponse.Of("Kayıt zaten aktif."), statusCode: 400),
                    _ => Results.NotFound(ErrorResponse.Of("Kişi bulunamadı.")),
                };
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kasa kişi kaydı geri alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi kaydı geri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // GET personel/{id}/ekstre — kişinin hesap dökümü (sayfalı); kişi yoksa 404.
        kasa.MapGet("/personel/{id:int}/ekstre", async (
            int id,
            string? baslangic,
            string? bitis,
            int? sayfa,
            int? limit,
            bool? sonSayfa,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // A null result means the person does not exist and becomes 404. Any non-null
                // ekstre is returned with 200 whatever it contains.
                var ekstre = await service.GetPersonelEkstresiAsync(
                    id, baslangic, bitis, sayfa, limit, sonSayfa, ct);
                if (ekstre is null)
                    return Results.NotFound(ErrorResponse.Of("Kişi bulunamadı."));
                return Results.Json(ekstre);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi ekstresi alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi ekstresi alınamadı.", ex, env), statusCode: 500);
            }
        });

        // ---------------- KİŞİ HAREKETLERİ --------------------------------------------------

        // POST personel-hareketler — kişi hareketi ekler (Yönetici).
        kasa.MapPost("/personel-hareketler", async (
            KasaPersonelHareketIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // A null or invalid body reaches the service, and an ArgumentException from it
                // becomes 400. Success returns the created row with 201.
                var olusan = await service.PersonelHareketEkleAsync(istek, Kullanici(login), ct);
                return Results.Json(olusan, statusCode: 201);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi hareketi eklenemedi");
                return Results.Json(
                    ErrorResponse.From("Kişi hareketi eklenemedi.", ex, env), statusCode: 500);
            }
        });

        // PUT personel-hareketler/{id} — satırı düzelt (Yönetici). Güncelleme sonrası kayıt
        // döner; bulunamazsa 404.
        kasa.MapPut("/personel-hareketler/{id:long}", async (
            long id,
            KasaPersonelHareketIstekDto? istek,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // A null result means no row with this id and gives 404. The acting user is passed
                // on just as for ledger edits.
                var guncel = await service.PersonelHareketDuzeltAsync(id, istek, Kullanici(login), ct);
                if (guncel is null)
                    return Results.NotFound(ErrorResponse.Of("Kişi hareketi bulunamadı."));
                return Results.Json(guncel);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi hareketi düzeltilemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi hareketi düzeltilemedi.", ex, env), statusCode: 500);
            }
        });

        // DELETE personel-hareketler/{id} — satırı siler (Yönetici); bulunamazsa 404.
        kasa.MapDelete("/personel-hareketler/{id:long}", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // True gives 204 and false gives 404. There is no ArgumentException branch, so any
                // exception becomes a logged 500.
                var silindi = await service.PersonelHareketSilAsync(id, Kullanici(login), ct);
                return silindi
                    ? Results.NoContent()
                    : Results.NotFound(ErrorResponse.Of("Kişi hareketi bulunamadı."));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi hareketi silinemedi (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi hareketi silinemedi.", ex, env), statusCode: 500);
            }
        });

        // POST personel-hareketler/{id}/geri-al — silinen satırı aktife döndürür; zaten
        // aktifse 400, yoksa 404.
        kasa.MapPost("/personel-hareketler/{id:long}/geri-al", async (
            long id,
            HttpContext ctx,
            IKasaService service,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            var yetki = ctx.RequireScope(YoneticiDuzeyi);
            if (yetki is not null) return yetki;
            var login = ctx.GetAuthIdentity();
            if (login is null)
                return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: 401);
            try
            {
                // The outcome mapping matches the other restore routes: 204, 400 when already
                // active, and 404 for anything else.
                var sonuc = await service.PersonelHareketGeriAlAsync(id, Kullanici(login), ct);
                return sonuc switch
                {
                    KasaGeriAlSonuc.GeriAlindi => Results.NoContent(),
                    KasaGeriAlSonuc.ZatenAktif => Results.Json(
                        ErrorResponse.Of("Kayıt zaten aktif."), statusCode: 400),
                    _ => Results.NotFound(ErrorResponse.Of("Kişi hareketi bulunamadı.")),
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kişi hareketi geri alınamadı (id={Id})", id);
                return Results.Json(
                    ErrorResponse.From("Kişi hareketi geri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // Returning the same builder lets the caller chain further route mappings.
        return app;
    }

    // Oturumdaki kullanıcıyı kasa kaydını yapan kullanıcı olarak aktarır.
    private static KasaKullanici Kullanici(IsYeriApi.Application.Interfaces.TokenValidationResult login) =>
        new(login.KullaniciId, login.KullaniciAdi);
}
