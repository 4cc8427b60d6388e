/*
 * Counts requests per bucket and caller in fixed one-minute windows aligned to the clock, and
 * rejects endpoint calls beyond the limit with HTTP 429. The extension method attaches a filter
 * holding a bucket name and a default limit. Per request, the filter resolves the limiter service,
 * identifies the caller by user id or client IP, and asks Dene for a decision. Counters live in
 * one concurrent dictionary in the service, so endpoints using the same bucket name share one
 * count per caller.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;

namespace IsYeriApi.Security;

public sealed class KullaniciHizLimiti : IKullaniciHizLimiti
{
    private static readonly TimeSpan Pencere = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan BayatEsigi = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan TemizlikAraligi = TimeSpan.FromMinutes(5);

    private readonly IOptionsMonitor<IstemciHizLimitiOptions> _options;
    private readonly ConcurrentDictionary<string, Kova> _kovalar;
    /// <summary>
    /// Time of the last stale-entry sweep, read and swapped atomically so only one caller sweeps
    /// per interval.
    /// </summary>
    private long _sonTemizlikTicksUtc;

    private sealed record Kova(long PencereBasiTicks, int Sayac);

    public KullaniciHizLimiti(IOptionsMonitor<IstemciHizLimitiOptions> options)
    {
        _options = options;
        _kovalar = new ConcurrentDictionary<string, Kova>(StringComparer.Ordinal);
        _sonTemizlikTicksUtc = DateTime.UtcNow.Ticks;
    }

    public HizLimitiKarari Dene(string kova, string kimlik, int varsayilanLimit)
    {
        var ayar = _options.CurrentValue;
        // A per-bucket value in the options overrides the filter's default; with the feature
        // disabled, or a limit of zero or less, every call is allowed and nothing is counted.
        int limit = ayar.Limitler.TryGetValue(kova, out var konf) ? konf : varsayilanLimit;

        if (!ayar.Aktif || limit <= 0)
            return new HizLimitiKarari(Izinli: true, Sayac: 0, Limit: limit, Kalan: TimeSpan.Zero);

        var simdi = DateTime.UtcNow;
        // Rounds down to the minute, e.g. a call at 12:00:42.3 gets window start 12:00:00 and a
        // Kalan of 17.7 seconds.
        long pencereBasiTicks = simdi.Ticks - simdi.Ticks % Pencere.Ticks;
        // The NUL separator keeps bucket and identity apart in the combined key.
        string anahtar = kova + "\0" + kimlik;

        // A call in a new window restarts the count at 1; otherwise the count keeps rising,
        // rejected calls included, and a call is allowed while the count is at most the limit.
        var kovaSonuc = _kovalar.AddOrUpdate(
            anahtar,
            _ => new Kova(pencereBasiTicks, 1),
            (_, eski) => eski.PencereBasiTicks != pencereBasiTicks
                ? new Kova(pencereBasiTicks, 1)
                : eski with { Sayac = eski.Sayac + 1 });

        TemizlikDene(simdi);

        var bitis = new DateTime(pencereBasiTicks, DateTimeKind.Utc) + Pencere;
        var kalan = bitis - simdi;
        return new HizLimitiKarari(
            Izinli: kovaSonuc.Sayac <= limit,
            Sayac: kovaSonuc.Sayac,
            Limit: limit,
            Kalan: kalan);
    }

    private void TemizlikDene(DateTime simdi)
    {
        long son = Interlocked.Read(ref _sonTemizlikTicksUtc);
        if (simdi - new DateTime(son, DateTimeKind.Utc) < TemizlikAraligi) return;
        // Only the thread whose compare-exchange wins sweeps; it removes entries whose window
        // began more than ten minutes ago.
        if (Interlocked.CompareExchange(ref _sonTemizlikTicksUtc, simdi.Ticks, son) != son) return;
        foreach (var (anahtar, kova) in _kovalar)
        {
            if (simdi - new DateTime(kova.PencereBasiTicks, DateTimeKind.Utc) > BayatEsigi)
                _kovalar.TryRemove(anahtar, out _);
        }
    }
}

internal sealed class KullaniciHizLimitiFiltresi : IEndpointFilter
{
    private readonly string _kova;private readonly int _dakikalikLimit;
    public KullaniciHizLimitiFiltresi(string kova, int dakikalikLimit)
    { _kova = kova; _dakikalikLimit = dakikalikLimit; }

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        // Without a registered limiter, the endpoint runs unrestricted.
        if (http.RequestServices.GetService(typeof(IKullaniciHizLimiti))
                is not IKullaniciHizLimiti limiter)
            return await next(ctx);

        var karar = limiter.Dene(_kova, Kimlik(http), _dakikalikLimit);
        if (karar.Izinli)
            return await next(ctx);

        // Rounded up and at least one second, e.g. 17.7 seconds left gives Retry-After: 18.
        int beklenSn = Math.Max(1, (int)Math.Ceiling(karar.Kalan.TotalSeconds));
        http.Response.Headers.RetryAfter =
            beklenSn.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (karar.IlkRed &&
            http.RequestServices.GetService(typeof(Microsoft.Extensions.Logging.ILoggerFactory))
                is Microsoft.Extensions.Logging.ILoggerFactory lf)
            lf.CreateLogger<KullaniciHizLimitiFiltresi>()
              .LogWarning(
                  "Hız tavanı doldu — {Kova}, kullanıcı {Kullanici}, {Sayac}/{Limit} istek/dk. "
                + "Pencerenin kalanı ({Saniye} sn) 429 döner.",
                  _kova, http.GetAuthIdentity()?.KullaniciAdi ?? "(kimliksiz)", karar.Sayac, karar.Limit, beklenSn);

        return Results.Json(new { reddedildi = true, hata = "hiz_limiti",
            mesaj = $"Çok sık yenileniyor. {beklenSn} saniye sonra tekrar deneyin." },
            statusCode: StatusCodes.Status429TooManyRequests);
    }

    /// <summary>
    /// Authenticated callers are keyed by user id, others by "ip:" plus the resolved address or
    /// "ip:unknown", so all callers without an address share one count.
    /// </summary>
    private static string Kimlik(HttpContext http)
        => http.GetAuthIdentity()?.KullaniciId is int id
            ? id.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "ip:" + (IstemciIpCozumleyici.Coz(http) ?? "unknown");
}

public static class KullaniciHizLimitiExtensions
{
    public static TBuilder KullaniciHizLimiti<TBuilder>(
        this TBuilder builder, string kova, int dakikalikLimit)
        where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter(new KullaniciHizLimitiFiltresi(kova, dakikalikLimit));
}
