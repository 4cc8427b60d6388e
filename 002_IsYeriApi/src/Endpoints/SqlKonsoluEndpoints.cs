/*
 * Exposes a developer SQL console under /gelistirici/sql. A GET returns three things: the firms
 * whose database name resolves, the built-in query sets with their full text, and the row and time
 * limits. A POST runs one named set against one firm's database. Both handlers pass through Kapi
 * first. The POST then resolves the firm and the set by trimmed, case-insensitive match against
 * the same lists the GET returns. Each result cell is flattened by JsonDegeri into a JSON-friendly
 * scalar. Each POST that gets past those lookups appends one JSON line to a shared log file.
 */
using System.Diagnostics;
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services.DestekTarama;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using IsYeriApi.Security;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Geliştirici SQL konsolu. Yalnızca "sales:gelistirici" kapsamıyla açılır; seçilen firmanın
/// Mikro veritabanında gömülü sorgu setlerini çalıştırır ve her çalıştırmayı günlüğe yazar.
/// </summary>
public static class SqlKonsoluEndpoints
{
    /// <summary>Bir sorgu sonucunda döndürülecek azami satır sayısı; aşılırsa tablo kırpılmış
    /// olarak işaretlenir.</summary>
    public const int AzamiSatir = 5000;

    /// <summary>Bir sorgunun süre üst sınırı.</summary>
    public static readonly TimeSpan ZamanAsimi = TimeSpan.FromSeconds(60);

    internal const string UygulamaAdi = "CaltavexSqlKonsolu";
    internal const string GunlukDosyasi = "sql-konsolu.jsonl";
    /// <summary>
    /// One permit is shared by every request in this process, so concurrent runs append whole lines
    /// one at a time; it does not coordinate with other processes writing the same file.
    /// </summary>
    private static readonly SemaphoreSlim GunlukKilidi = new(1, 1);

    public static IEndpointRouteBuilder MapSqlKonsoluEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes hang off this prefix, and the POST's empty pattern maps to the prefix
        // itself.
        var g = app.MapGroup("/gelistirici/sql");

        g.MapGet("/kapsam", (HttpContext ctx, IConfiguration cfg) =>
        {
            var hata = Kapi(ctx);
            if (hata != null) return hata;
            // The set texts go to the client in full, so the console can show what each named set
            // will run before it is chosen.
            return Results.Json(new SqlKonsoluKapsamDto
            {
                Firmalar = Firmalar(cfg),
                Setler = [.. SorguSetleri.Gomulu().Select(s => new SqlKonsoluSetDto(s.Ad, s.Baslik, s.Metin))],
                AzamiSatir = AzamiSatir,
                ZamanAsimiSaniye = (int)ZamanAsimi.TotalSeconds,
            });
        }).Produces<SqlKonsoluKapsamDto>();

        g.MapPost("", async (SqlKonsoluIstek istek, HttpContext ctx, IConfiguration cfg,
                             IWebHostEnvironment env, ILogger<Program> logger, CancellationToken ct) =>
        {
            var hata = Kapi(ctx);
            if (hata != null) return hata;
            // The null-forgiving operator leans on Kapi, which returns null only after
            // GetAuthIdentity has been seen non-null.
            var kimlik = ctx.GetAuthIdentity()!;

            // A firm outside the list, including one whose database name did not resolve, ends
            // with 400 before the try and so writes no log line; the same holds for an unknown
            // set.
            var firma = Firmalar(cfg).FirstOrDefault(f =>
                string.Equals(f.Kod, istek.Firma.Trim(), StringComparison.OrdinalIgnoreCase));
            if (firma is null || string.IsNullOrWhiteSpace(firma.Veritabani))
                return ApiResults.BadRequest("Firma seçilemedi — firma kapsamda bulunamadı veya kapanmış.");
            var set = SorguSetleri.Gomulu().FirstOrDefault(s =>
                string.Equals(s.Ad, istek.Set.Trim(), StringComparison.OrdinalIgnoreCase));
            if (set is null) return ApiResults.BadRequest("Sorgu seti bulunamadı.");

            // Started before the try so the logged duration covers both the query run and the
            // conversion of its rows, up to the Stop in the finally.
            var sure = Stopwatch.StartNew();
            // Declared outside the try so the finally can read them. sonuc stays null on any
            // failure, which logs a row count of 0, and hatayla carries the message into the log.
            Exception? hatayla = null;
            SqlKonsoluSonucDto? sonuc = null;
            try
            {
                var bag = new KurulumTaramasi.TaramaBaglami(cfg);
                // The set's queries run as a batch and come back as named tables, each with
                // columns, rows and a truncation flag; the request's cancellation token is passed
                // down.
                var tablolar = await bag.OlculenSorgulariCalistirAsync(firma.Veritabani, set.Sorgular, ct);
                sonuc = new SqlKonsoluSonucDto
                {
                    Veritabani = firma.Veritabani,
                    AzamiSatir = AzamiSatir,
                    Tablolar = new List<SqlKonsoluTabloDto>(tablolar.Select(t => new SqlKonsoluTabloDto
                    {
                        Ad = t.Ad,
                        Kolonlar = t.Kolonlar,
                        Satirlar = new List<IReadOnlyList<object?>>(t.Satirlar.Select(s =>
                            (IReadOnlyList<object?>)new List<object?>(s.Select(JsonDegeri)))),
                        Kirpildi = t.Kirpildi,
                    })),
                };
                // Returning here still waits for the finally, so the response is only produced
                // after the log write finishes or gives up.
                return Results.Json(sonuc);
            }
            catch (SaltOkumaIhlaliException istisna)
            {
                hatayla = istisna;
                logger.LogWarning(istisna, "Salt okunur oturumda yazma girişimi — firma: {Firma}", firma.Kod);
                // A read-only violation is the one failure answered with 403, and it carries its
                // explanation in SaltEngeli rather than Hata.
                return Results.Json(new SqlKonsoluSonucDto
                {
                    Veritabani = firma.Veritabani,
                    SaltEngeli = new SqlKonsoluHataDto
                    {
                        Mesaj = "Bu sorgu kalıcı bir veri değişikliği yapıyor — konsol salt okunur oturum " +
                                "sunar ve yazılmadan ÖNCE bağlantı kesilerek durduruldu, hiçbir kayıt " +
                                "değiştirilmedi.",
                        Ayrinti = "Temizce görünen bir SELECT bile çalışıyorsa: SELECT…INTO, " +
                                  "işlev/prosedür çağrısı ya da CTE içinde gizli bir UPDATE türü şüphelenin.",
                    },
                }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (Exception e)
            {
                hatayla = e;
                // Any other failure, including a plain query error, gets status 200 with the
                // exception message in Hata, so a client must check that field rather than the
                // status code.
                return Results.Json(new SqlKonsoluSonucDto
                {
                    Veritabani = firma.Veritabani,
                    Hata = new SqlKonsoluHataDto { Mesaj = e.Message },
                }, statusCode: StatusCodes.Status200OK);
            }
            finally
            {
                // Her çalıştırma günlüğe yazılır; sorgu metni 8000 karakterde kırpılır.
                sure.Stop();
                // The row count is summed over all returned tables. The lock wait and the append
                // inside take no cancellation token, so an aborted request still gets its log
                // line.
                await GunlugeYazAsync(env, kimlik, firma, set.Ad, set.Metin, sure.ElapsedMilliseconds,
                    sonuc?.Tablolar.Sum(t => t.Satirlar.Count) ?? 0, hatayla?.Message);
            }
        }).Produces<SqlKonsoluSonucDto>();

        return app;
    }

    // ---------------------------------------------------------------- yardımcılar

    internal static IResult? Kapi(HttpContext ctx)
    {
        // The scope check runs first, so a caller lacking the developer scope gets RequireScope's
        // response even without a session; null means the caller may proceed.
        var gate = ctx.RequireScope("sales:gelistirici");
        if (gate != null) return gate;
        if (ctx.GetAuthIdentity() is null)
            return ApiResults.Unauthorized("Oturum gerekli — lütfen yeniden giriş yapın.");
        return null;
    }

    /// <summary>Kurulum taramasının firmaları ve her birinin Mikro veritabanı adı; veritabanı
    /// adı çözülemeyen firmalar listeye alınmaz.</summary>
    internal static IReadOnlyList<SqlKonsoluFirmaDto> Firmalar(IConfiguration cfg)
    {
        // Each call builds a fresh context from configuration. When TemelDize is null the console
        // offers no firms, and every POST then fails the firm lookup with 400.
        var bag = new KurulumTaramasi.TaramaBaglami(cfg);
        if (bag.TemelDize is null) return Array.Empty<SqlKonsoluFirmaDto>();
        return bag.Firmalar
            .Select(f => new SqlKonsoluFirmaDto(f.Kod, f.Ad, bag.MikroDb(f)))
            .Where(f => !string.IsNullOrWhiteSpace(f.Veritabani))
            .ToList();
    }

    /// <summary>Sonuç hücrelerini JSON'a uygun skalerlere indirger — byte[]/tarih/etc. dahil;
    /// bilinmeyen tipin başına yıkılmak yerine ToString'e düşer.</summary>
    internal static object? JsonDegeri(object? v) => v switch
    {
        null => null,
        DateTime dt => dt.ToString("yyyy-MM-dd'T'HH:mm:ss.FFF", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dto => dto.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        TimeSpan ts => ts.ToString("c", System.Globalization.CultureInfo.InvariantCulture),
        byte[] b => $"(ikili, {b.Length} bayt)",
        Guid g => g.ToString(),
        string or bool or int or long or short or byte or decimal or double or float => v,
        _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Appends one JSON object per line to sql-konsolu.jsonl in a data folder under the content
    /// root, creating the folder when missing.
    /// </summary>
    private static async Task GunlugeYazAsync(IWebHostEnvironment env, TokenValidationResult kimlik,
        SqlKonsoluFirmaDto firma, string set, string sql, long sureMs, int satir, string? hata)
    {
        // The anonymous object's member names become the JSON keys exactly as written; the time is
        // local with its offset, in round-trip form.
        var kayit = JsonSerializer.Serialize(new
        {
            zaman = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            kullaniciId = kimlik.KullaniciId,
            kullaniciAdi = kimlik.KullaniciAdi,
            firma = firma.Kod,
            veritabani = firma.Veritabani,
            set,
            sql = sql.Length > 8000 ? sql[..8000] + "…" : sql,
            sureMs,
            satir,
            hata,
        });
        // Folder creation, lock wait and append all sit inside this catch, so a logging failure
        // never changes the response already chosen.
        try
        {
            var klasor = Path.Combine(env.ContentRootPath, "data");
            Directory.CreateDirectory(klasor);
            // The inner finally releases the permit even when the append throws, so one failed
            // write cannot block later ones.
            await GunlukKilidi.WaitAsync();
            try { await File.AppendAllTextAsync(Path.Combine(klasor, GunlukDosyasi), kayit + Environment.NewLine); }
            finally { GunlukKilidi.Release(); }
        }
        catch { /* günlük üst süs — sorgunun kendisi hiç etkilenmesin */ }
    }
}
