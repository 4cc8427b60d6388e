using System.Security.Cryptography;
using System.Text;
using IsYeriApi.Application.Services;
using IsYeriApi.Common;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Endpoints;

/// <summary>
/// Derin sağlık: uygulama veritabanı, Mikro erişimi, şema bakım turu, Mikro yazma yetkileri ve
/// Windows Akıllı Uygulama Denetimi. İki kapı: istek bu makineden gelmeli ve API anahtarını (ya da
/// sağlık anahtarını) taşımalı; aksi hâlde uç yokmuş gibi 404.
/// </summary>
public static class DerinSaglikEndpoints
{
    /// <summary>
    /// Alternative header checked when the caller does not have the API key.
    /// </summary>
    public const string SaglikAnahtariBasligi = "x-saglik-anahtari";

    public static IEndpointRouteBuilder MapDerinSaglikEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/saglik/derin", async (HttpContext ctx, IConfiguration cfg, KurulumService kurulum, CancellationToken ct) =>
        {
            // An empty or missing configured key never matches. Otherwise an empty header would
            // pass.
            var apiAnahtari = cfg["Security:ApiKey"];
            var anahtarDogru = !string.IsNullOrWhiteSpace(apiAnahtari) && Esit(ctx.Request.Headers["x-api-key"].ToString(), apiAnahtari);
            // Both gates must pass. Any failure returns 404 rather than 401/403, so the endpoint
            // does not reveal that it exists.
            if (!Kurulum.YerelIstek(ctx) || !(anahtarDogru || kurulum.SaglikAnahtariDogru(ctx.Request.Headers[SaglikAnahtariBasligi].ToString())))
                return Results.NotFound();
            return Results.Json(await DurumTopla(ctx.RequestServices, ct));
        });
        return app;
    }

    /// <summary>Sağlık durumunu toplar; hiçbir ölçü istisna fırlatmaz, hata metni alanına yazılır.</summary>
    public static async Task<object> DurumTopla(IServiceProvider hizmetler, CancellationToken ct)
    {
        var cfg = hizmetler.GetRequiredService<IConfiguration>();
        var bakim = hizmetler.GetService<BakimDurumu>();
        var dize = cfg.GetConnectionString("DefaultConnection");
        object veritabani, mikro, mikroYetkileri;
        var mikroFirmalar = new List<object>();

        // Before setup finishes there is no connection string. Report each measure as missing
        // instead of trying to open a connection.
        if (string.IsNullOrWhiteSpace(dize))
        {
            veritabani = new { durum = "yok", hata = "ConnectionStrings:DefaultConnection boş (kurulum bitmedi)" };
            mikro = new { durum = "yok", hata = (string?)null };
            mikroYetkileri = new { durum = "olculemedi", eksikSayisi = 0, hata = "bağlantı dizesi yok", grantBetigi = (string?)null };
        }
        else
        {
            try
            {
                await using var conn = new SqlConnection(dize);
                await conn.OpenAsync(ct);
                veritabani = new { durum = "acik", hata = (string?)null };
                mikro = await MikroYoklaAsync(conn, ct);

                var firmalar = CalismaFirmalari.Coz(cfg);
                // With several companies, each company's app database is probed on the same
                // connection. It is then switched back, because the permission check below runs
                // against the shared database.
                if (firmalar.Count > 1)
                {
                    var ortakVeritabani = conn.Database;
                    foreach (var f in firmalar)
                    {
                        // ChangeDatabase keeps the connection open. If this throws, the catch
                        // below marks the whole database measure as "kapali".
                        conn.ChangeDatabase(CalismaFirmalari.UygulamaVeritabaniAdi(f, ortakVeritabani));
                        var sonuc = await MikroYoklaAsync(conn, ct);
                        mikroFirmalar.Add(new { kod = f.Kod, durum = sonuc.Durum, hata = sonuc.Hata });
                    }
                    conn.ChangeDatabase(ortakVeritabani);
                }

                // Without the setup service, an empty module set is checked, so only permissions
                // that need no module are counted.
                var acik = hizmetler.GetService<KurulumService>()?.AcikModuller() ?? new HashSet<string>();
                var rapor = await MikroYetkiDenetimi.DenetleAsync(conn, acik, ct);
                mikroYetkileri = new
                {
                    durum = rapor.Hata is not null ? "olculemedi" : rapor.Eksikler.Count > 0 ? "eksik" : "tamam",
                    eksikSayisi = rapor.Eksikler.Count,
                    hata = rapor.Hata,
                    grantBetigi = MikroYetkiDenetimi.GrantBetigi(rapor.Eksikler, UygulamaSqlGirisi.GrantHedefi(dize)),
                };
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
            {
                veritabani = new { durum = "kapali", hata = (string?)ex.Message };
                // The database itself failed, so the Mikro probe could not run. No error is
                // repeated here.
                mikro = new { durum = "olculemedi", hata = (string?)null };
                mikroYetkileri = new { durum = "olculemedi", eksikSayisi = 0, hata = (string?)ex.Message, grantBetigi = (string?)null };
            }
        }

        return new
        {
            surum = LisansNabizService.SurumDamgasi(),
            veritabani,
            mikro,
            mikroFirmalar,
            sema = new
            {
                durum = (bakim?.Durum ?? BakimDurumu.Asama.Kosmadi).ToString(),
                hata = bakim?.HataOzeti,
                suAndakiBetik = bakim?.SuAndakiBetik,
                uygulanan = bakim?.Uygulanan ?? 0,
                atlanan = bakim?.Atlanan ?? 0,
                baslangicUtc = bakim?.BaslangicUtc,
                bitisUtc = bakim?.BitisUtc,
            },
            mikroYetkileri,
            windows = new { akilliUygulamaDenetimi = WindowsOrtami.Coz(hizmetler).AkilliUygulamaDenetimi() },
        };
    }

    /// <summary>Uygulama veritabanındaki synonym üzerinden Mikro'nun STOKLAR tablosu okunabiliyor mu.</summary>
    private static async Task<Olcu> MikroYoklaAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            // Short 10-second timeout so an unreachable Mikro database does not hang the health
            // request. Only SqlException is turned into "kapali".
            await using var cmd = new SqlCommand("SELECT TOP (1) 1 FROM dbo.STOKLAR", conn) { CommandTimeout = 10 };
            await cmd.ExecuteScalarAsync(ct);
            return new Olcu("acik", null);
        }
        catch (SqlException ex)
        {
            return new Olcu("kapali", $"SQL {ex.Number}: {ex.Message}");
        }
    }

    private sealed record Olcu(string Durum, string? Hata);

    /// <summary>
    /// Constant-time comparison so response timing does not reveal how many leading bytes of the
    /// key matched.
    /// </summary>
    private static bool Esit(string verilen, string beklenen)
    {
        var a = Encoding.UTF8.GetBytes(verilen);
        var b = Encoding.UTF8.GetBytes(beklenen);
        // The length check comes first because FixedTimeEquals returns false for different lengths
        // anyway. Key length is still exposed by timing.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
