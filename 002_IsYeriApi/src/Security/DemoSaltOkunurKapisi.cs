using IsYeriApi.Common;
using Microsoft.AspNetCore.Http;

namespace IsYeriApi.Security;

/// <summary>
/// Salt-okunur demo sunucusunda bir isteğin yazma sayılıp sayılmadığını belirler:
/// GET/HEAD/OPTIONS dışındaki istekler, izin listesindeki yollar hariç, yazma sayılır.
/// </summary>
public static class DemoSaltOkunurKapisi
{
    private static readonly string[] IzinliDesenler =
    [
        "/login",
        "/logout",
        "/device-tokens",
        "/device-tokens/*",
        "/presence/heartbeat",
        "/presence/offline",
        "/bildirimler/okundu",
        "/messaging/conversations/*/read",
        "/events",
        "/istemci/cokme",
        "/stoklar/liste/pdf",
    ];

    public static bool YazmaSayilir(string? metot, string yol)
    {
        // A null method is never counted as a write.
        if (metot is null) return false;

        // GET/HEAD/OPTIONS salt-okunur; POST/PUT/PATCH/DELETE demo gerçekliğini bozar.
        if (HttpMethods.IsGet(metot)
            || HttpMethods.IsHead(metot)
            || HttpMethods.IsOptions(metot))
        {
            return false;
        }

        // Any method other than GET, HEAD or OPTIONS counts as a write unless the path matches an
        // allowed pattern.
        return !IzinliDesenler.Any(d => YolEsler(d, yol));
    }

    private static bool YolEsler(string desen, string yol) => YolDeseni.Esler(desen, yol);
}
