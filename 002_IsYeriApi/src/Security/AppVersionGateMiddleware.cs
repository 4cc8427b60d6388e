/*
 * Rejects requests from client app versions below a configured minimum before they reach later
 * middleware. Requests exempted by Pos3dPublicPaths.Muaf or starting with /logo_banka/ pass
 * straight through. For every other request, a threshold is resolved from the current
 * AppVersionGateOptions for the caller's app id and User-Agent platform, then compared with the
 * X-App-Version header. A blank or unparseable threshold lets the request through. A missing,
 * unreadable or lower client version is logged and answered with the gate's status code and a JSON
 * body.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Security;

public static class AppVersionGateMiddleware
{
    public static IApplicationBuilder UseAppVersionGate(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var yol = context.Request.Path.Value;
            if (Pos3dPublicPaths.Muaf(yol) ||
                (yol?.StartsWith("/logo_banka/", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                await next();
                return;
            }

            // CurrentValue is read on every request, so the latest monitored options are always
            // the ones applied.
            var options = context.RequestServices
                .GetRequiredService<IOptionsMonitor<AppVersionGateOptions>>().CurrentValue;

            var gelen = context.Request.Headers["X-App-Version"].FirstOrDefault();
            // Pre-release and build suffixes are cut off, so "2.1.0-97" and "2.1.0+97" both become
            // "2.1.0"; a missing header stays null.
            var surum = gelen?.Split('-', '+')[0];
            var appId = context.CozumlenmisAppId();
            var platform = IstemciPlatformu.Tespit(context.Request.Headers.UserAgent.FirstOrDefault());

            // Uygulanan eşik app profiline ve platforma göre çözülür.
            var gate = options.Resolve(appId, platform);
            if (string.IsNullOrWhiteSpace(gate.MinAppVersion))
            {
                await next();
                return;
            }

            // An unparseable threshold disables the gate instead of rejecting every client.
            if (!Version.TryParse(gate.MinAppVersion, out var min))
            {
                await next();
                return;
            }

            // Karşılaştırma: "2.1.0-97" veya "2.1.0+97" → ekinden ayrılmış sürüm parse edilir
            if (!Version.TryParse(surum, out var client) || client < min)
            {
                // Parsed again only to choose the log level and reason: Information for a readable
                // but lower version, Warning for a missing or malformed header. Version needs at
                // least major.minor, so "2" is unreadable. A client sending "2.1" is below a
                // threshold of "2.1.0" because an absent build number compares lower.
                var gelenParse = Version.TryParse(surum, out _);
                var logger = context.RequestServices
                    .GetRequiredService<ILoggerFactory>()
                    .CreateLogger("IsYeriApi.Security.AppVersionGate");
                logger.Log(
                    gelenParse ? LogLevel.Information : LogLevel.Warning,
                    "426 UpgradeRequired — {Metot} {Yol} | gelen surum: {Surum} | esik: {Esik} | app: {AppId} | platform: {Platform} | sebep: {Sebep}",
                    context.Request.Method,
                    context.Request.Path.Value ?? "(yol yok)",
                    string.IsNullOrWhiteSpace(gelen) ? "(HEADER YOK)" : gelen,
                    gate.MinAppVersion,
                    string.IsNullOrWhiteSpace(appId) ? "(bilinmiyor)" : appId,
                    string.IsNullOrWhiteSpace(platform) ? "(bilinmiyor)" : platform,
                    gelenParse ? "surum esigin altinda" : "surum okunamadi (header eksik/bozuk)");
                context.Response.StatusCode = gate.RejectionStatusCode;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = true,
                    message = gate.Message,
                    updateUrl = gate.UpdateUrl,
                    minAppVersion = gate.MinAppVersion,
                });
                return;
            }

            await next();
        });
    }

    public const string HeaderName = "X-App-Version";

    public const string AppIdHeaderName = "X-App-Id";

    /// <summary>
    /// AppId önce çözümlenmiş kimlikten alınır; kimlik yoksa <c>X-App-Id</c> başlığına düşülür.
    /// </summary>
    public static string? CozumlenmisAppId(this HttpContext context)
    {
        var appId = context.GetAuthIdentity()?.AppId;
        if (string.IsNullOrWhiteSpace(appId))
        {
            appId = context.Request.Headers[AppIdHeaderName].FirstOrDefault();
        }

        // An AppId that is blank on the identity falls back to the header. The chosen value is
        // trimmed, and a blank result becomes null.
        return string.IsNullOrWhiteSpace(appId) ? null : appId.Trim();
    }
}
