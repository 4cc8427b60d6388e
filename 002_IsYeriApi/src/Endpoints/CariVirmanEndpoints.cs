/*
 * Exposes a preview route and an apply route under /belge/cari-virman. Both routes first pass a
 * group filter that checks the configuration, then the sales:gelistirici scope check, and then
 * forward the request body to ICariVirmanRepository. The preview needs only the scope. Apply also
 * needs an authenticated identity, whose ids go to UygulaAsync, and every applied transfer is
 * logged at warning level. Exceptions from the repository become JSON error responses with 403 or
 * 500, or with a status code that the exception itself carries.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Mvc;

namespace IsYeriApi.Endpoints;


public static class CariVirmanEndpoints
{
    /// <summary>
    /// Both routes pass this scope to RequireScope, and a non-null result from it is returned as
    /// the response before any repository work.
    /// </summary>
    private const string Rol = "sales:gelistirici";

    public static IEndpointRouteBuilder MapCariVirmanEndpoints(this IEndpointRouteBuilder app)
    {
        // The filter wraps every route in the group: when AyarOkuma.UrunKurulumuMu returns true
        // for the current configuration, the request gets a bare 404 and never reaches the scope
        // check or the handler.
        var grup = app.MapGroup("/belge/cari-virman")
            .AddEndpointFilter(async (ictx, next) =>
                AyarOkuma.UrunKurulumuMu(ictx.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>())
                    ? Microsoft.AspNetCore.Http.Results.NotFound() : await next(ictx));

        // Unlike /uygula, this route does no identity lookup, and every exception is logged with
        // both codes and returned as 500.
        grup.MapPost("/onizleme", async (CariVirmanIstek istek, HttpContext ctx, ICariVirmanRepository repo,
                ILogger<Program> logger, Microsoft.Extensions.Hosting.IHostEnvironment env, CancellationToken ct) =>
        {
            var scopeSonucu = ctx.RequireScope(Rol);
            if (scopeSonucu is not null) return scopeSonucu;

            try
            {
                var onizleme = await repo.OnizleAsync(istek, ct);
                return Results.Json(onizleme);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari virman önizlemesi alınamadı — {Musteri} / {Tedarikci}", istek.MusteriKod, istek.TedarikciKod);
                return Results.Json(ErrorResponse.From("Önizleme alınamadı.", ex, env), statusCode: 500);
            }
        });

        grup.MapPost("/uygula", async (CariVirmanIstek istek, HttpContext ctx, ICariVirmanRepository repo,
                ILogger<Program> logger, Microsoft.Extensions.Hosting.IHostEnvironment env, CancellationToken ct) =>
        {
            var scopeSonucu = ctx.RequireScope(Rol);
            if (scopeSonucu is not null) return scopeSonucu;

            var kimlik = ctx.GetAuthIdentity();
            if (kimlik is null) return ApiResults.Unauthorized("Kimlik yok.");

            try
            {
                // The user name passed on prefers MikroKullaniciAdi and falls back to KullaniciAdi
                // only when it is null, while the log line below always records KullaniciAdi.
                var sonuc = await repo.UygulaAsync(istek, kimlik.KullaniciId, kimlik.MikroKullaniciAdi ?? kimlik.KullaniciAdi, ct);
                // The two account arguments are swapped by MusteriAlacak: when it is true the
                // customer code is logged as Alacak and the supplier as Borç, otherwise the other
                // way round.
                logger.LogWarning("Cari virman kesildi — {Seri}-{Sira} {Tutar} TL, {Tarih:yyyy-MM-dd}, {Alacak} Alacak / {Borc} Borç, \"{Aciklama}\" — {Kullanici}",
                    sonuc.Seri, sonuc.Sira, sonuc.Tutar, sonuc.Tarih,
                    sonuc.MusteriAlacak ? sonuc.MusteriKod : sonuc.TedarikciKod,
                    sonuc.MusteriAlacak ? sonuc.TedarikciKod : sonuc.MusteriKod,
                    sonuc.Aciklama, kimlik.KullaniciAdi);
                return Results.Json(sonuc);
            }
            catch (CariVirmanException ex)
            {
                // The catch order matters: CariVirmanException supplies its own status in HttpKodu
                // and is not logged, YetkiYokException becomes 403, and only the remaining
                // exceptions are logged and turned into 500.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: ex.HttpKodu);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari virman kesilemedi — {Musteri} / {Tedarikci}", istek.MusteriKod, istek.TedarikciKod);
                return Results.Json(ErrorResponse.From("Cari virman kesilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
