/*
 * Registers the developer-only HTTP endpoints under /gelistirici. Each handler first demands the
 * sales:gelistirici scope and returns the scope check's result when it is not null. The handlers
 * send bulk notifications, read audit logs, and inspect and act on e-İrsaliye records through
 * IEIrsaliyeGonderimRepository and IMikroApiClient. Write operations follow a read, check, act,
 * reread order: state is read, guarded by exact confirmation query values such as onay=GONDER or
 * onay=TASI, the action runs, and state is read again so the response can show before and after.
 * Gap handling combines the repository's series numbers with IrsaliyeBoslukPlani to preview or
 * apply number moves.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.EIrsaliye;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Contracts.SiparisAksiyon;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Static holder for the mapping extension and the helpers its handlers share; it keeps no state of
/// its own.
/// </summary>
public static class GelistiriciEndpoints
{
    /// <summary>
    /// Shared by the two gap endpoints when neither the seri query value nor configuration yields a
    /// series; it is sent back with status 400.
    /// </summary>
    internal const string SeriGerekliMesaji =
        "seri parametresi gerekli; Irsaliye:Seri ayarlanmamış.";

    /// <summary><c>seri</c> yoksa yapılandırma; o da yoksa null.</summary>
    internal static string? VarsayilanIrsaliyeSerisi(
        string? seri, IConfiguration yapilandirma)
        => !string.IsNullOrWhiteSpace(seri)
            ? seri.Trim()
            : IrsaliyeOptions.Oku(yapilandirma).Seri;

    /// <summary>
    /// Every handler repeats the scope check itself instead of the group applying it, so a new
    /// endpoint added here has no scope guard unless it calls RequireScope too.
    /// </summary>
    public static IEndpointRouteBuilder MapGelistiriciEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, for example POST
        // /gelistirici/eirsaliye/devam.
        var group = app.MapGroup("/gelistirici");

        // ---- Toplu bildirim ----
        group.MapPost(
            "/bildirim-gonder",
            async (TopluBildirimIstegi istek, HttpContext ctx,
                   INotificationService service,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                // RequireScope yields null when the caller holds the scope and otherwise a ready
                // result, which is returned unchanged; the same two lines open every handler in
                // this group.
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                // HedefCozumle turns the requested name into the target passed to SendToAppAsync;
                // an unknown name stops the request with 400 before anything is sent.
                if (!UygulamaKimlikleri.HedefCozumle(istek.HedefUygulama, out var hedef))
                    return Results.BadRequest(ErrorResponse.Of("Geçersiz hedef uygulama. 'teknosatis', 'teknoportal' veya 'hepsi' olmalı."));

                try
                {
                    // The whole request goes along with the resolved target, and the request's
                    // token lets an aborted HTTP call cancel the send.
                    var sonuc = await service.SendToAppAsync(istek, hedef, cancellationToken: ct);

                    // Zero devices is not treated as an error: the result still returns with 200,
                    // and only a warning is logged so empty targets can be spotted.
                    if (sonuc.ToplamCihaz == 0)
                        logger.LogWarning("Toplu bildirim — hedefte kayıtlı cihaz yok. hedef: {Hedef}", istek.HedefUygulama);

                    return Results.Json(sonuc);
                }
                catch (ArgumentException ex)
                {
                    // An ArgumentException from the service counts as bad input and its message
                    // returns as 400; this catch must stay above the general one, which would
                    // otherwise turn it into 500.
                    return Results.BadRequest(ErrorResponse.Of(ex.Message));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Toplu bildirim gönderilemedi — hedef: {Hedef}", istek.HedefUygulama);
                    // ErrorResponse.From receives the host environment, so how much exception
                    // detail reaches the caller can depend on it.
                    return Results.Json(ErrorResponse.From("Bildirim gönderilemedi.", ex, env), statusCode: 500);
                }
            })
            .RequireRateLimiting("notifications");

        // ---- Sipariş aksiyon log ----
        group.MapGet(
            "/siparis-aksiyon-log",
            async (string? aksiyon, string? kullaniciAdi, string? seri, int? sira, int? limit,
                   HttpContext ctx, ISiparisAksiyonService service,
                   ILogger<Program> logger, IHostEnvironment env) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                try
                {
                    // All filters are optional and handed on as received; only the row limit gets
                    // a default, 100 when absent.
                    IReadOnlyList<SiparisAksiyonLogDto> loglar = await service.GetAuditAsync(
                        aksiyon, kullaniciAdi, seri, sira, limit ?? 100);
                    return Results.Json(loglar);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Sipariş aksiyon log sorgulanamadı");
                    return Results.Json(ErrorResponse.From("Sipariş aksiyon log sorgulanamadı.", ex, env), statusCode: 500);
                }
            });

        // ---- İrsaliye fiyat düzeltme log ----
        // "Kim, hangi çizgiyi, eski fiyat neydi, yeni fiyat ne?" sorusunun cevabı.
        group.MapGet(
            "/irsaliye-fiyat-log",
            async (string? seri, int? sira, int? limit,
                   HttpContext ctx, IIrsaliyeFiyatlamaService service,
                   ILogger<Program> logger, IHostEnvironment env) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                try
                {
                    // Same pattern as the order action log, with a default limit of 200; neither
                    // audit query receives a CancellationToken.
                    IReadOnlyList<IrsaliyeFiyatLogDto> loglar = await service.GetAuditAsync(
                        seri, sira, limit ?? 200);
                    return Results.Json(loglar);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "İrsaliye fiyat log sorgulanamadı");
                    return Results.Json(ErrorResponse.From("İrsaliye fiyat log sorgulanamadı.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye durumu ----
        group.MapGet(
            "/eirsaliye/{seri}/{sira:int}",
            async (string seri, int sira, HttpContext ctx, IEIrsaliyeGonderimRepository repo,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                try
                {
                    // The {sira:int} constraint rejects non-integer numbers before the handler
                    // runs, so sira is always an int here.
                    var durum = await repo.DurumGetirAsync(seri, sira, ct);
                    // A null state means no record for that series and number, answered with 404
                    // and a message built as seri-sira, for example X-42.
                    return durum == null
                        ? Results.Json(ErrorResponse.Of($"{seri}-{sira} için e-İrsaliye kaydı yok."), statusCode: 404)
                        : Results.Json(durum);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "e-İrsaliye durumu okunamadı: {Seri}-{Sira}", seri, sira);
                    return Results.Json(ErrorResponse.From("e-İrsaliye durumu okunamadı.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye gönderimi (probe) ----
        // Belgeyi Mikro üzerinden gönderir; öncesi/sonrası durumu ve ham yanıtı döndürür.
        group.MapPost(
            "/eirsaliye/{seri}/{sira:int}/gonder",
            async (string seri, int sira, string? onay, string? sirayiAtla,
                   HttpContext ctx, IEIrsaliyeGonderimRepository repo,
                   IMikroApiClient mikro,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                // The send cannot be undone, so exactly GONDER, case-sensitive, is required;
                // onay=gonder or no value returns 400 before the repository or the client is
                // touched.
                if (!string.Equals(onay, "GONDER", StringComparison.Ordinal))
                    return Results.Json(ErrorResponse.Of("Bu işlem geri alınamaz. Onaylamak için ?onay=GONDER ekleyin."), statusCode: 400);

                // Checked before any database read, so a disabled client answers 503 without
                // further work.
                if (!mikro.Kullanilabilir)
                    return Results.Json(ErrorResponse.Of("Mikro API yapılandırılmamış veya kapalı."), statusCode: 503);

                try
                {
                    // This read is kept as the before snapshot for the response and for
                    // DurumFarki.
                    var durum = await repo.DurumGetirAsync(seri, sira, ct);
                    if (durum == null)
                        return Results.Json(ErrorResponse.Of($"{seri}-{sira} için e-İrsaliye kaydı yok."), statusCode: 404);

                    // Guards run in this order: already sent, cancelled, and null CariKod, each
                    // 409, then the ordering check; only a record passing every guard is sent.
                    if (durum.GonderildiFl)
                        return Results.Json(ErrorResponse.Of(
                            $"{seri}-{sira} ZATEN gönderilmiş ({durum.GonderimTarihi:yyyy-MM-dd HH:mm}, " +
                            $"GİB {durum.GibSeri}-{durum.GibSira}). Tekrar gönderilmez."), statusCode: 409);

                    if (durum.Iptal)
                        return Results.Json(ErrorResponse.Of($"{seri}-{sira} iptal edilmiş — gönderilmez."), statusCode: 409);

                    if (durum.CariKod == null)
                        return Results.Json(ErrorResponse.Of($"{seri}-{sira} öksüz kayıt (stok hareketi yok) — gönderilmez."), statusCode: 409);

                    // Sıra-GİB hizası: bu seride gönderilmemiş en küçük sıra bu sıra değilse,
                    // atlamak için açık onay gerekir.
                    var enKucuk = await repo.EnKucukGonderilmemisSiraAsync(seri, ct);
                    // Example: with 41 the smallest unsent number, asking for 43 returns 409
                    // unless sirayiAtla=EVET; asking for 41 itself, or having no unsent number at
                    // all (null), passes.
                    if (enKucuk != null && sira != enKucuk.Value && !string.Equals(sirayiAtla, "EVET", StringComparison.Ordinal))
                        return Results.Json(ErrorResponse.Of(
                            $"{seri} serisinde gönderilmemiş EN KÜÇÜK sıra {enKucuk} — {sira} ondan sonra geliyor. " +
                            $"Şimdi {sira} gönderilirse GİB numarası {enKucuk}'in yerini alır ve sıra KALICI olarak kayar. " +
                            $"Önce {enKucuk} gönderilmeli. Bilerek atlamak için ?sirayiAtla=EVET ekleyin."), statusCode: 409);

                    // Logged at warning level so each real send attempt leaves a trace with the
                    // caller's name, or ? when there is no identity.
                    logger.LogWarning(
                        "e-İrsaliye PROBE gönderimi başlıyor: {Seri}-{Sira} (cari {Cari}, sıradaki en küçük {EnKucuk}) — kullanıcı {Kullanici}",
                        seri, sira, durum.CariKod, enKucuk, ctx.User?.Identity?.Name ?? "?");

                    // The client result carries success, sent body, raw reply, HTTP code, duration
                    // and error texts, all placed into the response below.
                    var sonuc = await mikro.EIrsaliyeGonderAsync(seri, sira, 1, ct);

                    // Gönderim sonrası durum.
                    var sonra = await repo.DurumGetirAsync(seri, sira, ct);
                    // The reread after the send is what exposes cases the client result alone
                    // cannot show, since the stored flag may disagree with what the client
                    // reported.
                    var degisen = DurumFarki(durum, sonra);

                    // Four outcomes from two booleans, client success and the reread flag. Both
                    // true means sent, split further on whether a GİB number was written and on
                    // SiraUyumsuz. Success without the flag is a silent failure. Failure with the
                    // flag set warns that a retry would send twice. Both false means not sent. A
                    // null reread counts as flag false.
                    var yorum = sonuc.Basarili && (sonra?.GonderildiFl ?? false)
                        ? (sonra!.GibSira != null
                            ? $"GİTTİ. GİB numarası {sonra.GibSeri}-{sonra.GibSira}" +
                              (sonra.SiraUyumsuz
                                  ? $" — ⚠ SIRA UYUŞMUYOR (evrak sırası {sonra.Sira}). Otomatik gönderim AÇILMAMALI."
                                  : " — sıra hizalı.")
                            : "GİTTİ (eir_gonderildi_fl=1) ama GİB NUMARASI YAZILMADI. " +
                              "Masaüstü yolu bu numarayı gönderimle birlikte yazıyor, API yolu yazmıyor — " +
                              "sıra hizası bu yolla doğrulanamaz. Otomatik gönderim açılmadan önce çözülmeli.")
                        : sonuc.Basarili && !(sonra?.GonderildiFl ?? false)
                            ? "⚠ MİKRO BAŞARILI DEDİ AMA BELGE GİTMEDİ (eir_gonderildi_fl hâlâ 0). " +
                              "Sessiz başarısızlık — otomatik gönderim bu hâliyle güvenli DEĞİL."
                            : !sonuc.Basarili && (sonra?.GonderildiFl ?? false)
                                ? "⚠ MİKRO HATA DÖNDÜ AMA BELGE GİTMİŞ. Yeniden deneme MÜKERRER gönderim üretir."
                                : "Gitmedi. Hata mesajı ham yanıtta — hata sınıflandırması buradan çıkarılacak.";

                    logger.LogWarning("e-İrsaliye PROBE sonucu {Seri}-{Sira}: {Yorum}", seri, sira, yorum);

                    // GonderilenGovde falls back to an empty string, and HataMesaji prefers the
                    // raw client error over the processed message when both are present.
                    return Results.Json(new EIrsaliyeGonderimProbeDto
                    {
                        Seri = seri,
                        Sira = sira,
                        Once = durum,
                        Sonra = sonra,
                        GonderilenGovde = sonuc.GonderilenGovde ?? "",
                        HamYanit = sonuc.HamYanit,
                        HttpKod = sonuc.HttpKod,
                        SureMs = sonuc.SureMs,
                        MikroBasariliDedi = sonuc.Basarili,
                        HataMesaji = sonuc.HamMikroHatasi ?? sonuc.HataMesaji,
                        Degisenler = degisen,
                        Yorum = yorum,
                    });
                }
                catch (Exception ex)
                {
                    // Any exception lands here as 500, including one from the reread after a
                    // completed send, in which case the before and after detail is not returned.
                    logger.LogError(ex, "e-İrsaliye probe gönderimi başarısız: {Seri}-{Sira}", seri, sira);
                    return Results.Json(ErrorResponse.From("e-İrsaliye gönderimi başarısız.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye BAĞLAMA (geriye dönük) ----
        // Gönderilmiş ama GİB numarası yazılmamış belgeyi, Mikro'nun gönderilen listesinden
        // UUID eşleştirmesiyle bulup GİB numarasını yazar ve belgeyi kilitler.
        group.MapPost(
            "/eirsaliye/{seri}/{sira:int}/bagla",
            async (string seri, int sira, HttpContext ctx,
                   IEIrsaliyeGonderimRepository repo,
                   IMikroApiClient mikro,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                // Checked before reading the record so a disabled client answers 503 at once.
                if (!mikro.Kullanilabilir)
                    return Results.Json(ErrorResponse.Of("Mikro API yapılandırılmamış veya kapalı."), statusCode: 503);

                try
                {
                    // Binding guards: the record must exist (404), be sent, have no positive
                    // GibSira yet, and carry a UUID (each 409); a GibSira of null or 0 counts as
                    // unbound because of the is > 0 pattern.
                    var durum = await repo.DurumGetirAsync(seri, sira, ct);
                    if (durum == null)
                        return Results.Json(ErrorResponse.Of($"{seri}-{sira} için e-İrsaliye kaydı yok."), statusCode: 404);
                    if (!durum.GonderildiFl)
                        return Results.Json(ErrorResponse.Of(
                            $"{seri}-{sira} henüz GÖNDERİLMEMİŞ — bağlanamaz."), statusCode: 409);
                    if (durum.GibSira is > 0)
                        return Results.Json(ErrorResponse.Of(
                            $"{seri}-{sira} zaten bağlı ({durum.GibSeri}-{durum.GibSira})."), statusCode: 409);
                    if (durum.Uuid == null)
                        return Results.Json(ErrorResponse.Of($"{seri}-{sira} kaydında UUID yok — eşleştirilemez."), statusCode: 409);

                    // Liste, belgenin oluşturulduğu günün bir gün öncesinden bugünün
                    // (UTC+3) ertesine kadar çekilir; kayıt UUID ile aranır.
                    var liste = await mikro.GonderilenIrsaliyeListesiAsync(
                        durum.CreateDate.Date.AddDays(-1),
                        DateTime.UtcNow.AddHours(3).Date.AddDays(1),
                        ct);
                    // The search window runs from the day before the record's CreateDate to the
                    // day after today's date taken from UTC plus three hours; a record created on
                    // day D is looked for from D−1 to tomorrow. A failed fetch is 502 with the
                    // client's message or a fallback.
                    if (!liste.Basarili)
                        return Results.Json(ErrorResponse.Of(liste.HataMesaji ?? "Gönderilen liste alınamadı."), statusCode: 502);

                    // UUIDs are compared ignoring case, and the first match wins if the list holds
                    // more than one.
                    var kayit = liste.Belgeler.FirstOrDefault(b =>
                        string.Equals(b.Uuid, durum.Uuid, StringComparison.OrdinalIgnoreCase));
                    // Not found is 404 rather than 500 because the send may simply not be listed
                    // yet, so the call can be repeated later.
                    if (kayit == null)
                        return Results.Json(ErrorResponse.Of(
                            $"{seri}-{sira} gönderilen listesinde bulunamadı (UUID {durum.Uuid}). " +
                            $"Belge henüz listeye düşmemiş olabilir."), statusCode: 404);

                    // Coz splits the listed GİB document number into series and number; a value it
                    // cannot parse is 502 because it came from the remote list.
                    if (!EIrsaliyeBelgeNo.Coz(kayit.GibBelgeNo, out var gibSeri, out var gibSira))
                        return Results.Json(ErrorResponse.Of(
                            $"GİB belge numarası çözülemedi: '{kayit.GibBelgeNo}'. Beklenen biçim: 3 harf + 4 yıl + 9 hane."), statusCode: 502);

                    // Kayıt, çağıranın Mikro kullanıcı numarasıyla damgalanır.
                    short? bapiUser = IsYeriApi.Security.ApiKeyMiddlewareExtensions.GetAuthIdentity(ctx)?.MikroKullaniciNo;
                    // A caller with no identity or no mapped number stamps the record with 0;
                    // unlike the gap closer, this endpoint does not consult MikroDamgaKurali.
                    short mikroUser = bapiUser ?? 0;

                    // BaglaAsync reports whether the number was written; the && below means
                    // KilitleAsync runs only after a successful write.
                    bool yazildi = await repo.BaglaAsync(seri, sira, gibSeri, gibSira, mikroUser, ct);

                    // Numara yazılmadıysa kilitlenmez.
                    var kilitlendi = yazildi && await repo.KilitleAsync(seri, sira, ct);

                    // Reread so the response shows the stored state after binding and locking.
                    var sonra = await repo.DurumGetirAsync(seri, sira, ct);

                    logger.LogWarning(
                        "e-İrsaliye BAĞLANDI {Seri}-{Sira} → {GibSeri}-{GibSira} (yazıldı={Yazildi}, durum={Durum})",
                        seri, sira, gibSeri, gibSira, yazildi, kayit.DurumAciklama);

                    // siraUyumsuz compares the parsed GİB number with the local one; a local 42
                    // bound to GİB 40 reports true.
                    return Results.Json(new
                    {
                        seri, sira,
                        yazildi,
                        kilitlendi,
                        gibSeri, gibSira,
                        gibBelgeNo = kayit.GibBelgeNo,
                        durumKodu = kayit.DurumKodu,
                        durumAciklama = kayit.DurumAciklama,
                        zarfId = kayit.ZarfId,
                        siraUyumsuz = gibSira != sira,
                        sonra,
                    });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "e-İrsaliye bağlama başarısız: {Seri}-{Sira}", seri, sira);
                    return Results.Json(ErrorResponse.From("e-İrsaliye bağlama başarısız.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye kuyruk devam ----
        group.MapPost(
            "/eirsaliye/devam",
            async (HttpContext ctx, IEIrsaliyeGonderimRepository repo,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                try
                {
                    // A null settings row means the settings table is missing; that is answered
                    // with 503 and a bare error object rather than ErrorResponse.
                    var mevcut = await repo.AyarGetirAsync(ct);
                    if (mevcut == null)
                        return Results.Json(new
                        {
                            error = "e-İrsaliye ayar tablosu yok (sql/eirsaliye_gonderim.sql koşulmamış).",
                        }, statusCode: 503);

                    // Read before DevamEtAsync so the log and response can report the reason the
                    // queue was paused with, whatever DevamEtAsync does to the row.
                    var oncekiNeden = mevcut.DuraklatmaNedeni;
                    // False means the queue was already running: nothing is logged and oncekiNeden
                    // is returned as null.
                    bool devamEttirildi = await repo.DevamEtAsync(ct);

                    if (devamEttirildi)
                    {
                        logger.LogWarning(
                            "e-İrsaliye kuyruğu ELLE DEVAM ETTİRİLDİ. Önceki duraklatma nedeni: {Neden}",
                            oncekiNeden ?? "(yazılmamış)");
                    }

                    return Results.Json(new
                    {
                        devamEttirildi,
                        mesaj = devamEttirildi
                            ? "Kuyruk devam ettirildi; gönderim bir sonraki koşuda sürecek."
                            : "Kuyruk zaten açıktı, değişiklik yapılmadı.",
                        oncekiNeden = devamEttirildi ? oncekiNeden : null,
                    });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "e-İrsaliye kuyruğu devam ettirilemedi");
                    return Results.Json(ErrorResponse.From("e-İrsaliye kuyruğu devam ettirilemedi.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye seri boşlukları ----
        group.MapGet(
            "/eirsaliye/bosluklar",
            async (string? seri, int? minSira, HttpContext ctx,
                   IEIrsaliyeGonderimRepository repo, IConfiguration yapilandirma,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                // A non-blank query value wins and is trimmed; otherwise the configured series is
                // used, and with neither the request is 400.
                var seriLocal = VarsayilanIrsaliyeSerisi(seri, yapilandirma);
                if (seriLocal == null)
                    return Results.Json(ErrorResponse.Of(SeriGerekliMesaji), statusCode: 400);

                try
                {
                    // minSira limits which documents are loaded; when absent it is 0, meaning from
                    // the start of the series.
                    var belgeler = await repo.SeriNumaralariAsync(seriLocal, minSira ?? 0, ct);
                    // Bosluklar yields the missing numbers found in the loaded documents; each one
                    // is then planned on its own.
                    var bosluklar = IrsaliyeBoslukPlani.Bosluklar(belgeler);

                    var plan = bosluklar.Select(b =>
                    {
                        // Planla receives only the loaded list, so with minSira above 0 each plan
                        // sees only documents from that number upward.
                        var p = IrsaliyeBoslukPlani.Planla(b, belgeler);
                        // Neighbours are found by list position, LastOrDefault below the gap and
                        // FirstOrDefault above it, which gives the nearest ones only when belgeler
                        // is ordered by Sira ascending.
                        var kapatanNo = belgeler.LastOrDefault(x => x.Sira < b);
                        var kapatanYeniNo = belgeler.FirstOrDefault(x => x.Sira > b);
                        // Only the move count is shown here; the steps themselves come from the
                        // kapat endpoint's preview.
                        return new
                        {
                            bosluk = b,
                            onceki = kapatanNo?.Tarih,
                            sonraki = kapatanYeniNo?.Tarih,
                            kapatilabilir = p.Uygulanabilir,
                            engel = p.Engel,
                            tasimaSayisi = p.Adimlar.Count,
                        };
                    }).ToList();

                    // kapatabilecek counts gaps whose plan is applicable; three gaps of which one
                    // has an engel give 2.
                    return Results.Json(new
                    {
                        seri = seriLocal,
                        mevcutBelgeSayisi = belgeler.Count,
                        bosluk = bosluklar.Count,
                        kapatabilecek = plan.Count(x => x.kapatilabilir),
                        boslar = plan,
                    });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "İrsaliye boşlukları hesaplanamadı");
                    return Results.Json(ErrorResponse.From("İrsaliye boşlukları hesaplanamadı.", ex, env), statusCode: 500);
                }
            });

        // ---- e-İrsaliye boşluğu kapat ----
        // Onaysız çağrı yalnızca planı gösterir; ?onay=TASI ile numaralar taşınır.
        group.MapPost(
            "/eirsaliye/bosluk/{bosluk:int}/kapat",
            async (int bosluk, string? seri, string? onay,
                   HttpContext ctx, IEIrsaliyeGonderimRepository repo,
                   IConfiguration yapilandirma,
                   ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                var scopeDenied = ctx.RequireScope("sales:gelistirici");
                if (scopeDenied != null) return scopeDenied;

                var seriLocal = VarsayilanIrsaliyeSerisi(seri, yapilandirma);
                if (seriLocal == null)
                    return Results.Json(ErrorResponse.Of(SeriGerekliMesaji), statusCode: 400);

                // Only exactly TASI applies the moves; any other value, or none, stays a preview.
                bool uygula = string.Equals(onay, "TASI", StringComparison.Ordinal);

                try
                {
                    // Unlike the listing endpoint, the whole series is loaded from 0 so the plan
                    // sees every document.
                    var belgeler = await repo.SeriNumaralariAsync(seriLocal, 0, ct);
                    var plan = IrsaliyeBoslukPlani.Planla(bosluk, belgeler);

                    // An inapplicable plan returns 409 with its engel, and this check comes before
                    // the confirmation, so a preview also reports the block.
                    if (!plan.Uygulanabilir)
                        return Results.Json(new
                        {
                            seri = seriLocal,
                            bosluk,
                            uygulanabilir = false,
                            engel = plan.Engel,
                        }, statusCode: 409);

                    // The plan is rebuilt on every call, so the previewed steps match what TASI
                    // applies only if the series does not change between the two calls.
                    if (!uygula)
                        return Results.Json(new
                        {
                            seri = seriLocal,
                            bosluk,
                            uygulandi = false,
                            onizleme = true,
                            mesaj = $"{plan.Adimlar.Count} taşıma gerekiyor. Uygulamak için ?onay=TASI ekleyin.",
                            adimlar = plan.Adimlar,
                        });

                    // Mikro'ya yazılan her kayıt, yazanın Mikro kullanıcı numarasıyla damgalanır.
                    var ozet = IsYeriApi.Security.ApiKeyMiddlewareExtensions.GetAuthIdentity(ctx);
                    // The stamping rule read from configuration decides whether a caller without a
                    // MikroKullaniciNo may write; if it refuses, 403 is returned before any move.
                    if (MikroDamgaKurali.Oku(yapilandirma).UrundeEslemesiz(ozet?.MikroKullaniciNo))
                        return ApiResults.Forbidden(
                            "Mikro kullanıcı eşleşmeniz yok: bu kurulumda Mikro'ya yazılan her kayıt " +
                            "yazan kişinin Mikro kullanıcı numarasıyla damgalanır. " +
                            "Yöneticiniz Kullanıcılar ekranından Mikro numaranızı girmeli.");

                    // When the rule allows it, a missing user number is stamped as 0.
                    short mikroUser = ozet?.MikroKullaniciNo ?? 0;

                    var yapilan = new List<object>();
                    // Moves run one at a time in plan order; if one throws, the loop stops, later
                    // steps are not attempted, and the error response does not list the moves
                    // already made.
                    foreach (var adim in plan.Adimlar)
                    {
                        await repo.NumaraTasiAsync(seriLocal, adim.Kaynak, adim.Hedef, mikroUser, ct);
                        logger.LogWarning("İrsaliye numarası taşındı: {Seri}-{Kaynak} → {Seri}-{Hedef}",
                            seriLocal, adim.Kaynak, seriLocal, adim.Hedef);
                        // Holds only the moves whose call returned, in the order they ran.
                        yapilan.Add(new { kaynak = adim.Kaynak, hedef = adim.Hedef });
                    }

                    return Results.Json(new
                    {
                        seri = seriLocal,
                        bosluk,
                        uygulandi = true,
                        tasinan = yapilan,
                    });
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException is reported as a stopped operation with 409 and
                    // its message; this catch must stay above the general one.
                    logger.LogError(ex, "Boşluk kapatma durdu: {Seri}-{Bosluk}", seriLocal, bosluk);
                    return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 409);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Boşluk kapatma başarısız: {Seri}-{Bosluk}", seriLocal, bosluk);
                    return Results.Json(ErrorResponse.From("Boşluk kapatma başarısız.", ex, env), statusCode: 500);
                }
            });

        // Returning the builder lets further Map calls be chained.
        return app;
    }

    // ============================================================================
    //  Probe yardımcıları
    // ============================================================================

    private static List<string> DurumFarki(EIrsaliyeDurumDto? once, EIrsaliyeDurumDto? sonra)
    {
        // With no after-state there is nothing to compare, so a single marker entry is returned.
        if (sonra == null)
            return ["(sonraki durum okunamadı)"];

        var liste = new List<string>();
        // Adds a line only when the two values differ under the default equality for T, printing
        // null as ∅; GibSira going from null to 40 becomes "eir_gib_sira: ∅ → 40".
        void ekle<T>(string ad, T? a, T? b)
        {
            if (!EqualityComparer<T?>.Default.Equals(a, b))
                liste.Add($"{ad}: {a?.ToString() ?? "∅"} → {b?.ToString() ?? "∅"}");
        }

        // The caller must pass a non-null once; the probe handler does, since it has already
        // returned 404 when the before-state is missing.
        ekle("eir_gonderildi_fl", once!.GonderildiFl, sonra.GonderildiFl);
        // Labels use the eir_ field names, the same form the yorum texts use for
        // eir_gonderildi_fl.
        ekle("eir_gonderim_tarihi", once.GonderimTarihi, sonra.GonderimTarihi);
        ekle("eir_gonderenKulNo", once.GonderenKulNo, sonra.GonderenKulNo);
        ekle("eir_gib_seri", once.GibSeri, sonra.GibSeri);
        ekle("eir_gib_sira", once.GibSira, sonra.GibSira);
        ekle("eir_uuid", once.Uuid, sonra.Uuid);
        ekle("eir_tipi", once.Tipi, sonra.Tipi);
        ekle("eir_asama_no", once.AsamaNo, sonra.AsamaNo);
        ekle("eir_mVkn", once.MVkn, sonra.MVkn);
        ekle("eir_tasiyici_arac_plaka", once.Plaka, sonra.Plaka);
        ekle("eir_sofor_adi", once.SoforAdi, sonra.SoforAdi);
        ekle("eir_tasiyici_firma_kodu", once.TasiyiciFirmaKodu, sonra.TasiyiciFirmaKodu);
        ekle("eir_lastup_user", once.LastupUser, sonra.LastupUser);
        ekle("eir_lastup_date", once.LastupDate, sonra.LastupDate);

        // An empty diff is made explicit so the caller can tell it apart from a missing
        // after-state.
        if (liste.Count == 0)
            liste.Add("(hiçbir alan değişmedi)");

        return liste;
    }
}
