/*
 * Registers the device-token routes: one POST that stores a push token or WNS channel URI for the
 * signed-in user, and two removal routes (DELETE with a query string, and POST /device-tokens/sil
 * with a body) that both hand off to TokenSil. Every route first checks the shared
 * CihazKaydiScopelari scopes. Each route then takes the user id from the authenticated identity,
 * never from the request. Registration normalizes the platform, app id and optional device fields
 * before a single UpsertAsync call. Failures are logged and answered with 500, or with 499 when
 * the client aborted.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.DeviceTokens;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;

namespace IsYeriApi.Endpoints;

public static class DeviceTokenEndpoints
{
    /// <summary>Cihaz kaydı / silme uçları için erişim scope'ları.</summary>
    internal static readonly string[] CihazKaydiScopelari =
    [
        "sales:yonetici",
        "sales:plasiyer",
        "sales:mudur",
        "sales:depocu",
        "sales:kullanici",
        // Müşteri portalı self-servis istemcileri de bildirim token'ı kaydedebilir.
        "customer:self"
    ];

    public static IEndpointRouteBuilder MapDeviceTokenEndpoints(this IEndpointRouteBuilder app)
    {
        // ─── POST /device-tokens ──────────────────────────────────────────────
        app.MapPost("/device-tokens", async (
            RegisterDeviceTokenRequest request,
            HttpContext httpContext,
            IDeviceTokenRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // A non-null result from RequireScope is the rejection response and is returned as is,
            // before any identity or body checks run.
            var denied = httpContext.RequireScope(CihazKaydiScopelari);
            if (denied is not null) return denied;

            // Kimlik doğrulanmış oturumdan (JWT/key) alınır; body'deki kullaniciId kullanılmaz.
            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(new { error = true, message =
                    "Oturum gerekli — lütfen yeniden giriş yapın." }, statusCode: 401);
            int kullaniciId = identity.KullaniciId;

            // Token satırına çözümlenmiş app_id yazılır; Windows anahtarlarının
            // "_windows" eki atılarak baz app_id kullanılır.
            string appIdTipi = IsYeriApi.Security.AppVersionGateMiddleware.CozumlenmisAppId(httpContext);
            if (string.Equals(appIdTipi, "pritelix_windows", StringComparison.OrdinalIgnoreCase))
                appIdTipi = "pritelix";
            else if (string.Equals(appIdTipi, "gumrahsaha_windows", StringComparison.OrdinalIgnoreCase))
                appIdTipi = "gumrahsaha";

            try
            {
                // Checked inside the try, after kullaniciId is already set for the error logs
                // below; a zero or negative id from the identity gets 400.
                if (kullaniciId <= 0)
                    return Results.BadRequest(new { error = true, message = "Geçersiz kullanıcı." });

                if (string.IsNullOrWhiteSpace(request.Token))
                    return Results.BadRequest(new { error = true, message = "Token boş olamaz." });

                // The value is trimmed and lowercased first, so " iOS " becomes ios.
                // Whitespace-only input trims to empty and falls into the android default, and any
                // other text yields null.
                string? platform = request.Platform?.Trim().ToLowerInvariant() switch
                {
                    "ios" => "ios",
                    "android" => "android",
                    "windows" => "windows",
                    "" or null => "android", // geriye uyumlu: platform göndermeyen eski uygulamalar Android sayılır
                    _ => null
                };

                if (platform is null)
                    return Results.BadRequest(new { error = true, message = "Geçersiz platform. 'ios', 'android' veya 'windows' olmalı." });

                // Windows cihaz kaydı → token yerine WNS channel URI gelir; platform
                // değerinden BAĞIMSIZ olarak URI biçiminden tespit et.
                bool wnsKanalMi = IsYeriApi.Common.WnsKanalUri.Gecerli(request.Token);
                if (platform == "windows" && !wnsKanalMi)
                    return Results.BadRequest(new { error = true, message =
                        "Windows kaydı geçerli bir WNS channel URI ister (https://<alt-alan>.notify.windows.com/...)." });
                // A token that parses as a WNS channel URI overrides the declared platform, so a
                // request with platform android and a WNS URI is stored as windows.
                if (wnsKanalMi) platform = "windows";

                // The limit applies to the trimmed token, which is also the value passed to
                // UpsertAsync.
                if (request.Token.Trim().Length > 512)
                    return Results.BadRequest(new { error = true, message = "Token/channel URI çok uzun (en fazla 512 karakter)." });

                // Cihaz bilgisi — opsiyonel; boşsa NULL, uzunsa kırpılır.
                string? cihazAdi = request.CihazAdi?.Trim();
                if (string.IsNullOrEmpty(cihazAdi)) cihazAdi = null;
                // For example, a 150-character device name is stored as its first 120 characters;
                // the 40-character cap on osSurum below works the same way.
                if (cihazAdi is not null && cihazAdi.Length > 120) cihazAdi = cihazAdi[..120];

                string? osSurum = request.OsSurum?.Trim();
                if (string.IsNullOrEmpty(osSurum)) osSurum = null;
                if (osSurum is not null && osSurum.Length > 40) osSurum = osSurum[..40];

                // Both optional fields reach the repository as null when they were missing or
                // blank.
                await repo.UpsertAsync(kullaniciId, request.Token.Trim(), platform, appIdTipi, cihazAdi, osSurum, ct);

                return Results.Json(new RegisterDeviceTokenResponse(true));
            }
            catch (Exception ex) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                // Reached only when the request was aborted, so the failure is logged at debug
                // level and answered with 499 instead of 500.
                logger.LogDebug(ex, "Device token: istemci vazgeçti (kullaniciId={Id})", kullaniciId);
                return Results.StatusCode(499);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Device token kaydedilemedi — kullaniciId: {Id}", kullaniciId);
                // The generic message, the exception and the host environment are passed to
                // ErrorResponse.From to build the 500 body.
                return Results.Json(ErrorResponse.From("Device token kaydedilemedi.", ex, env), statusCode: 500);
            }
        });

        // ─── DELETE /device-tokens?token=… ────────────────────────────────────
        // Çıkış akışı: kendi token'ını "bu hesaptan çıkış — artık bildirim
        // göndermeyin" diye siler.
        app.MapDelete("/device-tokens", async (
            string token,
            HttpContext httpContext,
            IDeviceTokenRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) => await TokenSil(httpContext, token, repo, logger, env, ct));

        // ─── POST /device-tokens/sil ──────────────────────────────────────────
        // Body tabanlı silme ucu — DELETE gönderemeyen istemciler için alternatif.
        app.MapPost("/device-tokens/sil",
            async (DeleteDeviceTokenRequest request, HttpContext httpContext,
                   IDeviceTokenRepository repo, ILogger<Program> logger,
                   IHostEnvironment env, CancellationToken ct)
                => await TokenSil(httpContext, request?.Token, repo, logger, env, ct));

        return app;
    }

    /// <summary>Ortak silme mantığı: kimlik JWT/key'den, body'deki kullaniciId'ye
    /// ASLA güvenilmez — başkasının hesabındaki token silinemez.</summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> TokenSil(
        HttpContext httpContext, string? token,
        IDeviceTokenRepository repo, ILogger logger,
        IHostEnvironment env, CancellationToken ct)
    {
        // Both delete routes pass through the same scope and identity checks as registration.
        var denied = httpContext.RequireScope(CihazKaydiScopelari);
        if (denied is not null) return denied;

        var identity = httpContext.GetAuthIdentity();
        if (identity is null)
            return Results.Json(new { error = true, message =
                "Oturum gerekli — lütfen yeniden giriş yapın." }, statusCode: 401);

        // A null token from the POST body, or one made only of spaces, ends up null or empty here
        // and gets 400.
        string? tok = token?.Trim();
        if (string.IsNullOrEmpty(tok))
            return Results.BadRequest(new { error = true, message = "Token boş olamaz." });
        if (tok.Length > 512)
            return Results.BadRequest(new { error = true, message = "Token/channel URI çok uzun (en fazla 512 karakter)." });

        try
        {
            // Deletion is scoped to the caller's own id, so a token registered under another user
            // is not removed. silindi only goes to the log, and the response reports success
            // either way.
            bool silindi = await repo.DeleteForKullaniciAsync(tok, identity.KullaniciId, ct);
            logger.LogInformation("Device token silme — kullaniciId: {Id}, silindi: {Silindi}",
                identity.KullaniciId, silindi);
            return Results.Json(new RegisterDeviceTokenResponse(true));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Device token silinemedi — kullaniciId: {Id}", identity.KullaniciId);
            return Results.Json(ErrorResponse.From("Device token silinemedi.", ex, env),
                statusCode: 500);
        }
    }
}
