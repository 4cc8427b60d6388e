/*
 * Registers the /pos receipt routes (makbuz, its kalem lines, kasa summary, masraf, teslim, devir,
 * kasa defteri, kapatma detail and kasa reset) on one route group, mapping each route to a private
 * static handler that gets its services through parameter injection. Most handlers follow the same
 * order: check the caller's scope with RequireScope, read the identity with GetAuthIdentity (401
 * when absent), pass the Mikro stamp gate on some writes, then call ITahsilatMakbuzService inside
 * a try block. Visibility narrows by scope: HasFullAccess callers see everything, sales:mudur
 * callers carry temsilci codes or team ids, and the rest work on their own records. The parsing
 * helpers at the end validate list filters before any service call.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Tahsilat / ödeme makbuzu endpoint'leri: makbuz, makbuz kalemleri, kasa özeti, masraf, teslim,
/// devir, kasa defteri, kasa kapatma detayı ve kasa sıfırlama.
/// </summary>

public static class TahsilatMakbuzEndpoints
{
    /// <summary>Onay scope'u — teslim işaretleme ve geri alma.</summary>
    private const string OnayScope = "sales:yonetici";
    /// <summary>Kesim boundary'si — plasiyer dahil; içeride scope'a göre daralır.</summary>
    private static readonly string[] KesScope = { "sales:yonetici", "sales:mudur", "sales:plasiyer", "sales:depocu" };

    /// <summary>
    /// Extension method that returns the same builder so the caller can keep chaining
    /// registrations. The {id:long} and {kalemId:long} constraints make non-numeric ids fail to
    /// match during routing, so those handlers never see them.
    /// </summary>
    public static IEndpointRouteBuilder MapTahsilatMakbuzEndpoints(this IEndpointRouteBuilder app)
    {
        // Every path below is relative to this group, so the full route is
        // /pos/tahsilat-makbuz/...
        var g = app.MapGroup("/pos");

        // Produces only documents the response type; the handler can still return error JSON with
        // other status codes.
        g.MapPost("/tahsilat-makbuz", OlusturAsync).Produces<TahsilatMakbuzOlusturYanitDto>();
        g.MapGet("/tahsilat-makbuz/listele", ListeleAsync)
            .Produces<TahsilatMakbuzListeYanitDto>();
        // This read and the baglanti-sarti write share the same load-then-authorize path through
        // DetayErisimiAsync.
        g.MapGet("/tahsilat-makbuz/{id:long}", DetayAsync).Produces<TahsilatMakbuzDetayDto>();

        // Both teslim routes end in TeslimUygulaAsync; only the boolean flag passed to the service
        // differs.
        g.MapPost("/tahsilat-makbuz/{id:long}/teslim", TeslimAsync).Produces<TahsilatMakbuzIslemSonucDto>();
        g.MapPost("/tahsilat-makbuz/{id:long}/teslim-geri-al", TeslimGeriAlAsync).Produces<TahsilatMakbuzIslemSonucDto>();
        // Cancellation is authorized in the service, which receives the caller's scope data rather
        // than a loaded makbuz.
        g.MapPost("/tahsilat-makbuz/{id:long}/iptal", IptalAsync).Produces<TahsilatMakbuzIslemSonucDto>();
        // Bağlantı şartı: makbuza serbest açıklama metni.
        g.MapPut("/tahsilat-makbuz/{id:long}/baglanti-sarti", BaglantiSartiAsync).Produces<TahsilatMakbuzIslemSonucDto>();

        // Makbuz kalemleri (ödeme yöntemi satırları) düzelt + sil.
        g.MapPut("/tahsilat-makbuz/kalem/{kalemId:long}", KalemDuzeltAsync).Produces<TahsilatMakbuzIslemSonucDto>();
        // Makbuza yeni kalem ekleme.
        g.MapPost("/tahsilat-makbuz/{id:long}/kalem", KalemEkleAsync).Produces<TahsilatMakbuzIslemSonucDto>();
        // The PUT and DELETE kalem routes address a line by its own id, with no makbuz id. So the
        // handlers pass the caller's scope data to the service instead of checking a loaded makbuz
        // here.
        g.MapDelete("/tahsilat-makbuz/kalem/{kalemId:long}", KalemSilAsync).Produces<TahsilatMakbuzIslemSonucDto>();

        // Kasa / masraf / teslim / devir / kasa defteri
        g.MapGet("/tahsilat-makbuz/kasa", KasaAsync).Produces<KasaOzetDto>();
        g.MapGet("/tahsilat-makbuz/masraf", MasrafListeAsync)
            .Produces<MasrafListeDto>();
        // Masraf, teslim and devir creation have no Produces; they answer with an anonymous { id }
        // object. Their deletes answer 204 or 404.
        g.MapPost("/tahsilat-makbuz/masraf", MasrafEkleAsync);
        g.MapDelete("/tahsilat-makbuz/masraf/{id:long}", MasrafSilAsync);
        g.MapPost("/tahsilat-makbuz/teslim", TeslimEkleAsync);
        g.MapDelete("/tahsilat-makbuz/teslim/{id:long}", TeslimSilAsync);
        g.MapPost("/tahsilat-makbuz/devir", DevirEkleAsync);
        g.MapDelete("/tahsilat-makbuz/devir/{id:long}", DevirSilAsync);
        // Kasa defteri and kapatma detail use their own role table for viewing another user's
        // data, not HedefKullanici.
        g.MapGet("/tahsilat-makbuz/kasa-defteri", KasaDefteriAsync).Produces<KasaDefteriDto>();
        // Kasa kapatma detayı
        g.MapGet("/tahsilat-makbuz/kapatma/{id:long}", KapatmaDetayAsync).Produces<KapatmaDetayDto>();
        // Kasa sıfırla
        g.MapPost("/tahsilat-makbuz/kasa/sifirla", KasaSifirlaAsync).Produces<KapatmaOzetDto>();

        // Returning app, not the group, keeps the extension usable on the caller's original
        // builder.
        return app;
    }

    // ==================== Kimlik / kapsam yardımcıları ====================

    /// <summary>İsteğin odağındaki kullanıcı: Gelistirici başka bir kullanıcı seçebilir; diğerleri kendisi.</summary>
    private static int HedefKullanici(TokenValidationResult login, int? istenen)
        => login.Scope == "sales:gelistirici" && istenen is > 0 ? istenen.Value : login.KullaniciId;

    /// <summary>Mikro damga kapısı: eşleme zorunlu kurulumlarda Mikro kullanıcı numarası girilmemiş
    /// kullanıcının yazma işlemleri reddedilir. Eşleme zorunlu değilse null döner.</summary>
    private static IResult? DamgaKapisi(TokenValidationResult login, IOptionsMonitor<MikroDamgaKurali> damga)
        => damga.CurrentValue.UrundeEslemesiz(login.MikroKullaniciNo)
            ? ApiResults.Forbidden("Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.")
            : null;

    /// <summary>
    /// Creates a makbuz for the calling user: scope check, identity, stamp gate, then the caller's
    /// display name is looked up and passed with the body to the service, whose result is returned
    /// as JSON.
    /// </summary>
    private static async Task<IResult> OlusturAsync(
        TahsilatMakbuzOlusturIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        IOptionsMonitor<MikroDamgaKurali> damga, ILogger<Program> logger, IHostEnvironment env)
    {
        // A non-null result means the scope check failed; it is returned as-is and ends the
        // request.
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // The stamp gate runs after the identity check because it needs the caller's
        // MikroKullaniciNo.
        var damgaKontrol = DamgaKapisi(login, damga);
        if (damgaKontrol is not null) return damgaKontrol;

        try
        {
            // An unknown name becomes an empty string, so the service always gets a non-null
            // adSoyad.
            var adSoyad = await scope.GetKullaniciAdiAsync(login.KullaniciId, ctx.RequestAborted) ?? "";
            var sonuc = await svc.OlusturAsync(body, login.KullaniciId, adSoyad, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException exc)
        {
            return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400);
        }
        catch (Exception exc)
        {
            // The log carries the body's Tip and CariKod so a failed creation can be traced to the
            // request.
            logger.LogError(exc, "Tahsilat makbuzu kesilemedi (tip={Tip} cari={Cari})", body.Tip, body.CariKod);
            return Results.Json(ErrorResponse.From("Tahsilat makbuzu kesilemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Filters come from the query string. sayfa and sayfaBoyut default to 1 and 30 and go to the
    /// service unchecked here.
    /// </summary>
    private static async Task<IResult> ListeleAsync(
        HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env,
        string? tipler = null, string? teslimler = null, string? durum = null, string? cari = null,
        string? baslangic = null, string? bitis = null, int sayfa = 1, int sayfaBoyut = 30)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        // Both dates are validated before anything else. The || stops after the first failure, so
        // a bad baslangic skips parsing bitis; either failure gives the same 400.
        if (!TarihAyikla(baslangic, out var trBas) || !TarihAyikla(bitis, out var trBit))
            return Results.Json(ErrorResponse.Of("Tarih yyyy-MM-dd formatında olmalı."), statusCode: 400);
        // Converts the local day bounds into a half-open UTC range; a missing bound stays null and
        // leaves that side open.
        var (bas, bit) = UtcPenceresi(trBas, trBit);
        // A false result means some entry was not 0, 1 or 2. A null list means no type filter.
        if (!TipleriAyikla(tipler, out var tipListesi))
            return Results.Json(ErrorResponse.Of("tipler yalnız 0/1/2 değerlerini alabilir."), statusCode: 400);
        if (!TeslimleriAyikla(teslimler, out var teslimListesi))
            return Results.Json(ErrorResponse.Of("teslimler yalnız BEKLIYOR/TESLIM_EDILDI değerlerini alabilir."), statusCode: 400);

        // Kapsam: tam erişimli kullanıcı (OlusturanId=null) tümünü, diğerleri kendi oluşturduğu
        // makbuzları görür; müdür için temsilci kodları da iletilir.
        var tamErisim = login.HasFullAccess();
        // A null olusturanId is how no-creator-filter is expressed; other callers are limited to
        // their own id.
        var olusturanId = tamErisim ? (int?)null : login.KullaniciId;
        string? temsilciKodlari = null;
        // For sales:mudur the temsilci codes are sent along with the caller's own id; how the
        // service combines the two is decided there.
        if (login.Scope == "sales:mudur")
            temsilciKodlari = await scope.GetTemsilciKodlariAsync(login.KullaniciId, ctx.RequestAborted);

        try
        {
            var sonuc = await svc.ListeleAsync(tipListesi, teslimListesi, durum, cari, bas, bit,
                olusturanId, temsilciKodlari, sayfa, sayfaBoyut, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat makbuzu listesi alınamadı");
            return Results.Json(ErrorResponse.From("Tahsilat makbuzu listesi alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// The makbuz is loaded before the access check, so a missing id gives 404 even to a caller who
    /// could not see it, and 403 only applies to existing records.
    /// </summary>
    private static async Task<IResult> DetayAsync(
        long id, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var detay = await svc.DetayAsync(id, ctx.RequestAborted);
            if (detay is null) return Results.Json(ErrorResponse.Of("Makbuz bulunamadı."), statusCode: 404);
            if (!await DetayErisimiAsync(detay, login, scope, ctx.RequestAborted))
                return Results.Json(ErrorResponse.Of("Bu makbuza erişim yetkiniz yok."), statusCode: 403);
            return Results.Json(detay);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat makbuzu detayı alınamadı (id={Id})", id);
            return Results.Json(ErrorResponse.From("Tahsilat makbuzu detayı alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Makbuz detay erişimi: tam erişimli kullanıcı her makbuzu, müdür erişebildiği plasiyerin
    /// makbuzunu, diğerleri KENDİ oluşturduğu makbuzu görür.
    /// </summary>
    private static async Task<bool> DetayErisimiAsync(TahsilatMakbuzDetayDto detay, TokenValidationResult login, IAuthScopeService scope, CancellationToken ct)
    {
        // Full access or being the creator grants access without any lookup. A mudur is checked
        // through CanAccessPlasiyerAsync against the record's SaticiKodu. A mudur whose makbuz has
        // a blank SaticiKodu, and every other scope, gets false.
        if (login.HasFullAccess() || detay.OlusturanId == login.KullaniciId) return true;
        if (login.Scope == "sales:mudur" && !string.IsNullOrWhiteSpace(detay.SaticiKodu))
            return await scope.CanAccessPlasiyerAsync(detay.SaticiKodu, login, ct);
        return false;
    }

    /// <summary>
    /// Saves the free-text baglanti sarti. It reuses the detail load and DetayErisimiAsync, then
    /// hands the already loaded detay object to the service along with the editor's id and name. No
    /// stamp gate runs here.
    /// </summary>
    private static async Task<IResult> BaglantiSartiAsync(
        long id, TahsilatBaglantiSartiIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var detay = await svc.DetayAsync(id, ctx.RequestAborted);
            if (detay is null) return Results.Json(ErrorResponse.Of("Makbuz bulunamadı."), statusCode: 404);
            if (!await DetayErisimiAsync(detay, login, scope, ctx.RequestAborted))
                return Results.Json(ErrorResponse.Of("Bu makbuza erişim yetkiniz yok."), statusCode: 403);

            var adSoyad = await scope.GetKullaniciAdiAsync(login.KullaniciId, ctx.RequestAborted) ?? "";
            // Passing detay avoids a second load in the service; body.Metin goes unvalidated here,
            // and an ArgumentException from the service becomes 400.
            var sonuc = await svc.BaglantiSartiKaydetAsync(detay, body.Metin, login.KullaniciId, adSoyad, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException exc)
        {
            return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Bağlantı şartı kaydedilemedi (id={Id})", id);
            return Results.Json(ErrorResponse.From("Bağlantı şartı kaydedilemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Marks the makbuz as handed over (teslim = true).
    /// </summary>
    private static Task<IResult> TeslimAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
        => TeslimUygulaAsync(id, true, ctx, svc, scope, logger, env);

    /// <summary>
    /// Reverses the handover mark (teslim = false) through the same code path.
    /// </summary>
    private static Task<IResult> TeslimGeriAlAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
        => TeslimUygulaAsync(id, false, ctx, svc, scope, logger, env);

    /// <summary>
    /// Only OnayScope ("sales:yonetici") may use these routes; there is no per-makbuz access check
    /// here. This handler has no ArgumentException branch, so any service exception is logged and
    /// returned as 500.
    /// </summary>
    private static async Task<IResult> TeslimUygulaAsync(
        long id, bool teslim, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(OnayScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var adSoyad = await scope.GetKullaniciAdiAsync(login.KullaniciId, ctx.RequestAborted) ?? "";
            // The flag, the actor's id and the actor's name go to the service together so it can
            // record who changed the mark.
            var sonuc = await svc.TeslimAsync(id, teslim, login.KullaniciId, adSoyad, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Teslim işareti güncellenemedi (id={Id} teslim={Teslim})", id, teslim);
            return Results.Json(ErrorResponse.From("Teslim işareti güncellenemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Cancellation passes the caller's id, the HasFullAccess flag and, for mudur, the temsilci
    /// codes, and the service decides whether the caller may cancel. Every exception here maps to
    /// 500.
    /// </summary>
    private static async Task<IResult> IptalAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        var tamErisim = login.HasFullAccess();
        // The temsilci lookup sits outside the try block, unlike the kalem handlers, which do it
        // inside.
        string? temsilciKodlari = login.Scope == "sales:mudur"
            ? await scope.GetTemsilciKodlariAsync(login.KullaniciId, ctx.RequestAborted) : null;
        try
        {
            var sonuc = await svc.IptalAsync(id, login.KullaniciId, tamErisim, temsilciKodlari, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat makbuzu iptal edilemedi (id={Id})", id);
            return Results.Json(ErrorResponse.From("Tahsilat makbuzu iptal edilemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>Kalem işlemlerinde kapsam bilgisi: tam erişim bayrağı, müdür için temsilci kodu
    /// ve işlemi yapan kullanıcının adı.</summary>
    private static async Task<(bool tumPlasiyerler, string? temsilci, string adSoyad)> KalemKapsamAsync(
        TokenValidationResult login, IAuthScopeService scope, CancellationToken ct)
    {
        // Builds the scope tuple the three kalem handlers hand to the service. The temsilci lookup
        // runs only for sales:mudur and is null otherwise; the name lookup always runs and falls
        // back to an empty string. The lookups are awaited one after the other.
        var temsilci = login.Scope == "sales:mudur"
            ? await scope.GetTemsilciKodlariAsync(login.KullaniciId, ct) : null;
        var adSoyad = await scope.GetKullaniciAdiAsync(login.KullaniciId, ct) ?? "";
        // The full-access flag comes from the token, not from a lookup.
        return (login.HasFullAccess(), temsilci, adSoyad);
    }

    /// <summary>PUT /pos/tahsilat-makbuz/kalem/{kalemId} — makbuz kalemini düzenle.</summary>
    private static async Task<IResult> KalemDuzeltAsync(
        long kalemId, MakbuzKalemDuzeltIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        IOptionsMonitor<MikroDamgaKurali> damga, ILogger<Program> logger, IHostEnvironment env)
    {
        // Edits one payment line by kalemId. The stamp gate runs before any scope lookup, so an
        // unmapped user is refused without database calls; the service gets the scope tuple to
        // decide access.
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        var damgaKontrol = DamgaKapisi(login, damga);
        if (damgaKontrol is not null) return damgaKontrol;

        try
        {
            // Scope data is fetched inside the try, so a lookup failure is logged and answered as
            // 500.
            var (tumPlasiyerler, temsilci, adSoyad) = await KalemKapsamAsync(login, scope, ctx.RequestAborted);
            var sonuc = await svc.KalemDuzeltAsync(kalemId, body, login.KullaniciId, adSoyad, tumPlasiyerler, temsilci, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException exc) { return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400); }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat kalemi düzeltilemedi (kalemId={Id})", kalemId);
            return Results.Json(ErrorResponse.From("Tahsilat kalemi düzeltilemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>POST /pos/tahsilat-makbuz/{id}/kalem — makbuza yeni kalem ekle.</summary>
    private static async Task<IResult> KalemEkleAsync(
        long id, TahsilatMakbuzKalemIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        IOptionsMonitor<MikroDamgaKurali> damga, ILogger<Program> logger, IHostEnvironment env)
    {
        // Adds a payment line to makbuz id, with the same order as KalemDuzeltAsync: scope,
        // identity, stamp gate, then the service with the scope tuple.
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        var damgaKontrol = DamgaKapisi(login, damga);
        if (damgaKontrol is not null) return damgaKontrol;

        try
        {
            var (tumPlasiyerler, temsilci, adSoyad) = await KalemKapsamAsync(login, scope, ctx.RequestAborted);
            var sonuc = await svc.KalemEkleAsync(id, body, login.KullaniciId, adSoyad, tumPlasiyerler, temsilci, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (ArgumentException exc) { return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400); }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat makbuzuna kalem eklenemedi (makbuzId={Id})", id);
            return Results.Json(ErrorResponse.From("Tahsilat makbuzuna kalem eklenemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>DELETE /pos/tahsilat-makbuz/kalem/{kalemId} — ödeme yöntemi kalemini sil.</summary>
    private static async Task<IResult> KalemSilAsync(
        long kalemId, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        // Deletes a payment line. Unlike the other two kalem handlers it has no stamp gate and no
        // ArgumentException branch, so every service exception maps to 500.
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;
        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var (tumPlasiyerler, temsilci, adSoyad) = await KalemKapsamAsync(login, scope, ctx.RequestAborted);
            var sonuc = await svc.KalemSilAsync(kalemId, login.KullaniciId, adSoyad, tumPlasiyerler, temsilci, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Tahsilat kalemi silinemedi (kalemId={Id})", kalemId);
            return Results.Json(ErrorResponse.From("Tahsilat kalemi silinemedi.", exc, env), statusCode: 500);
        }
    }

    // Kasa özeti: Gelistirici seçtiği kullanıcının, diğerleri kendi kasasını görür;
    // müdür için ekip üyeleri de iletilir.
    private static async Task<IResult> KasaAsync(HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env, int? kullaniciId = null)
    {
        // Returns the kasa summary for the target chosen by HedefKullanici, so only a gelistirici
        // can pick another user through kullaniciId.
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var tumPlasiyerler = login.HasFullAccess();
            // Team member ids are loaded only for sales:mudur and are null for everyone else; the
            // service gets them along with the full-access flag.
            IReadOnlyList<int>? ekipUyeleri = login.Scope == "sales:mudur"
                ? await scope.GetEkipKullaniciIdleriAsync(login.KullaniciId, ctx.RequestAborted)
                : null;
            var sonuc = await svc.KasaOzetAsync(HedefKullanici(login, kullaniciId), tumPlasiyerler, ekipUyeleri, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Kasa özeti alınamadı");
            return Results.Json(ErrorResponse.From("Kasa özeti alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Lists masraf records for the HedefKullanici target; this handler takes no IAuthScopeService
    /// because it needs no name or team lookup.
    /// </summary>
    private static async Task<IResult> MasrafListeAsync(HttpContext ctx, ITahsilatMakbuzService svc, ILogger<Program> logger, IHostEnvironment env, int? kullaniciId = null)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // The service result is serialized directly; there is no not-found case here.
            return Results.Json(await svc.MasrafListeAsync(HedefKullanici(login, kullaniciId), ctx.RequestAborted));
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Masraf listesi alınamadı");
            return Results.Json(ErrorResponse.From("Masraf listesi alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Adds a masraf for the HedefKullanici target. The name recorded is the target's, not the
    /// caller's, so a gelistirici adding for user 42 stores user 42's name.
    /// </summary>
    private static async Task<IResult> MasrafEkleAsync(
        MasrafEkleIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var hedef = HedefKullanici(login, body.HedefKullaniciId);
            var adSoyad = await scope.GetKullaniciAdiAsync(hedef, ctx.RequestAborted) ?? "";
            // Amount, description, category and date go to the service unchecked; range or
            // empty-value errors from there surface as 400.
            var id = await svc.MasrafEkleAsync(hedef, adSoyad, body.Tutar, body.Aciklama, body.Kategori, body.MasrafTarihi, ctx.RequestAborted);
            // Only the new id is returned, wrapped as { id }.
            return Results.Json(new { id });
        }
        catch (ArgumentException exc) { return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400); }
        catch (Exception exc)
        {
            logger.LogError(exc, "Masraf eklenemedi");
            return Results.Json(ErrorResponse.From("Masraf eklenemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Deletes a masraf and answers 204 when the service reports it removed, 404 otherwise.
    /// </summary>
    private static async Task<IResult> MasrafSilAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // A gelistirici passes null as the owner, other scopes pass their own id, so the
            // service can limit deletion to the caller's records.
            int? hedef = login.Scope is "sales:gelistirici" ? null : login.KullaniciId;
            var silindi = await svc.MasrafSilAsync(id, hedef, ctx.RequestAborted);
            return silindi ? Results.NoContent() : Results.NotFound();
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Masraf silinemedi (id={Id})", id);
            return Results.Json(ErrorResponse.From("Masraf silinemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Adds a teslim entry for the HedefKullanici target, storing the target's name with amount,
    /// method, description and date.
    /// </summary>
    private static async Task<IResult> TeslimEkleAsync(
        TeslimEkleIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var hedef = HedefKullanici(login, body.HedefKullaniciId);
            var adSoyad = await scope.GetKullaniciAdiAsync(hedef, ctx.RequestAborted) ?? "";
            var id = await svc.TeslimEkleAsync(hedef, adSoyad, body.Tutar, body.Yontem, body.Aciklama, body.TeslimTarihi, ctx.RequestAborted);
            return Results.Json(new { id });
        }
        catch (ArgumentException exc) { return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400); }
        catch (Exception exc)
        {
            logger.LogError(exc, "Teslim eklenemedi");
            return Results.Json(ErrorResponse.From("Teslim eklenemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Deletes a teslim entry, with the same owner rule and 204/404 mapping as MasrafSilAsync.
    /// </summary>
    private static async Task<IResult> TeslimSilAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // A null hedef for the gelistirici scope, the caller's own id otherwise.
            int? hedef = login.Scope is "sales:gelistirici" ? null : login.KullaniciId;
            var silindi = await svc.TeslimSilAsync(id, hedef, ctx.RequestAborted);
            return silindi ? Results.NoContent() : Results.NotFound();
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Teslim silinemedi (id={Id})", id);
            return Results.Json(ErrorResponse.From("Teslim silinemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>Devir yalnız Gelistirici kapsamıyla eklenir.</summary>
    private static async Task<IResult> DevirEkleAsync(
        DevirEkleIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope,
        ILogger<Program> logger, IHostEnvironment env)
    {
        // The collection expression builds a one-element array, so only "sales:gelistirici" passes
        // here.
        var scopeKontrol = ctx.RequireScope(["sales:gelistirici"]);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            // The target user's name is passed as returned, possibly null, while the actor's name
            // falls back to an empty string.
            var hedefAdi = await scope.GetKullaniciAdiAsync(body.KullaniciId, ctx.RequestAborted);
            var adSoyad = await scope.GetKullaniciAdiAsync(login.KullaniciId, ctx.RequestAborted) ?? "";
            // The body's KullaniciId is passed without a positivity check, unlike
            // KasaSifirlaAsync; invalid input is left to the service.
            var id = await svc.DevirEkleAsync(body.KullaniciId, hedefAdi, body.Tutar, body.Aciklama,
                body.DevirTarihi, login.KullaniciId, adSoyad, ctx.RequestAborted);
            return Results.Json(new { id });
        }
        catch (ArgumentException exc) { return Results.Json(ErrorResponse.Of(exc.Message), statusCode: 400); }
        catch (Exception exc)
        {
            logger.LogError(exc, "Devir eklenemedi (kullaniciId={Uid})", body.KullaniciId);
            return Results.Json(ErrorResponse.From("Devir eklenemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Deletes a devir by id. After the scope check the service gets only the id; the caller's
    /// identity is not read.
    /// </summary>
    private static async Task<IResult> DevirSilAsync(long id, HttpContext ctx, ITahsilatMakbuzService svc, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(["sales:gelistirici"]);
        if (scopeKontrol is not null) return scopeKontrol;

        try
        {
            var silindi = await svc.DevirSilAsync(id, ctx.RequestAborted);
            // true gives 204, false gives 404.
            return silindi ? Results.NoContent() : Results.NotFound();
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Devir silinemedi (id={Id})", id);
            return Results.Json(ErrorResponse.From("Devir silinemedi.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Returns the kasa defteri for the caller, or for another user when kullaniciId is positive,
    /// differs from the caller, and the caller's scope allows it.
    /// </summary>
    private static async Task<IResult> KasaDefteriAsync(
        HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, int? kullaniciId = null)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var hedef = login.KullaniciId;
            // A null, zero, negative or own kullaniciId keeps the caller's own defteri and skips
            // the permission switch.
            if (kullaniciId is > 0 && kullaniciId.Value != login.KullaniciId)
            {
                // sales:gelistirici, OnayScope and sales:muhasebeci may view any user. sales:mudur
                // only team members, checked by IsEkipUyesiAsync. Any other scope is refused.
                // Example: a plasiyer with id 3 asking for 7 gets 403; asking for 3 gets its own
                // defteri.
                var yetki = login.Scope switch
                {
                    "sales:gelistirici" or OnayScope or "sales:muhasebeci" => true,
                    "sales:mudur" => await scope.IsEkipUyesiAsync(login.KullaniciId, kullaniciId.Value, ctx.RequestAborted),
                    _ => false,
                };
                if (!yetki) return Results.Json(ErrorResponse.Of("Bu kasaya erişim yetkiniz yok."), statusCode: 403);
                hedef = kullaniciId.Value;
            }

            // The name is passed as returned, without an empty-string fallback.
            var adSoyad = await scope.GetKullaniciAdiAsync(hedef, ctx.RequestAborted);
            var sonuc = await svc.KasaDefteriAsync(hedef, adSoyad, ctx.RequestAborted);
            return Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Kasa defteri alınamadı");
            return Results.Json(ErrorResponse.From("Kasa defteri alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>
    /// Loads a kasa closing record, answers 404 when it is missing, then applies the kasa defteri
    /// role table using the closing's owner, detay.Ozet.KullaniciId.
    /// </summary>
    private static async Task<IResult> KapatmaDetayAsync(
        long id, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        var scopeKontrol = ctx.RequireScope(KesScope);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);

        try
        {
            var detay = await svc.KapatmaDetayAsync(id, ctx.RequestAborted);
            if (detay is null) return Results.Json(ErrorResponse.Of("Kapatma bulunamadı."), statusCode: 404);
            // The owner of the closing needs no role check.
            if (detay.Ozet.KullaniciId != login.KullaniciId)
            {
                var yetki = login.Scope switch
                {
                    "sales:gelistirici" or OnayScope or "sales:muhasebeci" => true,
                    "sales:mudur" => await scope.IsEkipUyesiAsync(login.KullaniciId, detay.Ozet.KullaniciId, ctx.RequestAborted),
                    _ => false,
                };
                if (!yetki) return Results.Json(ErrorResponse.Of("Bu kapatmaya erişim yetkiniz yok."), statusCode: 403);
            }
            return Results.Json(detay);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Kapatma detayı alınamadı (id={Id})", id);
            return Results.Json(ErrorResponse.From("Kapatma detayı alınamadı.", exc, env), statusCode: 500);
        }
    }

    /// <summary>Hedef kullanıcının açık kasasını sıfırlar; yalnız Gelistirici kapsamıyla.</summary>
    private static async Task<IResult> KasaSifirlaAsync(
        KasaSifirlaIstekDto body, HttpContext ctx, ITahsilatMakbuzService svc, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env)
    {
        // Only sales:gelistirici may reset a kasa; the reset targets body.KullaniciId, not the
        // caller.
        var scopeKontrol = ctx.RequireScope(["sales:gelistirici"]);
        if (scopeKontrol is not null) return scopeKontrol;

        var login = ctx.GetAuthIdentity();
        if (login is null) return Results.Json(ErrorResponse.Of("Bearer token zorunlu."), statusCode: 401);
        // A missing or non-positive user id is refused before any lookup or service call.
        if (body.KullaniciId <= 0) return Results.Json(ErrorResponse.Of("kullaniciId zorunlu."), statusCode: 400);

        try
        {
            // Both names are looked up: the closer's, with an empty-string fallback, and the
            // target user's, passed as returned.
            var kapatanAdi = await scope.GetKullaniciAdiAsync(login.KullaniciId, ctx.RequestAborted) ?? "";
            var kullaniciAdi = await scope.GetKullaniciAdiAsync(body.KullaniciId, ctx.RequestAborted);
            var sonuc = await svc.KasaSifirlaAsync(body.KullaniciId, kullaniciAdi, login.KullaniciId, kapatanAdi, ctx.RequestAborted);
            // A null result from the service is reported as 400 "no open kasa", not as a server
            // error.
            return sonuc is null
                ? Results.Json(ErrorResponse.Of("Kapatılacak açık kasa bulunamadı."), statusCode: 400)
                : Results.Json(sonuc);
        }
        catch (Exception exc)
        {
            logger.LogError(exc, "Kasa sıfırlanamadı (kullaniciId={Uid})", body.KullaniciId);
            return Results.Json(ErrorResponse.From("Kasa sıfırlanamadı.", exc, env), statusCode: 500);
        }
    }

    // ==================== Ayrıştırma ve kapsam yardımcıları ====================

    /// <summary>Virgülle ayrılmış makbuz tipi listesi (0/1/2). null/boş = filtre yok.
    /// false = tanınmayan bir değer — endpoint 400 verir.</summary>
    private static bool TipleriAyikla(string? csv, out IReadOnlyList<int>? sonuc)
    {
        // Parses a comma-separated list of makbuz types. Entries are trimmed and empty entries
        // dropped, duplicates are kept once in first-seen order, and any entry outside 0..2 or not
        // an integer fails the whole list. Example: "2, 0,2" gives [2, 0]; "1,x" gives false; ",,"
        // gives no entries, so sonuc stays null and the result is true.
        sonuc = null;
        if (string.IsNullOrWhiteSpace(csv)) return true;
        var liste = new List<int>();
        foreach (var p in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Invariant culture keeps parsing independent of the server locale;
            // NumberStyles.Integer allows a leading sign, so "+1" is accepted as 1.
            if (!int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) || t is < 0 or > 2) return false;
            if (!liste.Contains(t)) liste.Add(t);
        }
        // An input made only of separators leaves the list empty; that is returned as null,
        // meaning no filter.
        sonuc = liste.Count > 0 ? liste : null;
        return true;
    }

    /// <summary>Virgülle ayrılmış teslim durumu listesi. false = tanınmayan değer — bkz. TipleriAyikla.</summary>
    private static bool TeslimleriAyikla(string? csv, out IReadOnlyList<string>? sonuc)
    {
        // Same rules as TipleriAyikla, but for teslim states. Matching is case-insensitive, and
        // the output is normalized to upper case. Example: "bekliyor, Teslim_Edildi,BEKLIYOR"
        // gives ["BEKLIYOR", "TESLIM_EDILDI"].
        sonuc = null;
        if (string.IsNullOrWhiteSpace(csv)) return true;
        var liste = new List<string>();
        foreach (var p in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // ToUpperInvariant avoids culture-specific casing of the letter i, which could
            // otherwise break the comparison against "BEKLIYOR".
            var deger = p.ToUpperInvariant();
            if (deger is not ("BEKLIYOR" or "TESLIM_EDILDI")) return false;
            if (!liste.Contains(deger)) liste.Add(deger);
        }
        sonuc = liste.Count > 0 ? liste : null;
        return true;
    }

    /// <summary>TR iş günü → UTC pencere [başlangıç, bitiş); bitiş, verilen günün ertesi gününün başıdır. null gelen sınır null kalır.</summary>
    internal static (DateTime? Baslangic, DateTime? Bitis) UtcPenceresi(DateTime? trBaslangic, DateTime? trBitis)
    {
        // Each bound becomes the UTC start of a local day through TrZaman.GunBasiUtc. Example:
        // asking for day D to day D gives [start of D, start of D+1), so the whole last day is
        // included.
        DateTime? baslangic = trBaslangic.HasValue ? TrZaman.GunBasiUtc(trBaslangic.Value) : null;
        // Adding a day before converting makes the end exclusive, so the service should compare
        // with < and not <=.
        DateTime? bitis = trBitis.HasValue ? TrZaman.GunBasiUtc(trBitis.Value.AddDays(1)) : null;
        return (baslangic, bitis);
    }

    /// <summary>yyyy-MM-dd ayrıştırır. Boşsa sonuç null ve true; format geçersizse false (endpoint 400 verir).</summary>
    private static bool TarihAyikla(string? s, out DateTime? sonuc)
    {
        // Accepts only the exact yyyy-MM-dd form; a single-digit month or day, or any time part,
        // fails. Null or whitespace input counts as success with a null result, meaning no bound.
        sonuc = null;
        if (string.IsNullOrWhiteSpace(s)) return true;
        // DateTimeStyles.None leaves the parsed value with Kind Unspecified; UtcPenceresi handles
        // it as a local calendar day.
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
        { sonuc = t; return true; }
        return false;
    }
}
