using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Security;

/// <summary>
/// Etkin kademe: sistem askısı ile lisans durumundan hangisi daha şiddetliyse o.
/// <see cref="Kaynak"/> "aski" veya "lisans" olur.
/// </summary>
public sealed record EtkinKademe(SistemAskiKademe Kademe, string Mesaj, string Kaynak)
{
    /// <summary>Etkin kademeyi <see cref="SistemAskiDurumu"/> biçimine dönüştürür.</summary>
    public SistemAskiDurumu AskiDurumu() => new(Kademe, Mesaj);
}

/// <summary>
/// Etkin kademeyi çözer: lisans yapılandırılmamışsa veya uygulanmıyorsa askı kademesi;
/// aksi halde askı ile lisanstan şiddeti büyük olan (eşitlikte askı).
/// </summary>
public sealed class EtkinKademeSaglayici
{
    private readonly SistemAskiSaglayici _askiSaglayici;
    private readonly LisansSaglayici _lisansSaglayici;
    private readonly IOptionsMonitor<LisansOptions> _lisansOptions;

    public EtkinKademeSaglayici(
        SistemAskiSaglayici askiSaglayici,
        LisansSaglayici lisansSaglayici,
        IOptionsMonitor<LisansOptions> lisansOptions)
    {
        _askiSaglayici = askiSaglayici;
        _lisansSaglayici = lisansSaglayici;
        _lisansOptions = lisansOptions;
    }

    public async Task<EtkinKademe> KademeAsync(CancellationToken ct = default)
    {
        var aski = await _askiSaglayici.DurumAsync(ct);
        var opts = _lisansOptions.CurrentValue;
        // When licensing is not configured, the licence provider is never called.
        if (!opts.YapilandirilmisMi())
        {
            return new EtkinKademe(aski.Kademe, aski.Mesaj, "aski");
        }

        var lisans = await _lisansSaglayici.DurumAsync(ct);
        if (!LisansUygulama.Etkin(opts.Uygula, lisans.SunucuUygula))
        {
            return new EtkinKademe(aski.Kademe, aski.Mesaj, "aski");
        }

        // A strict greater-than means that on equal severity the suspension wins and the source is
        // "aski".
        return SistemAski.Siddet(lisans.Kademe) > SistemAski.Siddet(aski.Kademe)
            ? new EtkinKademe(lisans.Kademe, lisans.Mesaj, "lisans")
            : new EtkinKademe(aski.Kademe, aski.Mesaj, "aski");
    }
}
