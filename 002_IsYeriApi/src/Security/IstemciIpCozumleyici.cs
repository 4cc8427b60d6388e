/*
 * Determines the client IP address for a request, trusting forwarding headers only when the direct
 * connection comes from loopback, as with a proxy on the same host. It prefers the last
 * CF-Connecting-IP value, then the rightmost non-blank X-Forwarded-For entry, and otherwise falls
 * back to the connection address; IPv4-mapped IPv6 addresses are reduced to plain IPv4.
 */
using System.Net;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace IsYeriApi.Security;

public static class IstemciIpCozumleyici
{
    public const string CloudflareBasligi = "CF-Connecting-IP";

    public const string XffBasligi = "X-Forwarded-For";

    public static string? Coz(HttpContext context)
    {
        var uzak = Normalize(context.Connection.RemoteIpAddress);
        // A missing remote address yields null; a non-loopback peer is returned as is, without
        // reading headers.
        if (uzak is null || !IPAddress.IsLoopback(uzak))
            return uzak?.ToString();

        var basliklar = context.Request.Headers;

        var cf = Ayristir(basliklar[CloudflareBasligi].LastOrDefault());
        if (cf is not null)
            return cf;

        var xff = SonHalka(basliklar[XffBasligi]);
        if (xff is not null)
            return xff;

        return uzak.ToString();
    }

    private static string? SonHalka(IEnumerable<string?> deger)
    {
        string? son = null;
        foreach (var baslik in deger)
        {
            if (string.IsNullOrWhiteSpace(baslik))
                continue;
            var bolumler = baslik.Split(',');
            for (int i = bolumler.Length - 1; i >= 0; i--)
            {
                if (string.IsNullOrWhiteSpace(bolumler[i]))
                    continue;
                son = bolumler[i];
                break;
            }
        }
        return Ayristir(son);
    }

    private static string? Ayristir(string? aday)
    {
        if (string.IsNullOrWhiteSpace(aday))
            return null;
        return !IPAddress.TryParse(aday.Trim(), out var ip) ? null : Normalize(ip).ToString();
    }

    private static IPAddress? Normalize(IPAddress? ip)
        => ip is { IsIPv4MappedToIPv6: true } ? ip.MapToIPv4() : ip;
}
