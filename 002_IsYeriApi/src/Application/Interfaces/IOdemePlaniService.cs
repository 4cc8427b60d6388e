/*
 * Declares the payment plan rules that sit above the repository: listing with a yenile flag,
 * adding manual items, removing and restoring items, and listing removed items. Each add, remove
 * and restore call takes an OdemePlaniKullanici for the acting user.
 */
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using System.Threading;
using System.Threading.Tasks;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Odeme planinin is kurallari.
/// </summary>
public interface IOdemePlaniService
{
    /// <summary>
    /// Returns a DTO, while the repository list returns raw OdemePlaniSatiri rows.
    /// </summary>
    Task<PatronOdemelerDto> ListeAsync(bool yenile, CancellationToken ct = default);

    /// <summary>Manuel odeme kalemi ekler.</summary>
    Task<PatronOdemeKalemiDto> EkleAsync(PatronOdemeEkleIstegi istek, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>Kalemi odeme planindan cikarir.</summary>
    Task<OdemeCikarSonuc> CikarAsync(PatronOdemeCikarIstegi istek, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>
    /// Takes a request object, while the repository restore takes an int id.
    /// </summary>
    Task<bool> GeriAlAsync(PatronOdemeGeriAlIstegi istek, OdemePlaniKullanici kullanici,
        CancellationToken ct = default);

    /// <summary>Cikarilan kalemler.</summary>
    Task<PatronOdemeCikarilanlarDto> CikarilanlarAsync(int? gun, CancellationToken ct = default);
}
