/*
 * Accepts batches of client usage events at POST /events and checks scopes and session. Each
 * incoming item becomes an EventLogKayit, and all of them are written with one InsertBatchAsync
 * call. The session id, X-App-Version header and client platform are read once per batch and
 * copied onto every record, while the user and app id come from the authenticated identity.
 * Free-text fields are trimmed and capped by the Trim and SerializeEkVeri helpers, and event types
 * outside AllowedTipler are stored as ozel.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Events;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;

namespace IsYeriApi.Endpoints;

public static class EventEndpoints
{
    // Tip whitelist — İstemci keyfi değer gönderirse `ozel` kabul edilir.
    private static readonly HashSet<string> AllowedTipler = new(StringComparer.OrdinalIgnoreCase)
    {
        "ekran_acildi", "ekran_kapandi", "buton_tiklandi", "menu_secildi",
        "arama_yapildi", "hata_gosterildi", "oturum_baslangic", "oturum_bitis",
        "ozel"
    };

    // Tek batch'te en fazla 200 event; üstü reddedilir.
    private const int MaxBatchSize = 200;
    /// <summary>
    /// Character limits applied by Trim to each field; the X-App-Version header uses its own limit
    /// of 32.
    /// </summary>
    private const int MaxEkranLen = 64;
    private const int MaxHedefLen = 128;
    private const int MaxOturumIdLen = 64;
    /// <summary>
    /// Applied by SerializeEkVeri to the length of the serialized JSON string.
    /// </summary>
    private const int MaxEkVeriBytes = 4096;

    public static IEndpointRouteBuilder MapEventEndpoints(this IEndpointRouteBuilder app)
    {
        // ─── POST /events ─────────────────────────────────────────────────────
        app.MapPost("/events", async (
            SendEventsRequest request,
            HttpContext httpContext,
            IEventLogRepository repo,
            ILogger<Program> logger,
            IHostEnvironment env,
            CancellationToken ct) =>
        {
            // This scope list differs from the device-token one: it includes sales:gelistirici but
            // not sales:kullanici or customer:self.
            var needed = new[] {
                "sales:yonetici",
                "sales:plasiyer",
                "sales:mudur",
                "sales:depocu",
                "sales:gelistirici",
            };
            var denied = httpContext.RequireScope(needed);
            if (denied is not null)
                return denied;

            var identity = httpContext.GetAuthIdentity();
            if (identity is null)
                return Results.Json(new { error = true, message = "Oturum gerekli." }, statusCode: 401);

            if (request.Eventler is null || request.Eventler.Count == 0)
                return Results.BadRequest(new { error = true, message = "Event listesi boş." });

            // Checked on the raw count, before blank entries are dropped, so a batch of 201 items
            // is rejected even if some would be skipped.
            if (request.Eventler.Count > MaxBatchSize)
                return Results.BadRequest(new { error = true, message =
                    $"Batch en fazla {MaxBatchSize} event içerebilir." });

            // Batch'in tüm event'leri request-level OturumId ile kaydedilir.
            var reqOturumId = Trim(request.OturumId, MaxOturumIdLen);

            // İstemci platformu User-Agent'tan batch başına bir kez tespit edilir.
            var uaHeader = httpContext.Request.Headers.UserAgent.FirstOrDefault();
            var appVersionHeader = Trim(httpContext.Request.Headers["X-App-Version"].FirstOrDefault(), 32);
            // Either header may be absent; Trim returns null for a missing or blank version.
            var istemciPlat = IstemciPlatformu.Tespit(uaHeader);

            var kayitlar = new List<EventLogKayit>(request.Eventler.Count);
            foreach (var d in request.Eventler)
            {
                // Items with a blank type are skipped silently rather than failing the whole
                // batch.
                if (string.IsNullOrWhiteSpace(d.Tip)) continue;
                // Whitelisted types are stored lowercased, so Ekran_Acildi becomes ekran_acildi;
                // anything else, such as tiklama, becomes ozel.
                var safeTip = AllowedTipler.Contains(d.Tip) ? d.Tip.ToLowerInvariant() : "ozel";

                kayitlar.Add(new EventLogKayit(
                    identity.KullaniciId,
                    reqOturumId,
                    identity.AppId,
                    safeTip,
                    Trim(d.Ekran, MaxEkranLen),
                    Trim(d.Hedef, MaxHedefLen),
                    d.SuresMs is >= 0 ? d.SuresMs : null,
                    SerializeEkVeri(d.EkVeri),
                    d.ZamanUtc,
                    appVersionHeader,
                    istemciPlat));
            }

            // Happens when every item in the batch had a blank type.
            if (kayitlar.Count == 0)
                return Results.BadRequest(new { error = true, message = "Geçerli event yok." });

            try
            {
                // The response reports the count returned by the repository, not the count of
                // records built.
                int yazilan = await repo.InsertBatchAsync(kayitlar, ct);
                var response = new SendEventsResponse(true, yazilan);
                return Results.Json(response);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Event batch yazılamadı — kullaniciId: {Id}, adet: {Adet}",
                    identity.KullaniciId, kayitlar.Count);
                return Results.Json(ErrorResponse.From("Event'ler kaydedilemedi.", ex, env),
                    statusCode: 500);
            }
        });

        return app;
    }

    private static string? Trim(string? value, int max)
    {
        // Blank input yields null rather than an empty string. Otherwise the trimmed value is cut
        // to max, so a 70-character screen name keeps its first 64 characters.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }

    private static string? SerializeEkVeri(Dictionary<string, string>? ekVeri)
    {
        // An empty dictionary is treated like null, so no JSON such as {} is stored.
        if (ekVeri is null || ekVeri.Count == 0) return null;
        var json = JsonSerializer.Serialize(ekVeri);
        return json.Length > MaxEkVeriBytes ? json[..MaxEkVeriBytes] : json;
    }
}
