using System.Globalization;
using System.Text.Json.Nodes;
using IsYeriApi.Application.Options;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>
/// Destek taraması arka plan işi: kurulum bittikten sonra lisans sunucusunda bekleyen tarama emrini
/// yoklar; emir varsa kurulu sistemi tarar (istenmişse her firmanın Mikro haritasını da çıkarır) ve
/// raporu yükler. Hiçbir hata servisi düşürmez.
/// </summary>
public sealed class DestekTaramaService(
    IServiceProvider hizmetler,
    IConfiguration yapilandirma,
    IOptionsMonitor<DestekTaramaOptions> secenekler,
    IOptionsMonitor<LisansOptions> lisans,
    ILogger<DestekTaramaService> logger) : BackgroundService
{
    /// <summary>Yüklenen bir raporun azami boyutu.</summary>
    private const int AzamiRaporBayti = 512 * 1024;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first wait is clamped to 0–60 minutes. A stop request during this wait ends the
        // service before any poll.
        try { await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(secenekler.CurrentValue.IlkBeklemeDakika, 0, 60)), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Options are read again on every cycle, so changes to Aktif or the intervals take
            // effect from the next poll without a restart.
            if (secenekler.CurrentValue.Aktif && lisans.CurrentValue.YapilandirilmisMi() && !KurulumBekliyor())
                await YoklaAsync(stoppingToken);
            // The interval is clamped to 1–1440 minutes, so a zero or negative setting cannot turn
            // this into a tight loop.
            try { await Task.Delay(TimeSpan.FromMinutes(Math.Clamp(secenekler.CurrentValue.YoklamaDakika, 1, 1440)), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Bağlantı dizesi boşsa ya da sihirbaz açıksa tarama yapılmaz.</summary>
    private bool KurulumBekliyor()
        => string.IsNullOrWhiteSpace(yapilandirma.GetConnectionString("DefaultConnection"))
           || hizmetler.GetService<KurulumService>()?.SihirbazAcik() == true;

    internal async Task YoklaAsync(CancellationToken ct)
    {
        var istemci = hizmetler.GetRequiredService<LisansIstemcisi>();
        try
        {
            var emir = await istemci.TaramaEmriAsync(LisansNabizService.SurumDamgasi(), ct);
            // A failed call, an empty answer or no pending order ends this poll quietly, and the
            // next cycle asks again.
            if (emir is not { Basarili: true, Yanit: { Tarama: { } tarama } yanit })
                return;
            logger.LogWarning("Destek taraması emri alındı: {Id} (Mikro haritası: {Mikro})", tarama.Id, tarama.Mikro);
            var durum = await istemci.TaramaDurumAsync(tarama.Id, "basladi", "kurulum", null, ct);
            // The server can cancel or close the order after "basladi" is reported. In that case
            // nothing is scanned.
            if (durum.Yanit is { Iptal: true } or { Kapali: true })
                return;

            // A server time without an offset is read as UTC. An unreadable one becomes null
            // rather than failing the scan.
            DateTimeOffset? sunucuZamani = DateTimeOffset.TryParse(yanit.Zaman, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var z) ? z : null;
            var taramaci = hizmetler.GetRequiredService<KurulumTaramasi>();
            var parca = await taramaci.TaraAsync(sunucuZamani, ct);
            // A JsonNode can have only one parent, so the scan's nodes are cloned before they go
            // into a new object.
            var veri = new JsonObject { ["ozet"] = parca.Ozet.DeepClone(), ["bolumler"] = parca.Veri.DeepClone() };
            var yukleme = await istemci.TaramaYukleAsync(tarama.Id, TaramaParcasi.Kirp(parca.Rapor, AzamiRaporBayti), veri,
                KurulumTaramasi.SurumKisa(), null, taramaci.MakineOzeti, ct);
            logger.LogWarning("Destek taraması {Id} yüklendi: {Sonuc}", tarama.Id, yukleme.Basarili ? "tamam" : yukleme.HataOzeti);

            if (tarama.Mikro)
                await MikroHaritalariAsync(istemci, tarama.Id, ct);
            // "bitti" is sent only after the Mikro maps. An exception before it skips this call.
            await istemci.TaramaDurumAsync(tarama.Id, "bitti", null, null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A stop request propagates. Any other failure, including a cancellation not caused by
            // ct, is only logged so the polling loop keeps running.
            logger.LogWarning(ex, "Destek taraması yapılamadı");
        }
    }

    /// <summary>Her firmanın Mikro veritabanının haritası ayrı bir yükleme olarak gider.</summary>
    private async Task MikroHaritalariAsync(LisansIstemcisi istemci, string id, CancellationToken ct)
    {
        var baglam = new KurulumTaramasi.TaramaBaglami(yapilandirma);
        // Without a base connection string no firm database is reached, so no map is produced.
        if (baglam.TemelDize is null)
            return;
        var zamanAsimi = TimeSpan.FromMinutes(Math.Clamp(secenekler.CurrentValue.MikroHaritaZamanAsimiDakika, 1, 240));
        // Firms without a Mikro database are skipped, and a database shared by several firms is
        // mapped only once, comparing names case-insensitively.
        foreach (var db in baglam.Firmalar.Select(baglam.MikroDb).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var sonuc = await MikroHaritaKosucusu.KosAsync(baglam.TemelDize, db, MikroHaritaKosucusu.YeniTuz(), zamanAsimi,
                t => istemci.TaramaDurumAsync(id, "calisiyor", "mikro:" + db, null, t), ct);
            await istemci.TaramaYukleAsync(id, TaramaParcasi.Kirp(sonuc.Rapor, AzamiRaporBayti), sonuc.Veri, sonuc.BetikSurumu, sonuc.Veritabani, null, ct);
        }
    }
}
