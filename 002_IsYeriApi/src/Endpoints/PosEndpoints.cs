/*
 * Maps the /pos minimal-API routes for card payments: bank and BIN lookups, commission-inclusive
 * settings, starting 3D and non-3D charges, bank callbacks, status polling, cancel, refund,
 * listing, summaries, and slip and receipt PDFs. Most handlers follow one pattern. RequireScope
 * returns a ready deny result or null, and GetAuthIdentity must yield a login or a 401 is
 * returned. The work then goes to an injected service or repository inside a try that logs
 * failures and returns an ErrorResponse.From body with status 500. Callers whose scope is
 * customer:self are narrowed to their own accounts and payments through IMusteriRepository and
 * IAuthScopeService. In the 3D flow, Odeme3dBaslatAsync starts the charge, the bank posts to
 * 3d-donus or 3d-webhook (both feed Process3dCallbackAsync), and the client polls odeme/durum.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// POS / sanal pos endpoint'leri — /pos/*.
/// </summary>
public static class PosEndpoints
{
    private const string LoginScope = "sales:gelistirici";
    /// <summary>
    /// AdminScope gates BIN synchronisation and the reconciliation scan. Its value equals the
    /// literal that the settings, user, list, bank, mark and summary handlers pass directly.
    /// </summary>
    private const string AdminScope = "sales:gelistirici";
    /// <summary>
    /// IadeScope is the only scope allowed to refund. It also heads the scope list of the
    /// passed-cards report.
    /// </summary>
    private const string IadeScope              = "sales:yonetici";
    /// <summary>
    /// Handlers compare login.Scope to MusteriScope by exact equality to switch to customer-owned
    /// data paths.
    /// </summary>
    private const string MusteriScope           = "customer:self";

    public static IEndpointRouteBuilder MapPosEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below lives under /pos. Access checks are done inside each handler through
        // RequireScope, not on the group.
        var g = app.MapGroup("/pos");

        g.MapGet("/bankalar", ListBankalarAsync);
        // The doubled braces escape the quantifier inside the route template, so only a prefix of
        // 6 to 8 digits matches. Any other value finds no route and never reaches BinSorguAsync.
        g.MapGet("/bin/{prefix:regex(^[0-9]{{6,8}}$)}", BinSorguAsync);
        g.MapPost("/bin/senkronize", BinSenkronizeAsync);
        g.MapGet("/cari-ara", PosCariAraAsync);
        g.MapGet("/komisyon-dahil", KomisyonDahilCozumAsync);
        g.MapGet("/komisyon-dahil/ayarlar", KomisyonDahilAyarlarAsync);
        g.MapPost("/komisyon-dahil/ayarlar", KomisyonDahilKaydetAsync);
        g.MapGet("/kullanicilar", PosKullanicilarAsync);
        g.MapPost("/odeme/3d-baslat", Odeme3dBaslatAsync);
        // Banka 3D sonrası kullanıcıyı bu adrese yönlendirir — sonuç sayfasına 302.
        g.MapPost("/odeme/3d-donus", Odeme3dDonusAsync);
        g.MapPost("/odeme/3d-webhook", Odeme3dWebhookAsync);
        g.MapGet("/odeme/3d-tamam/{orderId}", Odeme3dTamamAsync);
        g.MapGet("/odeme/3d-hata/{orderId}", Odeme3dHataAsync);
        // Mobil/istemci durum sorgusu (3D sonrası poll).
        g.MapGet("/odeme/durum/{orderId}", OdemeDurumAsync);
        g.MapPost("/odeme/iptal", OdemeIptalAsync);
        g.MapPost("/odeme/iade",  OdemeIadeAsync);
        g.MapGet("/odeme/listele", OdemeListeleAsync);
        // Literal segments such as listele, ozet and kartlarim outrank the {orderId} parameter in
        // ASP.NET Core routing. So GET /pos/odeme/listele reaches OdemeListeleAsync and not this
        // detail handler.
        g.MapGet("/odeme/{orderId}", OdemeDetayAsync);
        g.MapGet("/odeme/{orderId}/slip-pdf", OdemeSlipPdfAsync);
        g.MapGet("/mutabakat/tani", MutabakatTaniAsync);
        g.MapPost("/bankalar/upsert", BankaUpsertAsync);
        g.MapDelete("/bankalar/{id:int}", BankaDeleteAsync);
        g.MapPost("/odeme/{orderId}/mikro-aktarildi", MikroAktarildiIsaretleAsync);
        g.MapGet("/odeme/ozet", OzetAsync);
        g.MapGet("/odeme/kartlarim", KartlarimAsync);
        g.MapGet("/gecilen-kartlar", GecilenKartlarAsync)
            .Produces<GecilenKartlarYanitDto>(200);
        g.MapGet("/gecilen-kartlar/makbuz-pdf", GecilenKartMakbuzPdfAsync);

        return app;
    }

    // limit queryString (positif; üst 100'le kapatılıyor).
    private static async Task<IResult> PosCariAraAsync(
        string? metin,
        int? limit,
        HttpContext ctx,
        ICariService cariService,
        IAuthScopeService scope,
        IGelenBelgeService gelenBelgeService,
        ILogger<Program> logger,
        IHostEnvironment env)
    {
        // RequireScope takes the allowed scopes as separate arguments and returns a non-null
        // result to send back when the caller's scope is not among them.
        var deny = ctx.RequireScope("sales:gelistirici", "sales:mudur", "sales:plasiyer", "sales:depocu");
        if (deny is not null) return deny;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // A missing limit is sent to the service as 0.
            var oneriler = await cariService.PosCariAraAsync(metin!, limit ?? 0, null!);
            if (login.MikroKullaniciNo is not null)
            {
                // Each suggestion is kept only if CanAccessCariAsync allows it for this login. The
                // check runs once per row and waits on each result in turn.
                oneriler = [.. oneriler.Where(dto
                    => scope.CanAccessCariAsync(dto.CariKod, login, ctx.RequestAborted).GetAwaiter().GetResult())];
                // An empty list after filtering gives 403, not an empty array. This also happens
                // when the search itself found nothing for a login that has MikroKullaniciNo.
                if (oneriler.Count == 0)
                {
                    return ApiResults.Forbidden("Bu hesaba tanımlı cari bulunamadı.");
                }
            }
            // The draft correction runs after the access filter, so only rows the caller may see
            // are adjusted.
            var duzelt = await TaslakDusulmusAsync(oneriler, gelenBelgeService, logger, ctx.RequestAborted);
            if (duzelt is not null) oneriler = duzelt;
            return Results.Json(oneriler);
        }
        catch (OperationCanceledException ex) when (ctx.RequestAborted.IsCancellationRequested)
        {
            logger.LogDebug(ex, "POS cari arama: istemci vazgeçti"); return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception ex) { logger.LogError(ex, "POS cari arama hatası"); return Results.Json(ErrorResponse.From("Cari arama başarısız.", ex, env), statusCode: 500); }
    }

    /// <summary>
    /// Subtracts each account's draft-document total from its balance, matching codes
    /// case-insensitively after trimming. When no adjustment is possible, it returns the input list
    /// unchanged and never fails the search.
    /// </summary>
    private static async Task<IReadOnlyList<PosCariAramaDto>> TaslakDusulmusAsync(
        IReadOnlyList<PosCariAramaDto> oneriler,
        IGelenBelgeService gelenBelgeService,
        ILogger logger,
        CancellationToken ct)
    {
        // With no rows, or no row carrying a Bakiye, there is nothing to subtract from, so the
        // draft totals are not even fetched.
        if (oneriler.Count == 0 || oneriler.All(o => !o.Bakiye.HasValue))
        {
            return oneriler;  // bakiyesi yok → düzeltme gerekli değil
        }

        IReadOnlyDictionary<string, decimal> haritaToplamlari;
        try
        {
            var toplamlar = await gelenBelgeService.CariTaslakToplamlariAsync(null, ct);
            if (toplamlar.Toplamlar.Count == 0) return oneriler;

            // kod → taslak toplamı (case-insensitive, Trim).
            haritaToplamlari = toplamlar.Toplamlar.ToDictionary(
                t => t.CariKod.Trim(),
                t => t.Tutar,
                StringComparer.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown so that PosCariAraAsync's 499 path handles it, rather than
            // being swallowed as a failed correction.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Cari arama taslak düzeltmesi uygulanamadı — ham bakiye dönüyor.");
            return oneriler;
        }

        // Rows without a Bakiye, or without a matching draft total, pass through unchanged.
        // Example: Bakiye 1500 with a draft total of 200 under " c01 " for code "C01" becomes 1300
        // in a copy made with the record's with expression.
        return oneriler.Select(o =>
            o.Bakiye is { } mikroBakiye && haritaToplamlari.TryGetValue(o.CariKod.Trim(), out var taslak)
                ? o with { Bakiye = mikroBakiye - taslak }
                : o).ToList();
    }

    private static async Task<IResult> ListBankalarAsync(HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        // Staff and customer scopes may list banks.
        var deny = ctx.RequireScope(KartGecVeMusteriScope);
        if (deny is not null) return deny;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // Customer-scope callers pass their KullaniciId, and every other scope passes null, so the
        // service can limit the list to that customer.
        try { return Results.Json(
            await svc.ListBankalarAsync(login.Scope == MusteriScope ? login.KullaniciId : null, ctx.RequestAborted)); }
        catch (Exception ex) { logger.LogError(ex, "POS banka listesi alınamadı");   return Results.Json(ErrorResponse.From("POS banka listesi alınamadı.",   ex, env), statusCode: 500); }
    }

    private static async Task<IResult> BinSorguAsync(string prefix, HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope(KartGecVeMusteriScope);
        if (deny is not null) return deny;
        // The prefix has already been restricted to 6–8 digits by the route constraint.
        try { return Results.Json(await svc.BinSorgulaAsync(prefix, ctx.RequestAborted)); }
        catch (Exception ex) when (ctx.RequestAborted.IsCancellationRequested)
        {
            logger.LogDebug(ex, "BIN sorgusu: istemci vazgeçti"); return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception ex) { logger.LogError(ex, "BIN sorgulanamadı");        return Results.Json(ErrorResponse.From("BIN sorgulanamadı.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> BinSenkronizeAsync(HttpContext ctx, IBkmBinService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope(AdminScope);
        if (deny is not null) return deny;
        if (ctx.GetAuthIdentity() is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        try { var r = await svc.SenkronizeAsync(ctx.RequestAborted); return Results.Json(r); }
        catch (Exception ex) { logger.LogError(ex, "BKM BIN senkronu başarısız"); return Results.Json(ErrorResponse.From("BKM BIN senkronu başarısız.", ex, env), statusCode: 500); }
    }

    // Mutabakat tanı taraması — salt rapor.
    private static async Task<IResult> MutabakatTaniAsync(
        HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env,
        int? gunGeriye = null, int? gunIleri = null, int? enFazla = null)
    {
        var deny = ctx.RequireScope(AdminScope);
        if (deny is not null) return deny;
        if (ctx.GetAuthIdentity() is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        try
        {
            // Defaults when the query omits them: 60 days back, 7 days ahead, and at most 100
            // records.
            var rapor = await svc.MutabakatTaniAsync(
                gunGeriye: gunGeriye ?? 60,
                gunIleri: gunIleri ?? 7,
                enFazla: enFazla ?? 100,
                ct: ctx.RequestAborted);
            // The summary counts are logged before the report is returned, so each scan leaves its
            // totals in the log.
            logger.LogInformation(
                "Mutabakat tanı taraması: {Toplam} kayıt sorgulandı, {Onayli} tanesi bankada ONAYLI ({Tutar} TL).",
                rapor.Ozet.ToplamKayit, rapor.Ozet.OnayliAdet, rapor.Ozet.OnayliTutar);
            return Results.Json(rapor);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Mutabakat tanı taraması başarısız");
            return Results.Json(ErrorResponse.From("Mutabakat tanı taraması başarısız.", ex, env), statusCode: 500);
        }
    }

    private static async Task<IResult> KomisyonDahilCozumAsync(
        HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env,
        [FromQuery(Name = "cariKod")] string? cariKod = null,
        [Range(1, int.MaxValue, ErrorMessage = "bankaPosAyarId pozitif bir tam sayı olmalı.")]
        [FromQuery(Name = "bankaPosAyarId")] int bankaPosAyarId = 0)
    {
        var deny = ctx.RequireScope(KartGecScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        // This explicit check is what rejects a missing or non-positive bankaPosAyarId with 400.
        // The parameter defaults to 0 when the query omits it.
        if (bankaPosAyarId <= 0)
            return Results.Json(ErrorResponse.Of("bankaPosAyarId zorunlu."), statusCode: 400);

        try
        {
            // A missing cariKod is passed as an empty string, and the caller's KullaniciId goes
            // along with the bank setting.
            var sonuc = await svc.GetKomisyonDahilCozumAsync(cariKod ?? string.Empty, login.KullaniciId, bankaPosAyarId, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception ex) { logger.LogError(ex, "Komisyon-dahil çözümleme hatası (cari={Cari})", cariKod); return Results.Json(ErrorResponse.From("Komisyon-dahil çözümlenemedi.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> KomisyonDahilAyarlarAsync(HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope(new[] { "sales:gelistirici" });
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var dto = await svc.GetKomisyonDahilAyarlarAsync(ctx.RequestAborted);
            return Results.Json(dto);
        }
        catch (Exception ex) { logger.LogError(ex, "Komisyon-dahil ayarları alınamadı"); return Results.Json(ErrorResponse.From("Komisyon-dahil ayarları alınamadı.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> KomisyonDahilKaydetAsync(KomisyonDahilUpsertDto body, HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope(new[] { "sales:gelistirici" });
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // A successful save returns 204 with no body.
            await svc.UpsertKomisyonDahilAsync(body, login.KullaniciId, ctx.RequestAborted);
            return Results.NoContent();
        }
        catch (ArgumentException ex)
        {
            // ArgumentException from the service carries a validation message that is returned to
            // the caller as 400 without error logging.
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex) { logger.LogError(ex, "Komisyon-dahil ayarı kaydedilemedi"); return Results.Json(ErrorResponse.From("Komisyon-dahil ayarı kaydedilemedi.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> PosKullanicilarAsync(HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope(new[] { "sales:gelistirici" });
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var liste = await svc.ListKullanicilarAsync(ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex) { logger.LogError(ex, "Kullanıcı listesi alınamadı"); return Results.Json(ErrorResponse.From("Kullanıcı listesi alınamadı.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> Odeme3dBaslatAsync(OdemeBaslatIstekDto body, HttpContext ctx, IPosService svc,
        IMusteriRepository musteriRepo, IAuthScopeService scope,
        IPosNon3dService non3dSvc, IOptionsMonitor<PosNon3dOptions> non3dOpts,
        IConfiguration config, ILogger<Program> logger, IHostEnvironment env)
    {
        // The scope gate admits staff and customers. The non-3D branch below adds a stricter check
        // on the exact scope string.
        var deny = ctx.RequireScope(KartGecVeMusteriScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // 3D'siz çekim yalnız geliştirici rolüne ve ayar açıkken.
        if (!body.Uc3dKullan)
        {
            // Only a login whose scope is exactly "sales:gelistirici" may charge without 3D. The
            // refusal is logged with scope and user id.
            if (login.Scope != "sales:gelistirici")
            {
                logger.LogWarning("3D'siz çekim reddedildi — çağıran geliştirici değil (scope={Scope}, kullaniciId={Id})", login.Scope, login.KullaniciId);
                return ApiResults.Forbidden("3D'siz çekim yalnız geliştirici rolüne açıktır.");
            }
            // The switch is read through IOptionsMonitor.CurrentValue on each request, so a
            // configuration change takes effect without a restart. The 403 body carries noFraud
            // and the code non3d_kapali for the client.
            if (!non3dOpts.CurrentValue.Aktif)
                return Results.Json(new { noFraud = true, code = "non3d_kapali", error = "3D'siz çekim kapalı." }, statusCode: 403);
            // The non-3D path returns here and receives the body as sent. The customer rewriting
            // below is never applied to it.
            return await Non3dCekVeCevapUretAsync(body, login, ctx, non3dSvc, non3dOpts.CurrentValue, config, logger, env);
        }

        // Portal müşterisinde cari ve merkez body'den değil, hesabın kendi kümesinden çözülür.
        bool musteriMi = login.Scope == MusteriScope;
        OdemeBaslatIstekDto istek = body;
        if (musteriMi)
        {
            // The repository resolves which account this customer pays into, optionally honouring
            // the CariKod the client chose. Each failure state returns its own 400 message. The
            // chosen code is logged only after LogIcinKisalt shortens it.
            var cozum = await musteriRepo.GetOdemeCarisiAsync(login.KullaniciId, body.CariKod, ctx.RequestAborted);
            switch (cozum.Durum)
            {
                case MusteriOdemeCariDurum.SecimGecersiz:
                    logger.LogWarning(
                        "Portal kart ödemesi reddedildi — seçilen cari kullanıcının 120.* kümesinde değil (kullaniciId={KullaniciId}, seçilen={SecilenKod})",
                        login.KullaniciId, LogIcinKisalt(body.CariKod));
                    return Results.Json(ErrorResponse.Of("Seçtiğiniz ödeme hesabı kullanılamıyor. Lütfen hesabı yeniden seçin."), statusCode: 400);
                case MusteriOdemeCariDurum.Yok:
                    logger.LogWarning("Portal kart ödemesi reddedildi — hesabın 120.* carisi yok (kullaniciId={KullaniciId})", login.KullaniciId);
                    return Results.Json(ErrorResponse.Of("Hesabınıza bağlı bir ödeme hesabı bulunamadı. Lütfen bizimle iletişime geçin."), statusCode: 400);
                case MusteriOdemeCariDurum.Belirsiz:
                    logger.LogError("Portal kart ödemesi reddedildi — birden fazla 120.* cari, hiçbiri hesaba bağlı değil ve istemci hesap seçmedi (kullaniciId={KullaniciId})", login.KullaniciId);
                    return Results.Json(ErrorResponse.Of("Ödeme hesabınız belirlenemedi. Lütfen bizimle iletişime geçin."), statusCode: 400);
            }
            // Every Durum not rejected by the switch is treated as a resolved account, so Cari is
            // dereferenced without a null check.
            var cari = cozum.Cari!;

            // The sub-customer centre (Srmrk) is resolved against the account's allowed pairs. An
            // invalid choice gives 400. An ambiguous one with no choice gives the MerkezGerekli
            // result, so the client can ask the user to pick.
            var merkez = await scope.MerkezCozAsync(login.KullaniciId, cari.Kod, body.SrmrkKodu, ctx.RequestAborted);
            if (merkez.SecimGecersiz)
            {
                logger.LogWarning(
                    "Portal kart ödemesi reddedildi — seçilen merkez hesabın izinli çiftlerinde yok (kullaniciId={KullaniciId}, cari={CariKod}, seçilen={SecilenMerkez})",
                    login.KullaniciId, cari.Kod, LogIcinKisalt(body.SrmrkKodu));
                return Results.Json(ErrorResponse.Of("Seçtiğiniz müşteri kullanılamıyor. Lütfen yeniden seçin."), statusCode: 400);
            }
            if (merkez.SecimGerekli)
            {
                logger.LogWarning(
                    "Portal kart ödemesi merkez seçimi bekliyor — istemci merkez göndermedi (kullaniciId={KullaniciId}, cari={CariKod})",
                    login.KullaniciId, cari.Kod);
                return ApiResults.MerkezGerekli("Bu hesaba birden fazla müşteri bağlı. Lütfen ödemenin hangi müşteriye yazılacağını seçin.");
            }

            // The request is rebuilt from the resolved values. The account code and centre replace
            // what the client sent, the title follows UnvanSecimeGore, and PlasiyerKod is cleared
            // so a customer cannot attach a sales rep.
            istek = body with
            {
                CariKod = cari.Kod,
                CariUnvan = MusteriOdemeCarisi.UnvanSecimeGore(cari.Kod, merkez.Srmrk, cari.Unvan),
                PlasiyerKod = null,
                SrmrkKodu = merkez.Srmrk
            };
        }

        // Client IP and public base URL are computed outside the try, so a failure there is not
        // turned into the JSON 500 below.
        var clientIp    = IstemciIpCozumleyici.Coz(ctx);
        var baseUrl     = PublicBaseUrl(ctx, config);
        try
        {
            // The two flags are complements: staff calls pass true then false, and customer calls
            // pass false then true.
            var yanit = await svc.Odeme3dBaslatAsync(istek, login.KullaniciId,
                clientIp, baseUrl, !musteriMi, musteriMi, ctx.RequestAborted);
            return Results.Json(yanit);
        }
        catch (TaksitTavaniAsildiException tt)
        {
            logger.LogWarning("Portal taksit tavanı aşıldı (cariKod={CariKod}, istenen={Istenen}, tavan={Tavan})", istek.CariKod, istek.Taksit, tt.EtkinTavan);
            return Results.Json(new { code = "taksit_tavani", error = tt.Message, etkinTavan = tt.EtkinTavan }, statusCode: 400);
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning("POS 3D tahsilat reddedildi (cariKod={CariKod}): {Mesaj}", istek.CariKod, ex.Message);
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex) { logger.LogError(ex, "POS 3D tahsilat başlatılamadı (cariKod={CariKod})", istek.CariKod);   return Results.Json(ErrorResponse.From("POS 3D tahsilat başlatılamadı.", ex, env), statusCode: 500); }
    }

    // Non-3D çekim senkron tamamlanır; yanıt 3D başlatma yanıtıyla aynı şekildedir.
    private static async Task<IResult> Non3dCekVeCevapUretAsync(
        OdemeBaslatIstekDto body, TokenValidationResult login,
        HttpContext ctx, IPosNon3dService non3dSvc, PosNon3dOptions ayar,
        IConfiguration config, ILogger<Program> logger, IHostEnvironment env)
    {
        var baseUrl = PublicBaseUrl(ctx, config);
        try
        {
            // Missing card fields are sent as empty strings, not null. The service receives the
            // caller's id, user name and client IP along with the options snapshot.
            var sonuc = await non3dSvc.Non3dCekAsync(new Non3dCekimIstekDto
            {
                BankaPosAyarId = body.BankaPosAyarId,
                CariKod = body.CariKod,
                CariUnvan = body.CariUnvan,
                PlasiyerKod = body.PlasiyerKod,
                SrmrkKodu = body.SrmrkKodu,
                Tutar = body.Tutar,
                KartSahibi = body.KartSahibi,
                Pan = body.Pan ?? string.Empty,
                Expiry = body.Expiry ?? string.Empty,
                Cvv2 = body.Cvv2 ?? string.Empty
            },
                login.KullaniciId, login.KullaniciAdi,
                IstemciIpCozumleyici.Coz(ctx),
                ayar, ctx.RequestAborted);
            // The reply reuses the 3D start shape so clients handle both the same way. There is no
            // 3D form, the result URLs point at the same tamam and hata pages, and ExpiresAt is
            // the current UTC time.
            return Results.Json(new Odeme3dBaslatYanitDto
            {
                OrderId = sonuc.OrderId,
                Html3dForm = null,
                BasariUrl = baseUrl + "/pos/odeme/3d-tamam/" + sonuc.OrderId,
                HataUrl = baseUrl + "/pos/odeme/3d-hata/" + sonuc.OrderId,
                ExpiresAt = DateTime.UtcNow,
            });
        }
        catch (Non3dRedException ex)
        {
            // A bank or rule refusal is answered with 403 and the exception's own code under
            // noFraud, the same shape used when non-3D is switched off.
            return Results.Json(new { noFraud = true, code = ex.Kod, error = ex.Message }, statusCode: 403);
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning("3D'siz çekim reddedildi (cariKod={CariKod}): {Mesaj}", LogIcinKisalt(body.CariKod), ex.Message);
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex) { logger.LogError(ex, "3D'siz çekim başarısız (cariKod={CariKod})", LogIcinKisalt(body.CariKod)); return Results.Json(ErrorResponse.From("3D'siz çekim başarısız.", ex, env), statusCode: 500); }
    }

    private static async Task<IResult> Odeme3dDonusAsync(HttpContext ctx, IPosService svc, IConfiguration config,
        ILogger<Program> logger, IHostEnvironment env)
    {
        var baseUrl = PublicBaseUrl(ctx, config);
        try
        {
            // The bank's posted form is read into a raw key–value map and handed unchanged to the
            // shared callback processor. The same processor is used by the webhook route.
            var ham = await Common.BankaCallbackFormu.OkuAsync(ctx.Request, ctx.RequestAborted);
            var result = await svc.Process3dCallbackAsync(ham, baseUrl, ctx.RequestAborted);
            // A null result means no payment matched the callback, which gives a plain 404.
            if (result is null)
                return Results.NotFound("Bilinmeyen tahsilat.");
            // permanent: false makes this a 302, so the browser follows it to the success or
            // failure page chosen by the service.
            return Results.Redirect(result.RedirectUrl, permanent: false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS 3D callback işlenemedi", Array.Empty<object>());
            // On any failure the browser is still sent to the failure page, with UNKNOWN in place
            // of an order id, instead of receiving an error body.
            return Results.Redirect(baseUrl + "/pos/odeme/3d-hata/UNKNOWN");
        }
    }

    private static async Task<IResult> Odeme3dWebhookAsync(HttpContext ctx, IPosService svc, IConfiguration config,
        ILogger<Program> logger, IHostEnvironment env)
    {
        var baseUrl = PublicBaseUrl(ctx, config);
        var orderId = "?";
        try
        {
            var ham = await Common.BankaCallbackFormu.OkuAsync(ctx.Request, ctx.RequestAborted);
            // The order id is looked up under oid, OrderId and orderId in that order, falling back
            // to "?". It is used only for logging.
            orderId = ham.GetValueOrDefault("oid") ?? ham.GetValueOrDefault("OrderId") ?? ham.GetValueOrDefault("orderId") ?? "?";
            // Only the field names are logged, sorted ordinally for stable output, never their
            // values.
            logger.LogInformation("POS 3D webhook alındı: order={OrderId} alanlar=[{Alanlar}]", orderId,
                string.Join(",", ham.Keys.OrderBy(k => k, StringComparer.Ordinal)));
            var result = await svc.Process3dCallbackAsync(ham, baseUrl, ctx.RequestAborted);
            if (result is null)
            {
                logger.LogWarning("POS 3D webhook eşleşmedi (bilinmeyen order): order={OrderId}", orderId);
                // An unmatched order is still answered with 200, flagged eslesti=false, so only
                // processing failures produce a non-success status.
                return Results.Ok(new { ok = true, eslesti = false });
            }
            return Results.Ok(new { ok = true, eslesti = true, orderId = result.OrderId });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS 3D webhook işlenemedi: order={OrderId}", orderId);
            return Results.Json(ErrorResponse.From("Webhook işlenemedi.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Static HTML result page with no auth or lookup. The route's orderId is HTML-encoded before
    /// it is placed in the markup.
    /// </summary>
    private static IResult Odeme3dTamamAsync(string orderId) =>
        Results.Content(
            $"<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/><title>Tahsilat tamamlandı</title></head>" +
            $"<body><h3>Tahsilat tamamlandı.</h3><p>Sipariş: {System.Net.WebUtility.HtmlEncode(orderId)}</p>" +
            $"<p>Bu sayfayı kapatabilirsiniz.</p></body></html>",
            "text/html; charset=utf-8");

    /// <summary>
    /// Static failure page matching the success page, with the order id HTML-encoded in the same
    /// way.
    /// </summary>
    private static IResult Odeme3dHataAsync(string orderId) =>
        Results.Content(
            $"<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\"/><title>Tahsilat başarısız</title></head>" +
            $"<body><h3>Tahsilat tamamlanamadı.</h3><p>Sipariş: {System.Net.WebUtility.HtmlEncode(orderId)}</p>" +
            $"<p>Bu sayfayı kapatabilirsiniz.</p></body></html>",
            "text/html; charset=utf-8");

    private static async Task<IResult> OdemeDurumAsync(string orderId, HttpContext ctx, IPosService svc, IMusteriRepository musteriRepo,
        ILogger<Program> logger, IHostEnvironment env)
    {
        // Portal müşterisi yalnız kendi tahsilatının durumunu sorgulayabilir.
        var deny = ctx.RequireScope(KartGecVeMusteriScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // A customer asking about a payment that is not theirs gets the same 404 body as for a
        // payment that does not exist. This check runs outside the try, so its exceptions are not
        // mapped to the JSON 500.
        if (login.Scope == MusteriScope)
        {
            var sahipli = await musteriRepo.KartOdemesiBenimMiAsync(login.KullaniciId, orderId, ctx.RequestAborted);
            if (!sahipli) return Results.NotFound(ErrorResponse.Of("Tahsilat bulunamadı."));
        }

        try
        {
            var dto = await svc.GetOdemeDurumAsync(orderId, ctx.RequestAborted);
            if (dto is null) return Results.NotFound(ErrorResponse.Of("Tahsilat bulunamadı."));
            return Results.Json(dto);
        }
        catch (Exception ex) { logger.LogError(ex, "POS durum sorgu hatası (orderId={OrderId})", orderId); return Results.Json(ErrorResponse.From("Durum sorgulanamadı.", ex, env), statusCode: 500); }
    }

    /// <summary>
    /// Makes a value safe and short for logs. Null or empty becomes "&lt;bos&gt;", and control
    /// characters are removed before the first 40 remaining characters are kept. The ellipsis
    /// depends on the original length. Example: a 50-character value gives 40 characters plus "…".
    /// A 41-character value containing one control character also gets "…" after its 40 kept
    /// characters.
    /// </summary>
    private static string LogIcinKisalt(string? deger)
    {
        if (string.IsNullOrEmpty(deger)) return "<bos>";
        var kisa = new string(deger.Where(c => !char.IsControl(c)).Take(40).ToArray());
        return deger.Length <= 40 ? kisa : kisa + "…";
    }

    /// <summary>
    /// Builds the absolute base used in callback and result URLs.
    /// </summary>
    private static string PublicBaseUrl(HttpContext ctx, IConfiguration config)
    {
        var ayar = config["Pos:PublicBaseUrl"];
        // A configured Pos:PublicBaseUrl wins. It is trimmed and its trailing slashes are removed,
        // so appending "/pos/..." never yields a double slash.
        if (!string.IsNullOrWhiteSpace(ayar)) return ayar.Trim().TrimEnd('/');
        // Without configuration, the first X-Forwarded-Proto and X-Forwarded-Host values are used
        // when present. Otherwise the request's own scheme and host are used.
        var scheme = ctx.Request.Headers["X-Forwarded-Proto"].FirstOrDefault() ?? ctx.Request.Scheme;
        var host = ctx.Request.Headers["X-Forwarded-Host"].FirstOrDefault() ?? ctx.Request.Host.ToString();
        return scheme + "://" + host;
    }

    // --- POS tahsilat listesi ---
    private static async Task<IResult> OdemeListeleAsync(
        HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env,
        [FromQuery] string? cariKod = null,
        [FromQuery] string? plasiyerKod = null,
        [FromQuery] DateTime? baslangic = null,
        [FromQuery] DateTime? bitis = null,
        [FromQuery] string? durum = null,
        [FromQuery] bool? sadeceMikroBekleyenler = null,
        [FromQuery] int sayfa = 1,
        [FromQuery] int sayfaBoyut = 20)
    {
        var deny = ctx.RequireScope("sales:gelistirici");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // A page below 1 becomes 1.
        if (sayfa < 1) sayfa = 1;
        // Any size outside 1..100 falls back to 20 rather than being clamped. Example: 150 becomes
        // 20, not 100.
        if (sayfaBoyut is < 1 or > 100) sayfaBoyut = 20;

        // All query filters travel together in one OdemeListeleFiltre. Null members are passed
        // through for the service to interpret.
        var filtre = new OdemeListeleFiltre(cariKod, plasiyerKod, baslangic, bitis, durum, sadeceMikroBekleyenler);

        try
        {
            var sonuc = await svc.ListOdemelerAsync(filtre, sayfa, sayfaBoyut, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS tahsilat listesi alınamadı");
            return Results.Json(ErrorResponse.From("Tahsilat listesi alınamadı.", ex, env), statusCode: 500);
        }
    }

    // --- Banka POS ayarı UPSERT ---
    private static async Task<IResult> BankaUpsertAsync(BankaPosUpsertDto body, HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope("sales:gelistirici");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var id = await svc.UpsertBankaAsync(body, ctx.RequestAborted);
            // The status tells insert from update: 200 when the body carried an Id, 201 when it
            // did not. Both return the resulting id.
            return Results.Json(new { id }, statusCode: body.Id.HasValue ? 200 : 201);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "BANKA_POS_AYAR upsert hatası");
            return Results.Json(ErrorResponse.From("Banka POS ayarı kaydedilemedi.", ex, env), statusCode: 500);
        }
    }

    // --- Banka POS ayarı DELETE ---
    private static async Task<IResult> BankaDeleteAsync(int id, HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope("sales:gelistirici");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var ok = await svc.DeleteBankaAsync(id, ctx.RequestAborted);
            // A false result from the service means no such setting, which gives 404. A deletion
            // gives 204.
            return ok ? Results.NoContent() : Results.NotFound(ErrorResponse.Of("Banka POS ayarı bulunamadı."));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "BANKA_POS_AYAR delete hatası (id={Id})", id);
            return Results.Json(ErrorResponse.From("Banka POS ayarı silinemedi.", ex, env), statusCode: 500);
        }
    }

    private static async Task<IResult> MikroAktarildiIsaretleAsync(
        string orderId, MikroAktarildiIstekDto body,
        HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var deny = ctx.RequireScope("sales:gelistirici");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // Records the receipt series and number against the order, together with the acting
            // user and client IP. A false result means the order was not found.
            var ok = await svc.MikroAktarildiIsaretleAsync(orderId, body.MakbuzSeri, body.MakbuzNo, login.KullaniciId, IstemciIpCozumleyici.Coz(ctx), ctx.RequestAborted);
            return ok ? Results.NoContent() : Results.NotFound(ErrorResponse.Of("Tahsilat bulunamadı."));
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Mikro aktarım işaretleme hatası (orderId={OrderId})", orderId);
            return Results.Json(ErrorResponse.From("Mikro aktarımı işaretlenemedi.", ex, env), statusCode: 500);
        }
    }

    private static async Task<IResult> OzetAsync(
        HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env,
        [FromQuery] DateTime? baslangic = null,
        [FromQuery] DateTime? bitis = null)
    {
        var deny = ctx.RequireScope("sales:gelistirici");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // Default: bu ay 00:00 UTC → şimdi.
        var b = baslangic ?? new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var e = bitis     ?? DateTime.UtcNow;

        try
        {
            var ozet = await svc.GetOzetAsync(b, e, ctx.RequestAborted);
            return Results.Json(ozet);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS özet alınamadı");
            return Results.Json(ErrorResponse.From("POS özet alınamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// POS iptal. Tam yetkisi olmayan çağıran, yalnız kendi başlattığı ya da erişebildiği
    /// plasiyere ait tahsilatı iptal edebilir.
    /// </summary>
    private static async Task<IResult> OdemeIptalAsync(
        OdemeIptalIstekDto body, HttpContext ctx, IPosService svc,
        IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        // Cancellation is open to the four staff scopes in TahsilatScope.
        var deny = ctx.RequireScope(TahsilatScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        // Callers without full access must own the payment or have access to its sales rep. The
        // lookup and checks run before the try, so their exceptions are not mapped to the JSON
        // 500.
        if (!login.HasFullAccess())
        {
            var tahsilat = await svc.GetOdemeAsync(body.OrderId, ctx.RequestAborted);
            if (tahsilat is null)
                return Results.NotFound(ErrorResponse.Of("İptal edilecek tahsilat bulunamadı."));
            var tahsilatSahibiMi = tahsilat.KullaniciId == login.KullaniciId;
            // The plasiyer access check is called only when the payment has a non-blank
            // PlasiyerKod. A blank one grants nothing.
            var plasiyerErisimi = !string.IsNullOrWhiteSpace(tahsilat.PlasiyerKod)
                && await scope.CanAccessPlasiyerAsync(tahsilat.PlasiyerKod!, login, ctx.RequestAborted);
            if (!tahsilatSahibiMi && !plasiyerErisimi)
                return Results.Json(ErrorResponse.Of("Bu tahsilatı iptal etme yetkiniz yok."), statusCode: 403);
        }
        try
        {
            var sonuc = await svc.OdemeIptalAsync(body.OrderId, login.KullaniciId, IstemciIpCozumleyici.Coz(ctx), ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS iptal başarısız (orderId={OrderId})", body.OrderId);
            return Results.Json(ErrorResponse.From("POS iptal başarısız.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// POS iade — başarılı tahsilatın (kısmen ya da tamamen) iadesi.
    /// </summary>
    private static async Task<IResult> OdemeIadeAsync(
        OdemeIadeIstekDto body, HttpContext ctx, IPosService svc,
        ILogger<Program> logger, IHostEnvironment env)
    {
        // Refunds require exactly the sales:yonetici scope.
        var deny = ctx.RequireScope(IadeScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // body.Tutar is passed to the service together with the order id, acting user and
            // client IP.
            var sonuc = await svc.OdemeIadeAsync(body.OrderId, body.Tutar, login.KullaniciId, IstemciIpCozumleyici.Coz(ctx), ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException ex)
        {
            return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 400);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS iade başarısız (orderId={OrderId})", body.OrderId);
            return Results.Json(ErrorResponse.From("POS iade başarısız.", ex, env), statusCode: 500);
        }
    }

    /// <summary>Tek POS tahsilatı detayı.</summary>
    private static async Task<IResult> OdemeDetayAsync(string orderId, HttpContext ctx, IPosService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        // Any of the four staff scopes may read a single payment by order id.
        var deny = ctx.RequireScope(TahsilatScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var dto = await svc.GetOdemeAsync(orderId, ctx.RequestAborted);
            if (dto is null) return Results.NotFound(ErrorResponse.Of("İşlem bulunamadı."));
            return Results.Json(dto);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS işlem detayı alınamadı (orderId={OrderId})", orderId);
            return Results.Json(ErrorResponse.From("İşlem detayı alınamadı.", ex, env), statusCode: 500);
        }
    }

    // Ödeme slip PDF'i — yalnız başarılı tahsilatlar için.
    private static async Task<IResult> OdemeSlipPdfAsync(
        string orderId, HttpContext ctx, IPosService svc, IPosRepository posRepo,
        PosSlipPdfService slipSvc, IMusteriRepository musteriRepo,
        ILogger<Program> logger, IHostEnvironment env)
    {
        // The collection expression joins the four staff scopes with customer:self, giving the
        // same set as KartGecVeMusteriScope.
        var deny = ctx.RequireScope([.. TahsilatScope, MusteriScope]);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // Customers can fetch only their own payment's slip. Any other order id gets the same 404
        // as a missing one.
        if (login.Scope == MusteriScope
            && !await musteriRepo.KartOdemesiBenimMiAsync(login.KullaniciId, orderId, ctx.RequestAborted))
            return Results.NotFound(ErrorResponse.Of("İşlem bulunamadı."));

        try
        {
            var odeme = await svc.GetOdemeAsync(orderId, ctx.RequestAborted);
            if (odeme is null) return Results.NotFound(ErrorResponse.Of("İşlem bulunamadı."));
            // The status must be exactly the string "BASARILI". Any other state gives 400.
            if (odeme.Durum != "BASARILI")
                return Results.Json(ErrorResponse.Of("Slip yalnızca başarılı tahsilatlar için üretilebilir."), statusCode: 400);

            // The merchant number is optional for the slip. If the bank-setting lookup fails, it
            // is only logged as a warning and the PDF is built with null.
            string? uyeIsyeriNo = null;
            try
            {
                var ayar = await posRepo.GetBankaAyarAsync(odeme.BankaPosAyarId, ctx.RequestAborted);
                uyeIsyeriNo = ayar?.ClientId;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Slip üye işyeri no çözülemedi (orderId={OrderId})", orderId);
            }

            var pdf = slipSvc.Generate(odeme, uyeIsyeriNo);
            return Results.File(pdf, "application/pdf", PosSlipPdfService.DosyaAdi(orderId));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "POS slip PDF oluşturulamadı (orderId={OrderId})", orderId);
            return Results.Json(ErrorResponse.From("Slip PDF oluşturulamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Geçilen kartlar raporu — verilen gün (varsayılan: bugün, UTC+3). Tam yetkili ve depocu
    /// tüm kayıtları, diğerleri yalnız kendi temsilci kodlarını görür.
    /// </summary>
    private static async Task<IResult> GecilenKartlarAsync(
        HttpContext ctx, IKartTahsilatRepository repo, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env,
        [FromQuery] string? gun = null)
    {
        // The report is open to the sales:yonetici scope plus manager, rep and warehouse scopes.
        var deny = ctx.RequireScope(IadeScope, "sales:mudur", "sales:plasiyer", "sales:depocu");
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        DateOnly tarih;
        // Without gun, the day is today's date at UTC+3. Example: 22:30 UTC on one day is 01:30
        // the next day at UTC+3, so the next day's report is chosen.
        if (string.IsNullOrWhiteSpace(gun))
            tarih = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3).Date);
        else if (!DateOnly.TryParseExact(gun, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tarih))
            return Results.Json(ErrorResponse.Of("gun yyyy-MM-dd formatında olmalı."), statusCode: 400);

        // Full access or the warehouse scope sees every record, and a null code list is passed.
        // Every other caller is limited to the representative codes loaded for their user id.
        var tumunuGor = login.HasFullAccess() || login.Scope == "sales:depocu";
        var temsilciKodlari = tumunuGor ? null : await scope.GetTemsilciKodlariAsync(login.KullaniciId, ctx.RequestAborted);

        try
        {
            var yanit = await repo.GetGecilenKartlarAsync(tarih, tumunuGor, temsilciKodlari, ctx.RequestAborted);
            return Results.Json(yanit);
        }
        catch (Exception ex) when (ctx.RequestAborted.IsCancellationRequested)
        {
            logger.LogDebug(ex, "Geçilen kartlar: istemci vazgeçti (gun={Gun})", tarih);
            return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Geçilen kartlar alınamadı — gun={Gun}", tarih);
            return Results.Json(ErrorResponse.From("Geçilen kartlar alınamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Geçilen kart makbuz PDF'i. Portal müşterisi yalnız kendi carisinin makbuzunu alır;
    /// çalışanlar makbuzu oluşturan, erişebildikleri plasiyer ya da temsilci kodları üzerinden.
    /// </summary>
    private static async Task<IResult> GecilenKartMakbuzPdfAsync(
        HttpContext ctx, IKartTahsilatRepository repo, ICariService cariSvc, MakbuzPdfService pdfSvc,
        IAuthScopeService scope, ITahsilatMakbuzRepository makbuzRepo, IOptions<TahsilatMakbuzOptions> makbuzAyar,
        ILogger<Program> logger, IHostEnvironment env,
        [FromQuery] string cariKod, [FromQuery] int sira, [FromQuery] string? seri = null)
    {
        var deny = ctx.RequireScope([.. TahsilatScope, MusteriScope]);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        // A blank cariKod, or a sira of zero or less, gives 400 before any access check.
        if (string.IsNullOrWhiteSpace(cariKod) || sira <= 0)
            return Results.Json(ErrorResponse.Of("cariKod ve sira zorunlu."), statusCode: 400);

        // The customer path is evaluated outside the try. Evrak type is fixed at 1 here and in
        // both PDF calls.
        if (login.Scope == MusteriScope)
        {
            // Portal receipt rules may reject this series and number outright. A non-null result
            // is returned unchanged.
            var red = PortalMakbuzKurallari.Reddedilsin(1, seri, sira, makbuzAyar.Value);
            if (red is not null) return red;
            if (!await scope.CanAccessCariAsync(cariKod, login, ctx.RequestAborted))
                return ApiResults.KapsamDisiCari(login, "Makbuz bulunamadı.");

            // The customer's centre code narrows the movement rows. Rows that are empty or contain
            // a hidden series give the rules' not-found result, so the receipt's existence is not
            // revealed.
            var srmrk = await scope.GetMusteriSrmrkAsync(login.KullaniciId, cariKod, ctx.RequestAborted);
            var satirlar = await cariSvc.GetHareketDetayAsync(cariKod, 1, sira, seri, srmrk);
            if (satirlar.Count == 0 || PortalMakbuzKurallari.SatirlardaGizliSeriVar(satirlar, makbuzAyar.Value))
                return PortalMakbuzKurallari.Bulunamadi();
            return await MakbuzPdfUretAsync(cariSvc, pdfSvc, cariKod, 1, seri, sira, srmrk, logger, env);
        }

        try
        {
            // A null series is looked up as an empty string. Access is first decided by who
            // created the receipt, when a creator is on record.
            var olusturanId = await makbuzRepo.OlusturanIdByEvrakAsync(seri ?? "", sira, ctx.RequestAborted);
            if (olusturanId is int id)
            {
                var erisim = login.HasFullAccess() || id == login.KullaniciId;
                // Managers who are neither full-access nor the creator get access through the
                // receipt's seller code, when that code is non-blank and its plasiyer is
                // accessible to them.
                if (!erisim && login.Scope == "sales:mudur")
                {
                    var saticiKodu = await makbuzRepo.SaticiKoduByEvrakAsync(seri ?? "", sira, ctx.RequestAborted);
                    erisim = !string.IsNullOrWhiteSpace(saticiKodu)
                        && await scope.CanAccessPlasiyerAsync(saticiKodu, login, ctx.RequestAborted);
                }
                if (!erisim)
                    return Results.Json(ErrorResponse.Of("Bu makbuza erişim yetkiniz yok."), statusCode: 403);
            }
            else if (!login.HasFullAccess() && login.Scope != "sales:depocu")
            {
                var temsilciKodlari = await scope.GetTemsilciKodlariAsync(login.KullaniciId, ctx.RequestAborted);
                if (string.IsNullOrWhiteSpace(temsilciKodlari)
                    || !await repo.GecilenKartSaticiErisimAsync(cariKod, seri ?? "", sira, temsilciKodlari, ctx.RequestAborted))
                    return Results.Json(ErrorResponse.Of("Bu makbuza erişim yetkiniz yok."), statusCode: 403);
            }

            // Staff receipts are generated without a centre filter (null).
            return await MakbuzPdfUretAsync(cariSvc, pdfSvc, cariKod, 1, seri, sira, null, logger, env);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Geçilen kart makbuz PDF oluşturulamadı — {Cari} {Seri}-{Sira}", cariKod, seri, sira);
            return Results.Json(ErrorResponse.From("Makbuz PDF oluşturulamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Portal müşterisinin kart ödeme makbuzları listesi.
    /// </summary>
    private static async Task<IResult> KartlarimAsync(
        HttpContext ctx, IKartTahsilatRepository kartRepo, ILogger<Program> logger, IHostEnvironment env,
        [FromQuery] int sayfa = 1, [FromQuery] int sayfaBoyut = 20, [FromQuery] string? tip = null)
    {
        var deny = ctx.RequireScope(MusteriScope);
        if (deny is not null) return deny;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        if (sayfa < 1) sayfa = 1;
        // Sizes outside 1..100 fall back to 20, and pages below 1 become 1.
        if (sayfaBoyut is < 1 or > 100) sayfaBoyut = 20;
        // The tip text is parsed by PortalMakbuzTuru.Coz. An unrecognised value gives 400 with the
        // accepted values listed.
        if (!PortalMakbuzTuru.Coz(tip, out var cinsi))
            return Results.Json(ErrorResponse.Of($"Geçersiz makbuz türü. Geçerli değerler: {PortalMakbuzTuru.GecerliDegerler}."), statusCode: 400);

        try
        {
            var liste = await kartRepo.GetMusteriKartlariAsync(login.KullaniciId, sayfa, sayfaBoyut, cinsi, ctx.RequestAborted);
            return Results.Json(liste);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Portal makbuz listesi alınamadı (kullaniciId={KullaniciId}, cinsi={Cinsi})", login.KullaniciId, cinsi);
            return Results.Json(ErrorResponse.From("Makbuz listesi alınamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Shared by both branches of GecilenKartMakbuzPdfAsync. The attribute keeps it out of API
    /// description output.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    private static async Task<IResult> MakbuzPdfUretAsync(
        ICariService cariSvc, MakbuzPdfService pdfSvc, string cariKod, int evrakTip, string? seri, int sira, string? srmrkKodu,
        ILogger<Program> logger, IHostEnvironment env)
    {
        try
        {
            // A missing account and missing movement rows both give 404, each with its own
            // message, before any PDF is generated.
            var cari = await cariSvc.GetCariByKodAsync(cariKod);
            if (cari is null)
                return Results.Json(ErrorResponse.Of("Cari bulunamadı."), statusCode: 404);

            var satirlar = await cariSvc.GetHareketDetayAsync(cariKod, evrakTip, sira, seri, srmrkKodu);
            if (satirlar.Count == 0)
                return Results.Json(ErrorResponse.Of("Makbuz satırları bulunamadı."), statusCode: 404);

            var pdfBytes = pdfSvc.Generate(cari, evrakTip, seri, sira, satirlar);
            // The download name includes the trimmed series and a dash only when a series is
            // present. Example: seri " A " with sira 15 gives "Tahsilat Makbuzu A-15.pdf", and a
            // blank seri gives "Tahsilat Makbuzu 15.pdf".
            var fileSeri = string.IsNullOrWhiteSpace(seri) ? string.Empty : seri.Trim() + "-";
            return Results.File(pdfBytes, "application/pdf", fileDownloadName: $"Tahsilat Makbuzu {fileSeri}{sira}.pdf");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Tahsilat makbuz PDF oluşturulamadı — {Cari} {Seri}-{Sira}", cariKod, seri, sira);
            return Results.Json(ErrorResponse.From("Makbuz PDF oluşturulamadı.", ex, env), statusCode: 500);
        }
    }

    /// <summary>
    /// TahsilatScope and KartGecScope hold the same four staff scopes.
    /// </summary>
    private static readonly string[] TahsilatScope = { "sales:yonetici", "sales:mudur", "sales:plasiyer", "sales:depocu" };
    private static readonly string[] KartGecScope = { "sales:yonetici", "sales:mudur", "sales:plasiyer", "sales:depocu" };
    /// <summary>
    /// KartGecVeMusteriScope is the four staff scopes plus customer:self. It is used wherever
    /// customers share a route with staff.
    /// </summary>
    private static readonly string[] KartGecVeMusteriScope = { "sales:yonetici", "sales:mudur", "sales:plasiyer", "sales:depocu", "customer:self" };
}
