using System.Text.RegularExpressions;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Notifications;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Paket-eşli FCM istemci yapılandırması. Mobil uygulamalar, paket adlarına göre Firebase istemci
/// yapılandırmasını buradan indirir. Yanıt <c>Cache-Control: no-store</c> başlığıyla döner.
/// </summary>
public static partial class PushIstemciAyariEndpoints
{
    // Paket adı: harfle başlayan, noktayla ayrılmış en az iki bölüm.
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z][A-Za-z0-9_]*)+\z", RegexOptions.CultureInvariant)]
    private static partial Regex PaketDeseni();

    /// <summary>
    /// Null or empty is refused first, the length cap of 100 then bounds the input given to the
    /// regex; e.g. "com.example.app" passes, "app" or "1a.b" do not.
    /// </summary>
    internal static bool PaketGecerli(string paket) =>
        !string.IsNullOrEmpty(paket)
        && paket.Length <= 100
        && PaketDeseni().IsMatch(paket);

    public static IEndpointRouteBuilder MapPushIstemciAyariEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/push/firebase-istemci", async (
            string paket,
            HttpContext httpContext,
            FirebaseIstemciAyariSaglayici saglayici,
            CancellationToken ct) =>
        {
            // No scope argument is passed, so any scope accepted by RequireScope's parameterless
            // form suffices.
            var scopeReject = httpContext.RequireScope();
            if (scopeReject != null) return scopeReject;

            if (!PaketGecerli(paket))
                return Results.BadRequest(new { error = true, message = "Geçersiz paket adı." });

            // Set only after validation, so 400 replies don't carry it; the success body must not
            // be cached by proxies or the client.
            httpContext.Response.Headers.CacheControl = "no-store";

            var cevap = await saglayici.GetirAsync(paket, ct);
            // Serialized with YanitJson, so null fields are omitted rather than sent as null.
            return Results.Json(cevap, YanitJson);
        });

        return app;
    }

    // camelCase alan adları; boş alanlar yazılmaz.
    internal static readonly System.Text.Json.JsonSerializerOptions YanitJson = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}
