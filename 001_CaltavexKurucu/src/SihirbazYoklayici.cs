/*
 * Checks whether a local HTTP endpoint answers, using a raw socket instead of an HTTP client.
 * Durum rejects any address that is not plain http to localhost or loopback. It then connects to
 * IPv4 loopback with a time limit, sends a minimal GET and reads only far enough to get the status
 * line, which DurumSatiri turns into -1, 0 or 1.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Caltavex.Kurucu;

/// <summary>
/// Kurulum sihirbazının yerel adresini yoklar. Bütün istekler zaman aşımıyla sınırlıdır.
/// </summary>
internal static class SihirbazYoklayici
{
    /// <summary>
    /// Yalnız localhost adresleri yoklanır. -1: ulaşılamadı ya da geçersiz yanıt, 0: 404, 1: 2xx/3xx yanıt.
    /// </summary>
    internal static int Durum(string adres, int zamanAsimiMs = 3000)
    {
        // The host check is on the text only; the connection below always goes to IPv4 loopback on
        // the URI's port.
        if (!Uri.TryCreate(adres, UriKind.Absolute, out Uri hedef)
            || hedef.Scheme != Uri.UriSchemeHttp
            || hedef.Host is not ("localhost" or "127.0.0.1"))
            return -1;

        try
        {
            using var soket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            { ReceiveTimeout = zamanAsimiMs, SendTimeout = zamanAsimiMs };
            IAsyncResult baglanti = soket.BeginConnect(IPAddress.Loopback, hedef.Port, null, null);
            // Waiting on the handle bounds the connect time, because the socket timeouts cover
            // only send and receive.
            if (!baglanti.AsyncWaitHandle.WaitOne(zamanAsimiMs)) return -1;
            soket.EndConnect(baglanti);

            string istek = $"GET {hedef.PathAndQuery} HTTP/1.1\r\nHost: localhost:{hedef.Port}" +
                           "\r\nUser-Agent: CaltavexKurulum\r\nConnection: close\r\n\r\n";
            soket.Send(Encoding.ASCII.GetBytes(istek));

            byte[] cevap = new byte[256];
            int okunan = 0;
            while (okunan < cevap.Length)
            {
                int bu = soket.Receive(cevap, okunan, cevap.Length - okunan, SocketFlags.None);
                if (bu <= 0) break;
                okunan += bu;
                // Reading stops at the first newline or at 256 bytes, since only the status line
                // is needed.
                if (Array.IndexOf(cevap, (byte)'\n', 0, okunan) >= 0) break;
            }
            return DurumSatiri(Encoding.ASCII.GetString(cevap, 0, okunan));
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException or IOException)
        {
            return -1;
        }
    }

    /// <summary>Yalnız durum satırındaki numara sayılır; gövde yanıtındaki "404" bundan etkilenmez.</summary>
    internal static int DurumSatiri(string yanit)
    {
        int bosluk = yanit.IndexOf(' ');
        // In "HTTP/1.1 404 Not Found" the first space is at index 8, and the three digits after it
        // are parsed. A shorter reply gives -1. So 404 gives 0, 302 gives 1 and 500 gives -1.
        if (!yanit.StartsWith("HTTP/", StringComparison.Ordinal) || bosluk < 0 || yanit.Length < bosluk + 4)
            return -1;
        if (!int.TryParse(yanit.AsSpan(bosluk + 1, 3), NumberStyles.None, CultureInfo.InvariantCulture, out int durum))
            return -1;
        if (durum == 404) return 0;
        return durum is >= 200 and < 400 ? 1 : -1;
    }
}
