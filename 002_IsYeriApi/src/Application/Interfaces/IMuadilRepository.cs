using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Muadil gruplari veri erisimi.
/// </summary>
public interface IMuadilRepository
{
    /// <summary>
    /// Tum gruplar ve her grubun uyeleri.
    /// </summary>
    Task<IReadOnlyList<MuadilGrupDto>> GetGruplarAsync(CancellationToken ct = default);

    /// <summary>
    /// Muadil grup onerileri.
    /// </summary>
    /// <param name="onlyUnassigned">
    /// true: yalniz henuz hicbir gruba dahil olmayan malzemeler icin oneriler.
    /// </param>
    Task<IReadOnlyList<MuadilOneriDto>> GetOnerilerAsync(bool onlyUnassigned, CancellationToken ct = default);

    /// <summary>
    /// Verilen <see cref="MuadilOneriDto.Anahtar"/> ile eslesen oneriyi reddedildi olarak isaretler.
    /// </summary>
    Task OneriReddetAsync(string anahtar, CancellationToken ct = default);

    /// <summary>
    /// Yeni grup (Id 0) ise ekler, mevcut grup ise gunceller; grup Id'sini dondurur.
    /// </summary>
    Task<int> UpsertGrupAsync(MuadilGrupUpsertDto dto, CancellationToken ct = default);

    /// <summary>
    /// Grubu pasif yapar (soft delete). Grup yoksa false doner.
    /// </summary>
    Task<bool> SilGrupAsync(int grupId, CancellationToken ct = default);
}
