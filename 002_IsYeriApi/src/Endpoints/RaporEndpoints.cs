/*
 * Registers the /raporlar route group: profit/loss reports, sales analysis with Excel and PDF
 * export, cari balance, vade and mutabakat documents, and the fabrika-siparis-onerisi list with
 * its hide and unhide actions. Every handler first calls RequireScope and returns its result when
 * it is non-null; the profit/loss and sales-analysis handlers then also reject demo identities.
 * After query checks, each handler calls a repository or service inside a try block whose catch
 * logs the error and returns a 500 JSON body built by ErrorResponse.From. Access to a specific
 * plasiyer or cari is checked through IAuthScopeService, either through the private
 * PlasiyerErisimYoksa and CariErisimYoksa helpers or through lists of representative codes built
 * inline. VirgulluListe and TarihAraligiCoz parse comma lists and date ranges for the
 * sales-analysis routes.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Static holder for the scope constants, the export row cap and the helpers that MapRaporEndpoints
/// uses; it keeps no instance state.
/// </summary>
public static class RaporEndpoints
{
    /// <summary>
    /// Scope names passed to RequireScope, where each endpoint lists the scopes allowed to call it;
    /// Plasiyer and Mudur are also compared with identity.Scope to choose behaviour for each
    /// caller.
    /// </summary>
    private const string Yonetici = "sales:yonetici";
    private const string Plasiyer = "sales:plasiyer";
    private const string Mudur    = "sales:mudur";
    private const string Depocu   = "sales:depocu";
    private const string MusteriSelf = "customer:self";

    /// <summary>Satış analizi dışa aktarmasında kullanılan satır tavanı.</summary>
    private const int DisaAktarmaLimiti = 20_000;

    /// <summary>
    /// Adds every route below to a /raporlar group on the given builder and returns that builder,
    /// so it can be chained with other Map calls.
    /// </summary>
    public static IEndpointRouteBuilder MapRaporEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below are relative to this group, so "/kar-zarar" is served at
        // /raporlar/kar-zarar.
        var g = app.MapGroup("/raporlar");

        // Kar/Zarar aylık özet raporu — Yönetici/Müdür. Zaman aralığı:
        //  • ?baslangic=yyyy-MM-dd&bitis=yyyy-MM-dd
        //  • Parametre yoksa → bu yıl Ocak'tan bugüne (TR saati).
        g.MapGet("/kar-zarar",
            async (string? baslangic, string? bitis, HttpContext ctx, IRaporService service, MaliyetSyncKoordinator maliyetSync, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                Microsoft.AspNetCore.Http.IResult? denied;
                // The scope check comes first, so a caller outside Yonetici and Mudur gets
                // RequireScope's result before any demo check or date parsing.
                denied = ctx.RequireScope(Yonetici, Mudur);
                if (denied is not null) return denied;

                // Demo identities are refused even when their scope passed; every report that has
                // this check uses the same message.
                if (ctx.GetAuthIdentity().IsDemo())
                    return ApiResults.ScopeDenied("Bu rapor demo hesapta kapalıdır.");

                // Turkish time is taken as a fixed UTC+3 offset, so near midnight UTC the default
                // end date is already the next Turkish day; for example, 22:30 UTC becomes 01:30
                // and moves bugun forward.
                var nowTr = DateTime.UtcNow.AddHours(3);
                var bugun = DateOnly.FromDateTime(nowTr.Date);

                DateOnly bas;
                // A value that is present but not in exact yyyy-MM-dd form returns 400 instead of
                // falling back to the default start.
                if (string.IsNullOrWhiteSpace(baslangic)) bas = new DateOnly(bugun.Year, 1, 1);
                else if (!DateOnly.TryParseExact(baslangic, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bas))
                    return Results.BadRequest(new { error = true, message = "baslangic yyyy-MM-dd formatında olmalı." });

                DateOnly bit;
                if (string.IsNullOrWhiteSpace(bitis)) bit = bugun;
                else if (!DateOnly.TryParseExact(bitis, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bit))
                    return Results.BadRequest(new { error = true, message = "bitis yyyy-MM-dd formatında olmalı." });

                // Equal dates are allowed and give a one-day range; only an end strictly before
                // the start is rejected.
                if (bit < bas) return Results.BadRequest(new { error = true, message = "bitis < baslangic." });

                try
                {
                    // The cost sync is awaited before the report query; if the sync throws, no
                    // report is read and the catch returns 500.
                    await maliyetSync.TalepUzerineSyncAsync(ct);
                    return Results.Json(await service.GetKarZararAylikAsync(bas, bit, ct));
                }
                catch (Exception ex)
                {
                    // Logs the resolved dates rather than the raw query strings, so a defaulted
                    // range appears with its actual values.
                    logger.LogError(ex, "Kar/zarar raporu hata aldı — {Bas}..{Bit}", bas, bit);
                    return Results.Json(ErrorResponse.From("Kar/zarar raporu alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<KarZararRapor>();

        // Kar/Zarar kırılımı — tarih aralığı zorunlu; plasiyer ve cari isteğe bağlı filtre.
        g.MapGet("/kar-zarar/kirilim",
            async (string? baslangic, string? bitis, string? plasiyer, string? cari, HttpContext ctx, IRaporService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied;
                denied = ctx.RequireScope(Yonetici, Mudur);
                if (denied is not null) return denied;

                if (ctx.GetAuthIdentity().IsDemo())
                    return ApiResults.ScopeDenied("Bu rapor demo hesapta kapalıdır.");

                DateOnly bas, bit;
                // Unlike /kar-zarar, both dates are mandatory here: a blank value fails the same
                // test as a malformed one and returns 400.
                if (string.IsNullOrWhiteSpace(baslangic) || !DateOnly.TryParseExact(baslangic, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bas))
                    return Results.BadRequest(new { error = true, message = "baslangic yyyy-MM-dd formatında olmalı." });
                if (string.IsNullOrWhiteSpace(bitis) || !DateOnly.TryParseExact(bitis, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bit))
                    return Results.BadRequest(new { error = true, message = "bitis yyyy-MM-dd formatında olmalı." });
                if (bit < bas) return Results.BadRequest(new { error = true, message = "bitis < baslangic." });

                try
                {
                    // plasiyer and cari go to the service unchanged, including null when they are
                    // absent.
                    return Results.Json(await service.GetKarZararKirilimAsync(bas, bit, plasiyer, cari, ct));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Kar/zarar kırılımı hata aldı — {Bas}..{Bit} plasiyer={Plasiyer} cari={Cari}", bas, bit, plasiyer, cari);
                    return Results.Json(ErrorResponse.From("Kar/zarar kırılımı alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<KarZararKirilim>();

        // Sales analysis: resolves the caller's representative codes, narrows the requested
        // plasiyer list to them, optionally checks cari access, optionally syncs costs, and
        // returns the service result as JSON.
        g.MapGet("/satis-analizi",
            async (
                string? baslangic, string? bitis, string? seviye, string? plasiyerler, string? cari,
                string? anagruplar, string? markalar, string? stokArama, string? stokKodu, string? siralama,
                int? limit, string? oncekiBaslangic, string? oncekiBitis,
                HttpContext ctx, IRaporService service, IAuthScopeService scope, MaliyetSyncKoordinator maliyetSync,
                ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                // Plasiyer is admitted here as well as Yonetici and Mudur, and that is why the
                // handler narrows the data by representative codes below.
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;
                if (ctx.GetAuthIdentity().IsDemo())
                    return ApiResults.ScopeDenied("Bu rapor demo hesapta kapalıdır.");

                // Blank dates default to the first day of the current Turkish month through today,
                // while /kar-zarar defaults to the start of the year.
                if (!TarihAraligiCoz(baslangic, bitis, out var bas, out var bit, out var hata))
                    return Results.BadRequest(new { error = true, message = hata });

                var identity = ctx.GetAuthIdentity();
                var tamErisim = identity.HasFullAccess();
                // kapsam stays empty for full-access callers and when there is no identity;
                // otherwise it holds the caller's representative codes, split and de-duplicated by
                // VirgulluListe. An empty kapsam below means no plasiyer narrowing.
                var kapsam = tamErisim || identity is null
                    ? new List<string>()
                    : VirgulluListe(await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct));

                // A Plasiyer-scoped caller without any representative code is refused outright;
                // other scopes without full access and without codes, such as Mudur, continue with
                // an empty kapsam and can filter freely.
                if (!tamErisim && identity?.Scope == Plasiyer && kapsam.Count == 0)
                    return Results.Json(new { error = true, message = "Bu plasiyere erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);

                var talepPl = VirgulluListe(plasiyerler);
                // Worked example: with kapsam [P1, P2], plasiyerler="p2,P3" gives [p2], because
                // matching ignores case and P3 is dropped; no plasiyerler gives [P1, P2];
                // plasiyerler="P3" gives an empty list, which the check below answers with 403.
                var etkinPlasiyerler = kapsam.Count == 0
                    ? talepPl                                                                      // yönetici: filtre serbest
                    : (talepPl.Count == 0
                        ? kapsam                                                                   // temsilci: filtresiz → kendi kapsamı
                        : talepPl.Where(p => kapsam.Any(k => k.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList()); // temsilci: kapsam içi olanlar
                // This can only be reached with a non-empty kapsam when every requested plasiyer
                // fell outside it, because a request with no plasiyer filter substitutes kapsam
                // itself.
                if (kapsam.Count > 0 && etkinPlasiyerler.Count == 0)
                    return Results.Json(new { error = true, message = "Bu plasiyere erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);

                // The cari is passed to CariErisimYoksa only when kapsam is empty; a caller with
                // representative codes skips this call here.
                if (!string.IsNullOrWhiteSpace(cari) && kapsam.Count == 0)
                {
                    // The ! only silences the nullable warning; the IsNullOrWhiteSpace test has
                    // already ruled out null.
                    var yasak = await CariErisimYoksa(ctx, scope, cari!, ct);
                    if (yasak is not null) return yasak;
                }

                // Maliyet güncellemesi yalnızca tam erişimli kullanıcı veya müdür için.
                var maliyetGuncelle = tamErisim || identity?.Scope == Mudur;

                DateOnly? oncekiBas = null, oncekiBit = null;
                // The comparison period is all-or-nothing: both values must parse and the end must
                // not precede the start, or both stay null and the request continues without a
                // comparison instead of returning 400. The ?? "" turns a missing value into a
                // failed parse.
                if (DateOnly.TryParseExact(oncekiBaslangic ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var _ob) &&
                    DateOnly.TryParseExact(oncekiBitis ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var _oe) && _oe >= _ob)
                { oncekiBas = _ob; oncekiBit = _oe; }

                // The sorgu carries the narrowed plasiyer list, the split anagrup and marka lists,
                // the caller's raw limit and the maliyetGuncelle flag; the other text filters pass
                // through as received.
                var sorgu = new SatisAnaliziSorgu(bas, bit, seviye, etkinPlasiyerler, cari,
                    VirgulluListe(anagruplar), VirgulluListe(markalar), stokArama, stokKodu, siralama, limit,
                    oncekiBas, oncekiBit, maliyetGuncelle);

                try
                {
                    // The sync runs only when maliyetGuncelle is true, and it finishes before the
                    // service query starts.
                    if (maliyetGuncelle)
                        await maliyetSync.TalepUzerineSyncAsync(ct);
                    return Results.Json(await service.GetSatisAnaliziAsync(sorgu, ct));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Satış analizi alınamadı — {Bas}..{Bit} seviye={Seviye}", bas, bit, seviye);
                    return Results.Json(ErrorResponse.From("Satış analizi alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<SatisAnalizi>();

        // Registers two routes, /satis-analizi/excel and /satis-analizi/pdf, from one handler
        // body; each foreach iteration gets its own bicim variable, so each lambda keeps the
        // format of its own route.
        foreach (var bicim in new[] { "excel", "pdf" })
        {
            g.MapGet($"/satis-analizi/{bicim}",
                async (
                    string? baslangic, string? bitis, string? seviye, string? plasiyerler, string? cari,
                    string? anagruplar, string? markalar, string? stokArama, string? stokKodu, string? siralama,
                    HttpContext ctx, IRaporService service, IAuthScopeService scope, SatisAnaliziDisaAktarmaService disaAktarma,
                    ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
                {
                    // The access steps below repeat those of /satis-analizi line for line, so a
                    // change to one handler needs the same change in the other to keep screen and
                    // export results in agreement.
                    IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                    if (denied is not null) return denied;
                    if (ctx.GetAuthIdentity().IsDemo())
                        return ApiResults.ScopeDenied("Bu rapor demo hesapta kapalıdır.");

                    if (!TarihAraligiCoz(baslangic, bitis, out var bas, out var bit, out var hata))
                        return Results.BadRequest(new { error = true, message = hata });

                    var identity = ctx.GetAuthIdentity();
                    var tamErisim = identity.HasFullAccess();
                    var kapsam = tamErisim || identity is null
                        ? new List<string>()
                        : VirgulluListe(await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct));

                    if (!tamErisim && identity?.Scope == Plasiyer && kapsam.Count == 0)
                        return Results.Json(new { error = true, message = "Bu plasiyere erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);

                    var talepPl = VirgulluListe(plasiyerler);
                    var etkinPlasiyerler = kapsam.Count == 0
                        ? talepPl                                                                      // yönetici: filtre serbest
                        : (talepPl.Count == 0
                            ? kapsam                                                                   // temsilci: filtresiz → kendi kapsamı
                            : talepPl.Where(p => kapsam.Any(k => k.Equals(p, StringComparison.OrdinalIgnoreCase))).ToList()); // temsilci: kapsam içi olanlar
                    if (kapsam.Count > 0 && etkinPlasiyerler.Count == 0)
                        return Results.Json(new { error = true, message = "Bu plasiyere erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);

                    if (!string.IsNullOrWhiteSpace(cari) && kapsam.Count == 0)
                    {
                        var yasak = await CariErisimYoksa(ctx, scope, cari!, ct);
                        if (yasak is not null) return yasak;
                    }

                    // Dışa aktarma: satır tavanı sabit, önceki dönem karşılaştırması yok.
                    var sorgu = new SatisAnaliziSorgu(bas, bit, seviye, etkinPlasiyerler, cari,
                        VirgulluListe(anagruplar), VirgulluListe(markalar), stokArama, stokKodu, siralama,
                        DisaAktarmaLimiti, null, null, tamErisim || identity?.Scope == Mudur);

                    try
                    {
                        // The report is built once and then rendered in the chosen format; a
                        // failure in either the query or the rendering ends in the same catch.
                        var rapor = await service.GetSatisAnaliziAsync(sorgu, ct);
                        if (bicim == "excel")
                        {
                            var dosya = disaAktarma.Excel(rapor);
                            // DosyaAdi builds the download name from the report and the extension;
                            // the MIME type is the standard one for .xlsx.
                            return Results.File(dosya, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", SatisAnaliziDisaAktarmaService.DosyaAdi(rapor, "xlsx"));
                        }
                        else
                        {
                            var dosya = disaAktarma.Pdf(rapor);
                            return Results.File(dosya, "application/pdf", SatisAnaliziDisaAktarmaService.DosyaAdi(rapor, "pdf"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // bicim is logged so that a failure in one format can be told apart from a
                        // failure in the other.
                        logger.LogError(ex, "Satış analizi {Bicim} üretilemedi — {Bas}..{Bit}", bicim, bas, bit);
                        return Results.Json(ErrorResponse.From("Dosya oluşturulamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                    }
                });
        }

        // Returns the filter options for the sales-analysis screen and passes the caller's
        // representative codes, or an empty list for full access, to the service.
        g.MapGet("/satis-analizi/filtreler",
            async (HttpContext ctx, IRaporService service, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;
                if (ctx.GetAuthIdentity().IsDemo())
                    return ApiResults.ScopeDenied("Bu rapor demo hesapta kapalıdır.");

                var identity = ctx.GetAuthIdentity();
                // Same kapsam rule as /satis-analizi, but here a Plasiyer caller without codes is
                // not refused and reaches the service with an empty list.
                var kapsam = identity!.HasFullAccess() || identity is null
                    ? new List<string>()
                    : VirgulluListe(await scope.GetTemsilciKodlariAsync(identity.KullaniciId, ct));

                try { return Results.Json(await service.GetSatisAnaliziFiltreleriAsync(kapsam, ct)); }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Satış analizi filtreleri alınamadı");
                    return Results.Json(ErrorResponse.From("Filtreler alınamadı.", ex, env), statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<SatisAnaliziFiltreler>();

        // Cari Bakiye Raporu
        g.MapGet("/cari-bakiye/plasiyerler",
            async (HttpContext ctx, ICariRaporRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                try
                {
                    var identity = ctx.GetAuthIdentity();
                    // Full-access callers pass null to the repository; other callers pass the
                    // identity's KullaniciId, which is null when there is no identity.
                    var plasiyerler = await repo.GetPlasiyerlerAsync(identity.HasFullAccess() ? null : identity?.KullaniciId, ct);
                    // Each name from the repository becomes a CariRaporPlasiyerDto with only Ad
                    // set, in the repository's order.
                    var rows = plasiyerler.Select(ad => new CariRaporPlasiyerDto { Ad = ad }).ToList();
                    return Results.Json(rows);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari rapor plasiyer listesi alınamadı");
                    return Results.Json(
                        ErrorResponse.From("Plasiyer listesi alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<CariRaporPlasiyerDto>>();

        g.MapGet("/cari-bakiye/pdf",
            async (string plasiyer, bool? sadeceBorc, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, CariRaporPdfService pdfService, IConfiguration yapilandirma, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                // Minimal API binding already rejects a missing non-nullable plasiyer, so this
                // test catches an empty or whitespace-only value; it runs before the access check,
                // so the scope service is never asked about a blank code.
                if (string.IsNullOrWhiteSpace(plasiyer))
                    return Results.BadRequest(new { error = true, message = "plasiyer parametresi zorunlu." });
                // PlasiyerErisimYoksa returns a 403 result when the identity may not see this
                // plasiyer, and the is { } pattern returns that result at once; null means
                // continue.
                if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak1) return yasak1;

                try
                {
                    // Two separate reads, GetCariBakiyeAsync and GetGrBakiyeAsync, both filtered
                    // by the same plasiyer, feed the same document.
                    var cariSatirlar = await repo.GetCariBakiyeAsync(plasiyer, ct);
                    var grSatirlar   = await repo.GetGrBakiyeAsync(plasiyer, ct);
                    // The report groups are read from configuration through CariGrupKapsami.Oku on
                    // each request rather than kept in this class.
                    var raporGruplari = CariGrupKapsami.Oku(yapilandirma).RaporGruplari;
                    // A missing sadeceBorc counts as false for generation, and the same true-only
                    // test picks the "(Borç)" file name.
                    var pdf = pdfService.Generate(plasiyer, cariSatirlar, grSatirlar, raporGruplari, null, sadeceBorc ?? false);
                    return Results.File(pdf, "application/pdf", sadeceBorc == true ? $"Cari Bakiye (Borç) - {plasiyer}.pdf" : $"Cari Bakiye - {plasiyer}.pdf");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari bakiye PDF üretilemedi — {Plasiyer}", plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Cari bakiye raporu oluşturulamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            });

        g.MapGet("/cari-bakiye/excel",
            async (string plasiyer, bool? sadeceBorc, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, CariRaporExcelService excelService, IConfiguration yapilandirma, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(plasiyer))
                    return Results.BadRequest(new { error = true, message = "plasiyer parametresi zorunlu." });
                if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak2) return yasak2;

                try
                {
                    var cariSatirlar = await repo.GetCariBakiyeAsync(plasiyer, ct);
                    var grSatirlar   = await repo.GetGrBakiyeAsync(plasiyer, ct);
                    var raporGruplari = CariGrupKapsami.Oku(yapilandirma).RaporGruplari;
                    // Mirrors the PDF handler, with the same two repository reads and configured
                    // groups, but hands them to the Excel service.
                    var xlsx = excelService.Generate(plasiyer, cariSatirlar, grSatirlar, raporGruplari, sadeceBorc ?? false);
                    return Results.File(xlsx, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", sadeceBorc == true ? $"Cari Bakiye (Borç) - {plasiyer}.xlsx" : $"Cari Bakiye - {plasiyer}.xlsx");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari bakiye Excel üretilemedi — {Plasiyer}", plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Cari bakiye Excel'i oluşturulamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            });

        // Vade Ortalama Raporu — plasiyerin carileri.
        g.MapGet("/vade-ortalama/cari",
            async (string plasiyer, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(plasiyer))
                    return Results.BadRequest(new { error = true, message = "plasiyer parametresi zorunlu." });
                if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak3) return yasak3;

                try
                {
                    // The repository list goes out as JSON unchanged; an empty list is a normal
                    // 200 result.
                    var data = await repo.GetVadeOrtalamaCarilerAsync(plasiyer, ct);
                    return Results.Json(data);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Vade ortalama cari listesi alınamadı — {Plasiyer}", plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Vade ortalama raporu alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<VadeOrtalamaCariDto>>();

        // Vade takvimi — plasiyer bazlı.
        g.MapGet("/vade-ortalama/takvim",
            async (string plasiyer, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(plasiyer))
                    return Results.BadRequest(new { error = true, message = "plasiyer parametresi zorunlu." });
                if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak4) return yasak4;

                try
                {
                    // There is no 404 path here either: whatever the repository returns, including
                    // an empty list, is sent with 200.
                    var takvim = await repo.GetVadeTakvimiAsync(plasiyer, ct);
                    return Results.Json(takvim);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Vade takvimi alınamadı — {Plasiyer}", plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Vade takvimi alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<VadeTakvimSatiriDto>>();

        // Cari Vade Detay — tek cari; müşteri kendi carisini de görebilir.
        g.MapGet("/vade-ortalama/detay",
            async (string cari, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                // MusteriSelf is admitted on this route only in this file, so for customers the
                // cari-level check below is the only gate on individual records.
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur, MusteriSelf);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(cari))
                    return Results.BadRequest(new { error = true, message = "cari parametresi zorunlu." });
                var identity = ctx.GetAuthIdentity();
                // Without an identity the access check is skipped; a refused cari is answered
                // through ApiResults.KapsamDisiCari with the same text as the not-found case.
                if (identity is not null && !await scope.CanAccessCariAsync(cari, identity, ct))
                    return ApiResults.KapsamDisiCari(identity, "Cari bulunamadı.");

                try
                {
                    var detay = await repo.GetCariVadeDetayAsync(cari, ct);
                    // A null detail becomes 404, with a message covering both an unknown cari and
                    // one with no open movements.
                    return detay is null
                        ? Results.NotFound(new { error = true, message = "Cari bulunamadı veya açık hareketi yok." })
                        : Results.Json(detay);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Cari vade detayı alınamadı — {Cari}", cari);
                    return Results.Json(
                        ErrorResponse.From("Cari vade detayı alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<CariVadeDetayDto>();

        // ---------- Cari mutabakat listesi + mutabakat PDF ----------

        g.MapGet("/mutabakat/cariler",
            async (string plasiyer, HttpContext ctx, ICariRaporRepository repo, IAuthScopeService scope, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(plasiyer))
                    return Results.BadRequest(new { error = true, message = "plasiyer parametresi zorunlu." });
                if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak5) return yasak5;

                try
                {
                    var data = await repo.GetMutabakatCarilerAsync(plasiyer, ct);
                    return Results.Json(data);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Mutabakat cari listesi alınamadı — {Plasiyer}", plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Mutabakat cari listesi alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<MutabakatCariDto>>();

        // One route with two modes: a non-blank cari wins and yields a one-document PDF; otherwise
        // a non-blank plasiyer yields a document for each matching cari; with neither, the answer
        // is 400. The access checks sit inside the try, so an exception from the scope service
        // also becomes 500.
        g.MapGet("/mutabakat/pdf",
            async (string? cari, string? plasiyer, decimal? esik, HttpContext ctx, ICariRepository cariRepo, ICariRaporRepository raporRepo, IAuthScopeService scope, CariMutabakatPdfService pdfService, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Plasiyer, Mudur);
                if (denied is not null) return denied;

                try
                {
                    // Tek cari PDF'i (?cari=).
                    if (!string.IsNullOrWhiteSpace(cari))
                    {
                        // Access is checked before the cari is loaded, so a refused caller gets
                        // 403 whether or not the code exists.
                        if (await CariErisimYoksa(ctx, scope, cari, ct) is { } yasak6) return yasak6;
                        var ozet = await cariRepo.GetCariByKodAsync(cari);
                        if (ozet is null)
                            return Results.NotFound(new { error = true, message = "Cari bulunamadı." });

                        // Son 25 hareket; bakiye ilk satırdan alınır.
                        var hareketler = await cariRepo.GetHareketlerAsync(cari, 25, true, null);
                        // The balance falls back to 0 both when there are no movements and when
                        // the first row's Bakiye is null.
                        var bakiye = hareketler.Count > 0 ? hareketler[0].Bakiye ?? 0m : 0m;

                        var belge = new MutabakatBelge { Cari = ozet, SonHareketler = hareketler, Bakiye = bakiye };
                        // Generate takes a collection, so the single belge is wrapped in a
                        // one-element collection expression.
                        var pdf = pdfService.Generate([belge]);
                        // The cari code stands in for the name in the file name when Unvan is
                        // null.
                        return Results.File(pdf, "application/pdf", $"Mutabakat - {ozet.Unvan ?? cari}.pdf");
                    }

                    // Plasiyerin bakiyeli carileri (?plasiyer=&esik=).
                    if (!string.IsNullOrWhiteSpace(plasiyer))
                    {
                        if (await PlasiyerErisimYoksa(ctx, scope, plasiyer, ct) is { } yasak7) return yasak7;
                        // esik is normalised: null, zero or a negative value becomes 0, while for
                        // example 1500 stays 1500 and goes to the repository as alt.
                        var alt = esik is > 0 ? esik!.Value : 0m;
                        var belgeler = await raporRepo.GetMutabakatBelgeleriAsync(plasiyer, alt, ct);
                        // An empty result is 404, and the message includes alt only when it is
                        // above 0; N0 formats alt with no decimals in the current culture.
                        if (belgeler.Count == 0)
                            return Results.NotFound(new
                            {
                                error = true,
                                message = alt > 0
                                    ? $"Bu plasiyer için {alt:N0} TL üzeri bakiyeli cari bulunamadı."
                                    : "Bu plasiyer için bakiyeli cari bulunamadı."
                            });

                        var pdf = pdfService.Generate(belgeler);
                        // The file name carries the N0-formatted threshold when alt is above 0 and
                        // " (Tumu)" otherwise.
                        var etiket = alt > 0 ? $" ({alt:N0} TL ustu)" : " (Tumu)";
                        return Results.File(pdf, "application/pdf", $"Mutabakat - {plasiyer}{etiket}.pdf");
                    }

                    // Reached only when both cari and plasiyer are blank or missing.
                    return Results.BadRequest(new { error = true, message = "cari veya plasiyer parametresi zorunlu." });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Mutabakat PDF üretilemedi — cari={Cari}, plasiyer={Plasiyer}", cari, plasiyer);
                    return Results.Json(
                        ErrorResponse.From("Mutabakat raporu oluşturulamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            });

        // ---------- Fabrika sipariş önerisi ----------

        g.MapGet("/fabrika-siparis-onerisi",
            async (int? hedefAy, HttpContext ctx, IFabrikaSiparisRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                // Only Yonetici and Depocu reach this route and the other fabrika-siparis-onerisi
                // routes; Plasiyer and Mudur are refused.
                IResult? denied = ctx.RequireScope(Yonetici, Depocu);
                if (denied is not null) return denied;

                // hedefAy defaults to 2 and is clamped to 1..4: 0 becomes 1, 7 becomes 4 and 3
                // stays 3. The clamped value is sent to the repository and echoed back as HedefAy.
                var ay = Math.Clamp(hedefAy ?? 2, 1, 4);
                try
                {
                    var liste = await repo.GetOneriListesiAsync(ay, ct);
                    return Results.Json(new FabrikaSiparisRaporDto { HedefAy = ay, Satirlar = liste });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Fabrika sipariş önerisi raporu alınamadı — hedefAy={Ay}", ay);
                    return Results.Json(
                        ErrorResponse.From("Fabrika sipariş önerisi raporu alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<FabrikaSiparisRaporDto>();

        // Ürün gizleme
        g.MapPost("/fabrika-siparis-onerisi/engelle",
            async (FabrikaEngelleIstekDto body, HttpContext ctx, IFabrikaSiparisRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Depocu);
                if (denied is not null) return denied;

                // GrupAnahtari must contain non-whitespace text; this error uses ErrorResponse.Of
                // with an explicit 400 instead of the anonymous objects the report routes use.
                if (string.IsNullOrWhiteSpace(body.GrupAnahtari))
                    return Results.Json(ErrorResponse.Of("grupAnahtari zorunlu."), statusCode: StatusCodes.Status400BadRequest);

                try
                {
                    // The user id is stored with the hide entry and is null when there is no
                    // identity.
                    int? kullaniciId = ctx.GetAuthIdentity()?.KullaniciId;
                    // The key and the optional name are trimmed before they reach the repository,
                    // and the unhide route trims its key the same way, so requests that differ
                    // only in surrounding spaces line up.
                    await repo.EngelleAsync(body.GrupAnahtari.Trim(), body.GrupAd?.Trim(), kullaniciId, ct);
                    // A successful hide returns 204 with no body.
                    return Results.NoContent();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Fabrika önerisi engelleme hatası — {Anahtar}", body.GrupAnahtari);
                    return Results.Json(
                        ErrorResponse.From("Ürün gizlenemedi.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            });

        // Gizlemeyi geri alma
        g.MapPost("/fabrika-siparis-onerisi/engel-kaldir",
            async (FabrikaEngelKaldirIstekDto body, HttpContext ctx, IFabrikaSiparisRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Depocu);
                if (denied is not null) return denied;

                if (string.IsNullOrWhiteSpace(body.GrupAnahtari))
                    return Results.Json(ErrorResponse.Of("grupAnahtari zorunlu."), statusCode: StatusCodes.Status400BadRequest);

                try
                {
                    // The repository reports whether an entry existed; false becomes 404 rather
                    // than a 204.
                    var bulundu = await repo.EngelKaldirAsync(body.GrupAnahtari.Trim(), ct);
                    return bulundu ? Results.NoContent() : Results.NotFound(ErrorResponse.Of("Engel kaydı bulunamadı."));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Fabrika önerisi engel kaldırma hatası — {Anahtar}", body.GrupAnahtari);
                    return Results.Json(
                        ErrorResponse.From("Gizleme geri alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            });

        // Gizli ürün listesi
        g.MapGet("/fabrika-siparis-onerisi/engelliler",
            async (HttpContext ctx, IFabrikaSiparisRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Depocu);
                if (denied is not null) return denied;

                try
                {
                    // Returns the stored hidden entries exactly as the repository gives them.
                    return Results.Json(await repo.GetEngellilerAsync(ct));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Fabrika önerisi engelli listesi alınamadı");
                    return Results.Json(
                        ErrorResponse.From("Gizli ürün listesi alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<FabrikaEngelDto>>();

        // Muadil grup üyeleri
        g.MapGet("/fabrika-siparis-onerisi/muadil-uyeler",
            async (HttpContext ctx, IMuadilRepository repo, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
            {
                IResult? denied = ctx.RequireScope(Yonetici, Depocu);
                if (denied is not null) return denied;

                try
                {
                    // Reads the groups through IMuadilRepository, not through the fabrika
                    // repository that the other routes in this block use.
                    return Results.Json(await repo.GetGruplarAsync(ct));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Fabrika önerisi muadil üyeleri alınamadı");
                    return Results.Json(
                        ErrorResponse.From("Muadil grup üyeleri alınamadı.", ex, env),
                        statusCode: StatusCodes.Status500InternalServerError);
                }
            })
            .Produces<List<MuadilGrupDto>>();

        // Returns the original builder rather than the group, so the caller keeps chaining on it.
        return app;
    }

    /// <summary>
    /// Splits a comma list, trims each part, drops empty parts and removes case-insensitive
    /// duplicates, keeping the first spelling; null, empty or whitespace input gives a new empty
    /// list. Example: " A, b ,,a" gives ["A", "b"].
    /// </summary>
    private static List<string> VirgulluListe(string? csv)
        => string.IsNullOrWhiteSpace(csv) ? new() : csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Resolves an optional date range: a blank side takes its default (the first day of the
    /// current Turkish month, or today), a malformed side fails with its message in hata, and an
    /// end before the start also fails. Returns true only when both out dates form a valid range.
    /// </summary>
    private static bool TarihAraligiCoz(string? baslangic, string? bitis, out DateOnly bas, out DateOnly bit, out string? hata)
    {
        hata = null;
        var nowTr = DateTime.UtcNow.AddHours(3);
        var bugun = DateOnly.FromDateTime(nowTr);
        // bas and bit get their defaults before TryParseExact runs, because a blank input skips
        // the parse and the default has to remain in place.
        bas = new DateOnly(bugun.Year, bugun.Month, 1);
        bit = bugun;
        if (!string.IsNullOrWhiteSpace(baslangic) && !DateOnly.TryParseExact(baslangic, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bas))
            { hata = "baslangic yyyy-MM-dd formatında olmalı."; return false; }
        if (!string.IsNullOrWhiteSpace(bitis) && !DateOnly.TryParseExact(bitis, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bit))
            { hata = "bitis yyyy-MM-dd formatında olmalı."; return false; }
        // Runs after the defaults are merged, so a lone baslangic later than today, with no bitis,
        // fails here.
        if (bit < bas) { hata = "bitis < baslangic."; return false; }
        return true;
    }

    /// <summary>
    /// Returns a 403 JSON result when the caller's identity may not access the plasiyer, or null so
    /// the caller continues; without an identity, no check is made.
    /// </summary>
    private static async Task<IResult?> PlasiyerErisimYoksa(HttpContext ctx, IAuthScopeService scope, string plasiyer, CancellationToken ct)
    {
        var identity = ctx.GetAuthIdentity();
        if (identity is not null && !await scope.CanAccessPlasiyerAsync(plasiyer, identity, ct))
            return Results.Json(new { error = true, message = "Bu plasiyere erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);
        return null;
    }

    // Cari düzeyi kapsam doğrulaması.
    private static async Task<IResult?> CariErisimYoksa(HttpContext ctx, IAuthScopeService scope, string cari, CancellationToken ct)
    {
        // Same shape as PlasiyerErisimYoksa but asks CanAccessCariAsync; a null identity again
        // leads to a null result.
        var identity = ctx.GetAuthIdentity();
        if (identity is not null && !await scope.CanAccessCariAsync(cari, identity, ct))
            return Results.Json(new { error = true, message = "Bu cariye erişiminiz yok." }, statusCode: StatusCodes.Status403Forbidden);
        return null;
    }
}
