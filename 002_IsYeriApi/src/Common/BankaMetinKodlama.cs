/*
 * Turns bank request bodies and form fields into strings. Coz tries the declared charset first,
 * then strict UTF-8, then Latin-5, which accepts any byte, so it always returns a string.
 * FormAyristir splits the raw bytes on '&' and '=' and percent-decodes each part while it is still
 * bytes. Only then does it run Coz, so a character sent as several %XX bytes is rebuilt before
 * decoding. Keys are matched case-insensitively.
 */
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Bankaların gövde ve alan değerleri UTF-8, Windows-1254 ya da Latin-5
/// olarak gelebiliyor. Önce verilen charset'e göre, sonra katı UTF-8 ile
/// çözülür; hiçbiri tutmazsa Latin-5 kullanılır.
/// </summary>
public static class BankaMetinKodlama
{
    /// <summary>
    /// Throwing on invalid bytes is how Coz detects non-UTF-8 input and falls back; a lenient
    /// decoder would quietly insert replacement characters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8Kati = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Coz(ReadOnlySpan<byte> govde, string? charset = null)
    {
        if (govde.IsEmpty) return string.Empty;

        var fn = CharsetCoz(charset);
        if (fn is not null)
        {
            // Only the strict UTF-8 decoder can throw here; Latin5 and Latin1 map every byte.
            try { return fn(govde); } catch (DecoderFallbackException) { }
        }
        try { return Utf8Kati.GetString(govde); } catch (DecoderFallbackException) { }
        return Latin5(govde);
    }

    public static Dictionary<string, string> FormAyristir(ReadOnlySpan<byte> govde, string? charset = null)
    {
        var sonuc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (govde.IsEmpty) return sonuc;

        // Bol also returns empty ranges for repeated or trailing '&', which the next step skips.
        foreach (var r in Bol(govde, (byte)'&'))
        {
            var kayit = govde[r];
            if (kayit.IsEmpty) continue;
            var esit = kayit.IndexOf((byte)'=');
            // Example: "ad=%C4%B0" gives value bytes C4 B0, which UTF-8 decodes to 'İ'. A pair
            // without '=' is kept with an empty value.
            var anahtar = Coz(YuzdeCoz(esit < 0 ? kayit : kayit[..esit]), charset);
            // Pairs with an empty key, such as "=x", are dropped.
            if (anahtar.Length == 0) continue;
            var deger = esit < 0 ? string.Empty : Coz(YuzdeCoz(kayit[(esit + 1)..]), charset);
            // With a repeated key, the last value wins.
            sonuc[anahtar] = deger;
        }
        return sonuc;
    }

    private static Func<ReadOnlySpan<byte>, string>? CharsetCoz(string? charset)
    {
        if (string.IsNullOrWhiteSpace(charset)) return null;
        // Surrounding quotes are removed so charset="utf-8" is recognised; unknown names give
        // null, so Coz goes straight to UTF-8.
        var ad = charset.Trim().Trim('"').ToLowerInvariant();
        return ad switch
        {
            "utf-8" or "utf8" => b => Utf8Kati.GetString(b),
            "iso-8859-9" or "iso8859-9" or "latin5" or "cp1254" or "windows-1254" => Latin5,
            "iso-8859-1" or "iso8859-1" or "latin1" => Encoding.Latin1.GetString,
            _ => null
        };
    }

    /// <summary>
    /// Latin-1 ile aynı okunur; yalnız Türkçe harflere ayrılmış altı yuva
    /// (Ğ, İ, Ş, ğ, ı, ş) kendi karşılığına çevrilir.
    /// </summary>
    private static string Latin5(ReadOnlySpan<byte> b)
    {
        var sb = new StringBuilder(b.Length);
        // Every other byte becomes the char with the same code.
        foreach (var c in b) sb.Append(c switch
        {
            0xD0 => 'Ğ',
            0xDD => 'İ',
            0xDE => 'Ş',
            0xF0 => 'ğ',
            0xFD => 'ı',
            0xFE => 'ş',
            _ => (char)c,
        });
        return sb.ToString();
    }

    private static byte[] YuzdeCoz(ReadOnlySpan<byte> s)
    {
        var cikis = new byte[s.Length];
        var o = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // '+' stands for a space in form encoding.
            if (c == (byte)'+') cikis[o++] = (byte)' ';
            else if (c == (byte)'%' && i + 2 < s.Length
                && Onalti(s[i + 1]) is { } h1 && Onalti(s[i + 2]) is { } h2)
            {
                // Two hex digits are joined, e.g. "%2F" gives 0x2F. A '%' without two following
                // hex digits is copied as it is.
                cikis[o++] = (byte)((h1 << 4) | h2);
                i += 2;
            }
            else cikis[o++] = c;
        }
        // Decoding never lengthens the input, so the buffer has the input's size and is trimmed to
        // the bytes written.
        return cikis[..o];
    }

    private static int? Onalti(byte c) => c switch
    {
        >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
        >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
        >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
        _ => null,
    };

    private static List<Range> Bol(ReadOnlySpan<byte> s, byte ayrac)
    {
        var sonuc = new List<Range>();
        var bas = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == ayrac)
            {
                sonuc.Add(bas..i);
                bas = i + 1;
            }
        }
        // The last segment is always added, so input with no separator yields one range.
        sonuc.Add(bas..s.Length);
        return sonuc;
    }
}
