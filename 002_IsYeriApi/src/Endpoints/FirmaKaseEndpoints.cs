/*
 * Serves the firm stamp and wet-signature images over HTTP: a listing of every stamp type with its
 * presence, size and version, plus read, upload and delete for a single type. Each handler first
 * passes the developer gate, then resolves the type from the route where there is one, then
 * resolves the owning firm through FirmaCoz, and only then touches the folder under the content
 * root. FirmaCoz turns the firma and kurulumGeneli query values into either a null code, meaning
 * the installation-wide stamp, or a normalized firm code checked against the configured working
 * firms. The file work itself is left to FirmaKasesi.
 */
using System.Net;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Firma;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Firma kaşesi &amp; ıslak imza uçları: dizin, tür bazlı okuma, yükleme ve silme.
/// Tür eşlemesi <c>FirmaKasesi.Turler</c>'da.
/// </summary>
public static class FirmaKaseEndpoints
{
    /// <summary>İstek gövdesi okunurken uygulanan üst sınır (bayt); aşılırsa yükleme reddedilir.</summary>
    private const int OkumaTavani = 4097 * 1024;

    /// <summary>Firma kaşeleri uçlarının firma sorgu parametresi.</summary>
    public const string FirmaParametresi = "firma";
    /// <summary>Kurulum geneli kaşeyi hedefleyen sorgu parametresi.</summary>
    public const string KurulumGeneliParametresi = "kurulumGeneli";

    /// <summary>
    /// Registers four routes under /firma/kase and returns the same builder so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapFirmaKaseEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/firma/kase", (HttpContext httpContext, IWebHostEnvironment env, IConfiguration yapilandirma,
            string? firma, bool? kurulumGeneli) =>
        {
            // The gate runs before any query checks, so an unauthorized caller gets the gate's
            // response even when the query is also invalid.
            if (GelistiriciKapisi(httpContext) is { } reddedildi) return reddedildi;
            if (FirmaCoz(firma, kurulumGeneli, yapilandirma, out var firmaKodu) is { } hata) return hata;

            var klasor = KlasorYolu(env);
            var turler = new List<FirmaKaseDurumDto>(FirmaKasesi.Turler.Count);
            foreach (var tur in FirmaKasesi.Turler)
            {
                // A null result means no file for this type and firm; the type is still listed,
                // with Var false and the file fields null.
                var bulunan = FirmaKasesi.Coz(klasor, tur, firmaKodu);
                string? surum = null;
                if (bulunan is not null)
                {
                    try
                    {
                        // The version is computed from the file bytes with the same Surum call the
                        // upload handler applies to the uploaded bytes. Only IO and access errors
                        // are swallowed here; any other exception propagates.
                        surum = FirmaKasesi.Surum(File.ReadAllBytes(bulunan.TamYol));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Dosya tam o anda silinmiş olabilir — tür yine listelenir, sürüm olmadan döner.
                    }
                }
                // FirmaBazli is true only when the resolved file carries a firm code.
                turler.Add(new FirmaKaseDurumDto
                {
                    Tur = FirmaKasesi.TurAdi(tur),
                    Aciklama = FirmaKasesi.TurAciklamasi(tur),
                    Var = bulunan is not null,
                    Uzanti = bulunan?.Uzanti,
                    Boyut = bulunan?.Boyut,
                    Surum = surum,
                    FirmaBazli = bulunan?.FirmaKodu is not null,
                });
            }

            return Results.Json(new FirmaKaseListesiDto { Firma = firmaKodu, Turler = turler });
        }).Produces<FirmaKaseListesiDto>();

        app.MapGet("/firma/kase/{tur}", (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger, IConfiguration yapilandirma, string tur,
            string? firma, bool? kurulumGeneli) =>
        {
            if (GelistiriciKapisi(httpContext) is { } reddedildi) return reddedildi;
            // An unknown type name ends the request with 404 before the firm is resolved, so it is
            // reported even when the firm query is also wrong.
            if (FirmaKasesi.TurCoz(tur) is not { } kaseTuru) return TurTanimsiz();
            if (FirmaCoz(firma, kurulumGeneli, yapilandirma, out var firmaKodu) is { } hata) return hata;

            var bulunan = FirmaKasesi.Coz(KlasorYolu(env), kaseTuru, firmaKodu);
            // A 404 here means the type is valid but no file resolved for this firm or for the
            // installation-wide scope.
            if (bulunan is null)
                return Results.NotFound(ErrorResponse.Of("Bu kuruluma tanımlı kaşe yok."));

            try
            {
                var bytes = File.ReadAllBytes(bulunan.TamYol);
                // Both headers are set before Results.File writes the response. nosniff stops
                // browsers from guessing a type other than the declared one, and default-src
                // 'none' blocks scripts and subresources if a served file, for example an SVG, is
                // opened directly.
                httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
                httpContext.Response.Headers["Content-Security-Policy"] = "default-src 'none'";
                // Tedbir: kaşe yeniden yüklenince adres AYNI kalıyor — tarayıcı/ekran eski kaşeyi önbellekten basmasın.
                httpContext.Response.Headers.CacheControl = "no-store";
                return Results.File(bytes, FirmaKasesi.IcerikTuru(bulunan.Uzanti));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Firma kaşesi okunamadı — {Yol}", bulunan.TamYol);
                return Results.Json(ErrorResponse.From("Kaşe okunamadı.", ex, env), statusCode: (int)HttpStatusCode.InternalServerError);
            }
        }).Produces<byte[]>(StatusCodes.Status200OK, "image/png", "image/jpeg", "image/webp", "image/svg+xml")
          .Produces<ErrorResponse>(StatusCodes.Status404NotFound);

        app.MapPut("/firma/kase/{tur}", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger, IConfiguration yapilandirma,
            string tur, string? firma, bool? kurulumGeneli) =>
        {
            if (GelistiriciKapisi(httpContext) is { } reddedildi) return reddedildi;
            if (FirmaKasesi.TurCoz(tur) is not { } kaseTuru) return TurTanimsiz();
            if (FirmaCoz(firma, kurulumGeneli, yapilandirma, out var firmaKodu) is { } hata) return hata;

            // The stored extension comes from the request Content-Type header, not from the body.
            // A null result stops the request with 400 before any of the body is read.
            var uzanti = FirmaKasesi.UzantiCoz(httpContext.Request.ContentType);
            if (uzanti is null)
                return Results.BadRequest(ErrorResponse.Of(
                    "Content-Type tanınmadı. Kabul edilenler: image/png, image/jpeg, image/webp, image/svg+xml."));

            byte[] veri;
            try
            {
                // The body is copied in 16 KB chunks into a stream that starts at 64 KB capacity
                // and grows as needed.
                using var bellek = new MemoryStream(64 * 1024);
                var tampon = new byte[16 * 1024];
                int okunan;
                while ((okunan = await httpContext.Request.Body.ReadAsync(tampon, httpContext.RequestAborted)) > 0)
                {
                    // The limit is checked before each write, so the stream never holds more than
                    // OkumaTavani (4097 × 1024 = 4,195,328) bytes. For example, with 4,194,304
                    // bytes buffered, a further 16,384-byte read would make 4,210,688, so the
                    // upload is rejected with 400 and the rest of the body is not read.
                    if (bellek.Length + okunan > OkumaTavani)
                        return Results.BadRequest(ErrorResponse.Of("Kaşe en fazla 4096 KB olabilir."));
                    bellek.Write(tampon, 0, okunan);
                }
                veri = bellek.ToArray();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from this catch and propagates; any other read failure
                // is logged as a warning and answered with 400.
                logger.LogWarning(ex, "Firma kaşesi gövdesi okunamadı");
                return Results.BadRequest(ErrorResponse.Of("Gövde okunamadı."));
            }

            // Content checks run on the complete buffer, after the size limit and before anything
            // is written. A null message falls back to a generic rejection text.
            if (!FirmaKasesi.Dogrula(veri, uzanti, out var hataMesaji))
                return Results.BadRequest(ErrorResponse.Of(hataMesaji ?? "Kaşe kabul edilmedi."));

            try
            {
                // The write comes first, so a failed write returns 500 and no success payload is
                // sent.
                await FirmaKasesi.YazAsync(KlasorYolu(env), kaseTuru, uzanti, veri, firmaKodu, httpContext.RequestAborted);
                var surum = FirmaKasesi.Surum(veri);
                logger.LogInformation(
                    "Firma kaşesi yüklendi — {Tur}, firma {Firma}, {Uzanti}, {Kb} KB, sürüm {Surum}",
                    FirmaKasesi.TurAdi(kaseTuru), firmaKodu ?? "(kurulum geneli)", uzanti, veri.Length / 1024, surum);
                // A warning does not block the upload; it is logged and returned to the caller in
                // Uyari.
                var uyari = FirmaKasesi.Uyari(veri, uzanti);
                if (uyari is not null)
                    logger.LogWarning("Firma kaşesi uyarısı — {Tur}: {Uyari}", FirmaKasesi.TurAdi(kaseTuru), uyari);
                return Results.Json(new FirmaKaseYuklemeDto
                {
                    Tur = FirmaKasesi.TurAdi(kaseTuru), Firma = firmaKodu, Uzanti = uzanti, Boyut = veri.Length, Surum = surum, Uyari = uyari,
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Firma kaşesi yazılamadı — {Tur}", FirmaKasesi.TurAdi(kaseTuru));
                return Results.Json(ErrorResponse.From("Kaşe yazılamadı.", ex, env), statusCode: (int)HttpStatusCode.InternalServerError);
            }
        }).Produces<FirmaKaseYuklemeDto>(StatusCodes.Status200OK);

        app.MapDelete("/firma/kase/{tur}", async (HttpContext httpContext, IWebHostEnvironment env, ILogger<Program> logger, IConfiguration yapilandirma,
            string tur, string? firma, bool? kurulumGeneli) =>
        {
            if (GelistiriciKapisi(httpContext) is { } reddedildi) return reddedildi;
            if (FirmaKasesi.TurCoz(tur) is not { } kaseTuru) return TurTanimsiz();
            if (FirmaCoz(firma, kurulumGeneli, yapilandirma, out var firmaKodu) is { } hata) return hata;

            try
            {
                // Returns the number of files removed, which may be zero.
                var silinen = await FirmaKasesi.TemizleKilitliAsync(KlasorYolu(env), kaseTuru, firmaKodu, httpContext.RequestAborted);
                logger.LogInformation(
                    "Firma kaşesi silindi — {Tur}, firma {Firma} ({Silinen} dosya)",
                    FirmaKasesi.TurAdi(kaseTuru), firmaKodu ?? "(kurulum geneli)", silinen);
                // Deleting a type that has no file still returns 200, with Silindi false.
                return Results.Json(new FirmaKaseSilmeDto { Tur = FirmaKasesi.TurAdi(kaseTuru), Firma = firmaKodu, Silindi = silinen > 0 });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Firma kaşesi silinemedi — {Tur}", FirmaKasesi.TurAdi(kaseTuru));
                return Results.Json(ErrorResponse.From("Kaşe silinemedi.", ex, env), statusCode: (int)HttpStatusCode.InternalServerError);
            }
        }).Produces<FirmaKaseSilmeDto>(StatusCodes.Status200OK);

        return app;
    }

    /// <summary>
    /// Lists every accepted type name in Turler order.
    /// </summary>
    private static IResult TurTanimsiz() =>
        Results.NotFound(ErrorResponse.Of(
            "Tanımsız kaşe türü. Kabul edilenler: " + string.Join(", ", FirmaKasesi.Turler.Select(FirmaKasesi.TurAdi)) + "."));

    /// <summary>
    /// Kaşenin sahibi firma: (a) <c>kurulumGeneli=true</c> → kurulum geneli (firma yok); (b) <c>firma=&lt;kod&gt;</c> → o
    /// firmanın kendi kaşesi — sorgudaki kod Kurulum:CalismaFirmalari listesine KARŞI doğrulanır (dosya-sistemi kimliği
    /// olduğundan "db-kod" sahteciliği açık olmasın); (c) hiçbiri yok → çalışma
    /// firması bağlamı. Hata sarılı <see cref="IResult"/> döner; kod temiz dosya-adı hecesi olarak <paramref name="firmaKodu"/>'na.
    /// </summary>
    internal static IResult? FirmaCoz(string? firma, bool? kurulumGeneli, IConfiguration yapilandirma, out string? firmaKodu)
    {
        // firmaKodu is cleared first so every error path leaves it null.
        firmaKodu = null;

        // Only an explicit true selects the installation-wide stamp; false behaves like an absent
        // value.
        if (kurulumGeneli == true)
        {
            if (!string.IsNullOrWhiteSpace(firma))
                return Results.BadRequest(ErrorResponse.Of(
                    "'kurulumGeneli' ile 'firma' birlikte verilmez: biri kurulum geneli (ortak) kaşeyi, öteki tek bir firmanınkini hedefler."));
            return null; // kurulum geneli → firmaKodu null
        }

        if (string.IsNullOrWhiteSpace(firma))
        {
            // With no firm in the query, the code comes from the current working-firm context and
            // is normalized the same way as a query code.
            firmaKodu = FirmaKasesi.FirmaKoduNormalle(CalismaFirmasiBaglami.CozulmusKod); // varsayılan → çalışma firması
            return null;
        }

        // Whitespace is trimmed before the format check and the lookup, so " abc " and "abc"
        // resolve alike.
        var ham = firma.Trim();
        if (!FirmaKasesi.FirmaKoduGecerliMi(ham))
            return Results.BadRequest(ErrorResponse.Of(
                "Geçersiz firma kodu. Yalnız harf, rakam, alt çizgi ve tire kullanılabilir (en çok 40 hane); nokta ve dizin ayracı kabul edilmez."));

        // A list with zero or one entry counts as a single-firm installation, where any firma
        // value is refused.
        var firmalar = CalismaFirmalari.Coz(yapilandirma);
        if (firmalar.Count <= 1)
            return Results.BadRequest(ErrorResponse.Of(
                "Bu kurulum TEK FİRMALI (Kurulum:CalismaFirmalari tanımlı değil) — firma kodu verilmez. "
                + "Kaşeyi ?firma= olmadan yükleyin; kurulum geneli olarak yazılır ve bütün belgelerde o kullanılır."));

        // Matching is case-insensitive, and the error text lists every configured code.
        if (!firmalar.Any(f => string.Equals(f.Kod, ham, StringComparison.OrdinalIgnoreCase)))
        {
            return Results.BadRequest(ErrorResponse.Of(
                $"Bu kurulumda '{ham}' kodlu bir çalışma firması yok. Tanımlı kodlar: " + string.Join(", ", firmalar.Select(f => f.Kod)) + "."));
        }

        firmaKodu = FirmaKasesi.FirmaKoduNormalle(ham);
        return null;
    }

    private static IResult? GelistiriciKapisi(HttpContext ctx)
    {
        // Kaşe işlemleri sales:gelistirici kapsamı ve kimliği belli bir oturum ister.
        if (ctx.RequireScope("sales:gelistirici") is { } reddedildi) return reddedildi;
        // Scope is checked first; a caller with the scope but no resolved identity still gets 401.
        if (ctx.GetAuthIdentity() is not null) return null;
        return ApiResults.Unauthorized("Kimlik yok — kaşe işlemleri için gelistirici oturumu gerekli.");
    }

    /// <summary>
    /// All four handlers use this, so list, read, upload and delete resolve the same folder under
    /// the content root.
    /// </summary>
    public static string KlasorYolu(IWebHostEnvironment env) => FirmaKasesi.KlasorYolu(env.ContentRootPath);
}
