using System.Linq;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Security;

/// <summary>
/// Lisans MODÜL kapısı — endpoint'in ModulEtiketi metadata'sını okuyup lisansla karşılaştırır;
/// tüm etiketler için ORTAK karar (ModulKapisi). Lisansta olmayan modülde 404 döner.
///
/// KAPALI MİMARİ: 404 gövdesi BOŞ tutar — keşif yüzeyi sıfır kalsın; sebep loga HTTP bağlamıyla düşer.
/// </summary>
public static class LisansModulGateMiddleware
{
    /// <summary>
    /// Bilinmeyen lisans modül adı uyarısı aynı liste için BİR KEZ atılır:
    /// uyarı, liste metni değişince yeniden basılır.
    /// </summary>
    private static string? _sonUyarilanListe;

    /// <summary>
    /// Runs per request; the options are re-read through IOptionsMonitor each time, so licence
    /// setting changes apply without a restart.
    /// </summary>
    public static IApplicationBuilder UseLisansModulGate(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            var opts = context.RequestServices.GetRequiredService<IOptionsMonitor<LisansOptions>>().CurrentValue;
            var endpoint = context.GetEndpoint();
            // Requests with no matched endpoint or no ModulEtiketi metadata get an empty list and
            // pass straight through below.
            var etiketler = endpoint?.Metadata.GetOrderedMetadata<ModulEtiketi>() ?? [];
            // Önce yapılandırma ve etiket kontrolü (ucuz), SONRA lisans sağlayıcı: etiketsiz
            // uçlar ve yapılandırılmamış örnek lisans sağlayıcıya hiç gitmez.
            if (!opts.YapilandirilmisMi() || etiketler.Count == 0)
            {
                await next();
                return;
            }
            var saglayici = context.RequestServices.GetRequiredService<LisansSaglayici>();
            var lisans = await saglayici.DurumAsync(context.RequestAborted);
            var uygula = LisansUygulama.Etkin(opts.Uygula, lisans.SunucuUygula);
            // One shared decision over all tags: the request is blocked as soon as any single
            // tag's module is closed, and the first closed one is reported.
            var ilkKapanan = ModulKapisi.IlkKapanan(
                opts.YapilandirilmisMi(), uygula, lisans.Moduller, etiketler.Select(e => e.Ad));
            if (ilkKapanan == null)
            {
                await next();
                return;
            }
            var log = context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("IsYeriApi.Security.LisansModulGate");
            // The unknown-name warning is only reached on a blocked request, so typos in a licence
            // that blocks nothing stay silent.
            BilinmeyenleriUyar(lisans.Moduller, log);
            log.LogInformation("404 LisansModul — {Modul} lisansta yok | {Metot} {Yol}",
                ilkKapanan, context.Request.Method, context.Request.Path.Value ?? "(yol yok)");
            // The status is set and the body is never written, so the 404 goes out empty and next
            // is never called.
            context.Response.StatusCode = 404;
        });

    /// <summary>
    /// ModulOptions'ın BİLİNEN bool özellikleri dışındaki her lisans adı, liste değiştikçe
    /// bir kez uyarılır (yazım hatası olabilir).
    /// </summary>
    private static void BilinmeyenleriUyar(IReadOnlyList<string> lisansModulleri, ILogger log)
    {
        // The joined list acts as the signature; the same names in a different order count as a
        // new list and warn again.
        var imza = string.Join(",", lisansModulleri);
        // The static field is shared by every request with no lock, so two threads may both warn
        // for the same new list.
        if (imza == _sonUyarilanListe) return;
        _sonUyarilanListe = imza;

        // Only bool properties of ModulOptions count as known module names, compared
        // case-insensitively.
        var bilinen = typeof(ModulOptions).GetProperties()
            .Where(pr => pr.PropertyType == typeof(bool))
            .Select(pr => pr.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var taninmayan = lisansModulleri.Where(m => !bilinen.Contains(m)).ToArray();
        if (taninmayan.Length > 0)
            log.LogWarning(
                "Lisans modül listesinde TANINMAYAN ad(lar): {Adlar} — yok sayıldı. Panelde yazım hatası olabilir; geçerli adlar: {Gecerli}",
                string.Join(", ", taninmayan), string.Join(", ", bilinen.Order()));
    }
}
