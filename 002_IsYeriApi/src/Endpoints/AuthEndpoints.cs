/*
 * Registers the anonymous-facing account endpoints: login, logout and changing one's own password.
 * Login and password change share the login attempt tracker, keyed by the trimmed user name. Each
 * first refuses a locked-out name with 429, then records a failure only for wrong credentials or a
 * wrong current password, and records a success when the operation completes. Both also sit behind
 * the "login" rate-limiting policy. Logout only revokes the bearer token it finds in the
 * Authorization header.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.KullaniciYonetimi;
using IsYeriApi.Contracts.Auth;
using IsYeriApi.Security;
using System.Threading;

namespace IsYeriApi.Endpoints;

public static class AuthEndpoints
{
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/login", async (LoginRequest body, IAuthService service, ILoginAttemptTracker tracker, ILogger<Program> logger, IHostEnvironment env, Microsoft.AspNetCore.Hosting.IWebHostEnvironment webEnv) =>
        {
            try
            {
                // A missing body, user name or password is rejected before the tracker or service
                // is touched.
                if (body == null || string.IsNullOrEmpty(body.KullaniciAdi) || string.IsNullOrEmpty(body.Sifre))
                {
                    return Results.BadRequest(new { hata = true, mesaj = "Kullanıcı adı ve şifre gerekli" });
                }
                var kullaniciAdi = body.KullaniciAdi.Trim();
                if (kullaniciAdi.Length == 0)
                {
                    return Results.BadRequest(new { hata = true, mesaj = "Kullanıcı adı ve şifre gerekli" });
                }
                // The copy carries the trimmed name, so the service and the tracker see the same
                // key.
                var normalized = body with { KullaniciAdi = kullaniciAdi };

                if (tracker.IsLockedOut(kullaniciAdi))
                {
                    var remaining = tracker.GetRemainingLockout(kullaniciAdi);
                    // Remaining lockout is rounded up to whole minutes, e.g. 61 seconds gives 1.02
                    // and then 2. When the tracker reports no value, 15 is shown.
                    var minutes = remaining.HasValue ? (int)Math.Ceiling(remaining.Value.TotalMinutes) : 15;
                    return Results.Json(new { hata = true, mesaj = $"Çok fazla hatalı giriş. {minutes} dakika sonra tekrar deneyin." },
                        statusCode: 429);
                }

                var sonuc = await service.LoginAsync(normalized);
                switch (sonuc.Durum)
                {
                    // Only bad credentials count toward lockout. An application mismatch returns
                    // 403 without recording anything.
                    case LoginDurumu.KimlikGecersiz:
                        tracker.RecordFailure(kullaniciAdi);
                        return Results.Json(new { hata = true, mesaj = "Kullanıcı adı veya şifre hatalı" }, statusCode: 401);
                    case LoginDurumu.UygulamaUyumsuz:
                        return Results.Json(new { hata = true, mesaj = sonuc.Mesaj }, statusCode: 403);
                    default:
                        tracker.RecordSuccess(kullaniciAdi);
                        // The response is copied before LogoVar is set, so the object returned by
                        // the service is not changed.
                        var yanit = sonuc.Yanit! with { };
                        var musteriLogoKok = MusteriLogoDosyasi.WebKoku(webEnv.WebRootPath, webEnv.ContentRootPath);
                        // This relies on a successful login always carrying an Id. The logo flag
                        // comes from a file check under the web root.
                        yanit.LogoVar = MusteriLogoDosyasi.Var(musteriLogoKok, yanit.Id!.Value);
                        return Results.Json(yanit);
                }
            }
            catch (Exception ex)
            {
                // The body may be null here, so the user name is read null-safely for the log.
                logger.LogError(ex, "Login hatası — kullanıcı: {KullaniciAdi}", body?.KullaniciAdi);
                return Results.Json(ErrorResponse.From("Giriş sırasında bir hata oluştu.", ex, env), statusCode: 500);
            }
        })
        .Produces<LoginResponseDto>(200)
        .RequireRateLimiting("login");

        app.MapPost("/logout", async (HttpContext ctx, IAuthTokenRepository tokenDeposu, CancellationToken ct) =>
        {
            var raw = ctx.Request.Headers.Authorization.ToString();
            // The prefix match ignores case. Without a usable token nothing is revoked, but the
            // endpoint still answers 204.
            if (raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var t = raw["Bearer ".Length..].Trim();
                if (t.Length > 0)
                {
                    await tokenDeposu.RevokeAsync(t, ct);
                }
            }
            return Results.NoContent();
        })
        .Produces(204);

        app.MapPost("/sifre-degistir", async (SifreDegistirmeIstegi istek, HttpContext ctx,
            KullaniciYonetimiService servis, ILoginAttemptTracker tracker, CancellationToken ct) =>
        {
            var auth = ctx.GetAuthIdentity();
            if (auth == null)
            {
                return ApiResults.Unauthorized("Şifreni değiştirmek için oturum gerekli.");
            }

            // With an empty user name the tracker is skipped entirely, so there is no lockout and
            // no counting.
            var kullaniciAdi = (auth.KullaniciAdi ?? string.Empty).Trim();
            if (kullaniciAdi.Length > 0 && tracker.IsLockedOut(kullaniciAdi))
            {
                var remaining = tracker.GetRemainingLockout(kullaniciAdi);
                var minutes = remaining.HasValue ? (int)Math.Ceiling(remaining.Value.TotalMinutes) : 15;
                return Results.Json(new { kod = "cok_deneme", mesaj = $"Çok fazla hatalı deneme. {minutes} dakika sonra tekrar deneyin." },
                    statusCode: 429);
            }

            try
            {
                // A null request passes nulls through, and validation is left to the service,
                // which reports problems as KullaniciYonetimiHatasi.
                await servis.KendiSifresiniDegistirAsync(auth.KullaniciId, istek?.MevcutSifre, istek?.YeniSifre, ct);
                if (kullaniciAdi.Length > 0)
                {
                    tracker.RecordSuccess(kullaniciAdi);
                }
                return Results.NoContent();
            }
            catch (KullaniciYonetimiHatasi e)
            {
                // Only a wrong current password counts as a failed attempt. "bulunamadi" maps to
                // 404 and every other code to 400.
                if (e.Kod == "mevcut_sifre_hatali" && kullaniciAdi.Length > 0)
                {
                    tracker.RecordFailure(kullaniciAdi);
                }
                return e.Kod == "bulunamadi" ? Results.NotFound(new { kod = e.Kod, mesaj = e.Message }) : Results.BadRequest(new { kod = e.Kod, mesaj = e.Message });
            }
        })
        .Produces(204)
        .RequireRateLimiting("login");

        return app;
    }
}
