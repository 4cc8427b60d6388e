using System.Diagnostics;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Mikro ERP API'sine giden İSTEKLERİ tek sırada geçirir (DelegatingHandler). Sıra yalnız bu sürecin
/// içindedir — Mikro'ya istek yollayan BAŞKA bir uygulama varsa onun istekleri bu sıranın üyesi DEĞİLDİR.
/// Sırada uzun beklenirse uyarı loglanır.
/// </summary>
public sealed class MikroApiSiraHandler : DelegatingHandler
{
    private readonly ILogger<MikroApiSiraHandler> _logger;
    /// <summary>
    /// Static, so one slot is shared by every handler instance in this process; a per-instance gate
    /// would let parallel requests through.
    /// </summary>
    private static readonly SemaphoreSlim Kapi = new(1, 1);
    private static readonly TimeSpan UyariEsigi = TimeSpan.FromSeconds(10);

    public MikroApiSiraHandler(ILogger<MikroApiSiraHandler> logger)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // Waiting time counts against the caller's token, so a cancelled request leaves the queue
        // without ever taking the slot.
        await Kapi.WaitAsync(cancellationToken);
        var siraBekleme = sw.Elapsed;
        try
        {
            if (siraBekleme > UyariEsigi)
                _logger.LogWarning("Mikro API sırası: {Saniye:F1} sn beklendi — {Yol}. Sıra darboğaz olabilir; bu süre isteğin kendi zaman aşımı bütçesinden düşer.",
                    siraBekleme.TotalSeconds, request.RequestUri?.AbsolutePath);
            return await base.SendAsync(request, cancellationToken);
        }
        finally
        {
            // Released only after the response arrives, so the next request starts strictly after
            // this one finishes.
            Kapi.Release();
        }
    }
}
