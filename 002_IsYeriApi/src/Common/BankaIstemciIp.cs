using System.Net;
using System.Net.Sockets;

namespace IsYeriApi.Common;

/// <summary>
/// Normalizes the client IP sent to the banks.
/// </summary>
/// <remarks>
/// Only a valid IPv4 address is forwarded; otherwise the value is empty.
/// </remarks>
public static class BankaIstemciIp
{
    public static string Alan(string? istemciIp)
    {
        return string.IsNullOrWhiteSpace(istemciIp)
               || !IPAddress.TryParse(istemciIp.Trim(), out var ip)
               || ip.AddressFamily != AddressFamily.InterNetwork
            ? string.Empty
            : ip.ToString();
    }
}
