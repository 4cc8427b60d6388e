/*
 * Maps the HTTP endpoints under /faturalar/gib for sending an invoice, identified by series and
 * sequence number, to GİB and for managing the send queue. Every handler follows the same pattern.
 * It first checks the shared scope, and where it needs a user it resolves the caller's identity.
 * It then calls either IFaturaGonderimService, for direct send, status and number approval, or
 * IFaturaKuyrukRepository, for queue add, withdraw, list and resume. Results are returned as JSON,
 * and unexpected exceptions are logged and turned into a 500 ErrorResponse.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>İstemci gönderim istekleri — sıraya alma + GİB durum sorgusu.</summary>
public static class FaturaGonderimEndpoints
{
    /// <summary>
    /// The single scope checked by all seven endpoints below, so changing it changes access to the
    /// whole group.
    /// </summary>
    private const string GonderRolu = "sales:gelistirici";

    public static IEndpointRouteBuilder MapFaturaGonderimEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, for example "/durum" is served at
        // /faturalar/gib/durum.
        var group = app.MapGroup("/faturalar/gib");

        // seri and sira are bound from the query string here, unlike the POST handlers, which read
        // them from the JSON body.
        group.MapGet("/durum", async (string seri, int sira, HttpContext ctx, IFaturaGonderimService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            // When RequireScope returns a result, the handler returns it as is and never reaches
            // the service.
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;

            try
            {
                var dto = await service.DurumAsync(seri, sira, ct);
                return Results.Json(dto);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura gönderim durumu alınamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Gönderim durumu alınamadı.", ex, env), statusCode: 500);
            }
        });

        // Sends the invoice immediately and maps each failure kind to its own status code.
        group.MapPost("/gonder", async (FaturaGibGonderRequest request, HttpContext ctx, IFaturaGonderimService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            // The user code falls back to KullaniciAdi when MikroKullaniciAdi is null; the other
            // handlers repeat the same fallback.
            var kullaniciKodu = identity.MikroKullaniciAdi ?? identity.KullaniciAdi;

            try
            {
                var sonuc = await service.GonderAsync(request.Seri, request.Sira, kullaniciKodu, ct);
                return Results.Json(sonuc);
            }
            catch (FaturaGonderilemezException ex)
            {
                // The first matching catch wins, so this 409 and the 503 below must stay ahead of
                // the general Exception handler. Neither path is logged.
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 409);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(ErrorResponse.Of(ex.Message), statusCode: 503);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura GİB'e gönderilemedi — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Fatura gönderilemedi.", ex, env), statusCode: 500);
            }
        });

        group.MapPost("/numara-onay", async (FaturaGibGonderRequest request, HttpContext ctx, IFaturaGonderimService service, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            try
            {
                // The service reports refusal through Onaylandi rather than by throwing, so a
                // refusal becomes a 409 carrying its Mesaj instead of reaching the catch.
                var sonuc = await service.NumaraOnaylaAsync(request.Seri, request.Sira, identity.MikroKullaniciAdi ?? identity.KullaniciAdi, ct);
                return sonuc.Onaylandi
                    ? Results.Json(sonuc.Durum)
                    : Results.Json(ErrorResponse.Of(sonuc.Mesaj), statusCode: 409);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "GİB numarası onaylanamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Kayma onaylanamadı.", ex, env), statusCode: 500);
            }
        });

        // Adds the invoice to the send queue instead of sending it now.
        group.MapPost("/kuyruk", async (FaturaGibGonderRequest request, HttpContext ctx, IFaturaKuyrukRepository kuyruk, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            try
            {
                // Both the numeric KullaniciId and the resolved user code are passed. A null row
                // means no matching invoice, which becomes a 404.
                var satir = await kuyruk.SirayaAlAsync(request.Seri, request.Sira, identity.KullaniciId, identity.MikroKullaniciAdi ?? identity.KullaniciAdi, ct);
                if (satir is null) return Results.Json(ErrorResponse.Of("Fatura bulunamadı."), statusCode: 404);

                logger.LogInformation("GİB kuyruğu: {Seri}-{Sira} sıraya alındı ({Durum}, {SiraNo}.) — {Kim}",
                    satir.Seri, satir.Sira, satir.Durum, satir.SiraNo?.ToString() ?? "-", identity.KullaniciAdi ?? "?");
                return Results.Json(FaturaKuyrukSatirDto.Cevir(satir));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura sıraya alınamadı — {Seri}/{Sira}", request.Seri, request.Sira);
                return Results.Json(ErrorResponse.From("Fatura sıraya alınamadı.", ex, env), statusCode: 500);
            }
        });

        group.MapDelete("/kuyruk", async (string seri, int sira, HttpContext ctx, IFaturaKuyrukRepository kuyruk, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;

            try
            {
                // VazgecAsync returns false when the document is not in a state that can be
                // withdrawn, which the message explains as sending possibly having started. That
                // case returns 409, not 404.
                var silindi = await kuyruk.VazgecAsync(seri, sira, ct);
                if (!silindi) return Results.Json(ErrorResponse.Of("Bu belge sırada değil — gönderim başlamış olabilir."), statusCode: 409);

                logger.LogInformation("GİB kuyruğu: {Seri}-{Sira} sıradan çıkarıldı.", seri, sira);
                return Results.Json(new { seri, sira, durum = "VAZGECILDI" });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura sıradan çıkarılamadı — {Seri}/{Sira}", seri, sira);
                return Results.Json(ErrorResponse.From("Fatura sıradan çıkarılamadı.", ex, env), statusCode: 500);
            }
        });

        // This handler and the DELETE handler do not resolve an identity; only the scope check
        // guards them.
        group.MapGet("/kuyruk", async (HttpContext ctx, IFaturaKuyrukRepository kuyruk, ILogger<Program> logger, IHostEnvironment env, bool? gecmis, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;

            try
            {
                // A missing or false gecmis lists only active rows, capped at 500. gecmis=true
                // includes history, capped at 100.
                var sadecAktif = !(gecmis ?? false);
                var satirlar = await kuyruk.ListeAsync(sadecAktif, sadecAktif ? 500 : 100, ct);
                var ayar = await kuyruk.AyarGetirAsync(ct);
                // The count is taken from the fetched rows only. With gecmis=true it therefore
                // counts SIRADA rows among at most 100 returned rows, not across the whole queue.
                var siradaSayisi = satirlar.Count(s => s.Durum == "SIRADA");

                var liste = new List<FaturaKuyrukSatirDto>();
                liste.AddRange(satirlar.Select(FaturaKuyrukSatirDto.Cevir));
                // The summary combines the queue settings, meaning active, paused and pause
                // reason, with the count and the converted rows.
                return Results.Json(new FaturaKuyrukOzetDto(ayar.Aktif, ayar.Duraklatildi, ayar.DuraklatmaNedeni, siradaSayisi, liste));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura kuyruğu okunamadı.");
                return Results.Json(ErrorResponse.From("Kuyruk okunamadı.", ex, env), statusCode: 500);
            }
        });

        group.MapPost("/kuyruk/devam", async (HttpContext ctx, IFaturaKuyrukRepository kuyruk, ILogger<Program> logger, IHostEnvironment env, CancellationToken ct) =>
        {
            if (ctx.RequireScope(GonderRolu) is { } reject) return reject;
            var identity = ctx.GetAuthIdentity();
            if (identity is null) return ApiResults.Unauthorized("Kimlik yok.");

            try
            {
                // The caller's KullaniciId is passed along with the resume request, and the action
                // is logged at warning level so that it stands out in logs.
                await kuyruk.DevamEtAsync(identity.KullaniciId, ct);
                logger.LogWarning("GİB kuyruğu DEVAM ettirildi — {Kim}", identity.KullaniciAdi ?? "?");
                return Results.Json(new { ok = true });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatura kuyruğu devam ettirilemedi.");
                return Results.Json(ErrorResponse.From("Kuyruk devam ettirilemedi.", ex, env), statusCode: 500);
            }
        });

        return app;
    }
}

/// <summary>
/// The JSON body shared by the gonder, numara-onay and kuyruk POST endpoints.
/// </summary>
public sealed record FaturaGibGonderRequest(string Seri, int Sira);
