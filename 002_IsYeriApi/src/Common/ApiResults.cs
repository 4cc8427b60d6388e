/*
 * Builds JSON error results whose body holds error=true and a message, with status 403, 401, 400
 * or 409. KapsamDisiCari answers customer-scope callers with a 404 instead of a 403.
 */
using IsYeriApi.Application.Interfaces;
using Microsoft.AspNetCore.Http;

namespace IsYeriApi.Common;

public static class ApiResults
{
    public const string KapsamDisiMesaj = "Bu kayıt sizin kapsamınızda değil.";

    /// <summary>
    /// A null message falls back to KapsamDisiMesaj.
    /// </summary>
    public static IResult ScopeDenied(string mesaj = null)
        => Results.Json(new { error = true, message = mesaj ?? KapsamDisiMesaj }, statusCode: 403);

    public static IResult Forbidden(string mesaj)
        => Results.Json(new { error = true, message = mesaj }, statusCode: 403);

    public static IResult Unauthorized(string mesaj)
        => Results.Json(new { error = true, message = mesaj }, statusCode: 401);

    public static IResult BadRequest(string mesaj)
        => Results.Json(new { error = true, message = mesaj }, statusCode: 400);

    /// <summary>Müşteri (<c>customer:self</c>) kapsamında 404, diğer kapsamlarda 403 döner.</summary>
    public static IResult KapsamDisiCari(TokenValidationResult identity, string bulunamadiMesaj = null)
    {
        // This is an exact, case-sensitive comparison, so any other scope, including null, gets
        // the 403.
        if (identity.Scope != "customer:self") return ScopeDenied();
        return Results.NotFound(ErrorResponse.Of(bulunamadiMesaj ?? "Kayıt bulunamadı."));
    }

    public const string MerkezGerekliKod = "merkez_gerekli";
    public const string MerkezIzinsizYazmaMesaji = "Seçtiğiniz müşteri kullanılamıyor. Lütfen yeniden seçin.";

    public static IResult MerkezGerekli(string mesaj)
        => Results.Json(new { error = true, hata = MerkezGerekliKod, message = mesaj }, statusCode: 409);
}
