using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;

namespace IsYeriApi.Security;

/// <summary>Cari bazlı uçların erişim kapısı.</summary>
public static class CariErisimi
{
    /// <summary>
    /// Null: istek sürebilir. Oturum yoksa 401; kimlik cariye erişemiyorsa kapsam dışı cevabı.
    /// Anahtarla gelen istek cari kapsamına takılmaz.
    /// </summary>
    public static IResult? RequireCariAccess(this HttpContext context, IAuthScopeService scope, string cariKod)
    {
        if (context.RequireScope() is { } red) return red;
        if (context.GetAuthIdentity() is not { } kimlik) return null;
        return scope.CanAccessCariAsync(cariKod, kimlik, context.RequestAborted).GetAwaiter().GetResult()
            ? null
            : ApiResults.KapsamDisiCari(kimlik, "Cari bulunamadı.");
    }
}
