/*
 * Registers the customer ("cari") HTTP routes as minimal API handlers, in two groups: read and
 * update routes for existing customers, and the routes that support opening a new customer. Every
 * handler first calls RequireScope with the roles it accepts and returns that denial unchanged.
 * Routes keyed by a customer code then decode it with RotaKodHelper.Coz, check access to that
 * customer through IAuthScopeService, and only then call the service. Service failures become JSON
 * error bodies built by ErrorResponse, usually with status 500. The trend route shares one static
 * cache across all requests. The two movement routes share MerkezCozVeyaRedAsync to settle which
 * center of a multi-center account is read.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Cari;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Cari (müşteri) uçları (Mikro SQL tabanlı).
///   GET /cariler                                  → cari listesi; sales:plasiyer / sales:mudur → temsilci kapsamı, sales:yonetici / sales:depocu → tümü
///   GET /cariler/ara                              → ad/kod ile arama (en az 2 karakter, ?limit 1–100)
///   GET /cariler/ozet-trend                       → özet trend; ?gun=30 (7–90), 5 dk önbellek
///   GET /cariler/{kod}/hareketler                 → cari hareketleri (kapsam dışı cari görünmez)
///   GET /cariler/{kod}/hareketler/{seri}/{sira}   → fatura kalem detayları
///   GET /cariler/{kod}/hareketler/detay           → evrak detay satırları
///   GET /cariler/{kod}/iletisim                   → cari adres + telefon + e-posta
///   PUT /cariler/{kod}/baglanti-sarti             → bağlantı şartı kaydı
///   GET /cariler/{kod}/baglanti-sarti/ekleyen     → bağlantı şartını ekleyen
///   GET /cariler/{kod}/makbuzlar/{evrakTip}/{sira}/pdf → makbuz PDF'i
///
/// MapCariAcmaEndpoints: yeni cari açma uçları (VKN/mükellef sorgusu, iller, plasiyerler, vergi daireleri, kod önizleme, POST /cariler).
/// </summary>
public static class CariEndpoints
{
    /// <summary>
    /// Error code and message returned together in the 503 body of POST /cariler when customer
    /// opening is switched off for the caller's scope.
    /// </summary>
    const string KapaliKod = "ozellik_kapali"; const string KapaliMesaj = "Cari açma henüz kullanıma açılmadı. Yeni müşteri kaydı için ofisle görüşün.";
    /// <summary>
    /// Message sent through ApiResults.MerkezGerekli when the account has several linked customers
    /// and no center has been chosen yet.
    /// </summary>
    const string MerkezGerekliMesaj = "Bu hesaba birden fazla müşteri bağlı. Devam etmek için hangisini görmek istediğinizi seçin.";
    /// <summary>
    /// Message sent through ApiResults.Forbidden when the chosen center is not linked to the
    /// account.
    /// </summary>
    const string MerkezIzinsizMesaj = "Seçtiğiniz müşteri bu hesaba bağlı değil.";

    /// <summary>
    /// Çok merkezli hesapta hangi merkezin açılacağına karar verir ve geçersiz
    /// bir seçimi daha okumaya gitmeden reddeder.
    /// </summary>
    internal static async Task<(string? Srmrk, IResult? Hata)> MerkezCozVeyaRedAsync(
        TokenValidationResult identity, string cariKod, string? istemciSecimi, IAuthScopeService scope, CancellationToken ct)
    {
        // Only a CustomerSelf caller's own choice is forwarded; for staff scopes null is passed,
        // so a srmrk query value from a staff caller never reaches the resolver.
        var merkez = await scope.MerkezCozAsync(identity.KullaniciId, cariKod,
            identity.Scope == AuthScope.CustomerSelf ? istemciSecimi : null, ct);

        // An invalid choice is checked before a missing one, so a caller who sends a center that
        // is not linked gets 403 and not the "choose a center" reply.
        if (merkez.SecimGecersiz) return (null, ApiResults.Forbidden(MerkezIzinsizMesaj));
        if (merkez.SecimGerekli) return (null, ApiResults.MerkezGerekli(MerkezGerekliMesaj));
        // Exactly one side of the tuple is set: either the resolved center code (which may itself
        // be null) with no error, or null with the error result the caller must return as is.
        return (merkez.Srmrk, null);
    }

    /// <summary>
    /// Registers the ten routes listed above on the given builder and returns the same builder so
    /// calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapCariEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/cariler", async (string? temsilciKodu, bool? bekleyenIrsaliyeler, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu);
            if (denied is not null) return denied;
            // Tam yetkili ve depocu tüm carileri görür; diğerleri yalnız kapsamındaki temsilcilerin carilerini görür.
            // Oturum varken istemcinin gönderdiği temsilciKodu yok sayılır.
            // Yalnız müdür rolünde 320 carileri listeye eklenir.
            var kod320Ekle = false;
            // With no identity, the values taken from the query string are used unchanged and
            // kod320Ekle stays false.
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                // The scope service returns this user's representative codes as one value, which
                // then replaces whatever the client sent as temsilciKodu.
                temsilciKodu = identity.HasFullAccess() || identity.Scope == AuthScope.SalesDepocu
                    ? null
                    : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
                kod320Ekle = identity.Scope == AuthScope.SalesMudur;
            }
            try
            {
                // The query is passed as a delegate, with a log label and the request's abort
                // token, so SqlDeadlockYeniden.OkumaAsync decides when and how often it runs.
                var cariler = await SqlDeadlockYeniden.OkumaAsync(
                    () => service.GetCarilerAsync(temsilciKodu, bekleyenIrsaliyeler ?? false, kod320Ekle),
                    logger, "cariler", httpContext.RequestAborted);
                // A missing bekleyenIrsaliyeler flag is read as false, so by default the list is
                // built without the pending-waybill option.
                return Results.Json(cariler);
            }
            catch (Exception ex)
            {
                // Any failure is logged with the effective representative codes, meaning the
                // caller's own scope and not the query value when a session exists.
                logger.LogError(ex, "Cari listesi alınamadı — temsilci: {TemsilciKodu}", temsilciKodu);
                return Results.Json(ErrorResponse.From("Cari listesi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<CariSummaryDto>>();

        // Cari havuzunda metinle arama, temsilci kapsamına göre süzülür.
        // 2 karakterden kısa metin → boş liste.
        app.MapGet("/cariler/ara", async (string? metin, int? limit, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu);
            if (denied is not null) return denied;
            string? temsilciKodu = null;
            var kod320Ekle = false;
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                // Same scope rule as the list route: full access and depot users search all
                // customers, everyone else only within their representative codes.
                temsilciKodu = identity.HasFullAccess() || identity.Scope == AuthScope.SalesDepocu
                    ? null
                    : await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
                kod320Ekle = identity.Scope == AuthScope.SalesMudur;
            }
            // Trimming happens before the length check, so "  a " becomes "a", has length 1 and
            // returns an empty list without touching the service.
            var aranan = (metin ?? string.Empty).Trim();
            if (aranan.Length < 2) return Results.Json(Array.Empty<CariSummaryDto>()); // "a" gibi tek harflerde filtre anlamsız
            // The limit defaults to 20 and is held within 1 to 100: limit=0 becomes 1, limit=500
            // becomes 100, and a missing limit gives 20.
            var top = Math.Clamp(limit ?? 20, 1, 100);
            try
            {
                var sonuc = await service.AraAsync(aranan, top, temsilciKodu, kod320Ekle);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                // The trimmed search text is logged, not the raw query value.
                logger.LogError(ex, "Cari arama hatası — metin: {Metin}", aranan);
                return Results.Json(ErrorResponse.From("Cari arama yapılamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<CariSummaryDto>>();

        // Trend sorgusu pahalı → 5 dk önbellek; anahtar gün + temsilci + grup süzgeci.
        app.MapGet("/cariler/ozet-trend", async (int? gun, string? temsilciKodu, string? grupKodlari, bool? bosGrupDahil, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu);
            if (denied is not null) return denied;
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null)
            {
                // Full access and depot users may pick any representative filter; a blank value
                // becomes null, which the cache key below records as "_all".
                if (identity.HasFullAccess() || identity.Scope == AuthScope.SalesDepocu)
                {
                    temsilciKodu = string.IsNullOrWhiteSpace(temsilciKodu) ? null : temsilciKodu.Trim();
                }
                else
                {
                    // For other roles the filter is first reset to the caller's own codes and is
                    // replaced by the requested one only if each requested code passes the check
                    // below.
                    var istenenKod = string.IsNullOrWhiteSpace(temsilciKodu) ? null : temsilciKodu.Trim();
                    // İstenen temsilci kodları yalnız hepsi kapsamdaysa kullanılır; aksi hâlde kendi kapsamı.
                    temsilciKodu = await scope.GetTemsilciKodlariAsync(identity.KullaniciId);
                    if (istenenKod is not null)
                    {
                        // A comma list such as "P1, P2" splits to "P1" and "P2"; if either fails
                        // CanAccessPlasiyerAsync the loop stops and the caller's own scope stays
                        // in use.
                        var istenenler = istenenKod.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // A value made only of commas, such as ",", splits to nothing, leaves
                        // hepsiKapsamda false and so keeps the caller's own scope.
                        var hepsiKapsamda = istenenler.Length > 0;
                        foreach (var istenen in istenenler)
                        {
                            if (await scope.CanAccessPlasiyerAsync(istenen, identity)) continue;
                            hepsiKapsamda = false;
                            break;
                        }
                        // The trimmed original string is kept, not a rebuilt list, so inner
                        // spacing such as "P1, P2" appears as sent in both the query and the cache
                        // key.
                        if (hepsiKapsamda) temsilciKodu = istenenKod;
                    }
                }
            }
            // The day count defaults to 30 and is held within 7 to 90: gun=5 becomes 7 and gun=120
            // becomes 90.
            var gunSayisi = Math.Clamp(gun ?? 30, 7, 90);
            var grupSuzgeci = CariGrupSuzgeci.Olustur(grupKodlari, bosGrupDahil);
            // With defaults and no filters the key is "30|_all|_tumgruplar"; a different day
            // count, representative set or group filter gets its own entry.
            var cacheKey = $"{gunSayisi}|{temsilciKodu ?? "_all"}|{grupSuzgeci?.Anahtar ?? "_tumgruplar"}";
            // An expired entry is not removed here; it is simply ignored, and the next successful
            // query for the same key overwrites it.
            if (_trendCache.TryGetValue(cacheKey, out var cachedTrend) && cachedTrend.ExpiresAt > DateTime.UtcNow)
                return Results.Json(cachedTrend.Value);
            try
            {
                var trend = await SqlDeadlockYeniden.OkumaAsync(
                    () => service.GetOzetTrendAsync(temsilciKodu, gunSayisi, grupSuzgeci), logger, "cariler/ozet-trend", httpContext.RequestAborted);
                // Only successful results are stored, with an expiry five minutes after writing;
                // failures are never cached, so the next request tries the database again.
                _trendCache[cacheKey] = (DateTime.UtcNow.Add(_trendCacheTtl), trend);
                return Results.Json(trend);
            }
            catch (Exception ex)
            {
                // The log records the clamped day count and the group filter key, which match the
                // cache key the request used.
                logger.LogError(ex, "Özet trend alınamadı — temsilci: {TemsilciKodu}, gun: {Gun}, gruplar: {Gruplar}", temsilciKodu, gunSayisi, grupSuzgeci?.Anahtar ?? "_tumgruplar");
                return Results.Json(ErrorResponse.From("Özet trend alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariTrendDto>();

        // Cari kendi listesinde görünmüyorsa hareketi de gösterilmez.
        app.MapGet("/cariler/{kod}/hareketler", async (string kod, int? limit, bool? bekleyenIrsaliyeler, string? srmrk, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // Unlike the list routes, CustomerSelf is allowed here, so a customer account can read
            // its own movements.
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu, AuthScope.CustomerSelf); if (denied is not null) return denied;
            // The route code is decoded before the scope check, so the check and the query use the
            // same customer code.
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            // A caller without access gets the result ApiResults.KapsamDisiCari builds from the
            // identity, with a "customer not found" message.
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.KapsamDisiCari(identity, "Cari bulunamadı.");
            try
            {
                // Çok merkezli hesapta merkez seçimi çözülür; geçersiz ya da eksik seçim reddedilir.
                var evrakId = httpContext.GetAuthIdentity();
                string? hareketId = null;
                if (evrakId is not null)
                {
                    // Center resolution uses the same decoded code and the srmrk query value; if
                    // it returns an error result, no movements are read.
                    var (sr, merkezHata) = await MerkezCozVeyaRedAsync(evrakId, kod, srmrk, scope, httpContext.RequestAborted);
                    if (merkezHata is not null) return merkezHata;
                    hareketId = sr;
                }
                // With no identity, hareketId stays null and the service is called without a
                // center.
                var hareketler = await service.GetHareketlerAsync(kod, limit, bekleyenIrsaliyeler ?? false, hareketId);
                return Results.Json(hareketler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Hareketler alınamadı — kod: {Kod}", kod);
                return Results.Json(ErrorResponse.From("Hareketler alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<CariHareketDto>>();

        // Fatura kalemleri yalnız satış yönetici/plasiyer/müdür kapsamına açıktır.
        app.MapGet("/cariler/{kod}/hareketler/{seri}/{sira}", async (string kod, string seri, int sira, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // Invoice line items are limited to three roles; depot and customer accounts are
            // refused here even though they may read movement lists.
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.ScopeDenied();
            try
            {
                // No center resolution happens on this route; the lines are looked up by customer
                // code, series and sequence number alone.
                var kalemler = await service.GetHareketKalemleriAsync(kod, seri, sira);
                return Results.Json(kalemler);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Hareket detayları alınamadı — kod: {Kod}, {Seri}-{Sira}", kod, seri, sira);
                return Results.Json(ErrorResponse.From("Hareket detayları alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<CariHareketKalemDto>>();

        // Evrak detay satırları; kapsam dışı cari görünmez.
        app.MapGet("/cariler/{kod}/hareketler/detay", async (string kod, int evrakTip, int sira, string seri, string? srmrk, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            // Same role set and checks as the movement list route, including CustomerSelf and
            // center resolution.
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu, AuthScope.CustomerSelf);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.KapsamDisiCari(identity, "Cari bulunamadı.");
            try
            {
                // Çok merkezli hesapta merkez seçimi çözülür; geçersiz ya da eksik seçim reddedilir.
                string? detayId = null;
                // The identity is read a second time into identity2 for center resolution; with no
                // identity, detayId stays null.
                var identity2 = httpContext.GetAuthIdentity();
                if (identity2 is not null)
                {
                    var (sr, merkezHata) = await MerkezCozVeyaRedAsync(identity2, kod, srmrk, scope, httpContext.RequestAborted);
                    if (merkezHata is not null) return merkezHata;
                    detayId = sr;
                }
                // The document type, sequence number and series come from the query string; the
                // resolved center is passed as the last argument.
                var rows = await service.GetHareketDetayAsync(kod, evrakTip, sira, seri, detayId);
                return Results.Json(rows);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Evrak detayları alınamadı — kod: {Kod}, evrakTip: {EvrakTip}", kod, evrakTip);
                return Results.Json(ErrorResponse.From("Evrak detayları alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<CariHareketKalemDto>>();

        // Cari adres+telefon (salt okunur); kapsam dışı cari reddedilir.
        app.MapGet("/cariler/{kod}/iletisim", async (string kod, HttpContext httpContext, ICariService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            // This access check, unlike the other read routes, also receives the request's abort
            // token.
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity, httpContext.RequestAborted))
                return ApiResults.ScopeDenied();
            try
            {
                var iletisim = await service.GetCariIletisimAsync(kod, httpContext.RequestAborted);
                // A null result from the service means the customer does not exist, which gives
                // 404 and not an empty 200 body.
                return iletisim is null
                    ? Results.NotFound(ErrorResponse.Of("Cari bulunamadı."))
                    : Results.Json(iletisim);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari iletişim bilgisi alınamadı — kod: {Kod}", kod);
                return Results.Json(ErrorResponse.From("Cari iletişim bilgisi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariIletisimDto>();

        // Bağlantı şartı kaydı — yalnız yönetici/plasiyer; plasiyer yalnız kendi kapsamındaki cariye yazar.
        app.MapPut("/cariler/{kod}/baglanti-sarti", async (string kod, CariBaglantiSartiIstekDto body, HttpContext httpContext, CariNotService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesYonetici, AuthScope.SalesPlasiyer);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            // Writing needs a known user because the user id and name are passed on to the note
            // service.
            if (identity is null) return ApiResults.Unauthorized("Oturum gerekli — lütfen yeniden giriş yapın.");
            // Yönetici düzeyi kapsam kontrolünden muaftır; diğerleri için cari kapsamı doğrulanır.
            var yoneticiDuzeyi = identity.Scope is AuthScope.SalesYonetici or AuthScope.SalesMuhasebeci or AuthScope.SalesGelistirici;
            // The flag sent to the service is the reverse of manager level, so any writer that is
            // not manager level passes true.
            var altMerkezIzni = !yoneticiDuzeyi;
            // This route checks with CanAccessCariAsync, not CanAccessCariEkraniAsync as the read
            // routes do.
            if (!yoneticiDuzeyi && !await scope.CanAccessCariAsync(kod, identity, httpContext.RequestAborted))
                return ApiResults.ScopeDenied();
            try
            {
                // A missing user name is sent as an empty string so the service always receives a
                // non-null name.
                return Results.Json(await service.YazAsync(kod, body, identity.KullaniciId, identity.KullaniciAdi ?? "", altMerkezIzni, httpContext.RequestAborted));
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from the service is a validation error, so its message goes
                // back as a 400 and is not logged as a failure.
                return Results.BadRequest(ErrorResponse.Of(ex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari bağlantı şartları yazılamadı — kod: {Kod}", kod);
                return Results.Json(ErrorResponse.From("Bağlantı şartları kaydedilemedi.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariBaglantiSartiYanitDto>();

        // Only SalesGelistirici may read who added a customer's connection terms, and this route
        // makes no per-customer scope check.
        app.MapGet("/cariler/{kod}/baglanti-sarti/ekleyen", async (string kod, HttpContext httpContext, CariNotService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesGelistirici);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Oturum gerekli — lütfen yeniden giriş yapın.");
            try
            {
                // The identity is required but not passed on; the service receives only the
                // decoded code.
                return Results.Json(await service.EkleyenAsync(kod, httpContext.RequestAborted));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(ErrorResponse.Of(ex.Message));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari bağlantı şartı ekleyeni okunamadı — kod: {Kod}", kod);
                return Results.Json(ErrorResponse.From("Ekleyen bilgisi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariBaglantiSartiEkleyenDto>();

        // Makbuz PDF'i — desteklenen evrak tipleri MakbuzPdfService'te; kapsam dışı cari reddedilir.
        app.MapGet("/cariler/{kod}/makbuzlar/{evrakTip:int}/{sira:int}/pdf", async (string kod, int evrakTip, int sira, string? seri, HttpContext httpContext, ICariService service, IAuthScopeService scope, Application.Services.MakbuzPdfService pdfService, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(AuthScope.SalesMudur, AuthScope.SalesPlasiyer, AuthScope.SalesYonetici, AuthScope.SalesDepocu);
            if (denied is not null) return denied;
            kod = RotaKodHelper.Coz(kod);
            var identity = httpContext.GetAuthIdentity();
            if (identity is not null && !await scope.CanAccessCariEkraniAsync(kod, identity))
                return ApiResults.ScopeDenied();
            // Unsupported document types are refused with 400 before any database read.
            if (!Application.Services.MakbuzPdfService.DesteklenenEvrakTipleri.Contains(evrakTip))
                return Results.BadRequest(ErrorResponse.Of($"evrakTip {evrakTip} bu makbuz formatı için desteklenmiyor."));
            try
            {
                // The customer record is loaded first because the PDF generator needs it together
                // with the document lines.
                var cari = await service.GetCariByKodAsync(kod);
                if (cari is null) return Results.NotFound(ErrorResponse.Of("Cari bulunamadı."));
                // null is passed for the center, so the lines are read without selecting a center.
                var satirlar = await service.GetHareketDetayAsync(kod, evrakTip, sira, seri, null);
                // A document with no lines gives 404 and no PDF.
                if (satirlar.Count == 0) return Results.NotFound(ErrorResponse.Of("Makbuz satırları bulunamadı."));
                var pdf = pdfService.Generate(cari, evrakTip, seri, sira, satirlar);
                var evrakAd = Application.Services.MakbuzPdfService.EvrakDosyaAdi(evrakTip);
                // Series " AB " with sequence 12 gives the document name followed by " AB-12.pdf";
                // with an empty series the name ends with " 12.pdf".
                var sNot = string.IsNullOrWhiteSpace(seri) ? string.Empty : seri.Trim() + "-";
                var dosya = $"{evrakAd} {sNot}{sira}.pdf";
                return Results.File(pdf, "application/pdf", fileDownloadName: dosya);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Makbuz PDF oluşturulamadı — kod: {Kod}, evrakTip: {EvrakTip}, {Seri}-{Sira}", kod, evrakTip, seri, sira);
                return Results.Json(ErrorResponse.From("Makbuz PDF oluşturulamadı.", ex, env), statusCode: 500);
            }
        });

        // Returning the builder lets the call be chained with other route registrations.
        return app;
    }

    /// <summary>
    /// Registers the six routes used while opening a new customer; every one accepts only the roles
    /// in CariAcmaScope.
    /// </summary>
    public static IEndpointRouteBuilder MapCariAcmaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/cariler/vkn-sorgu", async (string? vkn, HttpContext httpContext, ICariAcmaService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            try
            {
                // The identity may be null here and is passed on to the service as it is.
                var sonuc = await service.VknSorgulaAsync(vkn, httpContext.GetAuthIdentity(), httpContext.RequestAborted);
                return Results.Json(sonuc);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "VKN sorgusu yapılamadı.");
                return Results.Json(ErrorResponse.From("VKN sorgusu yapılamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariVknSorguSonucu>();

        app.MapGet("/cariler/mukellef-sorgu", async (string? vkn, HttpContext httpContext, IMikroApiClient mikro, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            // Only a value of 10 or 11 characters after VergiNoDogrulama.SadeceRakam passes; every
            // other length is refused before the external call.
            var vergiNo = VergiNoDogrulama.SadeceRakam(vkn);
            if (vergiNo.Length is not (10 or 11))
                return Results.BadRequest(ErrorResponse.Of("Vergi/TC numarası 10 veya 11 hane olmalı."));
            try
            {
                var sonuc = await mikro.EMukellefSorgulaAsync(vergiNo, httpContext.RequestAborted);
                // An unconfigured Mikro API maps to 503, an unsuccessful lookup to 502, and an
                // exception to 500, so the client can tell them apart.
                if (sonuc.Durum == MikroBelgeDurum.Yapilandirilmamis)
                    return Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Mikro API kapalı."), statusCode: 503);
                if (!sonuc.Basarili)
                    return Results.Json(ErrorResponse.Of(sonuc.HataMesaji ?? "Mükellef bilgisi alınamadı."), statusCode: 502);
                var bilgi = sonuc.Bilgi;
                // Only the e-document flags and alias lists are copied into the response; other
                // fields of the lookup result are not returned.
                return Results.Json(new CariMukellefSorguSonucu
                {
                    EFatura = bilgi.EFatura,
                    EArsiv = bilgi.EArsiv,
                    EIrsaliye = bilgi.EIrsaliye,
                    EKamuKurumu = bilgi.EKamuKurumu,
                    EFaturaAliaslar = bilgi.EFaturaAliaslar,
                    EIrsaliyeAliaslar = bilgi.EIrsaliyeAliaslar,
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Mükellef sorgusu yapılamadı.");
                return Results.Json(ErrorResponse.From("Mükellef sorgusu yapılamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariMukellefSorguSonucu>();

        // This handler is synchronous; it makes no awaited call and has no try block.
        app.MapGet("/cariler/iller", (HttpContext httpContext, ICariAcmaService service, IOptions<CariOptions> cariOptions) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            return Results.Json(new CariIllerSonucu
            {
                AcmaAcik = cariOptions.Value.AcikMi(httpContext.GetAuthIdentity()?.Scope),
                Iller = service.Iller(),
            });
        })
        .Produces<CariIllerSonucu>();

        app.MapGet("/cariler/plasiyerler", async (HttpContext httpContext, ICariAcmaService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            try
            {
                // The service returns only representative names, which the client offers when
                // filling in the form.
                var adlar = await service.PlasiyerAdlariAsync(httpContext.RequestAborted);
                return Results.Json(adlar);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari açma plasiyer listesi alınamadı.");
                return Results.Json(ErrorResponse.From("Plasiyer listesi alınamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<IReadOnlyList<string>>();

        // Hata durumunda da 200 döner; istemci Kaynak = "hata" ile ayırt eder.
        app.MapGet("/cariler/vergi-daireleri", async (string? plaka, HttpContext httpContext, ICariAcmaService service, ILogger<Program> logger) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            try
            {
                // The plate value is passed unchanged; any checking of it belongs to the service.
                var daireler = await service.VergiDaireleriAsync(plaka, httpContext.RequestAborted);
                return Results.Json(daireler);
            }
            catch (Exception ex)
            {
                // The exception is only logged; the client receives status 200 with an empty list
                // and Kaynak "hata", and no error detail.
                logger.LogError(ex, "Vergi dairesi listesi alınamadı — plaka: {Plaka}", plaka);
                return Results.Json(new CariVergiDaireleriSonucu
                {
                    Kaynak = "hata",
                    Daireler = Array.Empty<CariVergiDairesiDto>(),
                });
            }
        })
        .Produces<CariVergiDaireleriSonucu>();

        app.MapGet("/cariler/kod-onizleme", async (string? plaka, HttpContext httpContext, ICariAcmaService service, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            try
            {
                // A null preview means the service could not use the plate, which the message
                // states as a province code between 01 and 81.
                var onizleme = await service.KodOnizlemeAsync(plaka, httpContext.RequestAborted);
                return onizleme is null
                    ? Results.BadRequest(ErrorResponse.Of("Geçerli bir il (plaka 01–81) seçilmeli."))
                    : Results.Json(onizleme);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Cari kodu önizlenemedi — plaka: {Plaka}", plaka);
                return Results.Json(ErrorResponse.From("Cari kodu önizlenemedi.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariKodOnizlemeDto>();

        app.MapPost("/cariler", async (CariAcmaIstek istek, HttpContext httpContext, ICariAcmaService service, IAuthScopeService scope, IOptions<CariOptions> cariOptions, IOptionsMonitor<MikroDamgaKurali> damga, ILogger<Program> logger, IHostEnvironment env) =>
        {
            var denied = httpContext.RequireScope(CariAcmaScope);
            if (denied is not null) return denied;
            // The checks run in a fixed order: role, then session, then the opening switch, then
            // the Mikro user mapping, and only then the write.
            var identity = httpContext.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Oturum gerekli — lütfen yeniden giriş yapın.");
            // When opening is disabled for this scope, the reply is 503 with the KapaliKod code so
            // the client can show KapaliMesaj instead of a generic error.
            if (!cariOptions.Value.AcikMi(identity.Scope))
                return Results.Json(new { hata = true, kod = KapaliKod, mesaj = KapaliMesaj }, statusCode: 503);
            // IOptionsMonitor.CurrentValue is read per request, so a change to the stamp rule
            // takes effect without restarting, unlike the IOptions value above.
            if (damga.CurrentValue.UrundeEslemesiz(identity.MikroKullaniciNo))
                return ApiResults.Forbidden("Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt yazan kişinin Mikro kullanıcı numarasıyla damgalanır. Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");
            // Tam yetkili değilse kendi temsilci kapsamı (boş kapsam → boş metin) servise iletilir.
            var temsilciKodlari = identity.HasFullAccess()
                ? null
                : (await scope.GetTemsilciKodlariAsync(identity.KullaniciId, httpContext.RequestAborted)) ?? string.Empty;
            try
            {
                // The Mikro user number is passed so the service can stamp the new record with it;
                // the caller's name and id are passed as well.
                var sonuc = await service.CariAcAsync(istek, identity.KullaniciId, identity.KullaniciAdi, identity.MikroKullaniciNo, temsilciKodlari, httpContext.RequestAborted);
                // The 201 response sets its Location to "/cariler/" plus the new customer code and
                // returns the full result as the body.
                return Results.Created("/cariler/" + sonuc.CariKod, sonuc);
            }
            catch (GecersizCariAcmaIstegiException ex)
            {
                // A GecersizCariAcmaIstegiException carries a message meant for the user, returned
                // as 400.
                return Results.BadRequest(ErrorResponse.Of(ex.Message));
            }
            catch (CariKoduUretilemediException ex)
            {
                // A failure to generate a code is logged as a warning with the plate and returned
                // as 409 so the client can retry.
                logger.LogWarning(ex, "Cari kodu üretilemedi — plaka: {Plaka}", ex.Plaka);
                return Results.Json(ErrorResponse.Of("Cari kodu üretilemedi, lütfen tekrar deneyin."), statusCode: 409);
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the user id and returns 500.
                logger.LogError(ex, "Cari açılamadı — kullanici: {Kullanici}", identity.KullaniciId);
                return Results.Json(ErrorResponse.From("Cari açılamadı.", ex, env), statusCode: 500);
            }
        })
        .Produces<CariAcmaSonucu>(StatusCodes.Status201Created);

        // Returning the builder lets the call be chained with other route registrations.
        return app;
    }

    // Cari açma uçlarına erişebilen kapsamlar.
    static readonly string[] CariAcmaScope = [AuthScope.SalesYonetici, AuthScope.SalesPlasiyer, AuthScope.SalesMudur, AuthScope.SalesDepocu];

    /// <summary>
    /// Shared by all requests to the trend route; each entry pairs a result with its UTC expiry,
    /// keyed by day count, representative filter and group filter.
    /// </summary>
    static readonly ConcurrentDictionary<string, (DateTime ExpiresAt, CariTrendDto Value)> _trendCache = new();
    /// <summary>
    /// Time to live of a trend entry, added to DateTime.UtcNow when the entry is written.
    /// </summary>
    static readonly TimeSpan _trendCacheTtl = TimeSpan.FromMinutes(5);
}
