/*
 * Exposes GET /firma, which builds the identity response from configuration, bound options, the
 * license provider, the logo folder and the working-firm list, then registers the logo and stamp
 * routes on the same builder. The license lookup is the only awaited step. If it fails, the
 * response only leaves out the license lists and the request still succeeds; cancellation,
 * however, propagates.
 */
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Firma;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Firma kimliği — istemciler marka, satıcı, modül, ekran ve logo bilgisini bu uçtan okur, kendi sabitlerini yazmaz.
/// Lisans yapılandırılmışsa modül/ekran listesi lisans sağlayıcıdan alınır; okunamazsa yalnız kurulum tabanı bildirilir.
/// Firma logo ve kaşe uçları da buradan eşlenir.
/// </summary>
public static class FirmaKimligiEndpoints
{
    public static IEndpointRouteBuilder MapFirmaKimligiEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/firma", async (HttpContext httpContext, IConfiguration cfg, IWebHostEnvironment env,
            IOptions<SaticiOptions> satici, IOptions<ModulOptions> moduller, IOptionsMonitor<LisansOptions> lisans,
            LisansSaglayici lisansSaglayici, ILogger<Program> logger) =>
        {
            var marka = cfg.GetSection("Marka").Get<MarkaOptions>();
            var lisansOpts = lisans.CurrentValue;
            IReadOnlyList<string>? lisansModulleri = null, lisansEkranlari = null;
            // The provider is called only when license options are configured; otherwise both
            // license lists stay null.
            if (lisansOpts.YapilandirilmisMi())
                try
                {
                    var durum = await lisansSaglayici.DurumAsync(httpContext.RequestAborted);
                    // Lisans modülleri yalnız lisans uygulaması etkinse bildirilir; ekranlar her durumda.
                    if (LisansUygulama.Etkin(lisansOpts.Uygula, durum.SunucuUygula))
                        lisansModulleri = durum.Moduller;
                    lisansEkranlari = durum.Ekranlar;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                { logger.LogWarning(ex, "/firma — lisans modül/ekran listesi okunamadı, yalnız kurulum tabanı bildirildi"); }

            var logoKlasor = FirmaLogoEndpoints.KlasorYolu(env);
            var tamKod = FirmaLogosu.Coz(logoKlasor);
            // Each logo address is built only when a file resolves, and it carries that file's
            // version. The second lookup reads the variant folder from VaryantKlasoru.
            string? logoYolu = tamKod is null ? null : FirmaLogosu.Adres(tamKod.Surum, false);
            var acikZemin = FirmaLogosu.Coz(FirmaLogosu.VaryantKlasoru(logoKlasor, true));
            string? acikZeminYolu = acikZemin is null ? null : FirmaLogosu.Adres(acikZemin.Surum, true);

            var firmalar = IsYeriApi.Common.CalismaFirmalari.Coz(cfg);
            // Zero or one configured firm yields null, the same threshold
            // FirmaKaseEndpoints.FirmaCoz uses for its single-firm rule.
            IReadOnlyList<CalismaFirmasiDto>? calismaFirmalari = firmalar is null || firmalar.Count <= 1
                ? null
                : [.. firmalar.Select(f => new CalismaFirmasiDto(f.Kod, f.Ad))];

            return Results.Json(FirmaKimligi.Olustur(marka, satici.Value, lisansOpts.Kod, cfg["Kurulum:AlanAdi"],
                moduller.Value, lisansModulleri, cfg.GetSection("Ekranlar").Get<string[]>(), lisansEkranlari, logoYolu,
                calismaFirmalari,
                acikZeminYolu,
                // Açılış kapsamı — yapılandırma okuması ucuz, istek-anlık çözme.
                IsYeriApi.Application.Options.PatronAcilisKapsami.Coz(
                    cfg["Patron:AcilisKapsami"], IsYeriApi.Common.CalismaFirmalari.Coz(cfg).Count)));
        }).Produces<FirmaKimligiDto>();

        // Calling this method also maps the logo and stamp routes, so the whole firm surface is
        // registered in one call.
        FirmaLogoEndpoints.MapFirmaLogoEndpoints(app);
        FirmaKaseEndpoints.MapFirmaKaseEndpoints(app);
        return app;
    }
}
