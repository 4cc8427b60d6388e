using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// İade fiyatlama süpürücüsünün periyodik koşucusu.
/// <para>Süpürücü kapalıysa ya da modül kapalıysa tek bir bilgi log'u yazıp çıkar. Açıkken her
/// aralıkta firma başına bir tur koşar; sistem askı kademesi yazmaya kapalıysa turu atlar.</para>
/// </summary>
public sealed class IadeFiyatlamaSupuruculService : BackgroundService
{
    /// <summary>Açılıştan ilk tura kadar beklenir.</summary>
    private static readonly TimeSpan AcilisGecikmesi = TimeSpan.FromSeconds(50);

    private readonly IadeSupurmeKosucusu _kosucu;
    private readonly IOptions<IadeFiyatlamaOptions> _ayar;
    private readonly IOptions<ModulOptions> _moduller;
    private readonly EtkinKademeSaglayici _kademeSaglayici;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _yapilandirma;
    private readonly ILogger<IadeFiyatlamaSupuruculService> _logger;

    public IadeFiyatlamaSupuruculService(
        IadeSupurmeKosucusu kosucu,
        IOptions<IadeFiyatlamaOptions> ayar,
        IOptions<ModulOptions> moduller,
        EtkinKademeSaglayici kademeSaglayici,
        Microsoft.Extensions.Configuration.IConfiguration yapilandirma,
        ILogger<IadeFiyatlamaSupuruculService> logger)
    {
        _kosucu = kosucu;
        _ayar = ayar;
        _moduller = moduller;
        _kademeSaglayici = kademeSaglayici;
        _yapilandirma = yapilandirma;
        _logger = logger;
    }

    // Firma başına tur.
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var ayar = _ayar.Value;
        if (!ayar.Aktif)
        {
            _logger.LogInformation("İade fiyatlama süpürücüsü KAPALI (IadeFiyatlama:Aktif=false).");
            return;
        }
        // The options are read once at startup; turning the feature or module off later does not
        // stop this loop, though the runner rechecks on every round.
        var modulNeden = IadeFiyatlamaOptions.ModulKapaliNedeni(_moduller.Value);
        if (modulNeden is not null)
        {
            _logger.LogInformation("İade fiyatlama süpürücüsü KAPALI ({Neden}).", modulNeden);
            return;
        }

        // Açılışta diğer başlangıç işleriyle aynı anı paylaşma.
        try
        {
            await Task.Delay(AcilisGecikmesi, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // KosuAraligiDakika is clamped to 1..720 minutes, so 0 or a negative value still waits one
        // minute and 5000 waits twelve hours.
        var aralik = TimeSpan.FromMinutes(Math.Clamp(ayar.KosuAraligiDakika, 1, 720));
        while (!ct.IsCancellationRequested)
        {
            // Sistem askı kademesi yazmaya kapalıysa tur koşmaz; yalnız aralık beklenir.
            try
            {
                var etkin = await _kademeSaglayici.KademeAsync(ct);
                // Salt and SadeceOku both block writes, so the round is skipped and only the
                // interval is waited; other tiers fall through to a normal round.
                if (etkin.Kademe is SistemAskiKademe.SaltOkunur)
                {
                    try { await Task.Delay(aralik, ct); } catch (OperationCanceledException) { break; }
                    continue;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "İade süpürücüsü: kademe okunamadı, tur yine de koşacak");
            }

            // Firma başına tur; koşucu atlama sebebini istisna fırlatmadan sonuçla döndürür.
            try
            {
                // The runner reports skip reasons in its result rather than throwing, so this
                // catch only sees unexpected failures from the per-firm round.
                await FirmaTuru.HerFirmadaAsync(
                    _yapilandirma, _logger, "İade fiyatlama süpürücüsü", _kosucu.KosAsync, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Bir turun hatası döngüyü düşürmesin.
                _logger.LogError(ex, "İade fiyatlama süpürücüsü turu başarısız");
            }

            // A cancelled delay ends the loop instead of propagating, so host shutdown completes
            // quietly.
            try { await Task.Delay(aralik, ct); } catch (OperationCanceledException) { break; }
        }
    }
}
