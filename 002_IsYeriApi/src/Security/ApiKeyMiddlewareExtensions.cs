using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Security;

/// <summary>
/// Kimlik doğrulama: <c>Authorization: Bearer &lt;token&gt;</c> APP_TOKENS'ta doğrulanır ve kimlik isteğe
/// bağlanır; token yoksa, açıksa eski <c>x-api-key</c> anahtarı (Security:ApiKey) kimliksiz tam yetki verir.
/// Kapsam kararı uçlarda <see cref="RequireScope"/> ile verilir.
/// </summary>
public static class ApiKeyMiddlewareExtensions
{
    public const string ApiKeyBasligi = "x-api-key";
    private const string KimlikAnahtari = "IsYeriApi.AuthIdentity";
    private const string AnahtarAnahtari = "IsYeriApi.LegacyApiKey";

    private static readonly string[] TamErisimScopelari = [AuthScope.SalesYonetici, AuthScope.SalesGelistirici, AuthScope.SalesMuhasebeci];

    public static IApplicationBuilder UseApiKeyAuthentication(this IApplicationBuilder app) =>
        app.Use(async (context, next) =>
        {
            var token = BearerToken(context);
            if (token is not null)
            {
                var depo = context.RequestServices.GetRequiredService<IAuthTokenRepository>();
                TokenValidationResult? kimlik;
                try
                {
                    kimlik = await depo.ValidateAsync(token, context.RequestAborted);
                }
                catch (VeritabaniErisilemezException ex)
                {
                    var env = context.RequestServices.GetRequiredService<IHostEnvironment>();
                    await Results.Json(ErrorResponse.From(VeritabaniErisilemezException.KullaniciMesaji, ex, env), statusCode: 503)
                        .ExecuteAsync(context);
                    return;
                }
                if (kimlik is not null)
                {
                    context.Items[KimlikAnahtari] = kimlik;
                    // Kayan oturum: kalan ömrü eşiğin altına inen token uzatılır; veritabanına ulaşılamazsa istek yine sürer.
                    if (TokenOmru.KayanOturumAcik(context.RequestServices.GetRequiredService<IConfiguration>())
                        && TokenOmru.YeniSonKullanma(kimlik.SonKullanmaUtc, DateTime.UtcNow) is { } yeniSonKullanma)
                    {
                        try { await depo.UzatAsync(token, yeniSonKullanma, context.RequestAborted); }
                        catch (VeritabaniErisilemezException) { }
                    }
                    // Demo hesabı salt okunur: izinli yollar dışındaki yazmalar reddedilir.
                    if (kimlik.DemoSaltOkunur && DemoSaltOkunurKapisi.YazmaSayilir(context.Request.Method, context.Request.Path.Value ?? "/"))
                    {
                        await ApiResults.Forbidden("Demo hesabı salt okunurdur.").ExecuteAsync(context);
                        return;
                    }
                }
            }
            else if (context.Request.Headers[ApiKeyBasligi].ToString() is { Length: > 0 } anahtar)
            {
                var ayar = context.RequestServices.GetRequiredService<IOptionsMonitor<ApiSecurityOptions>>().CurrentValue;
                if (ayar.LegacyApiKeyFallbackEnabled && ayar.ApiKey.Length > 0
                    && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(anahtar), System.Text.Encoding.UTF8.GetBytes(ayar.ApiKey)))
                {
                    context.Items[AnahtarAnahtari] = true;
                }
            }
            await next();
        });

    private static string? BearerToken(HttpContext context)
    {
        var raw = context.Request.Headers.Authorization.ToString();
        if (!raw.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var t = raw["Bearer ".Length..].Trim();
        return t.Length > 0 ? t : null;
    }

    /// <summary>İsteğe bağlanan token kimliği; anahtarla gelen ya da kimliksiz istekte null.</summary>
    public static TokenValidationResult? GetAuthIdentity(this HttpContext context) =>
        context.Items.TryGetValue(KimlikAnahtari, out var v) ? v as TokenValidationResult : null;

    private static bool AnahtarlaGeldi(HttpContext context) => context.Items.ContainsKey(AnahtarAnahtari);

    /// <summary>
    /// Null: istek sürebilir. Kimlik de anahtar da yoksa 401; kimliğin kapsamı istenenler arasında
    /// değilse 403. Geliştirici her kapsamı, muhasebeci yönetici kapsamını karşılar; kapsam verilmezse her kimlik geçer.
    /// </summary>
    public static IResult? RequireScope(this HttpContext context, params string[] scopes)
    {
        if (AnahtarlaGeldi(context)) return null;
        var kimlik = context.GetAuthIdentity();
        if (kimlik is null) return ApiResults.Unauthorized("Bu işlem için oturum gerekli.");
        if (scopes.Length == 0 || kimlik.Scope == AuthScope.SalesGelistirici || scopes.Contains(kimlik.Scope, StringComparer.Ordinal)) return null;
        if (kimlik.Scope == AuthScope.SalesMuhasebeci && scopes.Contains(AuthScope.SalesYonetici, StringComparer.Ordinal)) return null;
        return ApiResults.ScopeDenied("Bu işlem için yetkiniz yok.");
    }

    /// <summary>Yönetici, geliştirici ve muhasebeci bütün carileri ve plasiyerleri görür.</summary>
    public static bool HasFullAccess(this TokenValidationResult? kimlik) =>
        kimlik is not null && TamErisimScopelari.Contains(kimlik.Scope, StringComparer.Ordinal);

    public static bool IsMuhasebeci(TokenValidationResult? kimlik) => kimlik?.Scope == AuthScope.SalesMuhasebeci;

    /// <summary>Kimliği olan ama tam erişimi olmayan çağıran (plasiyer, müdür, depocu, müşteri).</summary>
    public static bool IsOzelGizliYetkisiz(this HttpContext context) =>
        context.GetAuthIdentity() is { } kimlik && !kimlik.HasFullAccess();

    /// <summary>Kısıtlı çağıranın oturumundaki temsilci kodları; tam erişimde ya da kimliksiz istekte null.</summary>
    public static async Task<string?> GetAccessibleTemsilciKoduAsync(this IAuthScopeService scope, HttpContext context) =>
        context.GetAuthIdentity() is { } kimlik && !kimlik.HasFullAccess()
            ? await scope.GetTemsilciKodlariAsync(kimlik.KullaniciId, context.RequestAborted)
            : null;

    /// <summary>Anahtarla gelen ve tam erişimli çağıran her kodu görür; diğerleri yalnız kendi plasiyer kodlarını.</summary>
    public static async Task<bool> IsOwnedTemsilciCodeAsync(this IAuthScopeService scope, HttpContext context, string temsilciKodu)
    {
        if (AnahtarlaGeldi(context)) return true;
        var kimlik = context.GetAuthIdentity();
        if (kimlik is null) return false;
        return kimlik.HasFullAccess() || await scope.CanAccessPlasiyerAsync(temsilciKodu, kimlik, context.RequestAborted);
    }
}
