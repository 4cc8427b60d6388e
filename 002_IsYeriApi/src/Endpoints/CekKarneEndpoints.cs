/*
 * Serves the çek karnesi routes under /cek-senet/karneler, which list, add, mark a leaf and
 * delete, each behind the sales:yonetici scope. All routes except the listing also need an
 * authenticated identity. Input is checked by CekKarneKurallari before the ICekKarneRepository
 * writes. After a successful add or mark, the full list is rebuilt with KarneleriHesaplaAsync so
 * that the affected karne is returned in the same computed shape as the listing. Exceptions from
 * the handlers pass through HataYaniti, which chooses between 499, 503 and 500.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.CekSenet;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace IsYeriApi.Endpoints;




public static class CekKarneEndpoints
{
    private const string OturumGerekli     = "Bu işlem için kullanıcı oturumu gerekiyor.";
    private const string TabloYokMesaji    = "Çek karnesi tabloları henüz kurulmadı; bu işlem şu an yapılamıyor.";
    private const string KarneYok          = "Çek karnesi bulunamadı.";

    
    /// <summary>
    /// The key is public so that code outside this class can read the same setting; Aktif passes it
    /// to AyarOkuma.Bayrak with false as the product default and true as the other default.
    /// </summary>
    public const string AktifAnahtari = "CekKarne:Aktif";

    
    /// <summary>
    /// Off when the key is absent on a product installation; AyarOkuma.Bayrak decides the default.
    /// </summary>
    public static bool Aktif(IConfiguration yapilandirma)
        => AyarOkuma.Bayrak(yapilandirma, AktifAnahtari, urunVarsayilani: false, teknoVarsayilani: true);

    
    /// <summary>
    /// This array of scopes goes to RequireScope on every route here; it differs from the single
    /// sales:gelistirici scope used by the cari virman routes.
    /// </summary>
    private static readonly string[] Roller = ["sales:yonetici"];

    public static IEndpointRouteBuilder MapCekKarneEndpoints(this IEndpointRouteBuilder app)
    {
        
        // Listing needs only the scope and no identity. Bugun carries the current date from
        // TrZaman next to the computed list, and RequestAborted is the cancellation token, so a
        // dropped client ends in 499.
        app.MapGet("/cek-senet/karneler",
                async (HttpContext httpContext, ICekKarneRepository repo,
                    ILogger<Program> logger, IHostEnvironment env) =>
                {
                    var scope = httpContext.RequireScope(Roller);
                    if (scope is not null) return scope;

                    try
                    {
                        var karneler = await KarneleriHesaplaAsync(repo, httpContext.RequestAborted);
                        return Results.Json(new CekKarneListesiDto { Bugun = BugunMetni(), Karneler = karneler });
                    }
                    catch (Exception ex)
                    {
                        return HataYaniti(ex, httpContext, logger, env, "Çek karneleri alınamadı.");
                    }
                })
            .Produces<CekKarneListesiDto>()
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        
        app.MapPost("/cek-senet/karneler",
                async (CekKarneEkleIstekDto istek, HttpContext httpContext, ICekKarneRepository repo,
                    ILogger<Program> logger, IHostEnvironment env) =>
                {
                    var scope = httpContext.RequireScope(Roller);
                    if (scope is not null) return scope;

                    var kimlik = httpContext.GetAuthIdentity();
                    if (kimlik is null)
                        return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: StatusCodes.Status401Unauthorized);

                    // EkleDogrula returns either a write model or an error text. A null model
                    // means the text is set, which is why hata is used with the null-forgiving
                    // operator.
                    var (yazim, hata) = CekKarneKurallari.EkleDogrula(istek);
                    if (yazim is null)
                        return Results.BadRequest(ErrorResponse.Of(hata!));

                    var ct = httpContext.RequestAborted;
                    try
                    {
                        // A non-null Cakisan means the repository reported a conflicting karne:
                        // the handler answers 409 with a message built from it, and it neither
                        // logs nor rebuilds the list.
                        var sonuc = await repo.KarneEkleAsync(yazim, Kullanici(kimlik), ct);
                        if (sonuc.Cakisan is { } cakisan)
                            return Results.Conflict(ErrorResponse.Of(CekKarneKurallari.CakismaMesaji(cakisan)));

                        logger.LogInformation("Çek karnesi eklendi: {Id} {Firma} {Banka} {IlkNo}+{Adet} (kullanıcı {Kullanici}).",
                            sonuc.Id, yazim.Firma, yazim.Banka, yazim.IlkNo, yazim.Adet, kimlik.KullaniciId);

                        // The whole list is recomputed just to pick out the new karne by Id, so
                        // the 201 body has the same computed fields as the listing. If that Id is
                        // absent from the result, the caller gets 404 after the write.
                        var karneler = await KarneleriHesaplaAsync(repo, ct);
                        var eklenen = karneler.FirstOrDefault(k => k.Id == sonuc.Id);

                        return eklenen is null
                            ? Results.NotFound(ErrorResponse.Of(KarneYok))
                            : Results.Json(eklenen, statusCode: StatusCodes.Status201Created);
                    }
                    catch (Exception ex)
                    {
                        return HataYaniti(ex, httpContext, logger, env, "Çek karnesi eklenemedi.");
                    }
                })
            .Produces<CekKarneDto>(StatusCodes.Status201Created)
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status409Conflict)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        
        app.MapPut("/cek-senet/karneler/{id:int}/yaprak/{sira:int}",
                async (int id, int sira, CekKarneYaprakIsaretiIstekDto istek, HttpContext httpContext,
                    ICekKarneRepository repo, ILogger<Program> logger, IHostEnvironment env) =>
                {
                    var scope = httpContext.RequireScope(Roller);
                    if (scope is not null) return scope;

                    var kimlik = httpContext.GetAuthIdentity();
                    if (kimlik is null)
                        return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: StatusCodes.Status401Unauthorized);

                    var ct = httpContext.RequestAborted;
                    try
                    {
                        // Every karne and mark is loaded first only to find this karne's Adet,
                        // which IsaretiDogrula needs to check sira together with the request.
                        var veri = await repo.VeriGetirAsync(ct);
                        var karne = veri.Karneler.FirstOrDefault(k => k.Id == id);
                        if (karne is null)
                            return Results.NotFound(ErrorResponse.Of(KarneYok));

                        var (isaret, hata) = CekKarneKurallari.IsaretiDogrula(istek, sira, karne.Adet);
                        if (isaret is null)
                            return Results.BadRequest(ErrorResponse.Of(hata!));

                        // A false return from the write is treated exactly like an unknown id and
                        // produces the same 404.
                        var bulundu = await repo.YaprakIsaretiYazAsync(id, sira, isaret.Durum, isaret.Not,
                            Kullanici(kimlik), ct);
                        if (!bulundu)
                            return Results.NotFound(ErrorResponse.Of(KarneYok));

                        // Durum is null both when the mark is removed and when only the note
                        // changes, so the log shows (silindi) when Silinecek is set and (yalnız
                        // not) otherwise.
                        logger.LogInformation("Çek karnesi yaprak işareti: karne {Id} sıra {Sira} durum {Durum} (kullanıcı {Kullanici}).",
                            id, sira, isaret.Durum ?? (isaret.Silinecek ? "(silindi)" : "(yalnız not)"), kimlik.KullaniciId);

                        var karneler = await KarneleriHesaplaAsync(repo, ct);
                        var guncellenen = karneler.FirstOrDefault(k => k.Id == id);

                        return guncellenen is null
                            ? Results.NotFound(ErrorResponse.Of(KarneYok))
                            : Results.Json(guncellenen);
                    }
                    catch (Exception ex)
                    {
                        return HataYaniti(ex, httpContext, logger, env, "Yaprak işareti kaydedilemedi.");
                    }
                })
            .Produces<CekKarneDto>()
            .Produces<ErrorResponse>(StatusCodes.Status400BadRequest)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        
        // Delete requires an identity but uses it only in the log line; KarneSilAsync receives
        // just the id. Success returns 204 with no body.
        app.MapDelete("/cek-senet/karneler/{id:int}",
                async (int id, HttpContext httpContext, ICekKarneRepository repo,
                    ILogger<Program> logger, IHostEnvironment env) =>
                {
                    var scope = httpContext.RequireScope(Roller);
                    if (scope is not null) return scope;

                    var kimlik = httpContext.GetAuthIdentity();
                    if (kimlik is null)
                        return Results.Json(ErrorResponse.Of(OturumGerekli), statusCode: StatusCodes.Status401Unauthorized);

                    try
                    {
                        var silindi = await repo.KarneSilAsync(id, httpContext.RequestAborted);
                        if (!silindi)
                            return Results.NotFound(ErrorResponse.Of(KarneYok));

                        logger.LogInformation("Çek karnesi silindi: {Id} (kullanıcı {Kullanici}).", id, kimlik.KullaniciId);
                        return Results.NoContent();
                    }
                    catch (Exception ex)
                    {
                        return HataYaniti(ex, httpContext, logger, env, "Çek karnesi silinemedi.");
                    }
                })
            .Produces(StatusCodes.Status204NoContent)
            .Produces<ErrorResponse>(StatusCodes.Status404NotFound)
            .Produces<ErrorResponse>(StatusCodes.Status503ServiceUnavailable);

        return app;
    }

    
    /// <summary>
    /// The listing, the add route and the mark route share this helper. Each call reads every
    /// stored karne and mark, then lets CekKarneHesabi.Hesapla combine them with the candidate
    /// cheques. The helper is internal, so other code in the same assembly can call it.
    /// </summary>
    internal static async Task<IReadOnlyList<CekKarneDto>> KarneleriHesaplaAsync(
        ICekKarneRepository repo, CancellationToken ct)
    {
        var veri = await repo.VeriGetirAsync(ct);

        // Karnelerden hiçbiri Mikro'ya bağlı değilse Mikro okuması yapılmaz.
        IReadOnlyList<CekKarneAdayCek> adaylar = [];
        if (veri.Karneler.Any(k => k.MikroIzle))
        {
            // Candidate cheques are fetched using the prefixes that CekKarneHesabi.BorcluOnekleri
            // derives from all the karneler. When the fetch is skipped, Hesapla still runs with an
            // empty candidate list.
            adaylar = await repo.AdayCekleriGetirAsync(CekKarneHesabi.BorcluOnekleri(veri.Karneler), ct);
        }

        return CekKarneHesabi.Hesapla(veri.Karneler, veri.Isaretler, adaylar);
    }

    
    /// <summary>
    /// The invariant culture keeps the text in the yyyy-MM-dd form regardless of the server's
    /// culture settings.
    /// </summary>
    internal static string BugunMetni()
        => TrZaman.Simdi().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The cancellation test comes before logging, so a client that closed the connection produces
    /// no error log. An OperationCanceledException that was not caused by RequestAborted falls
    /// through and is logged and returned as 500. CekKarneTablosuYokException is logged too, but it
    /// returns the fixed table message with 503 instead of the exception-based body.
    /// </summary>
    private static IResult HataYaniti(
        Exception ex, HttpContext httpContext, ILogger logger, IHostEnvironment env, string mesaj)
    {
        // İstemci bağlantıyı sonlandırdıysa iptal 499 ile sonlandırılır.
        if (ex is OperationCanceledException && httpContext.RequestAborted.IsCancellationRequested)
            return Results.StatusCode(StatusCodes.Status499ClientClosedRequest);

        logger.LogError(ex, "{Mesaj}", mesaj);

        // Tablo yok: bağlantı hatası değil, 503.
        if (ex is CekKarneTablosuYokException)
            return Results.Json(ErrorResponse.Of(TabloYokMesaji),
                statusCode: StatusCodes.Status503ServiceUnavailable);

        return Results.Json(ErrorResponse.From(mesaj, ex, env), statusCode: StatusCodes.Status500InternalServerError);
    }

    
    /// <summary>
    /// Reduces the token identity to its id and user name for the repository writes. KarneEkleAsync
    /// and YaprakIsaretiYazAsync receive this value, while KarneSilAsync does not.
    /// </summary>
    private static CekKarneKullanici Kullanici(Application.Interfaces.TokenValidationResult kimlik)
        => new(kimlik.KullaniciId, kimlik.KullaniciAdi);
}
