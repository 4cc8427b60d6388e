using IsYeriApi.Application.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace IsYeriApi.Security;

/// <summary>
/// Kimliği doğrulanmış başarılı isteklere heartbeat piggyback'i: endpoint yürütmesinden sonra
/// <see cref="IPresenceService.HeartbeatAsync"/> bekletilmeden (fire-and-forget) çağrılır.
/// 4xx/5xx yanıtlar, kimliksiz istekler ve /presence/offline path'i hariç.
/// </summary>
public static class PresencePiggybackMiddlewareExtensions
{
    public static IApplicationBuilder UsePresencePiggyback(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            // The check runs after the endpoint so the final status code is known.
            await next(); // endpoint yürütmesi sonrası

            // Any status of 400 or above is skipped, so failed requests never extend presence.
            if (context.Response.StatusCode >= 400)
                return; // hatalı yanıtlar presence temasına sayılmaz

            var kimlik = ApiKeyMiddlewareExtensions.GetAuthIdentity(context);
            if (kimlik == null) return; // kimliksiz istek

            // çıkış bildirimi heartbeat sayılmaz
            var path = context.Request.Path.Value;
            if (path != null && path.StartsWith("/presence/offline", StringComparison.OrdinalIgnoreCase)) return;

            var presence = context.RequestServices.GetService<IPresenceService>();
            if (presence == null) return;

            // The task is discarded and given CancellationToken.None, so it can outlive the
            // request; its exceptions are not observed here.
            _ = presence.HeartbeatAsync(kimlik.KullaniciId, CancellationToken.None);
        });
}
