/*
 * Maps the user-administration HTTP routes under /kullanicilar and turns each request into a call
 * on KullaniciYonetimiService. Every handler except kalici-sil first runs the shared Kapi gate,
 * which yields either the caller identity or a ready error result. The caller's id, name and, for
 * most calls, scope are passed to the service, which performs the change. Handlers that wrap the
 * service call in try/catch turn a thrown KullaniciYonetimiHatasi into a 404, 409, 403 or 400
 * response through Hata, based on its error code.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.KullaniciYonetimi;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Http.HttpResults;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Kullanici YONETIMI — public API uzerinden kullanici acma / profil duzenleme /
/// rol degistirme / aktif-pasif / sifre yenileme / kalici silme / mikro_kullanici_no
/// belirleme ve rol bazli yetki anahtari yonetimi. Yalniz `sales:yonetici` kapsamli
/// kimlikler kullanabilir; muhasebeci kimlikleri reddedilir (bkz. <see cref="Kapi"/>).
/// Kalici silme ise `sales:gelistirici` kapsami ister.
/// Route'lar <c>/kullanicilar</c> altindadir.
/// </summary>
public static class KullaniciYonetimiEndpoints
{
    /// <summary>
    /// The only scope Kapi accepts; kalici-sil builds its own scope array instead.
    /// </summary>
    private static readonly string[] YonetimScope = new[] { "sales:yonetici" };

    /// <summary>Ayni kapi kurallarini toplar: yalniz yonetici kapsami, muhasebeci haric, kimlik zorunlu.</summary>
    private static (TokenValidationResult? kimlik, IResult? hata) Kapi(HttpContext ctx)
    {
        // RequireScope returns null when the caller has the scope and an error result otherwise,
        // which is handed back unchanged.
        var scopeHata = ctx.RequireScope(YonetimScope);
        if (scopeHata is not null) return (null, scopeHata);
        // Runs after the scope check, so an identity that IsMuhasebeci flags is refused with
        // ScopeDenied even when it carries the required scope.
        if (ApiKeyMiddlewareExtensions.IsMuhasebeci(ctx.GetAuthIdentity())) return (null, ApiResults.ScopeDenied(null));
        var kimlik = ctx.GetAuthIdentity();
        // On success exactly one tuple element is set: a null hata guarantees a non-null kimlik,
        // which is why callers can use kimlik! right after checking hata.
        if (kimlik is null) return (null, ApiResults.Unauthorized("Kimlik yok — kullanıcı yönetimi için oturum gerekli."));
        return (kimlik, null);
    }

    /// <summary>
    /// Registers every route on one group and returns the same builder so startup code can chain
    /// further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapKullaniciYonetimiEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/kullanicilar");

        group.MapGet("/", async (HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            // Neither this handler nor the mikro-kullanicilari one catches
            // KullaniciYonetimiHatasi, so any such exception escapes the handler instead of going
            // through Hata.
            var liste = await s.ListeleAsync(kimlik!.KullaniciId, ct);
            return Results.Ok(liste);
        }).Produces<IReadOnlyList<KullaniciSatiri>>();

        group.MapGet("/roller", (HttpContext ctx) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            // Roller is a static call computed from the caller's scope string alone, so this route
            // needs no service instance.
            return Results.Ok(KullaniciYonetimiService.Roller(kimlik!.Scope));
        }).Produces<IReadOnlyList<RolSecenegi>>();

        group.MapPost("/", async (KullaniciAcmaIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                var sonuc = await s.AcAsync(istek, kimlik!.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                // Answers 201 with a Location built from the new id, for example Id 42 gives
                // "/kullanicilar/42".
                return Results.Created($"/kullanicilar/{sonuc.Id}", sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<KullaniciAcmaYaniti>(StatusCodes.Status201Created);

        // The :int constraint means a non-numeric id segment does not match this route at all, so
        // the handler never runs for it.
        group.MapPost("/{id:int}/sifre-yenile", async (int id, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                var sonuc = await s.SifreYenileAsync(id, kimlik!.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<SifreYenilemeYaniti>();

        group.MapPost("/{id:int}/sifre-belirle", async (int id, SifreBelirlemeIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                // A missing body makes istek null, so a null password is passed on and the service
                // decides how to reject it.
                var sonuc = await s.SifreBelirleAsync(id, istek?.YeniSifre, kimlik!.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<SifreYenilemeYaniti>();

        group.MapPost("/{id:int}/bilgi", async (int id, KullaniciBilgiIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                var sonuc = await s.BilgiDegistirAsync(id, istek, kimlik!.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<KullaniciBilgiYaniti>();

        // Uses its own gate: it requires the sales:gelistirici scope and a present identity,
        // without going through Kapi.
        group.MapPost("/{id:int}/kalici-sil", async (int id, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var scopeHata = ctx.RequireScope(new[] { "sales:gelistirici" });
            if (scopeHata is not null) return scopeHata;
            var kimlik = ctx.GetAuthIdentity();
            if (kimlik is null) return ApiResults.Unauthorized("Kimlik yok — hesabı silmek için oturum gerekli.");
            try
            {
                var sonuc = await s.KaliciSilAsync(id, kimlik.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<KullaniciSilmeYaniti>();

        group.MapPost("/{id:int}/rol", async (int id, RolDegistirmeIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                // A missing body or YeniRol is sent as an empty string rather than null.
                var sonuc = await s.RolDegistirAsync(id, istek?.YeniRol ?? string.Empty, kimlik!.KullaniciId, kimlik.KullaniciAdi, kimlik.Scope, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<KullaniciDurumYaniti>();

        // The deactivate and activate routes differ only in the flag they pass to AktiflikAsync.
        group.MapPost("/{id:int}/pasiflestir", async (int id, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
            await AktiflikAsync(id, false, ctx, s, ct)).Produces<KullaniciDurumYaniti>();

        group.MapPost("/{id:int}/aktiflestir", async (int id, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
            await AktiflikAsync(id, true, ctx, s, ct)).Produces<KullaniciDurumYaniti>();

        group.MapGet("/mikro-kullanicilari", async (HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            // Only the error half of Kapi is used, because the service call here takes no caller
            // data.
            var hata = Kapi(ctx).hata; if (hata is not null) return hata;
            var sonuc = await s.MikroKullaniciListesiAsync(ct);
            return Results.Ok(sonuc);
        }).Produces<MikroKullaniciListesi>();

        group.MapPost("/{id:int}/mikro-kullanici-no", async (int id, MikroNoDegistirmeIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var (kimlik, hata) = Kapi(ctx);
            if (hata is not null) return hata;
            try
            {
                // The caller's scope is not passed here, unlike the role and password changes.
                var sonuc = await s.MikroNoDegistirAsync(id, istek?.MikroKullaniciNo, kimlik!.KullaniciId, kimlik.KullaniciAdi, ct);
                return Results.Ok(sonuc);
            }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<MikroNoDegistirmeYaniti>();

        // --- YETKILER (özel yetki anahtarı denetimi) ---
        group.MapGet("/yetki-anahtarlari", (HttpContext ctx) =>
        {
            var hata = Kapi(ctx).hata; if (hata is not null) return hata;
            // Projects the catalog into anonymous objects with lower-case JSON names; kapsam is
            // sent as its string form in lower case.
            return Results.Ok(YetkiAnahtarKatalogu.Tumu.Select(a => new
            {
                anahtar = a.Anahtar,
                aciklama = a.Aciklama,
                sunucuZorlar = a.SunucuZorlar,
                kapsam = a.Kapsam.ToString().ToLowerInvariant()
            }));
        });
        group.MapGet("/yetki-rolleri", (HttpContext ctx) =>
        {
            var hata = Kapi(ctx).hata; if (hata is not null) return hata;
            return Results.Ok(KullaniciYonetimiService.YetkiYonetilebilirRoller());
        }).Produces<IReadOnlyList<string>>();
        // The role name comes straight from the route; the service is left to reject one it does
        // not recognise, through KullaniciYonetimiHatasi.
        group.MapGet("/roller/{rol}/yetkiler", async (string rol, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
        {
            var hata = Kapi(ctx).hata; if (hata is not null) return hata;
            try { return Results.Ok(await s.RolYetkileriAsync(rol, ct)); }
            catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
        }).Produces<RolYetkileriYaniti>();
        // POST reads the key from the body and passes true; the DELETE route below takes the key
        // from the URL and passes false.
        group.MapPost("/roller/{rol}/yetkiler", async (string rol, YetkiDegistirmeIstegi istek, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
            await YetkiDegistirAsync(rol, istek?.Anahtar, true, ctx, s, ct)).Produces<YetkiDegistirmeYaniti>();
        group.MapDelete("/roller/{rol}/yetkiler/{anahtar}", async (string rol, string anahtar, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct) =>
            await YetkiDegistirAsync(rol, anahtar, false, ctx, s, ct)).Produces<YetkiDegistirmeYaniti>();

        return app;
    }

    /// <summary>
    /// Shared body of the activate and deactivate routes: gate first, then the service call with
    /// the caller's id and name.
    /// </summary>
    private static async Task<IResult> AktiflikAsync(int id, bool aktif, HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct)
    {
        var (kimlik, hata) = Kapi(ctx);
        if (hata is not null) return hata;
        try
        {
            var sonuc = await s.AktiflikDegistirAsync(id, aktif, kimlik!.KullaniciId, kimlik.KullaniciAdi, ct);
            return Results.Ok(sonuc);
        }
        catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
    }

    /// <summary>
    /// Shared body of the add and remove key routes; kapat carries true from POST and false from
    /// DELETE.
    /// </summary>
    private static async Task<IResult> YetkiDegistirAsync(
        string rol, string? anahtar, bool kapat,
        HttpContext ctx, KullaniciYonetimiService s, CancellationToken ct)
    {
        var (kimlik, hata) = Kapi(ctx);
        if (hata is not null) return hata;

        // Strips the "sales:" prefix to get the caller's role, for example "sales:yonetici" gives
        // "yonetici"; a scope without that prefix gives null.
        var actorRol = kimlik!.Scope.StartsWith("sales:", StringComparison.Ordinal)
            ? kimlik.Scope["sales:".Length..]
            : null;
        try
        {
            // A missing key is sent as an empty string.
            var sonuc = await s.YetkiDegistirAsync(
                rol, anahtar ?? string.Empty, kapat,
                kimlik.KullaniciId, kimlik.KullaniciAdi, actorRol, ct);
            return Results.Ok(sonuc);
        }
        catch (KullaniciYonetimiHatasi ex) { return Hata(ex); }
    }

    /// <summary>
    /// Maps the exception's Kod to an HTTP status, always with a body holding kod and mesaj:
    /// "bulunamadi" gives 404, the listed state conflicts such as "son_yonetici" give 409, the four
    /// listed codes give 403, and any other code, including a new one not listed here, falls
    /// through to 400.
    /// </summary>
    private static IResult Hata(KullaniciYonetimiHatasi ex) => ex.Kod switch
    {
        "bulunamadi" => Results.NotFound(new { kod = ex.Kod, mesaj = ex.Message }),
        "kullanici_adi_alinmis" or "gelistirici_silinemez" or "degisiklik_yok" or "mikro_no_sabit"
            or "son_yonetici" or "kendine_islem" or "ad_ayrilmis" or "kimlik_dolu" or "hesap_aktif"
            or "mikro_kullanici_esli"
            or "islem_gecmisi_var" or "silme_yetkisi_yok"
            => Results.Conflict(new { kod = ex.Kod, mesaj = ex.Message }),
        "rol_atanamaz" or "gelistirici_sifresi" or "gelistirici_gerekli" or "gelistirici_hesabi"
            => Results.Json(new { kod = ex.Kod, mesaj = ex.Message }, statusCode: 403),
        _ => Results.BadRequest(new { kod = ex.Kod, mesaj = ex.Message })
    };
}
