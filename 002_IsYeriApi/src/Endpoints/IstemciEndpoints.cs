/*
 * Receives crash reports from the client over an unauthenticated POST, trims the attached log
 * tail, writes one warning log entry with the report fields and replies 204 with no body.
 */
using IsYeriApi.Contracts.Istemci;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

// İstemci tarafı tanı uçları
public static class IstemciEndpoints
{
    // günlük kuyruğu log'u şişirmesin diye kesme
    private const int AzamiGunlukKarakter = 8000;

    public static IEndpointRouteBuilder MapIstemciEndpoints(this IEndpointRouteBuilder app)
    {
        // giriş gerektirmeyen açık uç
        app.MapPost("/istemci/cokme", (CokmeRaporuIstek body, HttpContext ctx, ILogger<Program> logger) =>
        {
            var gunluk = body.GunlukKuyrugu ?? "";
            // Keeps only the last 8000 characters, which is the newest end of the tail; a
            // 10000-character tail is cut to characters 2000 through 9999.
            if (gunluk.Length > AzamiGunlukKarakter)
                gunluk = gunluk[^AzamiGunlukKarakter..];

            logger.LogWarning(
                "[İSTEMCİ ÇÖKME] sürüm={Surum} kullanıcı={Kullanici} oturumKimligi={KullaniciId} makine={Makine} pid={Pid} oturumBaşlangıç={BaslangicUtc} os={Os}\n{GunlukKuyrugu}",
                body.Surum ?? "?", body.Kullanici ?? "-", ctx.GetAuthIdentity()?.KullaniciId,
                body.Makine ?? "-", body.Pid, body.BaslangicUtc ?? "-", body.IsletimSistemi ?? "-", gunluk);
            return Results.NoContent();
        });

        return app;
    }
}
