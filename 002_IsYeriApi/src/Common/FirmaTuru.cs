using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Common;

/// <summary>
/// Arka plan turu gövdelerini her etkin çalışma firmasının bağlamında sırayla çalıştırır.
/// Bir firmanın turu düşerse hata loglanır ve diğer firmalar yine de denenir.
/// </summary>
public static class FirmaTuru
{
    /// <summary>Kurulum durumu: yalnız geçişlerde bir kez loglamak için tutulur.</summary>
    private static int _kurulumDurumu; // 0 bilinmiyor · 1 bekliyor · 2 tamam

    public static Task HerFirmadaAsync(
        IServiceProvider saglayici,
        Microsoft.Extensions.Logging.ILogger logger,
        string isAdi,
        Func<System.Threading.CancellationToken, Task> tur,
        System.Threading.CancellationToken ct)
        => HerFirmadaAsync(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IConfiguration>(saglayici), logger, isAdi, tur, ct);

    /// <summary>ConnectionStrings:DefaultConnection dolana kadar belirli aralıklarla bekler.</summary>
    public static async Task KurulumBitinceyeKadarBekleAsync(
        IServiceProvider saglayici,
        System.Threading.CancellationToken ct,
        TimeSpan? yoklamaAraligi = null)
    {
        var yapilandirma = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IConfiguration>(saglayici);
        // Without a configuration service there is nothing to wait for, so the method returns
        // immediately.
        if (yapilandirma is null) return;
        var aralik = yoklamaAraligi ?? TimeSpan.FromSeconds(30);
        // The loop polls every 30 seconds by default and exits only when the connection string is
        // filled in or cancellation throws.
        while (string.IsNullOrWhiteSpace(yapilandirma.GetConnectionString("DefaultConnection")))
            await Task.Delay(aralik, ct);
    }

    /// <summary>
    /// Kurulum sihirbazı tamamlanmadıysa (bağlantı dizesi boş) true döner; durum geçişleri bir kez loglanır.
    /// </summary>
    private static bool KurulumBekliyor(IConfiguration yapilandirma, Microsoft.Extensions.Logging.ILogger logger)
    {
        if (yapilandirma is null) return false;
        if (!string.IsNullOrWhiteSpace(yapilandirma.GetConnectionString("DefaultConnection")))
        {
            // Only the switch from waiting (1) to done (2) writes a log line. Repeated rounds and
            // a first run that starts already configured stay silent.
            if (Interlocked.Exchange(ref _kurulumDurumu, 2) == 1)
                logger.LogInformation("Kurulum tamamlandı — arka plan turları devreye giriyor.");
            return false;
        }
        // Logs once when entering the waiting state. Later waiting rounds see 1 and do not repeat
        // the message.
        if (Interlocked.Exchange(ref _kurulumDurumu, 1) != 1)
            logger.LogInformation("Arka plan turları BEKLEMEDE: kurulum sihirbazı tamamlanmadı (ConnectionStrings:DefaultConnection boş). Sihirbaz bitince kendiliğinden başlarlar; yeniden başlatma gerekmez.");
        return true;
    }

    public static async Task HerFirmadaAsync(
        IConfiguration yapilandirma,
        Microsoft.Extensions.Logging.ILogger logger,
        string isAdi,
        Func<System.Threading.CancellationToken, Task> tur,
        System.Threading.CancellationToken ct)
    {
        if (KurulumBekliyor(yapilandirma, logger)) return;

        // An empty or single-entry list runs the round once, without a company context.
        IReadOnlyList<CalismaFirmasi> firmalar = CalismaFirmalari.Coz(yapilandirma);
        if (firmalar.Count <= 1)
        {
            // Tek firmada bağlam sarmadan doğrudan çalıştır.
            await tur(ct);
            return;
        }

        foreach (var firma in firmalar)
        {
            // Cancellation is checked before each company, so shutdown stops the loop between
            // companies.
            ct.ThrowIfCancellationRequested();
            // The company context is disposed after each round, even when the round throws, so the
            // next company starts with its own context.
            using (CalismaFirmasiBaglami.Kullan(firma.Kod))
            {
                try
                {
                    await tur(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // uygulama kapanıyor; diğer firmalara geçme
                }
                catch (Exception ex)
                {
                    // Any other failure is logged with the job and company code. The loop then
                    // moves on to the next company.
                    logger.LogError(ex, "{Is}: {Firma} firmasında düştü; diğer firmalar denenmeye devam ediyor", isAdi, firma.Kod);
                }
            }
        }
    }
}
