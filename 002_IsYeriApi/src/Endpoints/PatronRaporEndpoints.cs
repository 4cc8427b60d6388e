/*
 * Maps GET report routes under /patron that forward query and route values to IPatronRaporService.
 * Every handler has the same shape: framework-injected HttpContext, logger and host environment, a
 * per-route failure message, and a token-taking lambda passed to `PatronEndpoints.Calistir`.
 * Nullable booleans are turned into false and nullable strings pass through unchanged. The one
 * required value is the anahtar route segment of the bank-movements route.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Endpoints;

public static class PatronRaporEndpoints
{
    /// <summary>
    /// Sent to Calistir only by the banka-hareketleri route; the other routes in this file call
    /// Calistir without it.
    /// </summary>
    private const string PanelYok = "Bu kurulumda böyle bir panel tanımlı değil.";

    public static IEndpointRouteBuilder MapPatronRaporEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes here share the /patron prefix directly, unlike the /patron/grafik group in
        // PatronGrafikEndpoints.
        var g = app.MapGroup("/patron");

        // anahtar comes from the path and is non-nullable, so a request without that segment does
        // not match this route. A missing banka query value is replaced by an empty string, while
        // firma and the dates stay null. For example, /patron/hesap/X/banka-hareketleri calls
        // BankaHareketleriAsync("X", null, "", null, null, ct).
        g.MapGet("/hesap/{anahtar}/banka-hareketleri", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string anahtar, string? firma, string? banka, string? baslangic, string? bitis) =>
                PatronEndpoints.Calistir(ctx, l, e, "Banka hareketleri alınamadı.",
                    ct => s.BankaHareketleriAsync(anahtar, firma, banka ?? "", baslangic, bitis, ct), PanelYok))
            .Produces<PatronBankaHareketleriDto>(200);

        g.MapGet("/kredi-sozlesmeleri/aylik", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? ay, string? merkez, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Kredi taksit dökümü alınamadı.",
                    ct => s.KrediAyiAsync(firma, ay, merkez, yenile ?? false, ct)))
            .Produces<PatronKrediAyiDto>(200);

        // Three independent flags are each defaulted to false, so ?gecikmis=true alone reaches the
        // service as (gecikmis: true, yenile: false, merkezDetay: false).
        g.MapGet("/cari-matris", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? grup, string? merkez, bool? gecikmis, bool? yenile, bool? merkezDetay) =>
                PatronEndpoints.Calistir(ctx, l, e, "Cari matrisi alınamadı.",
                    ct => s.CariMatrisAsync(firma, grup, merkez, gecikmis ?? false, yenile ?? false, merkezDetay ?? false, ct)))
            .Produces<PatronCariMatrisDto>(200);

        // Takes anahtar as an optional query value here, not a path segment, so it may reach the
        // service as null.
        g.MapGet("/cari-matris/merkezler", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? anahtar, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Cari merkez dökümü alınamadı.",
                    ct => s.CariMerkezDokumuAsync(firma, anahtar, yenile ?? false, ct)))
            .Produces<PatronCariMerkezDokumuDto>(200);

        // Has no yenile or boolean flags; kirilim, kod, grup and yon are all forwarded as raw
        // strings for the service to interpret.
        g.MapGet("/stok/hareketler", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, string? kirilim, string? kod, string? grup, string? yon) =>
                PatronEndpoints.Calistir(ctx, l, e, "Stok hareketleri alınamadı.",
                    ct => s.StokHareketleriAsync(firma, baslangic, bitis, kirilim, kod, grup, yon, ct)))
            .Produces<PatronStokHareketleriDto>(200);

        g.MapGet("/insaat", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, bool? tumu, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "İnşaat raporu alınamadı.",
                    ct => s.InsaatAsync(firma, baslangic, bitis, tumu ?? false, yenile ?? false, ct)))
            .Produces<PatronInsaatDto>(200);

        g.MapGet("/insaat/kirilim", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, bool? tumu, string? olcut, string? merkez, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "İnşaat dökümü alınamadı.",
                    ct => s.InsaatKirilimiAsync(firma, baslangic, bitis, tumu ?? false, olcut, merkez, yenile ?? false, ct)))
            .Produces<PatronInsaatKirilimiDto>(200);

        // Extends the /insaat/kirilim parameters with kod; tumu and yenile default to false as in
        // the other insaat routes.
        g.MapGet("/insaat/hareketler", (HttpContext ctx, IPatronRaporService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, bool? tumu, string? olcut, string? merkez, string? kod, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "İnşaat hareketleri alınamadı.",
                    ct => s.InsaatHareketleriAsync(firma, baslangic, bitis, tumu ?? false, olcut, merkez, kod, yenile ?? false, ct)))
            .Produces<PatronInsaatHareketleriDto>(200);

        // Returns the caller's builder so registration calls can be chained.
        return app;
    }
}
