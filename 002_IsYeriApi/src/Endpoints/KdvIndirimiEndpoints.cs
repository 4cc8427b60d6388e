/*
 * Maps a preview GET and an apply POST under /belge/kdv-indirimi, and hides the whole group behind
 * a filter that answers 404 whenever AyarOkuma.UrunKurulumuMu is true. Both endpoints require the
 * sales:gelistirici scope. The preview only reads, passing seri and sira to the repository. Apply
 * also needs an authenticated identity, forwards the user id and a user name to the repository,
 * and logs each issued voucher at warning level. KdvIndirimiException maps to its own status code
 * and YetkiYokException maps to 403; any other exception is logged and returned as 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Belge;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>Alış faturasına bakıp KDV indirimi dekontunu kesen uç noktalar.</summary>
public static class KdvIndirimiEndpoints
{
    private const string Rol = "sales:gelistirici";

    public static IEndpointRouteBuilder MapKdvIndirimiEndpoints(this IEndpointRouteBuilder app)
    {
        // The filter runs before each handler in the group and so before its scope check. When the
        // configuration check is true, every caller gets 404 whatever scopes they hold.
        var g = app.MapGroup("/belge/kdv-indirimi")
            .AddEndpointFilter(async (ictx, next) =>
                AyarOkuma.UrunKurulumuMu(ictx.HttpContext.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>())
                    ? Results.NotFound() : await next(ictx));

        // Önizleme: salt okunur.
        g.MapGet("/onizleme", async (
            string seri, int sira, HttpContext ctx,
            IKdvIndirimiRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // When RequireScope produces a result, that result is returned as is and the
            // repository is never called.
            if (ctx.RequireScope(Rol) is { } yok) return yok;
            try
            {
                var onizleme = await repo.OnizleAsync(new KdvIndirimiIstek(seri, sira), ct);
                return Results.Json(onizleme);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "KDV indirimi önizlemesi alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Önizleme alınamadı.", ex, env), statusCode: 500);
            }
        });

        // Dekontu kesip sonucu döndürür.
        g.MapPost("/uygula", async (
            KdvIndirimiIstek istek, HttpContext ctx,
            IKdvIndirimiRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Rol) is { } yok) return yok;
            if (ctx.GetAuthIdentity() is not { } kimlik) return ApiResults.Unauthorized("Kimlik yok.");
            try
            {
                // The name sent to the repository is MikroKullaniciAdi when it is present,
                // otherwise KullaniciAdi; the warning log below always records KullaniciAdi.
                var sonuc = await repo.UygulaAsync(istek,
                    kimlik.KullaniciId, kimlik.MikroKullaniciAdi ?? kimlik.KullaniciAdi, ct);
                // Parasal — her uygulanan mahsup bir satır.
                logger.LogWarning(
                    "KDV indirimi dekontu kesildi — fatura {FSeri}/{FSira} (KDV {Kdv}) → {DSeri}-{DSira} {Tutar} TL, {Tarih:yyyy-MM-dd}, {Cari} / {Srmrk} — {Kullanici}",
                    sonuc.FaturaSeri, sonuc.FaturaSira, sonuc.FaturaKdv,
                    sonuc.DekontSeri, sonuc.DekontSira, sonuc.Tutar, sonuc.DekontTarihi, sonuc.CariKod, sonuc.SorumlulukMerkezi, kimlik.KullaniciAdi);
                return Results.Json(sonuc);
            }
            catch (KdvIndirimiException ex)
            {
                // The exception carries its own HTTP status in HttpKodu. Only its message is sent
                // back, and nothing is logged for it.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: ex.HttpKodu);
            }
            catch (YetkiYokException ex)
            {
                return ApiResults.Forbidden(ex.Message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "KDV indirimi dekontu kesilemedi — {Seri}/{Sira}", istek.Seri, istek.Sira);
                return Results.Json(ErrorResponse.From("KDV indirimi dekontu kesilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}
