/*
 * Maps two liveness routes that return fixed JSON with no check, plus /yerel-api, which runs the
 * scope check and then returns two configuration values.
 */
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

// Basit canlılık uçları ve yetkili çağrılar için yerel API bilgisi.
public static class HealthEndpoints
{
    public static IEndpointRouteBuilder MapHealthEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/", () => Results.Json(new { servis = "IsYeriApi", durum = "çalışıyor" }));

        app.MapGet("/test", () => Results.Json(new
        {
            durum = "tamam",
            mesaj = "API ayakta",
            zaman = DateTime.UtcNow
        }));
        app.MapGet("/yerel-api", (HttpContext ctx, IConfiguration cfg) =>
        {
            // A non-null scope result is returned as-is. Missing configuration keys serialize as
            // null.
            var kapi = ctx.RequireScope();
            if (kapi is not null)
            {
                return kapi;
            }

            return Results.Json(new
            {
                url = cfg["YerelAg:Url"],
                anahtar = cfg["YerelAg:Anahtar"]
            });
        });

        return app;
    }
}
