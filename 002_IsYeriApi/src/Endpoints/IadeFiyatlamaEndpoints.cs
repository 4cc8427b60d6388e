/*
 * Maps the HTTP routes under one group path for listing, previewing, writing, auditing, manually
 * running and printing the pricing of return waybills. Each handler first checks the caller's
 * scope. Most then read the identity and pass a full-access flag plus the caller's representative
 * codes to IIadeFiyatlamaService, which applies those limits itself. Preview and write both call
 * FiyatlaAsync and differ only in the boolean flag and the user number they pass. Known exceptions
 * become 403, 400 or 409 responses; anything else is logged and returned as a 500 built by
 * ErrorResponse.From.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// İade irsaliyesi fiyatlama uç noktaları. Bekleyen iade irsaliyelerini listeler ve fiyatlamayı
/// önizler ya da Mikro'ya yazar. Ayrıca denetim kaydını ve elle tetiklemeyi sunar, iade bildirimi
/// PDF'ini üretir.
/// <c>sales:yonetici</c> + <c>sales:plasiyer</c> + <c>sales:mudur</c> + <c>sales:depocu</c> görür;
/// fiyatlamayı yalnız <c>sales:yonetici</c> + <c>sales:plasiyer</c> + <c>sales:mudur</c> yazar.
/// </summary>
public static class IadeFiyatlamaEndpoints
{
    // İade Fiyatlama: yönetici, plasiyer, müdür ve depocu görür.
    private static readonly string[] GorRolleri =
        ["sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu"];
    /// <summary>
    /// The warehouse scope is missing here, so depocu users can list and preview but are refused by
    /// the write route at the scope check.
    /// </summary>
    private static readonly string[] YazRolleri = ["sales:yonetici", "sales:plasiyer", "sales:mudur"];

    // Talimat PDF (#287): fiyatlama yetkisi + cari kendi talimatı.
    private static readonly string[] TalimatRolleri =
    [
        "sales:yonetici", "sales:plasiyer", "sales:mudur", "sales:depocu", "customer:self"
    ];

    /// <summary>
    /// Every route is relative to the group prefix. The same builder is returned so calls can be
    /// chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapIadeFiyatlamaEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/irsaliyeler/iade-fiyatlama");

        // Bekleyen iade irsaliyeleri. Başlangıç verilmezse son 3 ay (#292).
        group.MapGet("/bekleyenler", async (DateTime? baslangic, HttpContext ctx, IIadeFiyatlamaService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // A non-null result from RequireScope is returned unchanged, so a caller without any
            // listed scope is stopped before any data access.
            if (ctx.RequireScope(GorRolleri) is { } st) return st;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            // On read routes the depocu scope counts as full access. Its list is then not narrowed
            // to representative codes, and kodlar stays null.
            var tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";
            var kodlar = tamErisim ? null : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            try
            {
                // When no start date is given, the start is three months back from today. For
                // example, 15 May gives 15 February, and AddMonths clamps 31 May to the last day
                // of February.
                var liste = await service.GetBekleyenlerAsync(
                    tamErisim, kodlar, baslangic ?? DateTime.Today.AddMonths(-3));
                return TypedResults.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Bekleyen iade irsaliyeleri alınamadı");
                return TypedResults.Json(ErrorResponse.From("Bekleyen iade irsaliyeleri alınamadı.", ex, env), statusCode: 500);
            }
        });

        // İade fiyat önizlemesi: fiyatlama Mikro'ya yazılmadan hesaplanıp döner.
        group.MapGet("/onizle", async (string seri, int sira, string cari, DateTime tarih, int? ay, bool? sifirFiyat,
            HttpContext ctx, IIadeFiyatlamaService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (ctx.RequireScope(GorRolleri) is { } st) return st;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            var tamErisim = identity.HasFullAccess() || identity.Scope == "sales:depocu";
            var kodlar = tamErisim ? null : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            // A missing seri becomes an empty string and a missing sifirFiyat becomes false. Ay
            // stays null when not given, so the service sees whether it was supplied.
            var request = new IadeFiyatlaRequest
            {
                Seri = seri ?? "", Sira = sira, Cari = cari, Tarih = tarih,
                Ay = ay, SifirFiyat = sifirFiyat ?? false
            };
            try
            {
                // The false argument makes this a calculation that is returned without being
                // written. The identity's own user number is passed as is, and the display name
                // falls back to KullaniciAdi when no mapped name exists.
                var result = await service.FiyatlaAsync(request, false, identity.MikroKullaniciNo, identity.KullaniciId,
                    identity.MikroKullaniciAdi ?? identity.KullaniciAdi, tamErisim, kodlar);
                return TypedResults.Json(result);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return TypedResults.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade fiyat önizlemesi alınamadı — {Seri}/{Sira}", seri, sira);
                return TypedResults.Json(ErrorResponse.From("İade fiyat önizlemesi alınamadı.", ex, env), statusCode: 500);
            }
        });

        // İade fiyatlamasını Mikro'ya yazar (#299).
        group.MapPost("/fiyatla", async (IadeFiyatlaRequest request, HttpContext ctx, IIadeFiyatlamaService service, IAuthScopeService scope,
            IOptions<ModulOptions> moduller, IOptionsMonitor<MikroDamgaKurali> damga,
            ILogger<Program> logger, IHostEnvironment env) =>
        {
            // The scope check comes before the module gate, so a caller without write scope gets
            // the scope rejection, not the module-closed message.
            if (ctx.RequireScope(YazRolleri) is { } st) return st;
            // Modül kapısı rol kontrolünden sonra: iade irsaliyesine kilit ve açıklama yazma
            // yetkisi İrsaliye modülüyle gelir.
            var neden = IadeFiyatlamaOptions.ModulKapaliNedeni(moduller.Value);
            // A non-null value from ModulKapaliNedeni means the module setup does not allow
            // writing. That reason is embedded in the 403 text.
            if (neden is not null)
                return ApiResults.Forbidden(
                    $"İade fiyatlama bu kurulumda kapalı ({neden}): iade irsaliyesine kilit ve açıklama yazma yetkisi İrsaliye modülüyle gelir.");
            // Fiyatlayan Mikro'da bir kullanıcı olarak damgalanır: eşleşmesi olmayan kullanıcı
            // adına yazılmaz → 403 "Mikro kullanıcı eşleşmeniz yok".
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            // The stamping number is resolved through the monitored rule, so a changed setting
            // applies without a restart. A null result means the user has no usable number, and
            // nothing is written.
            short mikroKullaniciNo;
            if (damga.CurrentValue.KisiYoksaTeknoOtomasyonu(identity.MikroKullaniciNo) is { } kulNo)
                mikroKullaniciNo = kulNo;
            else
                return ApiResults.Forbidden(
                    "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");

            // Only HasFullAccess grants unrestricted access here, unlike the read routes, where
            // depocu also counted.
            var tamErisim = identity.HasFullAccess();
            var kodlar = tamErisim ? null : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);

            try
            {
                // The true argument makes the service write the pricing. The resolved
                // mikroKullaniciNo is passed instead of the identity's raw number.
                var result = await service.FiyatlaAsync(request, true, mikroKullaniciNo, identity.KullaniciId,
                    identity.MikroKullaniciAdi ?? identity.KullaniciAdi, tamErisim, kodlar);
                return TypedResults.Json(result);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            // İrsaliye bu arada Mikro'da değiştiyse 409.
            catch (MikroDegistiException ex)
            {
                // The 409 lets a client tell a record that changed underneath it apart from a bad
                // request, and reload before retrying.
                return TypedResults.Json(ErrorResponse.Of(ex.Message), statusCode: 409);
            }
            catch (GecersizIrsaliyeException ex)
            {
                return TypedResults.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade irsaliyesi fiyatlanamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return TypedResults.Json(ErrorResponse.From("İade irsaliyesi fiyatlanamadı.", ex, env), statusCode: 500);
            }
        });

        // İade fiyatlama denetim kaydı (#298).
        group.MapGet("/denetim", async (int? limit, HttpContext ctx, IIadeFiyatlamaService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // Denetim kaydı yalnız geliştirici rolüne açık.
            if (ctx.RequireScope("sales:gelistirici") is { } st) return st;
            try
            {
                // Returns at most 200 entries unless a limit is given. The request's cancellation
                // token flows into the query.
                var liste = await service.GetDenetimAsync(limit ?? 200, ct);
                return TypedResults.Json(liste);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade fiyatlama denetimi alınamadı");
                return TypedResults.Json(ErrorResponse.From("İade fiyatlama denetimi alınamadı.", ex, env), statusCode: 500);
            }
        });

        // İade fiyatlamayı elle tetikler; yalnız geliştirici rolüne açık.
        group.MapPost("/supur", async (HttpContext ctx, IadeSupurmeKosucusu kosucu, ILogger<Program> logger, IHostEnvironment env) =>
        {
            if (ctx.RequireScope("sales:gelistirici") is { } st) return st;
            try
            {
                // CancellationToken.None lets the run continue even if the HTTP client disconnects
                // mid-request.
                var sonuc = await kosucu.KosAsync(CancellationToken.None);
                return TypedResults.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade fiyatlama elle tetiklenemedi");
                return TypedResults.Json(ErrorResponse.From("İade fiyatlama çalıştırılamadı.", ex, env), statusCode: 500);
            }
        });

        // İade bildirimi PDF'i (#287): fiyatlama yetkisi olan roller ve cari kendi talimatı için.
        // 404 = cari için bekleyen iade yok; 400 = cari parametresi gelmedi.
        group.MapGet("/talimat-pdf", async (string cari, string? srmrk, HttpContext ctx,
            IIadeFiyatlamaService service, IAuthScopeService scope, IadeTalimatPdfService pdfService,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(TalimatRolleri) is { } st) return st;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");
            // A blank cari is rejected with 400 before any scope lookup. Surrounding spaces are
            // trimmed off for all later steps.
            if (string.IsNullOrWhiteSpace(cari))
                return TypedResults.Json(ErrorResponse.Of("cari parametresi zorunlu."), statusCode: 400);
            var cariKod = cari.Trim();

            // Cari KENDİ talimatını indirebilir (customer:self); diğer roller kapsamları dahilinde
            // alır; kapsam dışı cari reddedilir.
            if (!await scope.CanAccessCariEkraniAsync(cariKod, identity, ct))
                return ApiResults.KapsamDisiCari(identity, "Cari bulunamadı.");

            // Sorumluluk merkezi (#289) cari PDF raporuyla aynı şekilde çözülür.
            var (centerUnitKod, failure) = await CariEndpoints.MerkezCozVeyaRedAsync(identity, cariKod, srmrk, scope, ct);
            // A rejection from MerkezCozVeyaRedAsync is returned as is, keeping the same responses
            // as the customer PDF report.
            if (failure is not null) return failure;

            // The prefix test is ordinal, so it is case-sensitive and culture-independent. It only
            // applies when no center was resolved: for example, cari "120.20.0001.5" with srmrk "
            // A1 " uses center "A1", and an empty srmrk gives 400.
            if (centerUnitKod is null && cariKod.StartsWith("120.20.0001", StringComparison.Ordinal))
            {
                // GR carisinde sorumluluk merkezi seçilmeden PDF üretilmez.
                if (string.IsNullOrWhiteSpace(srmrk))
                    return TypedResults.Json(ErrorResponse.Of("Bu GR carisinde iade bildirimi için sorumluluk merkezi seçilmelidir."), statusCode: 400);
                centerUnitKod = srmrk.Trim();
            }

            try
            {
                var talimat = await service.GetTalimatBelgesiAsync(cariKod, centerUnitKod, ct);
                // A null document means the customer has no pending uninvoiced return waybill,
                // which gives 404 rather than an empty PDF.
                if (talimat is null)
                    return TypedResults.NotFound(ErrorResponse.Of("Bu cariye ait bekleyen (faturalanmamış) iade irsaliyesi bulunamadı."));

                var pdf = pdfService.Generate(talimat);
                // The file name comes from the document's CariKod, not from the trimmed request
                // value.
                return TypedResults.File(pdf, "application/pdf", IadeTalimatPdfService.DosyaAdi(talimat.CariKod));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "İade bildirimi PDF'i üretilemedi — cari {Cari}", cariKod);
                return TypedResults.Json(ErrorResponse.From("İade bildirimi PDF'i üretilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
