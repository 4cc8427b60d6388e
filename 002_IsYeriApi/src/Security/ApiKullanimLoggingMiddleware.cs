/*
 * Times each request through the rest of the pipeline and, once it finishes or throws, builds a
 * usage record and hands it to the queue of ApiKullanimLogWriter if that service is registered.
 * Health, error, favicon, catalog and stock-image paths produce no record, and neither do paths
 * that Pos3dPublicPaths.Muaf exempts. Query strings are masked and text fields are cut to fixed
 * lengths before the record is built. Any failure while building it is swallowed, so logging never
 * changes the response or an exception flowing out.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;

namespace IsYeriApi.Security;

/// <summary>
/// Her istek için API kullanım kaydı üretip log yazıcısının kuyruğuna bırakır.
/// </summary>
public static partial class ApiKullanimLoggingMiddleware
{
    /// <summary>
    /// Stored as the route when routing selected no RouteEndpoint for the request.
    /// </summary>
    public const string EslesmeyenRoute = "(eslesmeyen)";

    public static IApplicationBuilder UseApiKullanimLogging(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            var sw = Stopwatch.StartNew();
            // The finally block records timing and logs even when next() throws; the exception
            // still propagates after TryLog returns.
            try
            {
                await next();
            }
            finally
            {
                sw.Stop();
                TryLog(context, (int)sw.ElapsedMilliseconds);
            }
        });
    }

    private static void TryLog(HttpContext context, int sureMs)
    {
        try
        {
            var yol = context.Request.Path.Value ?? "/";
            if (ShouldSkip(yol)) return;

            var endpoint = context.GetEndpoint() as RouteEndpoint;
            var route = endpoint?.RoutePattern.RawText ?? EslesmeyenRoute;

            var identity = context.GetAuthIdentity();
            var kullaniciAdi = identity?.KullaniciAdi;

            // İstemci üst verisi kimlik olmasa da doldurulur.
            var headers = context.Request.Headers;
            var belirgiAppVersion = headers["X-App-Version"].FirstOrDefault();
            var kullaniciAgent = headers.UserAgent.FirstOrDefault();
            var istemciPlatformu = IstemciPlatformu.Tespit(kullaniciAgent);
            var ip = IstemciIpCozumleyici.Coz(context);
            var sorgu = context.Request.QueryString.HasValue
                ? LogSorgusu(context.Request.Path, context.Request.QueryString.Value!)
                : null;

            // İstemci bağlantıyı kopardıysa 500 yerine 499 yazılır.
            var durumKodu = context.Response.StatusCode;
            // Only a 500 whose request token was cancelled becomes 499, for example when the
            // client disconnects mid-request; every other status code is kept as it is.
            if (durumKodu == 500 && context.RequestAborted.IsCancellationRequested)
            {
                durumKodu = 499;
            }

            var kayit = new ApiKullanimLogKayit(
                DateTime.UtcNow,
                identity?.KullaniciId,
                kullaniciAdi,
                identity?.Scope,
                identity?.AppId,
                context.Request.Method,
                Truncate(route, 200)!,
                Truncate(yol, 300)!,
                Truncate(sorgu, 500),
                durumKodu,
                sureMs,
                Truncate(ip, 45)!,
                Truncate(belirgiAppVersion, 32),
                istemciPlatformu,
                Truncate(kullaniciAgent, 256));

            // GetService rather than GetRequiredService, so when no writer is registered the
            // record is dropped without an error.
            var writer = context.RequestServices.GetService<ApiKullanimLogWriter>();
            writer?.Enqueue(kayit);
        }
        catch
        {
            // Erişim logu asla isteği bozmaz.
        }
    }

    private static bool ShouldSkip(string path)
    {
        if (path.Equals("/health", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/saglik/derin", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/error", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/kataloglar/", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.StartsWith("/stoklar/", StringComparison.OrdinalIgnoreCase)
            && path.EndsWith("/resim", StringComparison.OrdinalIgnoreCase)) return true;

        // A path not matched by the checks above is skipped only if Pos3dPublicPaths.Muaf exempts
        // it.
        return Pos3dPublicPaths.Muaf(path);
    }

    internal const string SihirbazSorgusu = "?***";

    /// <summary>
    /// Under /kurulum the whole query is replaced by "?***"; elsewhere only sensitive parameters
    /// are masked and the rest stay readable.
    /// </summary>
    internal static string? LogSorgusu(PathString yol, string sorgu)
    {
        return yol.StartsWithSegments("/kurulum", StringComparison.OrdinalIgnoreCase)
            ? SihirbazSorgusu
            : MaskSensitive(sorgu);
    }

    [GeneratedRegex(@"(sifre|password|pwd|token|api[_-]?key|secret|cvv|anahtar)=[^&]*", RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveQueryRegex();

    /// <summary>
    /// Each match keeps the text before '=' and drops the value up to the next '&amp;'; for
    /// example, "?user=a&amp;Password=x1&amp;y=2" becomes "?user=a&amp;Password=***&amp;y=2".
    /// </summary>
    internal static string MaskSensitive(string query)
    {
        return SensitiveQueryRegex().Replace(query, m =>
        {
            var key = m.Value.Split('=')[0];
            return key + "=***";
        });
    }

    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(value))]
    private static string? Truncate(string? value, int max)
    {
        if (value is null) return null;
        return value.Length <= max ? value : value[..max];
    }
}
