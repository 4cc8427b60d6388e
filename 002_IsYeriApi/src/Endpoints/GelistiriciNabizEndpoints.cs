/*
 * Registers three developer routes under /gelistirici, and each one runs the "sales:gelistirici"
 * scope check before doing any work. The two GET routes first work out the active section set with
 * BolumleriCozAsync. That method reads the license options, may query LisansSaglayici, narrows the
 * installed modules and drops sections listed under "Nabiz:Gizle". The repository then receives
 * that set; the pulse route also attaches a crash summary from ApiCokmeDefteri. The DELETE route
 * removes one device token by id, and unexpected failures on any route are logged and returned as
 * 500 through ErrorResponse.From.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Infrastructure.Sistem;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Geliştirici araçları — Sistem Nabzı ve cihaz yönetimi.
/// </summary>
public static class GelistiriciNabizEndpoints
{
    public static IEndpointRouteBuilder MapGelistiriciNabizEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/gelistirici");

        // Sistem Nabzı. cihazlar verilmezse true kabul edilir; API çökme özeti
        // bu süreçten beri toplanan kayıtlardan eklenir.
        group.MapGet("/nabiz", async (bool? cihazlar, HttpContext ctx, IGelistiriciNabizRepository repo,
            ApiCokmeDefteri cokmeDefteri, IOptions<ModulOptions> moduller, IOptions<IadeFiyatlamaOptions> iadeFiyatlama,
            IConfiguration cfg, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // RequireScope yields a result only when the scope check fails, and that result is
            // returned unchanged, so nothing below runs for an unauthorised caller.
            if (ctx.RequireScope("sales:gelistirici") is { } ihlal) return ihlal;

            try
            {
                var bolumler = await BolumleriCozAsync(ctx, moduller.Value, iadeFiyatlama.Value, cfg, logger, ct);
                // A request without the cihazlar query value passes true here, so device data is
                // included by default.
                var res = await repo.NabziGetirAsync(cihazlar ?? true, bolumler, ct);
                // The crash summary covers the span from this process's start up to the current
                // UTC time.
                var api = cokmeDefteri.Ozet(DateTime.UtcNow, ApiCokmeDefteri.BuSurecinBaslangici);
                // The with expression builds a copy of the record, and any ApiCokme value from the
                // repository is replaced by the summary above.
                return Results.Json(res with { ApiCokme = api });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Sistem nabzı sorgulanamadı");
                return Results.Json(ErrorResponse.From("Sistem nabzı sorgulanamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<NabizDto>(200);

        // Cihaz grubu parametreli ayrı uç. Geçersiz grup her zaman 400; geçerli
        // grup olup da o an aktif olmayan bölüm için boş Kullanicilar döner
        // (bekleme hâli, hata değil).
        group.MapGet("/nabiz/cihazlar", async ([FromQuery(Name = "grup")] string cihazGrubu, HttpContext ctx, IGelistiriciNabizRepository repo,
            IOptions<ModulOptions> moduller, IOptions<IadeFiyatlamaOptions> iadeFiyatlama,
            IConfiguration cfg, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope("sales:gelistirici") is { } ihlal) return ihlal;

            // Validation sits outside the try block, so a group name that Coz does not recognise
            // always gets 400 and never reaches the 500 path.
            string? grup = NabizCihazGrubu.Coz(cihazGrubu);
            if (grup is null)
            {
                return Results.BadRequest(ErrorResponse.Of(
                    "Geçersiz cihaz grubu. 'personel' veya 'musteri' olmalı."));
            }

            try
            {
                var bolumler = await BolumleriCozAsync(ctx, moduller.Value, iadeFiyatlama.Value, cfg, logger, ct);
                // A recognised group whose section is not active returns 200 with an empty user
                // list, and the repository is not queried at all.
                if (!bolumler.CihazGrubuVar(grup))
                    return Results.Json(new NabizCihazGrubuDto(grup, Array.Empty<NabizKullaniciCihazlariDto>()));
                var kullanicilar = await repo.CihazlariGetirAsync(grup, ct);
                return Results.Json(new NabizCihazGrubuDto(grup, kullanicilar));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Nabız cihaz grubu sorgulanamadı — grup: {Grup}", grup);
                return Results.Json(ErrorResponse.From("Cihazlar sorgulanamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<NabizCihazGrubuDto>(200);

        // The int route constraint stops non-numeric ids from matching this route, so they never
        // reach the handler.
        group.MapDelete("/device-tokens/{id:int}", async (int id, HttpContext ctx, IDeviceTokenRepository repo,
            ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope("sales:gelistirici") is { } ihlal) return ihlal;

            try
            {
                var silindi = await repo.DeleteByIdAsync(id, ct);
                // A false result from DeleteByIdAsync means no row matched, and the caller gets
                // 404 with a notFound flag set.
                return silindi ? Results.NoContent() : Results.NotFound(new { notFound = true, error = "Kayıt bulunamadı." });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Device token silinemedi — id: {Id}", id);
                return Results.Json(ErrorResponse.From("Device token silinemedi.", ex, env), statusCode: 500);
            }
        });

        // Returning the builder lets the caller chain further mappings.
        return app;
    }

    // Nabız bölümleri: kurulumda açık modüller, lisans uygulanıyorsa lisans
    // sunucusunun modül listesiyle daraltılır; "Nabiz:Gizle" ile bölümler gizlenebilir.
    static async Task<NabizBolumKumesi> BolumleriCozAsync(
        HttpContext ctx, ModulOptions moduller, IadeFiyatlamaOptions iadeFiyatlama, IConfiguration cfg,
        ILogger logger, CancellationToken ct)
    {
        // CurrentValue is read on every call, so license option changes take effect without a
        // restart.
        var lisans = ctx.RequestServices.GetRequiredService<IOptionsMonitor<LisansOptions>>().CurrentValue;
        // Null here means no license narrowing, and only the installation's own modules apply.
        IReadOnlyList<string>? lisansModulleri = null;
        if (lisans.YapilandirilmisMi())
        {
            try
            {
                var sunucu = await ctx.RequestServices.GetRequiredService<LisansSaglayici>().DurumAsync(ct);
                // Modules are taken from the server only when Etkin accepts both flags; otherwise
                // the list stays null.
                if (LisansUygulama.Etkin(lisans.Uygula, sunucu.SunucuUygula))
                    lisansModulleri = sunucu.Moduller;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation propagate to the caller. Any other failure falls
                // back to the installation modules instead of failing the request.
                logger.LogWarning(ex,
                    "Nabız bölümleri — lisans modül listesi okunamadı, yalnız kurulum tabanı kullanıldı");
            }
        }

        var acikModuller = FirmaKimligi.AcikModuller(moduller, lisansModulleri);
        // When the "Nabiz:Gizle" section is absent, Get returns null, so no sections are hidden.
        return NabizBolumleri.Coz(acikModuller, iadeFiyatlama,
            cfg.GetSection("Nabiz:Gizle").Get<string[]>());
    }

}
