/*
 * Registers the HTTP routes under /irsaliyeler/fiyatlandirma for pricing delivery notes: listing
 * and counting them, reading details, previous prices and revisions, finding candidate invoices or
 * quotes, approving or reverting prices, and producing PDF sheets. Most handlers follow the same
 * sequence. They check the caller's scope against one of two role arrays, load the identity, and
 * work out a full-access flag plus a comma-separated representative-code scope. Both values then
 * go to IIrsaliyeFiyatlamaService, which applies them. Routes guarded by GorRolleri treat
 * "sales:depocu" as full access, while routes guarded by FiyatlaRolleri rely on HasFullAccess
 * alone. Service exceptions map to per-route HTTP statuses, and unexpected ones are logged and
 * returned as 500, except in the two count endpoints, which answer zero.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Mvc;

namespace IsYeriApi.Endpoints;

/// <summary>
/// İrsaliye fiyatlandırma endpoint'leri — fiyatlanmamış satış irsaliyelerine fiyat
/// atanır ve SatisFaturasi olarak gönderilir. Yetki IrsaliyeFiyatlamaService içinde:
/// personel kendi temsilci kodlarıyla sınırlı; tam erişim (görüntülemede depocu da)
/// tüm kapsamı görür.
/// </summary>
public static class IrsaliyeFiyatlamaEndpoints
{
    // Görüntüleme: yönetici, plasiyer, müdür, depocu. Fiyatlama: depocu hariç.
    private static readonly string[] GorRolleri = { "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu" };
    /// <summary>
    /// Role list for every route that changes data, produces the daily PDFs or reads candidate
    /// invoices and quotes. It is GorRolleri without "sales:depocu", so the depot role can view but
    /// cannot reach these routes.
    /// </summary>
    private static readonly string[] FiyatlaRolleri = { "sales:yonetici", "sales:plasiyer", "sales:mudur" };

    /// <summary>
    /// Türkiye saatine göre (UTC+3) bugünün tarihi.
    /// </summary>
    private static DateTime TrBugun()
    {
        // The UTC clock is read first so that the result does not depend on the server's own time
        // zone setting.
        var simdi = DateTime.UtcNow;
        // Shifts by a fixed three hours with no daylight-saving rule. For example, 22:30 UTC
        // becomes 01:30, so the date returned is already the next day.
        simdi = simdi.AddHours(3);
        // Drops the time part. Only the calendar day is used as the default tarih for the
        // "onaylarim" routes.
        return simdi.Date;
    }

    /// <summary>
    /// Resolves the scope for the list and pending-count routes, combining the role scope with the
    /// optional "sadeceBenim" (only mine) narrowing. It returns the full-access flag and the code
    /// string to pass to the service, where null means no code filter is applied.
    /// </summary>
    private static async Task<(bool tamErisim, string? rolKapsami)> KapsamCozAsync(
        Application.Interfaces.TokenValidationResult id,
        IAuthScopeService scope,
        bool sadeceBenim)
    {
        // Full access is granted either by the identity itself or by the depot scope, so a depot
        // user sees everything on these read routes.
        var tamErisim = id.HasFullAccess() || id.Scope == "sales:depocu";
        string? rolKapsami = tamErisim
            ? null
            : await scope.GetTemsilciKodlariAsync(id.KullaniciId);  // boşsa list'ler boş döner
        // Without the "only mine" flag, the role-based result is returned unchanged and the
        // personal code is never looked up.
        if (!sadeceBenim)
            return (tamErisim, rolKapsami);

        // Looks up the caller's own code, which is used for narrowing only when "only mine" was
        // requested.
        var kendiKodu = await scope.GetBeyazKagitKendiKoduAsync(id.KullaniciId);
        // If the user has no own code, "only mine" is ignored and the normal role scope applies. A
        // full-access user then keeps seeing everything.
        if (string.IsNullOrWhiteSpace(kendiKodu))
            return (tamErisim, rolKapsami);

        // A full-access user asking for "only mine" drops full access and is limited to exactly
        // their own code. No intersection is needed because they had no code list to begin with.
        if (tamErisim)
            return (false, kendiKodu);

        // A limited user is narrowed to the codes present in both lists. For example, role
        // "A01,B02" and own "B02" give "B02".
        var kesisim = KodKesisimi(rolKapsami, kendiKodu);
        // When the intersection is empty, the role scope is kept rather than returning an empty
        // filter. For example, role "A01,B02" and own "C03" still yields "A01,B02", with full
        // access off.
        return (false, kesisim ?? rolKapsami);
    }

    /// <summary>
    /// Returns the role codes that also appear in the own-code list, joined with commas, or null
    /// when nothing matches or the role list is empty.
    /// </summary>
    private static string? KodKesisimi(string? rolKapsami, string? kendiKodu)
    {
        // Role scope parsing. An empty role list ends the intersection at once with null, which
        // the caller turns back into the role scope.
        var rol = KodlariAyikla(rolKapsami);
        if (rol.Count == 0)
            return null;
        // Matching uses the DbCollation.TurkishCiAi comparer. The output keeps the role list's
        // order and spelling, and any duplicates it contains.
        var istenen = KodlariAyikla(kendiKodu);
        var kesisim = rol
            .Where(k => istenen.Contains(k, DbCollation.TurkishCiAi))
            .ToList();
        // Null rather than an empty string signals "no overlap" to the caller's `??` fallback.
        return kesisim.Count > 0 ? string.Join(",", kesisim) : null;
    }

    /// <summary>
    /// Splits a comma-separated code string, trims each entry and drops empty ones. For example, "
    /// A01, ,B02 " gives ["A01","B02"], and null or whitespace gives an empty list.
    /// </summary>
    private static List<string> KodlariAyikla(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new List<string>()
            : csv.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

    /// <summary>
    /// Extension method that maps every route of this group. It returns the same builder so that
    /// calls can be chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapIrsaliyeFiyatlamaEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix.
        var group = app.MapGroup("/irsaliyeler/fiyatlandirma");

        // FIYATLANDIRMA LİSTESİ
        group.MapGet("/liste", async (
            [FromQuery] DateTime? baslangic,
            [FromQuery] string? durum,
            [FromQuery] bool? sadeceBenim,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // RequireScope returns a ready result when the caller's scope is not in the list. It
            // is returned as is, before any identity or service work.
            var deny = ctx.RequireScope(GorRolleri);
            if (deny != null) return deny;

            // A missing identity after the scope check is answered with 401, so later code can use
            // id without null checks.
            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // A missing "sadeceBenim" query value counts as false, so the plain role scope
            // applies.
            var (tamErisim, rolKapsami) = await KapsamCozAsync(id, scope, sadeceBenim ?? false);

            // Tarih aralığı: opsiyonel başlangıç (yoksa duruma göre: bekleyen 3 ay / gönderilmiş 24 ay)
            var d1 = baslangic ?? (string.Equals(durum, "GONDERILDI", StringComparison.OrdinalIgnoreCase)
                ? DateTime.Today.AddMonths(-24)
                : DateTime.Today.AddMonths(-3));

            // A failure in the service is logged and returned as a 500 ErrorResponse. The response
            // is built with the host environment, which decides what error detail goes out.
            try
            {
                // durum is passed through unchanged, possibly null. It only affects this handler's
                // default start date.
                var liste = await service.GetListeAsync(tamErisim, rolKapsami, d1, durum);
                return Results.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fiyatlandırma listesi alınamadı");
                return Results.Json(ErrorResponse.From("Fiyatlandırma listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<FiyatlamaListeDto>>();

        // BEKLENEN FİYATLAMA SAYISI — dashboard sayacı için.
        // Liste endpoint'iyle aynı kapsam filtresi (sadeceBenim / roller).
        group.MapGet("/bekleyen-sayisi", async (
            [FromQuery] bool? sadeceBenim,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Same view roles as the list, so that the count matches what the caller can list.
            var deny = ctx.RequireScope(GorRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // Uses the same scope resolution as the list, so the counter and the list agree for
            // the same "sadeceBenim" value.
            var (tamErisim, rolKapsami) = await KapsamCozAsync(id, scope, sadeceBenim ?? false);

            try
            {
                // The read goes through SqlDeadlockYeniden.OkumaAsync with a label and the
                // request's cancellation token. The start date is fixed at three months back on
                // the server's local date, the same window the list uses for pending notes.
                var sayi = await SqlDeadlockYeniden.OkumaAsync(
                    () => service.GetBekleyenSayisiAsync(
                        tamErisim,
                        rolKapsami,
                        DateTime.Today.AddMonths(-3)),
                    logger,
                    "fiyatlandirma/bekleyen-sayisi",
                    ctx.RequestAborted);
                // The count is wrapped in a DTO object instead of being returned as a bare number.
                return Results.Json(new BekleyenFiyatlamaSayiDto { Sayi = sayi });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bekleyen fiyatlandırma sayısı alınamadı");
                // On any failure, the counter answers 200 with zero instead of an error, so a
                // dashboard keeps rendering. The real cause is only visible in the log.
                return Results.Json(new BekleyenFiyatlamaSayiDto { Sayi = 0 });
            }
        }).Produces<BekleyenFiyatlamaSayiDto>();

        // ÖNCEKİ FİYAT — aynı cari + stok için geçmiş fiyatlar.
        // Belge anahtarı (seri + sıra) verilirse servise iletilir.
        group.MapGet("/onceki-fiyat", async (
            [FromQuery] string cari,
            [FromQuery] string stok,
            [FromQuery] int? ay,
            [FromQuery] string? seri,
            [FromQuery] int? sira,
            [FromQuery] DateTime? tarih,
            [FromQuery] string? srmrk,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // cari and stok are non-nullable query strings, so minimal API binding rejects a
            // request that omits them before this code runs.
            var deny = ctx.RequireScope(GorRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // This route has no "only mine" option and resolves the scope inline, with depot users
            // getting full access as on the other view routes.
            var tamErisim = id.HasFullAccess() || id.Scope == "sales:depocu";
            string? rolKapsami = tamErisim ? null : await scope.GetTemsilciKodlariAsync(id.KullaniciId);
            // The look-back window defaults to 6 months and is clamped to 1–24. For example, ay=0
            // becomes 1, ay=36 becomes 24, and a missing value becomes 6.
            var aySayisi = Math.Clamp(ay ?? 6, 1, 24);

            try
            {
                // The optional document key (seri, sira, tarih, srmrk) is forwarded unchanged. Any
                // of its parts may be null.
                var gecmis = await service.GetOncekiFiyatlarAsync(
                    cari, stok, DateTime.Today.AddMonths(-aySayisi), tamErisim, rolKapsami,
                    seri, sira, tarih, srmrk);
                return Results.Json(gecmis);
            }
            catch (Exception ex)
            {
                // The log carries cari and stok as structured properties, so a failing pair can be
                // found in the logs.
                logger.LogError(ex, "Önceki fiyat alınamadı — {Cari}/{Stok}", cari, stok);
                return Results.Json(ErrorResponse.From("Önceki fiyat alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<OncekiFiyatDto>>();

        // BELGE DETAYI — header + kalemlerle (onay ekranı için)
        group.MapGet("/detay", async (
            [FromQuery] string seri,
            [FromQuery] int sira,
            [FromQuery] string cari,
            [FromQuery] DateTime tarih,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // The detail screen is a view route, so depot users are admitted and later treated as
            // full access.
            var deny = ctx.RequireScope(GorRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // Computed the same way as in the other GorRolleri routes. Here the service receives
            // the flag and codes directly, with no "only mine" narrowing.
            var tamErisim = id.HasFullAccess() || id.Scope == "sales:depocu";
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // The service signals "not found" with null and "out of scope" with
                // YetkiYokException. The two are kept apart as 404 and 403.
                var detay = await service.GetDetayAsync(seri, sira, cari, tarih, tamErisim, rolKapsami);
                return detay is null ? Results.NotFound(ErrorResponse.Of("İrsaliye bulunamadı.")) : Results.Json(detay);
            }
            catch (YetkiYokException ex)
            {
                // YetkiYokException is caught before the general handler. C# rejects a
                // derived-type catch placed after a base-type catch, and the order also keeps
                // permission errors out of the 500 log.
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fiyatlandırma detayı alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fiyatlandırma detayı alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<FiyatlamaDetayDto>();

        // ONAYLA — header iskonto + kalem fiyat → DB-YAZ + SatisFaturasi gönder
        group.MapPost("/onayla", async (
            FiyatlaRequest request,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Writing routes use FiyatlaRolleri, so the depot scope is refused here even though it
            // can open the detail view.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // Unlike the view routes, only HasFullAccess grants full access here. The depot scope
            // plays no part.
            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            // Prefers the name from the identity's MikroKullaniciAdi and falls back to the
            // application user name. The chosen value is what the service records.
            var username = id.MikroKullaniciAdi ?? id.KullaniciAdi;

            try
            {
                // This call passes both the MikroKullaniciNo and the application user id. The
                // service uses them for the write and for sending the invoice.
                var sonuc = await service.OnaylaAsync(request, id.MikroKullaniciNo, id.KullaniciId, username, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (MikroDegistiException ex)
            {
                // MikroDegistiException becomes 409 Conflict, separate from the 400 used for an
                // invalid delivery note.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 409);
            }
            catch (GecersizIrsaliyeException ex)
            {
                // GecersizIrsaliyeException's own message is returned to the client with 400,
                // without logging.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                // The log uses the request's Seri and Sira, so a failed approval can be traced to
                // the document.
                logger.LogError(ex, "İrsaliye fiyat onayı yapılamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Onay yapılamadı.", ex, env), statusCode: 500);
            }
        }).Produces<FiyatlamaIslemYanit>();

        // ONAY İPTAL — verilmiş fiyatları geri alır
        group.MapPost("/onay-iptal", async (
            FiyatlaRequest request,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Reverting prices needs the same roles as approving them.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            // As in the approval route, depot scope does not grant full access.
            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);
            // Same name fallback as in approval. The result can still be null, which the warning
            // log replaces with "?".
            var adi = id.MikroKullaniciAdi ?? id.KullaniciAdi;

            try
            {
                // This call takes no MikroKullaniciNo, unlike OnaylaAsync.
                var sonuc = await service.OnayIptalAsync(request, id.KullaniciId, adi, tamErisim, rolKapsami);
                // Written only after the service returns without throwing. It logs at warning
                // level so reversals stand out, with the user recorded as a structured property.
                logger.LogWarning("Fiyat onayı İPTAL edildi — {Seri}/{Sira}, kullanıcı {Kim}",
                    request.Seri, request.Sira, adi ?? "?");
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fiyat onayı iptal edilemedi — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Onay iptal edilemedi.", ex, env), statusCode: 500);
            }
        }).Produces<FiyatlamaIslemYanit>();

        // İADE EDİLEN FATURA — belgeye iade edilen fatura referansı yazılır.
        group.MapPost("/iade-referans", async (
            IadeReferansRequest request,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Writing the returned-invoice reference is restricted to the pricing roles.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);
            var username = id.MikroKullaniciAdi ?? id.KullaniciAdi;

            try
            {
                // The request goes to the service with the same identity fields as approval. The
                // service decides whether the document may be changed.
                var sonuc = await service.IadeReferansYazAsync(
                    request, id.MikroKullaniciNo, id.KullaniciId, username, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (EBelgeYazmaYetkisiYokException ex)
            {
                // EBelgeYazmaYetkisiYokException maps to 503, not 403. A permission error in
                // YetkiYokException and this exception are reported differently.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 503);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade edilen fatura yazılamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("İade edilen fatura yazılamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IadeReferansYanit>();

        // İADE FATURA ADAYLARI — bir irsaliye için seçilebilecek faturaları arar.
        group.MapGet("/iade-faturasi-adaylari", async (
            [FromQuery] string seri,
            [FromQuery] int sira,
            [FromQuery] string? cari,
            [FromQuery] DateTime tarih,
            [FromQuery] string ara,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Even though it only reads, this search uses the pricing roles. The depot role cannot
            // list candidate invoices.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // ara is a required query string, while cari may be null. Both go to the service
                // unchanged, together with the document key and scope.
                var sonuc = await service.IadeFaturaAdaylariAsync(
                    seri, sira, cari, tarih, ara, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade edilen fatura adayları alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fatura listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IadeFaturaAdaylariYanit>();

        // TEKLİFE BAĞLA — kalemi bir teklife bağlar.
        group.MapPost("/teklife-bagla", async (
            TeklifBaglaRequest request,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Linking a line item to a quote is a writing action, guarded by FiyatlaRolleri and
            // full access from HasFullAccess only.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);
            var username = id.MikroKullaniciAdi ?? id.KullaniciAdi;

            try
            {
                // The identity fields match those passed to OnaylaAsync, so the link is recorded
                // under the same user details.
                var sonuc = await service.TeklifBaglaAsync(
                    request, id.MikroKullaniciNo, id.KullaniciId, username, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (TeklifBaglamaYetkisiYokException ex)
            {
                // TeklifBaglamaYetkisiYokException maps to 503 in the same way as the e-document
                // write case.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 503);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Kalem teklife bağlanamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Kalem teklife bağlanamadı.", ex, env), statusCode: 500);
            }
        }).Produces<TeklifBaglaYanit>();

        // TEKLİF ADAYLARI — bir kalem için bağlanabilecek teklifler.
        group.MapGet("/teklif-adaylari", async (
            [FromQuery] string seri,
            [FromQuery] int sira,
            [FromQuery] string? cari,
            [FromQuery] DateTime tarih,
            [FromQuery] string? sthGuid,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Listing candidate quotes uses the pricing roles, so only users who can link a quote
            // can see the options.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // sthGuid is optional and forwarded as is. The service interprets a null value.
                var sonuc = await service.TeklifAdaylariAsync(
                    seri, sira, cari, tarih, sthGuid, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Teklif adayları alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Teklif listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<TeklifAdaylariYanit>();

        // MASRAF ONAYLA — masraflı belgenin fiyat onayı.
        group.MapPost("/masraf-onayla", async (
            FiyatlaRequest request,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Approving a note with costs uses the same roles and scope as the normal approval.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);
            var username = id.MikroKullaniciAdi ?? id.KullaniciAdi;

            try
            {
                // This call takes no MikroKullaniciNo and has no 409 branch. A
                // MikroDegistiException would fall through to the general 500 handler.
                var sonuc = await service.MasrafOnaylaAsync(
                    request, id.KullaniciId, username, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Masraf faturası onaylanamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Onay yapılamadı.", ex, env), statusCode: 500);
            }
        }).Produces<FiyatlamaIslemYanit>();

        // GÜNÜN BEYAZ KAĞITLARI — hazır PDF. Tek plasiyer: ?plasiyer=KOD; birden çok:
        // ?plasiyerler=A&plasiyerler=B. İkisi de boşsa: benim (!TamErisim) / tüm kapsam.
        group.MapGet("/gunluk-pdf", async (
            [FromQuery] DateTime tarih,
            [FromQuery] string? plasiyer,
            [FromQuery] string[]? plasiyerler,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            GunlukFiyatlamaPdfService pdfSvc,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // The daily PDF is limited to the pricing roles, and depot scope does not count as
            // full access here.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            // Merges the single and repeated query forms. plasiyer is put first, blanks are
            // removed, values are trimmed and duplicates are dropped ignoring case, keeping the
            // first spelling. For example, plasiyer=" a1 " with plasiyerler=["A1","B2",""] gives
            // ["a1","B2"].
            var secilenler = (plasiyerler ?? Array.Empty<string>())
                .Prepend(plasiyer)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            try
            {
                // An empty selection list is passed as is. The service then covers the caller's
                // scope or, for full access, everything.
                var liste = await service.GetGunlukFiyatDegisimAsync(
                    tarih, tamErisim, rolKapsami, secilenler);
                // The PDF is built in memory from the list. The selection is passed along so the
                // document can reflect which representatives were chosen.
                var bytes = pdfSvc.Generate(tarih, liste, secilenler);
                // Suffix for the file name. With no selection it is empty for full access and
                // "-benim" otherwise, with one selection it is the cleaned code, and with n
                // selections it is "-n-plasiyer". For example, two codes give "-2-plasiyer".
                var ek = secilenler.Count switch
                {
                    0 => tamErisim ? "" : "-benim",
                    1 => "-" + DosyaAdiTemizle(secilenler[0]),
                    var n => $"-{n}-plasiyer",
                };
                // Sent as a file download whose name is built from the date as yyyyMMdd and the
                // suffix, e.g. "beyaz-kagitlar-<yyyyMMdd>-2-plasiyer.pdf".
                return Results.File(bytes, "application/pdf",
                    $"beyaz-kagitlar-{tarih:yyyyMMdd}{ek}.pdf");
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Günün beyaz kağıtları PDF üretilemedi — {Tarih}", tarih);
                return Results.Json(ErrorResponse.From("PDF üretilemedi.", ex, env), statusCode: 500);
            }
        });

        // Verilen gündeki plasiyerler (kapsama göre).
        group.MapGet("/gunluk-plasiyerler", async (
            [FromQuery] DateTime tarih,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Lists the representatives the daily PDF can be filtered by, under the same roles as
            // the PDF itself.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess();
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // The service applies the scope, so a limited user only gets representatives
                // within their own codes.
                var sonuc = await service.GetGunlukPlasiyerlerAsync(tarih, tamErisim, rolKapsami);
                return Results.Json(sonuc);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Günün beyaz kağıt plasiyerleri okunamadı — {Tarih}", tarih);
                return Results.Json(ErrorResponse.From("Plasiyer listesi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<GunlukPlasiyerDto>>();

        // ONAYLADIKLARIM SAYISI — dashboard kartı için; herkes sadece kendi
        // onayladıklarını sayar. Tarih verilmezse bugün.
        group.MapGet("/onaylarim-sayisi", async (
            [FromQuery] DateTime? tarih,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            ILogger<Program> logger) =>
        {
            // This handler resolves no representative scope. The count is filtered by the caller's
            // own user id only.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;
            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");
            try
            {
                // Without tarih, the default is the UTC+3 day from TrBugun, not the server's local
                // date used by the pending count.
                var sayi = await service.GetOnaylarimSayisiAsync(tarih ?? TrBugun(), id.KullaniciId);
                return Results.Json(new BekleyenFiyatlamaSayiDto { Sayi = sayi });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Onayladıklarım sayısı alınamadı");
                // As with the pending counter, a failure yields 200 with zero. The same DTO type
                // is reused for this count.
                return Results.Json(new BekleyenFiyatlamaSayiDto { Sayi = 0 });
            }
        }).Produces<BekleyenFiyatlamaSayiDto>();

        // ONAYLADIKLARIM PDF'i — kullanıcının o gün onayladıkları (başkasınınki gözükmez).
        group.MapGet("/onaylarim-pdf", async (
            [FromQuery] DateTime? tarih,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            GunlukFiyatlamaPdfService pdfSvc,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // The PDF covers only approvals by the calling user, so no scope service is needed.
            var deny = ctx.RequireScope(FiyatlaRolleri);
            if (deny != null) return deny;
            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");
            // The day is fixed once before the try block, so the service call, the file name and
            // the error log all use the same date.
            var gun = tarih ?? TrBugun();
            try
            {
                // The list is loaded by user id and day. GenerateOnaylarim then turns it into PDF
                // bytes.
                var liste = await service.GetOnaylarimAsync(gun, id.KullaniciId);
                var bytes = pdfSvc.GenerateOnaylarim(gun, liste);
                return Results.File(bytes, "application/pdf", $"onayladiklarim-{gun:yyyyMMdd}.pdf");
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Onayladıklarım PDF üretilemedi — {Tarih}", gun);
                return Results.Json(ErrorResponse.From("PDF üretilemedi.", ex, env), statusCode: 500);
            }
        });

        // TEK BELGENİN BEYAZ KAĞIDI — detay endpoint'iyle aynı kapsam.
        // Opsiyonel ?revizyon=N → o revizyonun görüntüsü.
        group.MapGet("/kagit-pdf", async (
            [FromQuery] string seri,
            [FromQuery] int sira,
            [FromQuery] string? cari,
            [FromQuery] DateTime tarih,
            [FromQuery] int? revizyon,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            GunlukFiyatlamaPdfService pdfSvc,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // Uses the same roles and full-access rule as the detail route, including the depot
            // scope.
            var deny = ctx.RequireScope(GorRolleri);   // detay endpoint'iyle aynı kapsam
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess() || id.Scope == "sales:depocu";
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // A null revizyon asks for the current state. A value selects that revision.
                var beyaz = await service.GetKagitFiyatDegisimAsync(
                    seri, sira, cari, tarih, tamErisim, rolKapsami, revizyon);
                // A null result means the document has no sheet and is answered with 404.
                if (beyaz is null)
                    return Results.NotFound(ErrorResponse.Of("Beyaz kağıt bulunamadı."));

                var bytes = pdfSvc.GenerateTek(beyaz);
                // Only a requested revision changes the file name. For example, revizyon=2 adds
                // "-rev2".
                var ekRev = revizyon.HasValue ? $"-rev{revizyon}" : "";
                // seri goes into the file name unchanged. Only the representative code in the
                // daily PDF goes through DosyaAdiTemizle.
                return Results.File(bytes, "application/pdf",
                    $"beyaz-kagit-{seri}-{sira}-{tarih:yyyyMMdd}{ekRev}.pdf");
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (StoksuzKagitPdfYokException ex)
            {
                // StoksuzKagitPdfYokException maps to 422, telling the client the document exists
                // but no sheet can be produced for it.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 422);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Tekil beyaz kağıt PDF üretilemedi — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("PDF üretilemedi.", ex, env), statusCode: 500);
            }
        });

        // TEK BELGENİN REVİZYON GEÇMİŞİ — detay/beyaz-kağıt endpoint'leriyle aynı kapsam.
        group.MapGet("/revizyonlar", async (
            [FromQuery] string seri,
            [FromQuery] int sira,
            [FromQuery] string? cari,
            [FromQuery] DateTime tarih,
            HttpContext ctx,
            IIrsaliyeFiyatlamaService service,
            IAuthScopeService scope,
            ILogger<Program> logger,
            IHostEnvironment env) =>
        {
            // The revision history uses the view roles and depot full access, matching the detail
            // and sheet routes.
            var deny = ctx.RequireScope(GorRolleri);
            if (deny != null) return deny;

            var id = ctx.GetAuthIdentity();
            if (id is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = id.HasFullAccess() || id.Scope == "sales:depocu";
            string? rolKapsami = tamErisim
                ? null
                : await scope.GetTemsilciKodlariAsync(id.KullaniciId);

            try
            {
                // The scope is passed to the service together with the document key. An
                // out-of-scope document comes back as YetkiYokException, which becomes 403.
                var liste = await service.GetRevizyonlarAsync(
                    seri, sira, cari, tarih, tamErisim, rolKapsami);
                return Results.Json(liste);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Revizyon geçmişi alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Revizyon geçmişi alınamadı.", ex, env), statusCode: 500);
            }
        }).Produces<IReadOnlyList<FiyatlamaRevizyonDto>>();

        // Returning the builder it received lets startup code chain further mappings.
        return app;
    }

    /// <summary>Dosya adına güvenli hale getirir (ASCII, a-z0-9-).</summary>
    private static string DosyaAdiTemizle(string ad)
    {
        // Capacity is the input length, which is enough because each character adds at most one
        // character.
        var sb = new System.Text.StringBuilder(ad.Length);
        // Trimming first drops leading and trailing spaces before they could become dashes.
        foreach (var ch in ad.Trim())
        {
            // Maps Turkish letters to their plain ASCII base letter and leaves every other
            // character unchanged for the check below.
            var t = ch switch { 'İ' => 'i', 'ı' => 'i', 'Ş' => 's', 'ş' => 's', 'Ğ' => 'g', 'ğ' => 'g',
                'Ü' => 'u', 'ü' => 'u', 'Ö' => 'o', 'ö' => 'o', 'Ç' => 'c', 'ç' => 'c', _ => ch };
            // ASCII letters and digits are kept in lower case. Any other character becomes a
            // single '-', with none at the start and never two in a row. For example, "Şükrü
            // Ö./12" becomes "sukru-o-12".
            if (char.IsAsciiLetterOrDigit(t)) sb.Append(char.ToLowerInvariant(t));
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        // Removes a trailing dash left by a final non-alphanumeric character.
        var s = sb.ToString().Trim('-');
        // If nothing usable remains, as with "***", the fixed name "plasiyer" is used, so the file
        // name never gets an empty suffix part.
        return s.Length > 0 ? s : "plasiyer";
    }
}
