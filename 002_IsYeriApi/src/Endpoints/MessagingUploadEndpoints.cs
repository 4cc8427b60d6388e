/*
 * Accepts one multipart file upload for messaging and stores it under the web root, returning its
 * public URL, MIME type and size. A request passes through checks in order: scope, signed-in
 * identity, form content, non-empty size within the limit, and a MIME type found in the whitelist.
 * The file is then placed in a per-month directory, checked against a monthly quota measured from
 * files already in that directory, and written under a fresh GUID name. The extension comes from
 * the whitelist entry, never from the client's file name.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Messaging;
using IsYeriApi.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Endpoints;

/// <summary>Admin Panel mesaj eki yükleme.</summary>
public static class MessagingUploadEndpoints
{
    /// <summary>
    /// Upper bound per file: 10 * 1024 * 1024 = 10,485,760 bytes, shown to the client as "Maksimum
    /// 10 MB." by integer division.
    /// </summary>
    private const int MaxBoyutBytes = 10 * 1024 * 1024;

    // Aylik ek kotasi icin varsayilan deger (Messaging:AylikEkKotasiMb yoksa); 0 veya negatif sinirsiz.
    private const long AylikKotaVarsayilanMb = 2048L;

    /// <summary>
    /// Maps a declared content type to the extension used on disk, so the stored name's extension
    /// always matches an allowed type.
    /// </summary>
    private static readonly Dictionary<string, string> MimeBeyazliste =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = ".jpg",
            ["image/png"] = ".png",
            ["image/webp"] = ".webp",
            ["application/pdf"] = ".pdf",
        };

    // Yükleme: tüm mesajlaşma rolleri. Rol denetimi endpoint içinde.
    private static readonly string[] AllRoles = MesajlasmaErisimi.Scopelar;

    /// <summary>
    /// Registers the single POST route and returns the builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapMessagingUploadEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/messaging/uploads", async (
            HttpContext ctx,
            IWebHostEnvironment env,
            IConfiguration yapilandirma,
            Microsoft.Extensions.Logging.ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // A non-null result from the scope check is returned as the response unchanged; only
            // null lets the request continue.
            if (ctx.RequireScope(AllRoles) is { } guard) return guard;
            if (ctx.GetAuthIdentity() is null)
                return Results.Json(new { error = true, message = "Oturum gerekli." }, statusCode: StatusCodes.Status401Unauthorized);

            // Checked before ReadFormAsync so a non-form body is rejected with 400 instead of
            // failing during form parsing.
            if (!ctx.Request.HasFormContentType)
                return Results.BadRequest(ErrorResponse.Of("multipart/form-data bekleniyor."));

            var form = await ctx.Request.ReadFormAsync(ct);
            // Dosya alanı 'file'; yoksa ilk dosya alınır.
            var file = form.Files["file"] ?? (form.Files.Count > 0 ? form.Files[0] : null);
            // A zero-length file is treated like a missing one and gets the same 400.
            if (file is null || file.Length == 0)
                return Results.BadRequest(ErrorResponse.Of("Dosya boş."));
            if (file.Length > MaxBoyutBytes)
                return Results.BadRequest(ErrorResponse.Of($"Maksimum {MaxBoyutBytes / (1024 * 1024)} MB."));

            // KAPALI LISTE: XSS riski için yalnız resim/PDF.
            var mime = (file.ContentType ?? "").Trim().ToLowerInvariant();
            // Lookup uses the trimmed, lowercased type; a missing content type becomes "" and is
            // rejected here.
            if (!MimeBeyazliste.TryGetValue(mime, out var uzanti))
                return Results.BadRequest(ErrorResponse.Of("Desteklenmeyen dosya tipi. (jpg/png/webp/pdf)"));

            var simdi = DateTime.UtcNow;
            // Year and month are padded with D4 and D2, so month 3 becomes "03" and directories
            // sort in calendar order.
            var relDir = Path.Combine("uploads", "messaging", simdi.Year.ToString("D4"), simdi.Month.ToString("D2"));
            var dir = Path.Combine(env.WebRootPath, relDir);
            Directory.CreateDirectory(dir);

            // AYLIK EK KOTASI — yeni dosya yazılmadan önce, bu ayın dizinindeki gerçek dosya
            // boyutlarına göre denetlenir; dizin ölçülemezse yükleme kota denetimi olmadan sürer.
            var ekKotaMb = yapilandirma.GetValue<long?>("Messaging:AylikEkKotasiMb") ?? AylikKotaVarsayilanMb;
            if (ekKotaMb > 0)
            {
                // With the 2048 MB default this is 2,147,483,648 bytes.
                long ekKotaByte = ekKotaMb * 1024 * 1024;
                long mevcut = 0;
                try
                {
                    // Only files directly in the current month's directory are summed;
                    // subdirectories and earlier months do not count.
                    mevcut = new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length);
                }
                catch (Exception sayimEx) when (sayimEx is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning(sayimEx,
                        "Aylik ek kotasi olculemedi ({Dizin}); yukleme kota denetimi OLMADAN surduruldu.", dir);
                }

                // Example with a 2048 MB quota: 2040 MB already stored plus a 9 MB file exceeds it
                // and returns 507, while a 7 MB file is accepted.
                if (mevcut + file.Length > ekKotaByte)
                {
                    logger.LogWarning(
                        "Aylik mesaj eki kotasi asildi: {MevcutMb} MB + {YeniMb} MB > {KotaMb} MB ({Dizin}).",
                        mevcut / 1048576, file.Length / 1048576, ekKotaMb, dir);
                    return Results.Json(
                        ErrorResponse.Of($"Bu ayin ek kotasi doldu ({ekKotaMb} MB). Yonetici ile gorusun."),
                        statusCode: StatusCodes.Status507InsufficientStorage);
                }
            }

            // GUID "N" format gives 32 hex digits without hyphens, followed by the whitelisted
            // extension.
            var dosyaAdi = $"{Guid.NewGuid():N}{uzanti}";
            var fizikiYol = Path.Combine(dir, dosyaAdi);

            try
            {
                // CreateNew throws if the name already exists rather than overwriting; that
                // exception, like any write failure, ends in the 500 response below.
                await using var fs = new FileStream(fizikiYol, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await file.CopyToAsync(fs, ct);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Mesaj eki kaydedilemedi");
                return Results.Json(
                    ErrorResponse.From("Dosya kaydedilemedi.", ex, env),
                    statusCode: StatusCodes.Status500InternalServerError);
            }

            // Path.Combine may use backslashes, so they are turned into slashes to form a URL path
            // relative to the site root.
            var attachmentUrl = "/" + relDir.Replace('\\', '/') + "/" + dosyaAdi;

            // The size is clamped before the int cast; uploads past the 10 MB check stay far below
            // int.MaxValue.
            return Results.Json(
                new MesajUploadResponse(
                    Url: attachmentUrl,
                    Mime: mime,
                    Boyut: (int)Math.Min(file.Length, int.MaxValue)
                ));
        });

        return app;
    }
}
