/*
 * Serves two routes under /gelistirici/yetki. GET reports the missing SQL permissions of each
 * configured firm. POST /onar grants those permissions using SQL credentials sent in the request,
 * after a token check. Both routes first pass the SqlKonsoluEndpoints.Kapi gate and build their
 * setup from the DefaultConnection string and KurulumService. POST must take a static single slot
 * with YerAyir and release it with YerBirak in a finally block. One lock guards that slot and a
 * queue of wrong-attempt timestamps kept for a 15-minute window. Grant attempts are appended as
 * JSON lines to a log file, with a semaphore serializing the writes.
 */
using System.Text.Json;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Gelistirici;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Cfg = IsYeriApi.Common.UygulamaSqlGirisi;

namespace IsYeriApi.Endpoints;

/// <summary>SQL Konsolu'ndan açılan yetki onarımı: eksik SQL yetkilerini ölçer ve onarır.</summary>
public static class YetkiOnarimiEndpoints
{
    /// <summary>Pencere içinde kabul edilen en çok yanlış deneme sayısı.</summary>
    public const int AzamiYanlis = 5;

    /// <summary>Denemelerin kaydı — içerik kökündeki <c>data/</c> klasöründe tutulur.</summary>
    internal const string GunlukDosyasi = "yetki-onarimi.jsonl";

    /// <summary>
    /// True while one repair holds the slot. It is read and written only under YanlisKilidi.
    /// </summary>
    private static bool _ucusta;

    public static IEndpointRouteBuilder MapYetkiOnarimiEndpoints(this IEndpointRouteBuilder app)
    {
        var grup = app.MapGroup("/gelistirici/yetki");

        grup.MapGet("", async (HttpContext ctx, IConfiguration cfg, IServiceProvider hizmetler, CancellationToken ct) =>
        {
            // A non-null result means the gate refused the request, and that result is returned as
            // is.
            var kapi = SqlKonsoluEndpoints.Kapi(ctx);
            if (kapi is not null) return kapi;
            var baglam = Baglam(cfg, hizmetler);
            if (baglam is null) return Results.BadRequest(ErrorResponse.Of("Kurulum bilgisi okunamadı (bağlantı dizesi ya da modül listesi yok)."));
            try
            {
                var durum = await MikroYetkiOnarimi.DenetleAsync(baglam.Dize, baglam.Firmalar, baglam.Acik, ct);
                return Results.Json(Dto(durum, UygulamaSqlGirisi.GrantHedefi(baglam.Dize)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Every failure reaches this catch except a cancellation raised through this
                // request's own token. Timeouts and SQL errors therefore become 503 with readable
                // error text.
                return Results.Json(ErrorResponse.Of("Yetkiler ölçülemedi: " + Application.Services.DestekTarama.TaramaSql.HataMetni(ex)), statusCode: 503);
            }
        }).Produces<YetkiDurumuDto>();

        grup.MapPost("/onar", async (
            YetkiOnarIstek istek,
            HttpContext ctx,
            IConfiguration cfg,
            IServiceProvider hizmetler,
            IWebHostEnvironment env,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            var kapi = SqlKonsoluEndpoints.Kapi(ctx);
            if (kapi is not null) return kapi;

            var an = DateTimeOffset.UtcNow;
            // Ayrildi falls through to the repair. The two refusals return before the try block,
            // so the finally never releases a slot this request did not take.
            switch (YerAyir(an))
            {
                case YerSonucu.Suruyor:
                    return Results.Json(ErrorResponse.Of("Yetki onarımı sürüyor. Önceki denemenin bitmesini bekleyin."), statusCode: 423);
                case YerSonucu.CokYanlis:
                    return Results.Json(ErrorResponse.Of("Çok sayıda yanlış deneme. Yeni bir onarim iznine ihtiyaç var: yeni token isteyin."), statusCode: 429);
            }
            // Only a rejected token sets this flag. The finally block then records the attempt
            // against the wrong-attempt limit.
            var yanlisGiris = false;
            try
            {
                // A non-blank X-Accept-Token header, after trimming, wins over the token found by
                // AccessTokenOku. A missing token becomes an empty string and goes to validation
                // like any other.
                var token = (ctx.Request.Headers["X-Accept-Token"].ToString().Trim() is { Length: > 0 } tk ? tk : CezaliTokenDogrulayici.AccessTokenOku(ctx)) ?? "";
                TokenValidationResult kimlik;
                try
                {
                    kimlik = new TokenValidationService(DatabaseHelper.GetConnectionString(cfg)).Validate(token);
                }
                catch (YetkiliGirisReddedildiException ex)
                {
                    yanlisGiris = true;
                    // Chooses the invitation message when DavetVerildiMi recognises the rejection
                    // code; otherwise it uses the generic login-required message.
                    return Results.Json(ErrorResponse.Of(TokenValidationService.DavetVerildiMi(ex.Kod, ex.Message)
                        ? Guvenlik.YetkiliDavetVerildi
                        : "Bu işlem için yetkili girişi gerekli."), statusCode: 401);
                }
                var baglam = Baglam(cfg, hizmetler);
                // Returning here still releases the slot through the finally, without counting a
                // wrong attempt.
                if (baglam is null) return Results.BadRequest(ErrorResponse.Of("Kurulum bilgisi okunamadı (bağlantı dizesi ya da modül listesi yok)."));

                // Bağlantı dizesi sunucu yapılandırmasından gelir; istemciye verilmez.
                IReadOnlyList<GrantSonucu>? grantler = null;
                try
                {
                    var sonuc = await MikroYetkiOnarimi.OnarAsync(baglam.Dize, baglam.Firmalar, baglam.Acik, istek.Kullanici, istek.Sifre, ct);
                    grantler = sonuc.Grantler;
                    // Writes a log entry only when at least one grant was attempted. The before
                    // and after counts are logged as null.
                    if (grantler.Count > 0) await GunlugeYazAsync(env, kimlik, Cfg.Ad(baglam.Dize), grantler, null, null, null);
                    return Results.Json(new YetkiOnarimSonucuDto
                    {
                        Once = Dto(sonuc.Once, UygulamaSqlGirisi.GrantHedefi(baglam.Dize)),
                        Grantler = grantler.Select(g => new YetkiGrantDto(g.Veritabani, g.Metin, g.Hata)).ToList(),
                        Sonra = Dto(sonuc.Sonra, UygulamaSqlGirisi.GrantHedefi(baglam.Dize)),
                    });
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // Sunucu tarafında kalan yarım onarım 503 olarak bildirilir ve günlüğe yazılır.
                    var ilk = grantler?.FirstOrDefault(g => g.Hata is not null);
                    // grantler is still null if OnarAsync itself threw, so the entry gets an empty
                    // list and the message gets no grant prefix.
                    await GunlugeYazAsync(env, kimlik, Cfg.Ad(baglam.Dize), grantler ?? [], null, null, Application.Services.DestekTarama.TaramaSql.HataMetni(ex));
                    return Results.Json(
                        ErrorResponse.Of((ilk is not null ? "Grant verilemedi — " + ilk.Metin + ": " : "") + Application.Services.DestekTarama.TaramaSql.HataMetni(ex)),
                        statusCode: 503);
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, including a cancellation of this request's
                // token. These become a 500 with a logged reference number, and the finally still
                // frees the slot.
                var refNo = ServerError.LogAppError(logger);
                ServerError.MarkHandled(ctx, refNo);
                return Results.Json(ErrorResponse.Of(Guvenlik.AkisHatasiYaz(ex)), statusCode: 500);
            }
            finally { YetkiOnarimiEndpoints.YerBirak(yanlisGiris, DateTimeOffset.UtcNow); }
        }).Produces<YetkiOnarimSonucuDto>();

        return app;
    }

    /// <summary>
    /// Returns null when the connection string is blank or KurulumService is not registered. Both
    /// routes turn that into a 400.
    /// </summary>
    private static OnarimBaglami? Baglam(IConfiguration cfg, IServiceProvider hizmetler)
    {
        var dize = cfg.GetConnectionString("DefaultConnection");
        var tani = hizmetler.GetService<KurulumService>();
        if (string.IsNullOrWhiteSpace(dize) || tani is null) return null;
        return new OnarimBaglami(dize, CalismaFirmalari.Coz(cfg), tani.AcikModuller());
    }

    /// <summary>Firma yetki durumlarını istemciye dönen biçime çevirir.</summary>
    internal static YetkiDurumuDto Dto(IReadOnlyList<FirmaYetkiDurumu> durum, string grantHedefi) => new()
    {
        GrantHedefi = grantHedefi,
        Onarilabilir = grantHedefi.StartsWith('['),
        EksikSayisi = durum.Sum(f => f.Rapor.Eksikler.Count),
        Firmalar = durum.Select(f => new YetkiFirmaDto(
            f.Firma,
            f.Rapor.Eksikler.Count > 0 ? "eksik" : f.Rapor.Hata is not null ? "olculemedi" : "tam",
            f.Rapor.Yoklanan,
            f.Rapor.Eksikler.Select(e => new YetkiEksikDto(e.Veritabani, e.Soru.Tablo, e.Soru.Yetki, e.Soru.Kolon, e.Soru.Moduller)).ToList(),
            f.Rapor.Belirsizler.Count,
            f.Rapor.Hata)).ToList(),
    };

    /// <summary>Onarım yeri ayırma sonucu.</summary>
    internal enum YerSonucu { Ayrildi, Suruyor, CokYanlis }

    /// <summary>Tek onarımlık yeri ayırır; süren bir onarım ya da pencere içinde çok yanlış deneme varsa reddeder.</summary>
    internal static YerSonucu YerAyir(DateTimeOffset simdi)
    {
        // The in-flight check comes first, so a running repair reports Suruyor even when the limit
        // is also reached. Timestamps are queued in time order, so pruning from the front removes
        // only expired ones. Example: wrong attempts at 10:00 through 10:04 block any call until
        // after 10:15. A call at 10:16 drops the 10:00 entry, leaving 4, and succeeds.
        lock (YanlisKilidi)
        {
            if (_ucusta) return YerSonucu.Suruyor;
            while (Yanlislar.Count > 0 && simdi - Yanlislar.Peek() > YanlisPenceresi) Yanlislar.Dequeue();
            if (Yanlislar.Count >= AzamiYanlis) return YerSonucu.CokYanlis;
            _ucusta = true;
            return YerSonucu.Ayrildi;
        }
    }

    internal static void YerBirak(bool yanlisGiris, DateTimeOffset an)
    {
        lock (YanlisKilidi)
        {
            // The timestamp is the release time, not the start of the request.
            if (yanlisGiris) Yanlislar.Enqueue(an);
            _ucusta = false;
        }
    }

    /// <summary>
    /// Applies the same pruning and limit as YerAyir but reserves nothing.
    /// </summary>
    internal static bool CokYanlis(DateTimeOffset simdi)
    {
        lock (YanlisKilidi)
        {
            while (Yanlislar.Count > 0 && simdi - Yanlislar.Peek() > YanlisPenceresi) Yanlislar.Dequeue();
            return Yanlislar.Count >= AzamiYanlis;
        }
    }

    /// <summary>
    /// Counts a wrong attempt without touching the slot.
    /// </summary>
    internal static void YanlisEkle(DateTimeOffset an)
    {
        lock (YanlisKilidi)
        {
            Yanlislar.Enqueue(an);
        }
    }

    /// <summary>
    /// Clears both the counter and a stuck slot at once.
    /// </summary>
    internal static void YanlislariSifirla()
    {
        lock (YanlisKilidi)
        {
            Yanlislar.Clear();
            _ucusta = false;
        }
    }

    /// <summary>
    /// The comparison is strictly greater, so an attempt exactly 15 minutes old still counts.
    /// </summary>
    public static readonly TimeSpan YanlisPenceresi = TimeSpan.FromMinutes(15);

    // ── Yanlış-deneme sayacı ve günlük dosyası kilidi.
    private static readonly Queue<DateTimeOffset> Yanlislar = new();
    /// <summary>
    /// Guards both Yanlislar and _ucusta. Each access to either happens inside this lock.
    /// </summary>
    private static readonly Lock YanlisKilidi = new();
    /// <summary>
    /// A SemaphoreSlim rather than the lock, because the append is awaited. It keeps concurrent
    /// entries from interleaving in the file.
    /// </summary>
    private static readonly SemaphoreSlim GunlukKilidi = new(1, 1);

    /// <summary>Akışın işlediği kurulum bilgisi.</summary>
    private sealed record OnarimBaglami(
        string Dize,
        IReadOnlyList<CalismaFirmasi> Firmalar,
        IReadOnlySet<string> Acik);

    /// <summary>Onarım denemesini günlük dosyasına bir JSON satırı olarak ekler.</summary>
    private static async Task GunlugeYazAsync(IWebHostEnvironment env, TokenValidationResult kimlik, string sqlKullanici, IReadOnlyList<GrantSonucu> grantler, int? onceEksik, int? sonraEksik, string? hata)
    {
        // One JSON object per line. zaman is local time with its offset in round-trip format, and
        // each grant is copied into lower-case fields.
        var kayit = JsonSerializer.Serialize(new
        {
            zaman = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            kullaniciId = kimlik.KullaniciId,
            kullaniciAdi = kimlik.KullaniciAdi,
            sqlKullanici,
            onceEksik,
            sonraEksik,
            grantler = grantler.Select(g => new { veritabani = g.Veritabani, metin = g.Metin, hata = g.Hata }),
            hata,
        });
        // Any failure here, such as in folder creation or the append, is swallowed, so logging
        // never changes the HTTP response.
        try
        {
            var klasor = Path.Combine(env.ContentRootPath, "data");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(klasor);
            await GunlukKilidi.WaitAsync();
            try { await File.AppendAllTextAsync(Path.Combine(klasor, GunlukDosyasi), kayit + Environment.NewLine); }
            finally { GunlukKilidi.Release(); }
        }
        catch (Exception) { /* günlük kaydı onarımı engellemez */ }
    }
}
