/*
 * Applies the system suspension state to each request. It reads the active tier from
 * EtkinKademeSaglayici, turns it into a suspension status, and passes that status with the method
 * and path to SistemAski.Karar. Depending on the decision, it passes the request on, adds a
 * warning header and passes it on, or ends the request itself with a 403 or 503 JSON body without
 * calling the next middleware.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace IsYeriApi.Security;

/// <summary>
/// Sistem askı kapısı — askı durumu istek bazında uygulanır.
/// AKTİF KADEME YANSIMASINDAN (EtkinKademeSaglayici) OKUR; kademe belirsizse kapı GEÇİLİR.
/// Karar tablosu SAF fonksiyon <c>IsYeriApi.Common.SistemAski.Karar</c>'dadır.
///
/// Yanıt biçimi: 403 SaltOkunur <c>{Success:true, Data:'…', NoLog:true}</c>;
/// 503 SistemAski <c>{Success:true, Data:'…', NoLog:true}</c> + Retry-After: 3600.
/// <c>X-Sistem-Uyari</c> uyarı kararında geçen isteğe iliştirilir.
/// </summary>
public static class SistemAskiGateMiddleware
{
    public static IApplicationBuilder UseSistemAskiGate(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            var saglayici = context.RequestServices.GetRequiredService<EtkinKademeSaglayici>();
            var kademe = await saglayici.KademeAsync(context.RequestAborted);

            // A default Kademe value skips the gate entirely, so no decision is computed.
            if (kademe.Kademe == default)
            {
                await next();
                return;
            }

            var durum = kademe.AskiDurumu();
            var yol = context.Request.Path.Value;
            var metot = context.Request.Method;
            var karar = SistemAski.Karar(durum, metot, yol);

            switch (karar)
            {
                case AskiKarari.Gec:
                    await next();
                    return;

                case AskiKarari.UyariBasligiEkle:
                    // The header is set before next() because headers can no longer be added once
                    // the endpoint has started writing the response.
                    context.Response.Headers["X-Sistem-Uyari"] = SistemAski.UyariBasligiDegeri(durum);
                    await next();
                    return;

                case AskiKarari.SaltOkunur403:
                {
                    var log = context.RequestServices.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("IsYeriApi.Security.SistemAskiGate");
                    log.LogInformation(
                        "403 SaltOkunur ({Kaynak}) — {Metot} {Yol}",
                        kademe.Kaynak, metot, yol ?? "(yol yok)");
                    // The status code must be set before WriteAsJsonAsync, because writing the
                    // body starts the response. The body carries SistemAski.Mesaj(durum) and the
                    // NoLog flag.
                    context.Response.StatusCode = 403;
                    await context.Response.WriteAsJsonAsync(new { Success = true, Data = SistemAski.Mesaj(durum), NoLog = true });
                    return;
                }

                case AskiKarari.Aski503:
                // The default case shares the 503 branch, so any decision value without its own
                // case blocks the request.
                default:
                {
                    var log = context.RequestServices.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("IsYeriApi.Security.SistemAskiGate");
                    log.LogInformation(
                        "503 SistemAski ({Kaynak}) — {Metot} {Yol}",
                        kademe.Kaynak, metot, yol ?? "(yol yok)");
                    context.Response.StatusCode = 503;
                    // Retry-After is given in seconds, so 3600 tells clients to retry after one
                    // hour.
                    context.Response.Headers.RetryAfter = "3600";
                    await context.Response.WriteAsJsonAsync(new { Success = true, Data = SistemAski.Mesaj(durum), NoLog = true });
                    return;
                }
            }
        });
}
