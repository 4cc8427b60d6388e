using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace IsYeriApi.Common;

/// <summary>
/// Reads the form fields of the bank callback requests.
/// </summary>
/// <remarks>
/// A url-encoded body is read raw and parsed with the <c>charset=</c> parameter of the <c>content-type</c>;
/// other forms are read with ASP.NET Core's form reader.
/// </remarks>
public static class BankaCallbackFormu
{
    public static async Task<Dictionary<string, string>> OkuAsync(HttpRequest request, CancellationToken ct)
    {
        // Multipart and other non-url-encoded forms go to the framework reader; only url-encoded
        // bodies are decoded with the declared charset.
        if (!request.HasFormContentType || !(request.ContentType ?? string.Empty).Contains(
                "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            var formdan = await request.ReadFormAsync(ct);
            // A field sent more than once becomes its values joined with commas; field names are
            // matched without regard to case.
            return formdan.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.ToString(),
                StringComparer.OrdinalIgnoreCase);
        }

        using var bellek = new MemoryStream();
        // The raw bytes are buffered so they can be decoded with the declared charset rather than
        // the form reader's default.
        await request.Body.CopyToAsync(bellek, ct);

        return BankaMetinKodlama.FormAyristir(
            bellek.GetBuffer().AsSpan(0, (int)bellek.Length),
            CharsetCek(request.ContentType));
    }

    private static string? CharsetCek(string? contentType)
    {
        // Without a parseable charset parameter, null is passed on to the parser.
        return MediaTypeHeaderValue.TryParse(contentType, out var tur) && tur.Charset.HasValue
            ? tur.Charset.Value
            : null;
    }
}
