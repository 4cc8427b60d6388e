/*
 * Runs as a hosted background loop that waits two minutes after startup, then passes KosAsync to
 * FirmaTuru.HerFirmadaAsync once right away and again on each one-minute tick. Each round reads up
 * to 25 waiting invoices for the configured series and asks Mikro to convert each one. It then
 * checks the repository for a GIB number to decide whether the invoice was linked, and locks the
 * linked ones. The _denemeler dictionary lives for the whole process and counts calls per
 * document, so a document that keeps failing stops being called once it reaches the ceiling.
 */
using IsYeriApi.Common;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mikro'ya yazılmış ama GİB numarası henüz gelmemiş faturaları periyodik turlarla e-faturaya
/// aktarmayı dener; bağlanan belgeleri kilitler, bağlanamayanları loglar.
/// </summary>
public sealed class FaturaBaglamaService(IServiceProvider services, ILogger<FaturaBaglamaService> logger,
        KritikIsSayaci kritik)
    : BackgroundService
{
    private static readonly TimeSpan KosuAraligi = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromMinutes(2);
    /// <summary>Tur başına en çok bu sayıda bağsız belge; gerisi sonraki tura kalır.</summary>
    private const int EnFazla = 25;
    private const int GunPenceresi = 30;
    /// <summary>Belge başına, bu proses ömründe en çok bu kadar aktarım çağrısı.</summary>
    private const int BelgeBasinaAzamiDeneme = 10;
    private static readonly TimeSpan CagriArasi = TimeSpan.FromMilliseconds(300);
    /// <summary>"Firma|Seri-Sira" → o belge için yapılmış çağrı sayısı. Bağlanan ve firmasının
    /// bekleyenleri arasında artık olmayan belgelerin kaydı silinir.</summary>
    private readonly Dictionary<string, int> _denemeler = new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the startup wait ends the service without running any round.
        try { await Task.Delay(AcilisGecikmesi, stoppingToken); }
        catch (OperationCanceledException) { return; }
        using var timer = new PeriodicTimer(KosuAraligi);
        // PeriodicTimer's first tick comes one interval after it is created, so this extra call
        // makes the first round start right after the startup delay.
        await FirmaTuru.HerFirmadaAsync(services, logger, "Fatura bağlama", KosAsync, stoppingToken);
        try
        {
            // WaitForNextTickAsync throws when stoppingToken is cancelled, and the catch below
            // turns that into a normal exit.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await FirmaTuru.HerFirmadaAsync(services, logger, "Fatura bağlama", KosAsync, stoppingToken);
        }
        catch (OperationCanceledException) { /* Kapatılıyor. */ }
    }

    /// <summary>Dönüş: bu tur bağlanan belge sayısı.</summary>
    internal async Task<int> KosAsync(CancellationToken ct)
    {
        try
        {
            // A new scope for each round resolves the repository and the Mikro client fresh and
            // disposes them when the round ends.
            using var scope = services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IFaturaGonderimRepository>();
            var mikro = scope.ServiceProvider.GetRequiredService<Application.Interfaces.IMikroApiClient>();
            if (!mikro.Kullanilabilir)
                return 0; // Fail-soft: Mikro API kullanılamıyorsa sessizce geç.

            var options = FaturaGonderimOptions.Oku(scope.ServiceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>());
            // The series list is derived from the current year, and an empty list ends the round
            // with 0.
            var seriler = options.BaglamaSerileri(TrZaman.Simdi().Year);
            if (seriler.Count == 0)
                return 0;
            var bekleyenler = await repo.BaglanmamislarAsync(
                seriler, GunPenceresi, EnFazla, ct);
            if (bekleyenler.Count == 0)
                return 0;

            var baglanan = 0;
            var takili = 0;
            var vazgecilen = 0;

            // Builds this round's keys with the same Anahtar format and the same case-insensitive
            // comparer as _denemeler, so the pruning below matches entries exactly.
            var buTur = bekleyenler
                .Select(static b => Anahtar(b.Seri, b.Sira))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only documents still listed as waiting keep their counters, so the dictionary cannot
            // grow beyond one round's list of at most 25 keys per company; other companies' keys stay.
            var firma = $"{CalismaFirmasiBaglami.Kod}|";
            foreach (var eski in _denemeler.Keys.Where(k => k.StartsWith(firma, StringComparison.OrdinalIgnoreCase) && !buTur.Contains(k)).ToList())
                _denemeler.Remove(eski);

            foreach (var belge in bekleyenler)
            {
                ct.ThrowIfCancellationRequested();
                var anahtar = Anahtar(belge.Seri, belge.Sira);
                // A missing entry leaves once at 0, so a new document's first call stores 1. For
                // example, after ten failed rounds the counter is 10, and from then on the
                // document only adds to vazgecilen.
                if (_denemeler.TryGetValue(anahtar, out var once) && once >= BelgeBasinaAzamiDeneme)
                {
                    vazgecilen++;
                    continue; // Tavan doldu: bu belge artık çağrı almıyor.
                }
                // The counter is raised before the call, so an exception or cancellation during
                // the call still counts as an attempt.
                _denemeler[anahtar] = once + 1;

                var sonuc = await mikro.FaturaToEFaturaAsync(belge.Seri, belge.Sira,
                    2, belge.SubeNo, ct);
                // Success is decided by whether the repository now shows a GIB number, not by
                // sonuc; sonuc is only used for the failure message.
                var gibNo = await repo.GibNoAsync(belge.Seri, belge.Sira, ct);
                if (gibNo is not null)
                {
                    baglanan++;
                    // Clearing the counter on success keeps linked documents out of the
                    // dictionary.
                    _denemeler.Remove(anahtar);
                    using (kritik.Basla($"fatura kilitleme {belge.Seri}-{belge.Sira}"))
                    {
                        // A result of 0 from KilitleAsync is treated as the lock not taking
                        // effect, but the document still counts as linked.
                        var kilitli = await repo.KilitleAsync(belge.Seri, belge.Sira, ct);
                        if (kilitli == 0)
                            logger.LogWarning(
                                "Fatura bağlama turu: {Seri}-{Sira} bağlandı ama KİLİTLENEMEDİ — belge Mikro'da düzenlenebilir kaldı; sql/fatura_gonderim_kilit.sql'deki GRANT uygulanmalı.",
                                belge.Seri, belge.Sira);
                    }
                    logger.LogInformation(
                        "Fatura bağlama turu: {Seri}-{Sira} → {GibNo} (şube {Sube})",
                        belge.Seri, belge.Sira, gibNo, belge.SubeNo?.ToString() ?? "?");
                }
                else
                {
                    takili++;
                    // deneme equals the value just stored, and at 10 the error log marks the last
                    // call this document gets in this process.
                    var deneme = once + 1;
                    var neden = sonuc.HamMikroHatasi ?? sonuc.HataMesaji;
                    // Uses Mikro's raw error first, then the result's message, and a fixed
                    // placeholder if both are blank.
                    neden = string.IsNullOrWhiteSpace(neden) ? "(Mikro mesajsız 400 döndü)" : neden;
                    if (deneme >= BelgeBasinaAzamiDeneme)
                        logger.LogError(
                            "Fatura bağlama turu: {Seri}-{Sira} ({Tarih:dd.MM.yyyy}) {Sayi} denemede bağlanamadı — TUR VAZGEÇTİ, İNSAN BAKMALI. Son cevap: {Hata}",
                            belge.Seri, belge.Sira, belge.Tarih, deneme, neden);
                    else
                        logger.LogWarning(
                            "Fatura bağlama turu: {Seri}-{Sira} ({Tarih:dd.MM.yyyy}) hâlâ bağlanamadı ({Sayi}/{Tavan}) — {Hata}",
                            belge.Seri, belge.Sira, belge.Tarih, deneme, BelgeBasinaAzamiDeneme, neden);
                }
                // This pause follows every document that was called, whether or not it was linked;
                // documents skipped at the ceiling get no pause.
                await Task.Delay(CagriArasi, ct); // Mikro'yu boğma.
            }

            // Any stuck document produces a warning. Otherwise an info line is logged, unless the
            // round only skipped capped documents: for example, 3 waiting documents that are all
            // at the ceiling produce no log.
            if (takili > 0)
                logger.LogWarning(
                    "Fatura bağlama turu: {Bekleyen} bağsız belge — {Baglanan} bağlandı, {Takili} TAKILI, {Vazgecilen} tavanı aştığı için denenmedi.",
                    bekleyenler.Count, baglanan, takili, vazgecilen);
            else if (baglanan > 0 || vazgecilen == 0)
                logger.LogInformation("Fatura bağlama turu: {Baglanan} belge bağlandı.", baglanan);
            return baglanan;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return 0; }
        catch (Exception ex)
        {
            // Any other failure, including a cancellation not caused by ct, is logged here, and
            // the round reports 0 even if some documents were linked before it.
            logger.LogError(ex, "Fatura bağlama turu düştü.");
            return 0;
        }
    }

    /// <summary>
    /// The key is the company code, then series and number; for example, company code X, series A
    /// and number 5 give "X|A-5".
    /// </summary>
    private static string Anahtar(string seri, int sira) => $"{CalismaFirmasiBaglami.Kod}|{seri}-{sira}";
}
