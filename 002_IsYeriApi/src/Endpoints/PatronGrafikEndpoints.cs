/*
 * Exposes read-only GET routes under /patron/grafik that turn query-string values into calls on
 * IPatronGrafikService. Each handler gets the service, a logger, the host environment and the
 * HttpContext from the framework, then hands `PatronEndpoints.Calistir` a route-specific error
 * message and a lambda that takes a cancellation token. Optional boolean flags are collapsed to
 * false before they reach the service. Nullable strings are passed on unchanged, so the service
 * decides what a missing firma, date or filter means.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Endpoints;

public static class PatronGrafikEndpoints
{
    /// <summary>
    /// Passed as an extra trailing argument to Calistir only by the kasa-hareketleri route in this
    /// file; every other route here omits it. It is the same text as the constant of the same name
    /// in PatronRaporEndpoints.
    /// </summary>
    private const string PanelYok = "Bu kurulumda böyle bir panel tanımlı değil.";

    public static IEndpointRouteBuilder MapPatronGrafikEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this group, so "/cek" is served at /patron/grafik/cek.
        var g = app.MapGroup("/patron/grafik");

        // `yenile ?? false` means an absent or empty yenile query value reaches the service as
        // false, so /patron/grafik/kasa-banka calls KasaBankaAsync(null, false, ct) and
        // ?yenile=true calls KasaBankaAsync(null, true, ct).
        g.MapGet("/kasa-banka", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Kasa-banka grafikleri alınamadı.",
                    ct => s.KasaBankaAsync(firma, yenile ?? false, ct)))
            .Produces<PatronGrafikKasaBankaDto>(200);

        // Unlike the other routes in this group, this one takes no yenile flag and passes PanelYok
        // to Calistir. It declares the same 200 payload type, PatronBankaHareketleriDto, as the
        // banka-hareketleri route in PatronRaporEndpoints.
        g.MapGet("/kasa-hareketleri", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis) =>
                PatronEndpoints.Calistir(ctx, l, e, "Kasa hareketleri alınamadı.",
                    ct => s.KasaHareketleriAsync(firma, baslangic, bitis, ct), PanelYok))
            .Produces<PatronBankaHareketleriDto>(200);

        g.MapGet("/cek", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Çek grafikleri alınamadı.",
                    ct => s.CekAsync(firma, yenile ?? false, ct)))
            .Produces<PatronGrafikCekDto>(200);

        g.MapGet("/cari", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? tur, string? grup, string? baslangic, string? bitis, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Cari grafikleri alınamadı.",
                    ct => s.CariAsync(firma, tur, grup, baslangic, bitis, yenile ?? false, ct)))
            .Produces<PatronGrafikCariDto>(200);

        // Same filters as /cari plus an anahtar key; the key and all filters stay nullable and go
        // to the service as given.
        g.MapGet("/cari/hareketler", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? tur, string? grup, string? anahtar, string? baslangic, string? bitis, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Cari hareketleri alınamadı.",
                    ct => s.CariHareketleriAsync(firma, tur, grup, anahtar, baslangic, bitis, yenile ?? false, ct)))
            .Produces<PatronGrafikCariHareketleriDto>(200);

        // tumu and yenile are both defaulted to false, so a request such as
        // ?tumu=true&baslangic=2024-01 sends tumu=true and yenile=false.
        g.MapGet("/gider", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, bool? tumu, string? merkez, string? grup, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Gider grafikleri alınamadı.",
                    ct => s.GiderAsync(firma, baslangic, bitis, tumu ?? false, merkez, grup, yenile ?? false, ct)))
            .Produces<PatronGrafikGiderDto>(200);

        // Adds the sinif filter to the /gider parameter set; the argument order in the call must
        // match GiderKalemleriAsync's signature, since all the strings are positional.
        g.MapGet("/gider/kalemler", (HttpContext ctx, IPatronGrafikService s, ILogger<Program> l, IHostEnvironment e,
                string? firma, string? baslangic, string? bitis, bool? tumu, string? sinif, string? merkez, string? grup, bool? yenile) =>
                PatronEndpoints.Calistir(ctx, l, e, "Gider tablosu alınamadı.",
                    ct => s.GiderKalemleriAsync(firma, baslangic, bitis, tumu ?? false, sinif, merkez, grup, yenile ?? false, ct)))
            .Produces<PatronGrafikGiderKalemleriDto>(200);

        // Returns the original builder rather than the group, so calls can be chained at the
        // registration site.
        return app;
    }
}
