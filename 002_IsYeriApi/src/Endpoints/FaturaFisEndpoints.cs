/*
 * Registers four JSON endpoints under /faturalar/fis that read the invoice slip settings, preview
 * a recalculated slip, write a recalculated slip, and preview or write slips in bulk over a date
 * range. Every handler first checks the Rol scope and returns the denial unchanged when one is
 * produced. The preview, single and bulk paths all go through repository YenileAsync, with a write
 * flag that is false for previews. Writing requires onay=YENILE and a Mikro user number resolved
 * through the MikroDamgaKurali options. Exceptions are logged and returned as a 500 built by
 * ErrorResponse.From.
 */
using System.Collections.Generic;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Fatura fişi uç noktaları: <c>/faturalar/fis</c>.</summary>
public static class FaturaFisEndpoints
{
    /// <summary>
    /// Scope that every handler in this group passes to RequireScope.
    /// </summary>
    private const string Rol = "sales:gelistirici";

    public static IEndpointRouteBuilder MapFaturaFisEndpoints(this IEndpointRouteBuilder app)
    {
        // Group prefix, so "/ayar" is served as /faturalar/fis/ayar.
        var fis = app.MapGroup("/faturalar/fis");

        fis.MapGet("/ayar", async (HttpContext ctx, IFaturaFisRepository repo,
                ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // RequireScope yields a result only when access is refused; the `is { } deny` pattern
            // matches non-null, so null lets the handler continue.
            if (ctx.RequireScope(Rol) is { } deny) return deny;
            try { return Results.Json(await repo.AyarGetirAsync(ct)); }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Fatura fişi ayarı okunamadı");
                return Results.Json(ErrorResponse.From("Ayar okunamadı.", ex, env), statusCode: 500);
            }
        });

        // Önizleme: mali kayda yazmadan fişi yeniden hesaplar.
        fis.MapGet("/onizle", async (string seri, int sira, bool? hesapFarki, HttpContext ctx, IFaturaFisRepository repo,
                ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Rol) is { } deny) return deny;
            try
            {
                // Preview request: user number 0, source "onizleme", write false, no customer code
                // or date, gonderilmisIzni false. A missing hesapFarki counts as false.
                var g = await repo.YenileAsync(new FisYenilemeIstegi(seri, sira, 0, "onizleme", false,
                    null, null, false, hesapFarki == true), ct);
                return Results.Json(g);
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Fatura fişi önizlenemedi — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fiş önizlenemedi.", ex, env), statusCode: 500);
            }
        });

        // Uygula: fişi yeniden hesaplayıp yazar (?onay=YENILE gerekir); fiş güncel değilse 409 döner.
        fis.MapPost("/yenile", async (string seri, int sira, string onay, bool? gonderilmisIzni, bool? hesapFarki, HttpContext ctx, IFaturaFisRepository repo,
                IOptionsMonitor<MikroDamgaKurali> damga,
                ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Rol) is { } deny) return deny;
            // The comparison is ordinal, so "yenile" is rejected with 400 before any identity
            // lookup or repository call.
            if (!string.Equals(onay, "YENILE", StringComparison.Ordinal))
                return Results.Json(ErrorResponse.Of("Mali kayıt yazar. Onaylamak için ?onay=YENILE ekleyin."), statusCode: 400);

            // KİMLİK DAMGALI: yazılan kayıt, yazan kişinin Mikro kullanıcı numarasıyla damgalanır.
            short? kullaniciNo = damga.CurrentValue.KisiYoksaTeknoOtomasyonu(ctx.GetAuthIdentity()?.MikroKullaniciNo);
            // A null from KisiYoksaTeknoOtomasyonu for the caller's MikroKullaniciNo stops the
            // request with 403 before anything is written.
            if (kullaniciNo is null)
                return Results.Json(ErrorResponse.Of(
                    "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin "
                    + "Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro "
                    + "numaranızı girmeli."), statusCode: 403);

            try
            {
                var g = await repo.YenileAsync(new FisYenilemeIstegi(seri, sira,
                    kullaniciNo.Value,
                    "manuel", true,
                    null, null,
                    gonderilmisIzni == true,
                    hesapFarki == true), ct);
                // When Guncel is false the same result body is returned with 409 instead of 200.
                return Results.Json(g, statusCode: g.Guncel ? 200 : 409);
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Fatura fişi yenilenemedi — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fiş yenilenemedi.", ex, env), statusCode: 500);
            }
        });

        // Toplu yenileme: tarih aralığındaki aday fişleri önizler ya da (yaz=true) yazar;
        // durumlara göre özet ve dikkat gerektiren fişlerin ayrıntısını döner.
        fis.MapPost("/toplu", async (System.DateTime baslangic, System.DateTime bitis, bool? yaz, string onay, int? limit, bool? hesapFarki, HttpContext ctx, IFaturaFisRepository repo,
                IOptionsMonitor<MikroDamgaKurali> damga,
                ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(Rol) is { } deny) return deny;
            // A missing yaz means preview, so no onay or user number is demanded.
            bool yazilsin = yaz == true;
            if (yazilsin && !string.Equals(onay, "YENILE", StringComparison.Ordinal))
                return Results.Json(ErrorResponse.Of("Mali kayıt yazar. Onaylamak için ?onay=YENILE ekleyin."), statusCode: 400);

            // KİMLİK DAMGALI (bkz. /yenile gerekçesi).
            short? kullanici = damga.CurrentValue.KisiYoksaTeknoOtomasyonu(ctx.GetAuthIdentity()?.MikroKullaniciNo);
            // In preview mode a missing user number is allowed, and 0 is passed to each request
            // below.
            if (yazilsin && kullanici is null)
                return Results.Json(ErrorResponse.Of(
                    "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin "
                    + "Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro "
                    + "numaranızı girmeli."), statusCode: 403);

            try
            {
                // Limit defaults to 500 and is clamped to 1..2000, so limit=5000 becomes 2000 and
                // limit=0 becomes 1.
                var adaylar = await repo.AdaylariGetirAsync(baslangic, bitis, System.Math.Clamp(limit ?? 500, 1, 2000), ct);
                var ozet = new Dictionary<string, int>();
                var ayrinti = new List<object>();
                foreach (var a in adaylar)
                {
                    // Cancellation is checked between slips. The thrown OperationCanceledException
                    // is caught below and reported as a 500.
                    ct.ThrowIfCancellationRequested();
                    // Bulk requests carry the candidate's CariKod and Tarih, and gonderilmisIzni
                    // is always false here.
                    var g = await repo.YenileAsync(new FisYenilemeIstegi(a.Seri, a.Sira,
                        kullanici ?? 0, "toplu", yazilsin,
                        a.CariKod, a.Tarih, false,
                        hesapFarki == true), ct);
                    string durum = g.Durum.ToString();
                    // GetValueOrDefault gives 0 for a new status, so three ZatenGuncel results
                    // give {"ZatenGuncel": 3}.
                    ozet[durum] = ozet.GetValueOrDefault(durum) + 1;
                    // Yalnız dikkat gerektirenleri ayrıntıda tut (çok kayıtta cevap şişmesin).
                    if (g.Durum != FisYenilemeDurumu.ZatenGuncel && ayrinti.Count < 200)
                        ayrinti.Add(new { a.Seri, a.Sira, durum, g.Mesaj, fark = g.Fark });
                }
                // The ozet counts add up to aday, since one status is recorded per candidate.
                // ayrinti holds at most 200 entries that are not ZatenGuncel.
                return Results.Json(new { aday = adaylar.Count, yazildi = yazilsin, ozet, ayrinti });
            }
            catch (System.Exception ex)
            {
                // Dates are logged in yyyy-MM-dd form to identify the range that failed.
                logger.LogError(ex, "Fatura fişi toplu işlemi başarısız ({Bas:yyyy-MM-dd}..{Bit:yyyy-MM-dd})", baslangic, bitis);
                return Results.Json(ErrorResponse.From("Toplu fiş işlemi başarısız.", ex, env), statusCode: 500);
            }
        });

        // Returns the same builder so further mappings can be chained.
        return app;
    }
}
