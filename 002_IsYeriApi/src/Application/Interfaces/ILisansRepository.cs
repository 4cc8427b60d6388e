using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Sistem lisans kaydinin veri erisimi.
/// </summary>
public interface ILisansRepository
{
    /// <summary>
    /// Reads the current licence state from the system licence record.
    /// </summary>
    Task<LisansDurumu> DurumGetirAsync(CancellationToken ct = default);

    /// <summary>
    /// Basarili lisans dogrulamasinin sonucunu kayda yazar; ekranlar ve sunucu
    /// alanlari bildirilmisse onlar da yenilenir.
    /// </summary>
    Task BasariliYazAsync(SistemAskiKademe kademe, string mesaj, string unvan, DateOnly? bitis, int? kalanGun,
        string moduller, string ekranlar = null, bool sunucuUygula = false, string yayinSurumu = null,
        CancellationToken ct = default);

    /// <summary>
    /// Son hatayi lisans kaydina yazar.
    /// </summary>
    Task HataYazAsync(string hataOzeti, CancellationToken ct = default);
}
