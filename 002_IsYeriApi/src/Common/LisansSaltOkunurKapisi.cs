/*
 * Decides whether read-only license mode should block a request: a missing method, GET, HEAD and
 * OPTIONS never count as writes, and any other method counts as one unless its path matches an
 * allowed pattern through YolDeseni.
 */
using Microsoft.AspNetCore.Http;

namespace IsYeriApi.Common;

/// <summary>
/// Salt okunurda kesilmeyecek yollar.
/// </summary>
public static class LisansSaltOkunurKapisi
{
    /// <summary>
    /// Any path matching one of these patterns passes in read-only mode whatever its method, so
    /// each entry added here widens what stays writable.
    /// </summary>
    private static readonly string[] IzinliDesenler =
        [
            "/login", "/logout",
            "/device-tokens", "/device-tokens/*",
            "/presence/heartbeat", "/presence/offline",
            "/events", "/istemci/cokme",
            "/bildirimler/okundu", "/messaging/conversations/*/read",
            "/stoklar/liste/pdf",
            "/geri-bildirim", "/geri-bildirim/*/mesaj", "/geri-bildirim/*/coz",
            "/gelistirici/*",
            "/gelistirici/*/*",
            "/gelistirici/eirsaliye/*/*/gonder",
            "/gelistirici/eirsaliye/*/*/bagla",
            "/gelistirici/eirsaliye/bosluk/*/kapat",
            "/pos/odeme/3d-baslat", "/pos/odeme/iptal", "/pos/odeme/iade",
            "/pos/odeme/*/mikro-aktarildi",
            "/firma/logo", "/firma/logo/koyu", "/firma/kase/*",
        ];

    /// <summary>
    /// Salt okunurda bu istek yazma sayılıp kesilecek mi? GET/HEAD/OPTIONS ve izinli
    /// yollar yazma sayılmaz.
    /// </summary>
    public static bool YazmaSayilir(string? metot, string yol)
    {
        // A null method is not treated as a write, so such a request is never blocked here.
        if (metot is null) return false;
        if (HttpMethods.IsGet(metot) || HttpMethods.IsHead(metot)
                || HttpMethods.IsOptions(metot)) return false;
        // Only non-read methods reach the pattern check, and a match means the request is let
        // through.
        return !YolDeseni.HerhangiBiriEsler(IzinliDesenler, yol);
    }
}
